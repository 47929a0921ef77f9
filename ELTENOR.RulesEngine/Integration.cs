/*
 * Static helpers expose a small slice of stored configuration and profile data to rules code. Each
 * call builds its own database context and unit of work from a factory given null arguments, reads
 * what it needs, and returns. Nothing is kept between calls apart from AutoMapper's static
 * configuration. Profile lookups return null when the identifier matches no profile, and the path
 * helpers join a stored base directory with the profile's name.
 */
using AutoMapper;
using ELTENOR.DAL.Client.Interface.Concrete;
using static ELTENOR.Database.Client.DatabaseContext;
using ELTENOR.Shared.Automapper;
using ELTENOR.Shared.Models;
using ELTENOR.Shared.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ELTENOR.RulesEngine
{
    public class Integration
    {
        public static Dictionary<string, string> GetSettings()
        {
            var dataContextFactory = new DataContextFactory(null);
            var databaseContext = dataContextFactory.CreateDbContext(null);
            var unitOfWork = new UnitOfWork(databaseContext, null);
            // Only these keys are copied out, so any other stored setting stays hidden from
            // callers, and a listed key missing from the store is simply absent from the result.
            List<string> exposedSettings = new List<string>();
            exposedSettings.Add("FilePickupDirectory");
            exposedSettings.Add("FileDropDirectory");
            exposedSettings.Add("EndpointId");
            // ToDictionary throws if the repository yields the same key twice.
            return unitOfWork.SettingRepository.GetSettings(false).Where(m => exposedSettings.Contains(m.Key)).ToDictionary(y => y.Key, y => y.Value);
        }

        public static BriefProfile AddressBookSearch(string profileIdentifier)
        {
            var dataContextFactory = new DataContextFactory(null);
            var databaseContext = dataContextFactory.CreateDbContext(null);
            var unitOfWork = new UnitOfWork(databaseContext, null);
            var profile = unitOfWork.ProfileRepository.GetProfileByIdentifier(profileIdentifier);
            if (profile == null)
            {
                return null;
            }
            // Reset clears the process-wide static Mapper configuration before reinitialising it,
            // so every call rebuilds the maps and replaces whatever configuration other code had
            // set.
            Mapper.Reset();
            Mapper.Initialize(cfg =>
            {
                cfg.AddProfile(new AutoMapperProfileConfiguration());
                cfg.CreateMap<AutoMapper.Profile, BriefProfile>();
            });
            return Mapper.Map<BriefProfile>(profile);
        }

        public static string GetDropPathForProfile(string profileIdentifier)
        {
            var dataContextFactory = new DataContextFactory(null);
            var databaseContext = dataContextFactory.CreateDbContext(null);
            var unitOfWork = new UnitOfWork(databaseContext, null);
            var profile = unitOfWork.ProfileRepository.GetProfileByIdentifier(profileIdentifier);
            if (profile == null)
            {
                return null;
            }
            var dropSetting = unitOfWork.SettingRepository.GetSetting("FileDropDirectory");
            // For example, a drop directory of /data/drop and a profile name of Alpha give
            // /data/drop/Alpha.
            return Path.Combine(dropSetting.Value, profile.ProfileName);
        }

        public static string GetPickupPathForProfile(string profileIdentifier)
        {
            var dataContextFactory = new DataContextFactory(null);
            var databaseContext = dataContextFactory.CreateDbContext(null);
            var unitOfWork = new UnitOfWork(databaseContext, null);
            var profile = unitOfWork.ProfileRepository.GetProfileByIdentifier(profileIdentifier);
            if (profile == null)
            {
                return null;
            }
            var pickupSetting = unitOfWork.SettingRepository.GetSetting("FilePickupDirectory");
            return Path.Combine(pickupSetting.Value, profile.ProfileName);
        }
    }
}
