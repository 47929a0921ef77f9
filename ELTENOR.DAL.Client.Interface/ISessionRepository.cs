/*
 * Declares session storage: create a session, find one by id or session token, list them all, and
 * delete every session of one user.
 */
using ELTENOR.Database.Client.Entities;
using System.Collections.Generic;

namespace ELTENOR.DAL.Client.Interface
{
    public interface ISessionRepository
    {
        void Create(Session session);

        void DeleteAllForUser(int userId);

        IEnumerable<Session> Read();

        Session Read(int id);

        Session Read(string sessionToken);
    }
}
