/*
 * Maps endpoint names to their identifier values and back using Endpoint rows, and builds the
 * central server URL from two settings rows. Add and Remove only stage changes on the shared
 * context.
 */
using ELTENOR.Database.Client;
using ELTENOR.Database.Client.Entities;
using System.Collections.Generic;
using System.Linq;

namespace ELTENOR.DAL.Client.Interface.Concrete
{
	public class EndpointRepository : IEndpointRepository
	{
		private readonly DatabaseContext dbContext;

		public EndpointRepository(DatabaseContext dbContext)
		{
			this.dbContext = dbContext;
		}

		public void Add(Endpoint endpoint)
		{
			dbContext.Endpoints.Add(endpoint);
		}

		public IEnumerable<Endpoint> GetEndpoints()
		{
			return dbContext.Endpoints;
		}

		public string GetEndpointIdentifierFromEndpointName(string endpointName)
		{
			// Returns null when no endpoint has this name, as the reverse lookup below does.
			return dbContext.Endpoints.FirstOrDefault(m => m.Name == endpointName)?.Value;
		}

		public string GetEndpointNameFromEndpointIdentifier(string endpointIdentifier)
		{
			// Identifier matching ignores case, while the name lookup in the other direction is
			// exact, so "ABC" finds an endpoint whose Value is "abc".
			var endpoint = dbContext.Endpoints.FirstOrDefault(m => m.Value.Equals(endpointIdentifier, System.StringComparison.OrdinalIgnoreCase));

			if (endpoint == null) return null;

			return endpoint.Name;
		}

		public string GetCentralEndpoint()
		{
			return "https://" + dbContext.Settings.Single(m => m.Key == "CentralServerId").Value + "." + dbContext.Settings.Single(m => m.Key == "PrivateNetworkDomain").Value;
		}

		/// <summary>
		/// An unknown id removes nothing instead of throwing.
		/// </summary>
		public void Remove(int id)
		{
			dbContext.Endpoints.RemoveRange(dbContext.Endpoints.Where(m => m.Id == id));
		}
	}
}
