namespace ELTENOR.Models.Api.v1 {
    /// <summary>
    /// Request body for sending a message; fields missing from the body stay null.
    /// </summary>
    public class MessageSendModel {
        public string ProfileIdentifier {
            get;
            set;
        }
        public string FileName {
            get;
            set;
        }
        public string Data {
            get;
            set;
        }
        public MessageSendModel() {
        }
    }
}
