/*
 * Configuration hook called at startup before the run mode is chosen; its body is empty.
 */
namespace ELTENOR.Launcher.Windows
{
    public class Startup
    {
        public static void ConfigureServices()
        {
        }
    }
}
