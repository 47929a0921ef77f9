/*
 * Declares storage for delayed calls: list them all, add one, and delete one by its id.
 */
using ELTENOR.Database.Client.Entities;
using System.Collections.Generic;

namespace ELTENOR.DAL.Client.Interface
{
    public interface IAtlasDelayedCallRepository
    {
        IEnumerable<AtlasDelayedCall> Get();

        void Add(AtlasDelayedCall atlasDelayedCall);

        void Delete(int atlasDelayedCallId);
    }
}
