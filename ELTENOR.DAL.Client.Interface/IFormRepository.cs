using ELTENOR.Database.Client.Entities;
using ELTENOR.Shared.Models;
using System.Collections.Generic;

namespace ELTENOR.DAL.Client.Interface
{
    /// <summary>
    /// Stored forms and their publishing to the central server.
    /// </summary>
    public interface IFormRepository
    {
        void Create(Form form);
        IEnumerable<Form> Retrieve();
        Form Retrieve(int formId);
        Form Retrieve(string formIdentifier);
        void Delete(int formId);
        void PublishToCentral();
        List<AtlasFormModel> GetAvaliableFormsFromCentral(string searchCriteria);
    }
}
