/*
 * Key-value setting with a default value and flags named for reset, UI display and editing, and
 * applying the default at start.
 */
namespace ELTENOR.Database.Client.Entities
{
    public class Setting
    {
        public int Id { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
        public string DefaultValue { get; set; }
        public bool CanResetToDefault { get; set; }
        public bool OverrideDefaultOnStart { get; set; }
        public bool ShowInUI { get; set; }
        public bool AllowEditInUI { get; set; }
        public bool EnforceDefaultOnStart { get; set; }
    }
}
