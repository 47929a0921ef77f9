using ELTENOR.Database.Client.Entities;

namespace ELTENOR.DAL.Client.Interface
{
    /// <summary>
    /// Queued messages can be found by file hash plus target profile, or by id.
    /// </summary>
    public interface IQueuedMessageRepository
    {
        void AddQueuedMessage(QueuedMessage queuedMessage);

        void DeleteQueuedMessage(int queuedMessageId);

        QueuedMessage GetQueuedMessage(string fileHash, int profileId);

        QueuedMessage GetQueuedMessage(int queuedMessageId);
    }
}
