using ELTENOR.Shared.Models;

namespace ELTENOR.Automapper
{
    /// <summary>
    /// The web application's maps, from stored profiles to the brief profile.
    /// </summary>
    public class AutoMapperProfileConfiguration : AutoMapper.Profile
    {
        public AutoMapperProfileConfiguration()
        {
            CreateMap<Database.Client.Entities.Profile, BriefProfile>();
        }
    }
}
