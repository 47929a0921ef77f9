using System;
using System.Collections.Generic;
using System.Linq;
using ELTENOR.Database.Client;
using ELTENOR.Database.Client.Entities;
using Newtonsoft.Json;
using RestSharp;
using Serilog;
using ELTENOR.Shared.Models;
using System.Security.Cryptography;
using System.Text;
using System.Linq.Expressions;

namespace ELTENOR.DAL.Client.Interface.Concrete
{
    /// <summary>
    /// This is the repository for CRUD functions relating to forms
    /// </summary>
    public class FormRepository : IFormRepository
    {
        private DatabaseContext dbContext;

        public FormRepository(DatabaseContext dbContext)
        {
            this.dbContext = dbContext;

        }

        /// <summary>
        /// Creates a new record in the Form Local table
        /// </summary>
        /// <param name="form"></param>
        public void Create(Form form)
        {
            dbContext.Forms.Add(form);
        }

        /// <summary>
        /// Retrieves all records from the Form Local table
        /// </summary>
        /// <returns></returns>
        public IEnumerable<Form> Retrieve()
        {
            return dbContext.Forms;
        }

        /// <summary>
        /// Retrieves a single record with the matching parameters
        /// </summary>
        /// <param name="formId"></param>
        /// <returns></returns>
        public Form Retrieve(int formId)
        {
            return dbContext.Forms.SingleOrDefault(m => m.Id.Equals(formId));
        }

        /// <summary>
        /// Retrieves a single published record with the matching parameters
        /// </summary>
        /// <param name="formIdentifier"></param>
        /// <returns></returns>
        public Form Retrieve(string formIdentifier)
        {
            return dbContext.Forms.SingleOrDefault(m => m.Status.Equals("Published", StringComparison.OrdinalIgnoreCase) && m.FormIdentifier.Equals(formIdentifier));
        }

        /// <summary>
        /// Deletes a record matching the specified criteria
        /// </summary>
        /// <param name="formId"></param>
        public void Delete(int formId)
        {
            dbContext.RemoveRange(dbContext.Forms.Where(m => m.Id.Equals(formId)));
        }

        /// <summary>
        /// This function sends all forms with a status of published to central
        /// </summary>
        public void PublishToCentral()
        {
            var client = new RestClient(new Uri(GetCentralEndpoint()));
            var restRequest = new RestRequest("Publish/Forms/", Method.POST);
            bool enabled = Convert.ToBoolean(dbContext.Settings.Single(m => m.Key == "EnablePrivateNetwork").Value);

            if (enabled)
            {
                restRequest.AddHeader("CF-Access-Client-Id", dbContext.Settings.Single(m => m.Key == "ServiceTokenClientId").Value);
                restRequest.AddHeader("CF-Access-Client-Secret", dbContext.Settings.Single(m => m.Key == "ServiceTokenSecret").Value);
            }
            
            var entities = dbContext.Forms.AsEnumerable().Where(m => m.Status.Equals("Published", StringComparison.OrdinalIgnoreCase))
                .Select(m => new
                {
                    FormIdentifier = m.FormIdentifier,
                    Title = m.Title,
                    Definition = m.Definition,
                    SendJSON = m.SendJSON,
                    SendPDF = m.SendPDF,
                    Description = m.Description,
                    PermissionMode = m.PermissionMode,
                    Password = GenerateMD5Hash(m.Password),
                    Tags = m.Tags,
                    FileName = m.FileName,
                    Image = m.Image,
                    CustomStyles = m.CustomStyles
                })
                .ToList();
            restRequest.AddQueryParameter("profileIdentifier", GetProfileIdentifier());
            restRequest.AddJsonBody(JsonConvert.SerializeObject(entities));

            var restResponse = client.Execute(restRequest);

            if (!restResponse.IsSuccessful)
            {
                throw new Exception("Could not publish forms.");
            }
        }

        /// <summary>
        /// This function retrieves all forms available for publishing from Atlas Central
        /// </summary>
        /// <returns>A list of forms available on atlas.</returns>
        public List<AtlasFormModel> GetAvaliableFormsFromCentral(string searchCriteria)
        {
            var client = new RestClient(new Uri(GetCentralEndpoint()));
            var restRequest = new RestRequest("Search/Forms/", Method.POST);
            bool enabled = Convert.ToBoolean(dbContext.Settings.Single(m => m.Key == "EnablePrivateNetwork").Value);

            if (enabled)
            {
                restRequest.AddHeader("CF-Access-Client-Id", dbContext.Settings.Single(m => m.Key == "ServiceTokenClientId").Value);
                restRequest.AddHeader("CF-Access-Client-Secret", dbContext.Settings.Single(m => m.Key == "ServiceTokenSecret").Value);
            }

            var request = new
            {
                ProfileIdentifiers = dbContext.Profiles.Select(m => m.ProfileIdentifier).ToList(),
                SearchCriteria = searchCriteria,
            };

            restRequest.AddJsonBody(JsonConvert.SerializeObject(request));

            var restResponse = client.Execute(restRequest);

            if (!restResponse.IsSuccessful)
            {
                Log.Error("Could not search for forms on Atlas.");
                return null;
            }

            return JsonConvert.DeserializeObject<List<AtlasFormModel>>(restResponse.Content);
        }

        /// <summary>
        ///This function builds the central endpoint from the stored settings
        /// </summary>
        /// <returns></returns>
        private string GetCentralEndpoint()
        {
            string centralServerId = dbContext.Settings.Single(m => m.Key == "CentralServerId").Value;
            string privateDomain = dbContext.Settings.Single(m => m.Key == "PrivateNetworkDomain").Value;
            return "https://" + centralServerId + "." + privateDomain;
        }

        /// <summary>
        /// This function retrieves the endpoint id from the stored settings
        /// </summary>
        /// <returns>Returns endpoint identifier</returns>
        private string GetProfileIdentifier()
        {
            return dbContext.Settings.Single(m => m.Key == "EndpointId").Value;
        }

        /// <summary>
        /// Generates and returns an MD5 hash for the specified input.
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        private static string GenerateMD5Hash(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return null;
            }

            using (var md5Hash = MD5.Create())
            {
                byte[] data = md5Hash.ComputeHash(Encoding.ASCII.GetBytes(input));
                StringBuilder sBuilder = new StringBuilder();

                for (int i = 0; i < data.Length; i++)
                {
                    sBuilder.Append(data[i].ToString("X2"));
                }

                return sBuilder.ToString();
            }
        }
    }
}
