/*
 * Declares user storage: create, delete by id, list all, and find one by id or by username.
 */
using ELTENOR.Database.Client.Entities;
using System.Collections.Generic;

namespace ELTENOR.DAL.Client.Interface
{
    public interface IUserRepository
    {
        void Create(User user);

        void Delete(int id);

        User Read(int id);

        IEnumerable<User> Read();

        User Read(string username);
    }
}
