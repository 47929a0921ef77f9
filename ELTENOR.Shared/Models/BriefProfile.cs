namespace ELTENOR.Shared.Models
{
    /// <summary>
    /// The public part of a profile, as the central server and the address book give it.
    /// </summary>
    public class BriefProfile
    {
        public string ProfileIdentifier { get; set; }
        public string LegalName { get; set; }
        public string TradingName { get; set; }
        public string Logo { get; set; }
        public string Address { get; set; }
        public string Description { get; set; }
        public string EmailOffice { get; set; }
        public string PhoneOffice { get; set; }
    }
}
