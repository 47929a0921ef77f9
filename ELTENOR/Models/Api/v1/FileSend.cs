namespace ELTENOR.Models.Api.v1
{
    /// <summary>
    /// Request body for sending a file; fields missing from the body stay null.
    /// </summary>
    public class FileSend
    {
        public string ProfileIdentifier { get; set; }
        public string FileName { get; set; }
        public string Data { get; set; }
        public string EncryptionKeyAlias { get; set; }
        public string EncryptionKeyPassword { get; set; }
        public bool AddToAddressBook { get; set; }
    }
}
