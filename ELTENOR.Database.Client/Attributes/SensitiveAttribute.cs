/*
 * Marks a member as sensitive, holding an optional column encryption key and a flag asking for
 * predictable salt and IV; a target can carry only one.
 */
using System;

namespace ELTENOR.Database.Client.Attributes
{
    [AttributeUsage(AttributeTargets.All, Inherited = true, AllowMultiple = false)]
    class SensitiveAttribute : Attribute
    {
        public string EncryptionKey;
        public bool UsePredictableKey;

        public SensitiveAttribute(string encryptionKey = "", bool usePredictableKey = false)
        {
            EncryptionKey = encryptionKey;
            UsePredictableKey = usePredictableKey;
        }
    }
}
