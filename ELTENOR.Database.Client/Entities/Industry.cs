/*
 * Lookup row pairing an Id with an industry name.
 */
namespace ELTENOR.Database.Client.Entities
{
    public class Industry
    {
        public int Id { get; set; }
        public string IndustryName { get; set; }
    }
}
