namespace ELTENOR.Automapper
{
    /// <summary>
    /// The web application's maps: those of the shared profile (stored profile to brief profile).
    /// </summary>
    public class AutoMapperProfileConfiguration : Shared.Automapper.AutoMapperProfileConfiguration
    {
    }
}
