/*
 * Lookup row pairing an Id with a status value.
 */
namespace ELTENOR.Database.Client.Entities
{
    public class Status
    {
        public int Id { get; set; }
        public string Value { get; set; }
    }
}
