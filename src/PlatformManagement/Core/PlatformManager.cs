/*
 * Finds installed platforms by loading each immediate subdirectory of a static, settable library
 * directory with Platform.LoadFrom. Nothing is cached, so every call rescans the disk and reflects
 * the current library directory and files. GetPlatform runs a fresh scan and returns the first
 * platform whose name matches.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PlatformManagement.Core
{
    public class PlatformManager
    {
        /// <summary>
        /// This default sits under the common application data folder; the example and the tests
        /// replace it through the setter before any scan.
        /// </summary>
        private static string _platformLibraryDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Talvavan\Brew MP\Platforms");
        public static string PlatformLibraryDirectory
        {
            get { return _platformLibraryDirectory; }
            set { _platformLibraryDirectory = value; }
        }

        /// <summary>
        /// Gets the platforms installed in the platform library directory.
        /// </summary>
        /// <returns></returns>
        public static Platform[] GetPlatforms()
        {
            List<Platform> platforms = new List<Platform>();
            // A library directory that does not exist gives an empty array, not an exception.
            if (Directory.Exists(_platformLibraryDirectory))
            {
                // Only direct subdirectories are scanned; platforms nested deeper are never found.
                foreach (string subDirectory in Directory.GetDirectories(_platformLibraryDirectory))
                {
                    try
                    {
                        // Folders without platform.xml return null and are skipped.
                        Platform platform = Platform.LoadFrom(subDirectory);
                        if (platform != null)
                        {
                            platforms.Add(platform);
                        }
                    }
                    catch (ApplicationException)
                    {
                    }
                }
            }
            return platforms.ToArray();
        }

        /// <summary>
        /// Get a platform by name.
        /// </summary>
        /// <param name="platformName"></param>
        /// <returns>A platform or null if the platform cannot be located.</returns>
        public static Platform GetPlatform(string platformName)
        {
            foreach (Platform platform in GetPlatforms())
            {
                // The string == comparison is exact and case-sensitive. If two platforms share a
                // name, the one enumerated first by GetDirectories wins.
                if (platform.Name == platformName)
                {
                    return platform;
                }
            }
            return null;
        }
    }
}
