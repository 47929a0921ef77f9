/*
 * Lets a user manage this instance's subscriptions to broker instances: list stored broker
 * profiles for a paged, searchable table, subscribe with a profile identifier, password and
 * comma-separated groups, change the groups, and unsubscribe. Each construction points the Atlas
 * client at the central endpoint and, when private networking is enabled in settings, gives it
 * service token credentials. Subscribe, Delete and UpdateGroups call the remote broker through
 * TransferHelper with a SHA-256 hash of the password, and change the local profile store and call
 * Complete only after that call succeeds. Failures return 400 with a message, and success returns
 * 204.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using ELTENOR.DAL.Client.Interface;
using ELTENOR.Database.Client.Entities;
using ELTENOR.Extensions;
using ELTENOR.Filters;
using ELTENOR.Models;
using ELTENOR.Shared.Helpers;
using ELTENOR.Shared.Models;
using ELTENOR.Shared.Services;
using Serilog;

namespace ELTENOR.Controllers
{
	/// <summary>
	/// Actions for broker instances. This offers functionality to subscribe this instance
	/// to other instances acting as brokers.
	/// </summary>
	[ServiceFilter(typeof(AuthActionFilter))]
	public class BrokerController : BaseController
	{
		private readonly IConfiguration _configuration;
		private readonly IUnitOfWork _unitOfWork;
		private readonly IAtlasClient _atlasClient;
		
		public BrokerController(IConfiguration configuration, IUnitOfWork unitOfWork, IAtlasClient atlasClient)
		: base(configuration)
		{
			_configuration = configuration;
			_unitOfWork = unitOfWork;
			_atlasClient = atlasClient;

			_atlasClient.Endpoint = _unitOfWork.EndpointRepository.GetCentralEndpoint();
			// Convert.ToBoolean accepts only "true" or "false" in any letter case. A null value
			// gives false, and any other text throws, which stops the controller from being
			// constructed.
			if (Convert.ToBoolean(_unitOfWork.SettingRepository.GetSetting("EnablePrivateNetwork").Value))
			{
				_atlasClient.ServiceTokenClientId = _unitOfWork.SettingRepository.GetSetting("ServiceTokenClientId").Value;
				_atlasClient.ServiceTokenSecret = _unitOfWork.SettingRepository.GetSetting("ServiceTokenSecret").Value;	
			}
			else
			{
				Log.Information("Not connected to the private network");
			} 
		}

		public IActionResult Index()
		{
			return View();
		}

		[HttpPost]
		[ValidateAntiForgeryToken]
		public IActionResult GetBrokerProfilesTable(DataTableModel model)
		{
			Log.Information("Loading Broker Profiles Table");
			var result = _unitOfWork.ProfileRepository.GetBrokerProfiles();
			// The total is counted before the search filter and the filtered count after it, so
			// the response can report both numbers alongside the echoed draw value in the shape a
			// jQuery DataTables server-side table reads.
			var all = result.Count();	
			if(!string.IsNullOrEmpty(model.search.value)) {
				result = result.Where(m =>
				(m.LegalName != null && m.LegalName.Contains(model.search.value, StringComparison.OrdinalIgnoreCase))
				|| (m.TradingName != null && m.TradingName.Contains(model.search.value, StringComparison.OrdinalIgnoreCase))
				|| (m.ProfileIdentifier != null && m.ProfileIdentifier.Contains(model.search.value, StringComparison.OrdinalIgnoreCase)));
			}
			var filtered = result.Count();
			// Ordering by TradingName and then LegalName before Skip and Take keeps the pages
			// consistent between requests. For example, start 20 and length 10 returns rows 21 to
			// 30 of the sorted, filtered list.
			var final = result.OrderBy(m => m.TradingName).ThenBy(m => m.LegalName).Skip(model.start)
				.Take(model.length)
				.Select(m => new { id = m.Id, name = m.ProfileName, code = m.ProfileIdentifier, groups = m.Groups}).ToList();
         
			return Json(new
			{
				draw = model.draw,
				recordsTotal = all,
				recordsFiltered = filtered,
				data = final
			});     
		}

		[HttpPost]
		[ValidateAntiForgeryToken]
		public IActionResult Subscribe([FromBody] BrokerSubscribeModel model)
		{
			try
			{
				// A null result means the central directory has no profile with this identifier,
				// so nothing is sent to the broker.
				BriefProfile profile = _atlasClient.RetrieveProfile(model.ProfileIdentifier);
				if (profile == null)
				{
					return BadRequest("Unknown profile identifier. Check the identifier and try again.");
				}
				
				var endpoint = _unitOfWork.SettingRepository.GetSetting("EndpointId").Value;
				var transfer = new TransferHelper(model.ProfileIdentifier);

				if (!transfer.IsEndpointOnline())
				{
					return BadRequest("Broker instance is not online. Try again later.");
				}

				// The broker receives the hash, never the plain password. The groups are split on
				// commas only, so "a,b" becomes two groups.
				var result = transfer.SubscribeToBroker(endpoint, model.Password.ComputeSha256Hash(), model.Groups.Split(','));
				if (!result)
				{
					return BadRequest("Failed to subscribe to broker instance. Check the profile identifier and password, then try again.");
				}

				// The password is stored as entered because Delete and UpdateGroups hash it again
				// for each later broker call. Setting IsBroker to true makes the profile appear in
				// GetBrokerProfiles.
				var toBeSaved = new Profile
				{
					LegalName = profile.LegalName,
					TradingName = profile.TradingName,
					ProfileIdentifier = profile.ProfileIdentifier,
					Logo = profile.Logo,
					Address = profile.Address,
					Description = profile.Description,
					EmailOffice = profile.EmailOffice,
					PhoneOffice = profile.PhoneOffice,
					Password = model.Password,
					IsBroker = true,
					Groups = model.Groups
				};

				_unitOfWork.ProfileRepository.Create(toBeSaved);
				_unitOfWork.Complete();
				return NoContent();
			}
			catch (Exception exception)
			{
				Log.Error(exception, "Unable to create broker subscription");
				return BadRequest("Unable to create broker subscription. Check the broker is online and try again.");
			}		
		}

		[HttpDelete]
		[ValidateAntiForgeryToken]
		public IActionResult Delete(int profileId)
		{
			try
			{
				Log.Information("Removing subscription with profile Id > {0} <", profileId);
				// Only broker profiles are searched, so an id that belongs to a non-broker profile
				// is treated as not found. More than one match makes SingleOrDefault throw, and
				// that error ends in the catch block.
				var profile = _unitOfWork.ProfileRepository.GetBrokerProfiles().SingleOrDefault(m => m.Id == profileId);
				var endpoint = _unitOfWork.SettingRepository.GetSetting("EndpointId").Value;

				if (profile == null)
				{
					Log.Information("Could not remove broker subscription profile with id {0} as it was not found in the local address book", profileId);
					return BadRequest("Subscription no longer exists");
				}

				var transfer = new TransferHelper(profile.ProfileIdentifier);
				// This hash must match the one sent at subscription, because it is computed from
				// the same stored password.
				var result = transfer.UnSubscribeFromBroker(endpoint, profile.Password.ComputeSha256Hash());
				if (!result)
				{
					Log.Error("Failed to unsubscribe from broker");
					return BadRequest("Failed to unsubscribe. Is the broker endpoint online?");
				}
				
				_unitOfWork.ProfileRepository.Remove(profile.Id);
				_unitOfWork.Complete();
				return NoContent();
			}
			catch (Exception exception)
			{		
				Log.Error(exception, "Error removing broker subscription");
				return BadRequest("Unable to remove broker subscription");
			}
		}

		[HttpPost]
		[ValidateAntiForgeryToken]
		public IActionResult UpdateGroups([FromBody] BrokerUpdateSubscriptionModel model)
		{
			try
			{
				// Only a single space after each comma is removed, and Trim clears the outer
				// whitespace, so "x, y , z" becomes "x,y ,z". The same normalised string is sent
				// to the broker and then stored.
				model.Groups = model.Groups.Replace(", ",",").Trim();
				var profile = _unitOfWork.ProfileRepository.Read(model.ProfileId);
				if (profile == null)
				{
					return BadRequest("Unknown profile requested for update");
				}

				var endpoint = _unitOfWork.SettingRepository.GetSetting("EndpointId").Value;
				var transfer = new TransferHelper(profile.ProfileIdentifier);
				// The subscribe call is repeated with the new group list. The local Groups value
				// changes only if the broker accepts it.
				var result = transfer.SubscribeToBroker(endpoint, profile.Password.ComputeSha256Hash(), model.Groups.Split(','));

				if (!result)
				{
					return BadRequest("Unable to update subscription");
				}
				
				profile.Groups = model.Groups;

				_unitOfWork.Complete();
				return NoContent();
			}
			catch (Exception exception)
			{	
				Log.Error(exception, "Error updating broker subscription");
				return BadRequest("Error updating broker subscription. Check the broker is online and try again.");
			}
		}
	}
}
