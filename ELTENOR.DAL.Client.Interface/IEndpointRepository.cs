/*
 * Declares endpoint storage: maps endpoint names to identifiers and back, lists endpoints, adds
 * them, removes them by id, and returns the central endpoint as a string.
 */
using ELTENOR.Database.Client.Entities;
using System.Collections.Generic;

namespace ELTENOR.DAL.Client.Interface
{
    public interface IEndpointRepository
    {
        string GetEndpointIdentifierFromEndpointName(string endpointName);

        string GetEndpointNameFromEndpointIdentifier(string endpointIdentifier);

        IEnumerable<Endpoint> GetEndpoints();

        void Add(Endpoint endpoint);

        string GetCentralEndpoint();

        void Remove(int id);
    }
}
