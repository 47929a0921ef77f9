/*
 * Reports the platform through RuntimeInformation: the OS description text, and checks for Linux,
 * macOS and ARM processors.
 */
using System.Runtime.InteropServices;

namespace ELTENOR.Launcher.Core
{
    /// <summary>
    /// The operating system and processor the launcher runs on.
    /// </summary>
    public class AppEnvironment
    {
        public string OperatingSystem => RuntimeInformation.OSDescription;

        public bool IsLinux()
        {
            return RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
        }

        public bool IsMacOS()
        {
            return RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
        }

        public bool IsARM()
        {
            // Counts both 32-bit and 64-bit ARM; any other architecture returns false.
            return RuntimeInformation.OSArchitecture == Architecture.Arm || RuntimeInformation.OSArchitecture == Architecture.Arm64;
        }
    }
}
