/*
 * Key pair row with Sensitive private and public parts, an alias and optional creation and expiry
 * times; EndpointId is nullable, so a key need not name an endpoint.
 */
using System;

namespace ELTENOR.Database.Client.Entities
{
    public class Key
    {
        public int Id { get; set; }
        
        public int? EndpointId { get; set; }
        [Attributes.Sensitive()]
        public string Private {get; set;}
        [Attributes.Sensitive()]
        public string Public {get; set;}
        public string Alias {get; set;}
        public DateTime? CreatedAt {get; set;}
        public DateTime? ExpiresAt {get; set;}
    }
}
