using ELTENOR.Shared.Models;

namespace ELTENOR.Shared.Automapper
{
    /// <summary>
    /// Maps stored profiles to the brief profile that rules and the central server use.
    /// </summary>
    public class AutoMapperProfileConfiguration : AutoMapper.Profile
    {
        public AutoMapperProfileConfiguration()
        {
            CreateMap<Database.Client.Entities.Profile, BriefProfile>();
        }
    }
}
