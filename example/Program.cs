/*
 * Points the profile and platform managers at the two library directories given on the command
 * line. It then lists every profile along with the platforms and platform files it lacks. With
 * three more arguments, it also copies one profile's platform files into a target directory and a
 * file-system root directory. The platform name-to-directory map is built once and used for both
 * the report and the copy. Any ApplicationException thrown inside the try block is printed and
 * ends the run with exit code 1.
 */
using System;
using System.Collections.Generic;
using PlatformManagement.Core;
using ProfileManagement.Core;

namespace ProfileManagement.Example
{
    class Program
    {
        static int Main(string[] args)
        {
            // Two arguments run only the report. Five arguments add PROFILE, TARGET_DIR and
            // FS_ROOT_DIR for a copy. Any other count prints the usage line and exits with 1.
            if (args.Length != 2 && args.Length != 5)
            {
                Console.WriteLine("Usage: dotnet run --project example -- LIBRARY_DIR PLATFORMS_DIR [PROFILE TARGET_DIR FS_ROOT_DIR]");
                return 1;
            }
            // Both static directories must be set before GetPlatforms or GetProfiles is called,
            // because those calls read them.
            ProfileManager.ProfileLibraryDirectory = args[0];
            PlatformManager.PlatformLibraryDirectory = args[1];

            Dictionary<string, string> platforms = new Dictionary<string, string>();
            foreach (Platform platform in PlatformManager.GetPlatforms())
            {
                // The indexer is used rather than Add, so when two platforms report the same name
                // the later one silently replaces the earlier one instead of throwing.
                platforms[platform.Name] = platform.DirectoryPath;
            }

            try
            {
                foreach (DeviceProfile profile in ProfileManager.GetProfiles())
                {
                    Console.WriteLine(profile.Name);
                    List<string> missingPlatforms = new List<string>();
                    Dictionary<string, List<string>> missingSources = new Dictionary<string, List<string>>();
                    // Both collections are filled by the call and read only after it returns.
                    profile.IdentifyMissingSources(platforms, ref missingPlatforms, ref missingSources);
                    foreach (string platformName in missingPlatforms)
                    {
                        Console.WriteLine("  missing platform: {0}", platformName);
                    }
                    foreach (KeyValuePair<string, List<string>> sources in missingSources)
                    {
                        Console.WriteLine("  missing from {0}: {1}", sources.Key, String.Join(", ", sources.Value));
                    }
                }

                if (args.Length == 5)
                {
                    // As the tests show, GetProfile matches either a full profile name or a
                    // profile folder path, and returns null when nothing matches.
                    DeviceProfile profile = ProfileManager.GetProfile(args[2]);
                    if (profile == null)
                    {
                        Console.WriteLine("Profile \"{0}\" not found.", args[2]);
                        return 1;
                    }
                    // The handler is attached before the copy starts so each progress message is
                    // printed as the copy runs.
                    profile.CopyPlatformFilesProgress += (sender, e) => Console.WriteLine(e.Message);
                    string[] usedPlatforms = profile.CopyPlatformFiles(platforms, args[3], args[4]);
                    Console.WriteLine("Platforms used: {0}", String.Join(", ", usedPlatforms));
                }
            }
            catch (ApplicationException ex)
            {
                // Only ApplicationException is caught here; any other exception type propagates
                // out of Main.
                Console.WriteLine(ex.Message);
                return 1;
            }
            return 0;
        }
    }
}
