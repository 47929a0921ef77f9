/*
 * Join row linking one LiteAccount to one Form by their ids.
 */
namespace ELTENOR.Database.Client.Entities
{
    public class LiteAccountForm
    {
        public int Id { get; set; }
        public int LiteAccountId { get; set; }
        public int FormId { get; set; }
    }
}
