/*
 * Holds a form's identifiers and derives its relative path from profile name and title.
 */
namespace ELTENOR.Shared.Models
{
    public class AtlasFormModel
    {
        public string ProfileName { get; set; }
        public string FormIdentifier { get; set; }
        public string Title { get; set; }
        public string ProfileIdentifier { get; set; }

        public string Url => GetUrl();

        private string GetUrl()
        {
            // Only spaces change: "My Shop", "Order Form" gives /f/My_Shop/Order_Form.
            var profileName = ProfileName.Replace(" ", "_");
            var title = Title.Replace(" ", "_");

            return $"/f/{profileName}/{title}";
        }
    }
}
