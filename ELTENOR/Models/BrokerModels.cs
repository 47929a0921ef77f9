/*
 * Request bodies for subscribing a profile, by identifier and password, to groups, and for
 * changing the groups of a profile given by its numeric id.
 */
namespace ELTENOR.Models
{
    public class BrokerSubscribeModel
    {
        public string ProfileIdentifier { get; set; }
        public string Password { get; set; }
        public string Groups { get; set; }
    }

    public class BrokerUpdateSubscriptionModel
    {
        public int ProfileId { get; set; }
        public string Groups { get; set; }
    }
}
