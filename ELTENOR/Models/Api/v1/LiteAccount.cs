namespace ELTENOR.Models.Api.v1
{
    /// <summary>
    /// Request body for adding or updating a lite account.
    /// </summary>
    public class LiteAccount
    {
        public string EmailAddress { get; set; }
        public int TransferLimit { get; set; }
        public string Message { get; set; }
    }
}
