/*
 * Endpoint with a value and a name that holds a list of Alias records, each of which carries an
 * EndpointId.
 */
using System.Collections.Generic;

namespace ELTENOR.Database.Client.Entities
{
    public class Endpoint
    {
        public int Id { get; set; }
        public string Value { get; set; }
        public string Name { get; set; }

        
        public List<Alias> Aliases { get; set; }
   }
}
