/*
 * Login session with a Sensitive token, a user id, start and expiry times, a LoggedOut flag, and
 * Sensitive auth provider and IP address.
 */
using ELTENOR.Database.Client.Entities;
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace ELTENOR.Database.Client.Entities
{
    public class Session
    {
        public int Id { get; set; }
        [Attributes.Sensitive()]
        public string SessionToken { get; set; }
        /// <summary>
        /// The data annotations ForeignKey attribute names User for this id.
        /// </summary>
        [ForeignKey("User")]
        public int UserId { get; set; }
        public DateTime SessionStarted { get; set; }
        public DateTime SessionExpires { get; set; }
        public bool LoggedOut { get; set; }
        [Attributes.Sensitive()]
        public string AuthProvider { get; set; }
        
        [Attributes.Sensitive()]
        public string IPAddress { get; set; }
    }
}
