/*
 * Alias record tied to an endpoint through EndpointId; its Value and Description carry the
 * Sensitive marker.
 */
namespace ELTENOR.Database.Client.Entities
{
    public class Alias
    {
        public int Id { get; set; }
        public int EndpointId { get; set; }
        [Attributes.Sensitive()]
        public string Value { get; set; }
        [Attributes.Sensitive()]
        public string Description { get; set; }
    }
}
