/*
 * Form definition keyed by FormIdentifier, with title, description, definition text, status, a
 * file name and flags for sending as JSON or PDF.
 */
namespace ELTENOR.Database.Client.Entities
{
    public class Form
    {
        public int Id { get; set; }
        public string FormIdentifier { get; set; }
        public string Title {get; set;}

        public string Description {get; set;}
        public string Definition {get; set;}
        public string Status {get; set;}
        public bool SendJSON {get; set;}
        public bool SendPDF { get; set; }
        public string? PermissionMode { get; set; }
        /// <summary>
        /// Only Password is marked Sensitive here; the other nullable fields, such as
        /// PermissionMode and Tags, are plain text.
        /// </summary>
        [Attributes.Sensitive()]
        public string? Password { get; set; }
        public string? Tags { get; set; }
        public string FileName { get; set; }
        public string? Image { get; set; }
        public string? CustomStyles { get; set; }
    }
}
