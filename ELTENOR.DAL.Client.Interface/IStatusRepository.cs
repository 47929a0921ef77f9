/*
 * Declares lookup of a status by its id or by its value.
 */
using ELTENOR.Database.Client.Entities;

namespace ELTENOR.DAL.Client.Interface
{
    public interface IStatusRepository
    {
        Status Get(int statusId);

        Status Get(string value);
    }
}
