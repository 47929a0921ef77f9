/*
 * Declares settings access by key or by id. GetSettings takes getAllSettings, which is false by
 * default, and each update replaces a setting's value with a new string.
 */
using ELTENOR.Database.Client.Entities;
using System.Collections.Generic;

namespace ELTENOR.DAL.Client.Interface
{
    public interface ISettingRepository
    {
        IEnumerable<Setting> GetSettings(bool getAllSettings = false);

        Setting GetSetting(string key);

        void UpdateSettingById(int id, string newValue);

        Setting GetSettingById(int id);

        void UpdateSetting(string key, string newValue);
    }
}
