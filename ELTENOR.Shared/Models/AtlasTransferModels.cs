using System;

namespace ELTENOR.Shared.Models
{
    /// <summary>
    /// A transfer reported to the central server as it starts.
    /// </summary>
    public class AtlasBeginTransferModel
    {
        public string Sender { get; set; }
        public string Receiver { get; set; }
        public string FileName { get; set; }
        public long FileSize { get; set; }
        public string FileHash { get; set; }
        public DateTime StartedAt { get; set; }
    }

    /// <summary>
    /// A transfer reported to the central server as it ends.
    /// </summary>
    public class AtlasEndTransferModel
    {
        public string Sender { get; set; }
        public string Receiver { get; set; }
        public string FileHash { get; set; }
        public bool Successful { get; set; }
        public DateTime CompletedAt { get; set; }
    }
}
