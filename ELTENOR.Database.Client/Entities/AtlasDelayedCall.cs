/*
 * Record of a deferred call, holding its creation time plus a call name and call data, both marked
 * Sensitive.
 */
using System;

namespace ELTENOR.Database.Client.Entities
{
    public class AtlasDelayedCall
    {
        public int Id { get; set; }
        public DateTime CreatedDate { get; set; }
        [Attributes.Sensitive()]
        public string CallName { get; set; }
        [Attributes.Sensitive()]
        public string CallData { get; set; }
    }
}
