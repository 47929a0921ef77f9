/*
 * Reads and updates key/value settings held in the shared context, with a filter for the ones
 * flagged for display.
 */
using ELTENOR.Database.Client;
using ELTENOR.Database.Client.Entities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ELTENOR.DAL.Client.Interface.Concrete
{
    public class SettingRepository : ISettingRepository
    {
        private readonly DatabaseContext DbContext;

        public SettingRepository(DatabaseContext databaseContext)
        {
            DbContext = databaseContext;
        }

        /// <summary>
        /// By default only settings with ShowInUI set are returned. Passing true returns the whole
        /// table. Both are deferred queries.
        /// </summary>
        public IEnumerable<Setting> GetSettings(bool getAllSettings = false)
        {
            if (getAllSettings)
            {
                return DbContext.Settings;
            }
            
            return DbContext.Settings.Where(m => m.ShowInUI);
        }
        
        public Setting GetSettingById(int id)
        {
            return DbContext.Settings.Single(m => m.Id == id);
        }

        public Setting GetSetting(string key)
        {
            return DbContext.Settings.Single(m => m.Key == key);
        }

        public void UpdateSettingById(int id, string newValue)
        {
            // Single throws when the id is absent, so no setting is ever created here. The new
            // value lands on the tracked entity and is written only when the context is saved.
            DbContext.Settings.Single(m => m.Id == id).Value = newValue;
        }
        
        public void UpdateSetting(string key, string newValue)
        {
            DbContext.Settings.Single(m => m.Key == key).Value = newValue;
        }
    }
}
