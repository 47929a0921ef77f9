/*
 * Declares a read-only listing of all industries.
 */
using ELTENOR.Database.Client.Entities;
using System.Collections.Generic;

namespace ELTENOR.DAL.Client.Interface
{
    public interface IIndustryRepository
    {
        IEnumerable<Industry> GetIndustries();
    }
}
