/*
 * Profile of a party with legal and trading names, main contact details, office data, an industry
 * id and a list of endpoints; the main contact's name, email and mobile number are Sensitive.
 */
using ELTENOR.Database.Client.Attributes;
using System;
using System.Collections.Generic;



namespace ELTENOR.Database.Client.Entities
{
    public class Profile
    {
        public int Id { get; set; }
        public bool IsMyProfile {get; set;}
        public bool HideInPublicAddressBook { get; set; }
        public string ProfileIdentifier {get; set;}
        public string LegalName {get; set;}
        public string TradingName {get; set;}
        
        [Attributes.Sensitive()]
        public string MainContactFirstName {get; set;}
        [Attributes.Sensitive()]
        public string MainContactLastName {get; set;}
        [Attributes.Sensitive()]
        public string MainContactEmailAddress {get; set;}
        /// <summary>
        /// Same attribute as the others, named through the Attributes using directive.
        /// </summary>
        [Sensitive()]
        public string MainContactMobileNumber {get; set;}
        public string Logo {get; set;}
        public string Description {get; set;}
        public string Address {get; set;}
        public string PhoneOffice {get; set;}
        public string EmailOffice {get; set;}
        public int IndustryId {get; set;}
        public List<Endpoint> Endpoints {get; set;}
        /// <summary>
        /// Display name: TradingName when it is neither null nor empty, otherwise LegalName, which
        /// may itself be null; for example TradingName "" with LegalName "LN" gives "LN".
        /// </summary>
        public string ProfileName
        {
            get
            {
                if (!String.IsNullOrEmpty(TradingName))
                    return TradingName;
                else
                    return LegalName;
            }
        }
        
        public bool RemoveOnSendComplete {get; set;}

        public bool IsBroker { get; set; } = false;

        /// <summary>
        /// Unlike the other Sensitive members, this one passes an explicit encryptionKey argument
        /// to the attribute.
        /// </summary>
        [Attributes.Sensitive("COLUMN_ENCRYPTION_KEY_PLACEHOLDER")]
        public string Password { get; set; }

        public string Groups { get; set; }
    }
}
