/*
 * Stages additions and removals of queued messages in the database context and looks them up by id
 * or by file hash plus profile id. Lookups return null when nothing matches, and deleting an
 * unknown id does nothing.
 */
using ELTENOR.Database.Client;
using ELTENOR.Database.Client.Entities;
using System.Linq;

namespace ELTENOR.DAL.Client.Interface.Concrete
{
    public class QueuedMessageRepository : IQueuedMessageRepository
    {
        private readonly DatabaseContext DbContext;

        public QueuedMessageRepository(DatabaseContext databaseContext)
        {
            DbContext = databaseContext;
        }

        public void AddQueuedMessage(QueuedMessage queuedMessage)
        {
            DbContext.QueuedMessages.Add(queuedMessage);
        }

        public void DeleteQueuedMessage(int queuedMessageId)
        {
            DbContext.QueuedMessages.RemoveRange(DbContext.QueuedMessages.Where(m => m.Id == queuedMessageId));
        }

        public QueuedMessage GetQueuedMessage(string fileHash, int profileId)
        {
            // If two rows share the same hash and profile, SingleOrDefault throws
            // InvalidOperationException.
            return DbContext.QueuedMessages.SingleOrDefault(m => m.FileHash == fileHash && m.ProfileId == profileId);
        }

        public QueuedMessage GetQueuedMessage(int queuedMessageId)
        {
            return DbContext.QueuedMessages.SingleOrDefault(m => m.Id == queuedMessageId);
        }
    }
}
