/*
 * Key-value metadata entry with an identifier type and identifier, a recipient identifier and an
 * optional link to a transacted message.
 */
namespace ELTENOR.Database.Client.Entities
{
    public class TransactedMessageMetadata
    {
        public int Id { get; set; }
        public string IdentifierType { get; set; }
        public string Identifier { get; set; }
        public int? TransactedMessageId { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
        public string RecipientIdentifier { get; set; }
    }
}
