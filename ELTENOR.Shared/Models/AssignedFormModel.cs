namespace ELTENOR.Shared.Models
{
    /// <summary>
    /// A form assigned to a lite account.
    /// </summary>
    public class AssignedFormModel
    {
        public int LiteAccountFormId { get; set; }
        public int FormId { get; set; }
        public string Title { get; set; }
        public string FormIdentifier { get; set; }
    }
}
