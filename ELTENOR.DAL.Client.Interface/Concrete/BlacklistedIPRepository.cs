/*
 * Tracks failed attempts and block end times per IP address in BlacklistedIP rows.
 * LogFailedAttempt creates or increments a row and returns the running count. BlacklistIp sets the
 * block time on an existing row, so it needs at least one logged attempt first. All changes are
 * staged for the caller to save.
 */
using ELTENOR.Database.Client;
using ELTENOR.Database.Client.Entities;
using System;
using System.Linq;

namespace ELTENOR.DAL.Client.Interface.Concrete
{
	public class BlacklistedIPRepository : IBlacklistedIPRepository
	{
		private DatabaseContext DbContext;

		public BlacklistedIPRepository(DatabaseContext dbContext)
		{
			DbContext = dbContext;
		}

		/// <summary>
		/// The row must already exist; if it does not, ipEntry is null and the assignment throws.
		/// With the default of 60, the address is blocked until one hour after the current UTC
		/// time.
		/// </summary>
		public void BlacklistIp(string IPAddress, int blacklistMins = 60)
		{
			var ipEntry = DbContext.BlacklistedIPs.SingleOrDefault(m => m.IPAddress.Equals(IPAddress));
			ipEntry.BlockedUntil = DateTime.UtcNow.AddMinutes(blacklistMins);
		}

		/// <summary>
		/// A new address starts at 1, and each later call adds one, so the third call for an
		/// address returns 3.
		/// </summary>
		public int LogFailedAttempt(string IPAddress)
		{
			var ipEntry = DbContext.BlacklistedIPs.SingleOrDefault(m => m.IPAddress.Equals(IPAddress));

			if (ipEntry == null)
			{
				// Add IP to DB
				ipEntry = new BlacklistedIP
				{
					IPAddress = IPAddress,
					Attempts = 1,
					LastAttempt = DateTime.UtcNow
				};

				DbContext.BlacklistedIPs.Add(ipEntry);

				return 1;
			}
			else
			{
				// Increase attempts
				ipEntry.Attempts++;
				ipEntry.LastAttempt = DateTime.UtcNow;

				return ipEntry.Attempts;
			}
		}

		public BlacklistedIP Read(string IPAddress)
		{
			return DbContext.BlacklistedIPs.SingleOrDefault(m => m.IPAddress == IPAddress);
		}

		/// <summary>
		/// Removes every row with this address, and does nothing if there are none.
		/// </summary>
		public void ClearBlacklistEntires(string IPAddress)
		{
			DbContext.BlacklistedIPs.RemoveRange(DbContext.BlacklistedIPs.Where(m => m.IPAddress.Equals(IPAddress)));
		}

		public void ClearAllBlackListEntries()
		{
			DbContext.BlacklistedIPs.RemoveRange(DbContext.BlacklistedIPs);
		}

		/// <summary>
		/// Counts the whole table, ignoring whether any block has already expired.
		/// </summary>
		public bool HasEntries()
		{
			return DbContext.BlacklistedIPs.Count() > 0;
		}
	}
}
