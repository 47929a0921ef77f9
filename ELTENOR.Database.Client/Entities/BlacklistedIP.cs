/*
 * Tracks an IP address with its attempt count and last attempt time; BlockedUntil is nullable, so
 * a row can exist with no block time.
 */
using System;

namespace ELTENOR.Database.Client.Entities
{
    public class BlacklistedIP
    {
        public int Id { get; set; }
        [Attributes.Sensitive()]
        public string IPAddress { get; set; }
        public int Attempts { get; set; }
        public DateTime LastAttempt { get; set; }
        public DateTime? BlockedUntil { get; set; }
    }
}
