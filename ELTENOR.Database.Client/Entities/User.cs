/*
 * User account with a username and Sensitive password hash, salt, first and last name and user
 * type; the attribute is named through the using directive.
 */
using ELTENOR.Database.Client.Attributes;

namespace ELTENOR.Database.Client.Entities
{
    public class User
    {
        public int Id { get; set; }
        public string Username { get; set; }
        [Sensitive()]
        public string PasswordHash { get; set; }
        [Sensitive()]
        public string PasswordSalt { get; set; }
        [Sensitive()]
        public string FirstName { get; set; }
        [Sensitive()]
        public string LastName { get; set; }
        [Sensitive()]
        public string UserType { get; set; }
    }
}
