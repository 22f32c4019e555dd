/*
 * Finds device profiles in a shared library folder under the common application data folder and in
 * each installed platform's profiles folder, opening each file with DeviceProfile.Open. The
 * parameterless GetProfiles combines both sources. GetProfile looks up a profile by display name
 * and otherwise treats the argument as a folder from which to load a profile file. Nothing is
 * cached, so every call rescans the disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.XPath;

namespace ProfileManagement.Core
{
    public class ProfileManager
    {
        /// <summary>
        /// This can be reassigned, and later calls use the new value; a folder that does not exist
        /// simply yields no library profiles.
        /// </summary>
        private static string _profileLibraryDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Talvavan\Brew MP\Device Profile Library");
        public static string ProfileLibraryDirectory 
        { 
            get { return _profileLibraryDirectory; }
            set { _profileLibraryDirectory = value; }
        }

        public static DeviceProfile[] GetProfiles ( )
        {
            List<DeviceProfile> deviceProfiles = new List<DeviceProfile>();
            if (Directory.Exists(_profileLibraryDirectory))
            {
                // Library profiles come first and keep a null ParentPlatform, so Delete accepts
                // them, unlike platform profiles.
                deviceProfiles.AddRange ( GetProfiles(_profileLibraryDirectory));
            }
            foreach (PlatformManagement.Core.Platform platform in PlatformManagement.Core.PlatformManager.GetPlatforms())
            {
                deviceProfiles.AddRange(GetProfiles(platform));
            }
            return deviceProfiles.ToArray();
        }

        /// <summary>
        /// Gets the device profiles from a specified platform.
        /// </summary>
        /// <param name="platform"></param>
        /// <returns></returns>
        public static DeviceProfile[] GetProfiles(PlatformManagement.Core.Platform platform)
        {

            List<DeviceProfile> deviceProfiles = new List<DeviceProfile>();
            string profilePath = string.Empty;
            XPathNavigator platformNavigator = platform.XPathNavigator;
            if ( null != platformNavigator )
            {
                // "//" finds a ProfilesDirectory element anywhere in the platform document, and
                // only the first is used. A relative value is resolved by Directory.Exists against
                // the current directory.
                XPathNavigator profilesDirectoryNavigator = platformNavigator.SelectSingleNode("//ProfilesDirectory");
                if (null != profilesDirectoryNavigator)
                {
                    profilePath = profilesDirectoryNavigator.Value;
                }
            }

            if (string.IsNullOrEmpty(profilePath))
            {
                // Used when the element is missing or empty, giving "<platform dir>\profiles".
                profilePath = Path.Combine(platform.DirectoryPath, "profiles");
            }
            if (Directory.Exists(profilePath))
            {
                deviceProfiles.AddRange(GetProfiles(profilePath));
            }

            //Assign parentplatform to all profiles belonging to that platform
            foreach (DeviceProfile deviceProfile in deviceProfiles)
            {
                // Set after opening, so Name then shows the platform's Name and Delete refuses
                // these profiles.
                deviceProfile.ParentPlatform = platform;
            }
            return deviceProfiles.ToArray();
        }

        /// <summary>
        /// Get all profiles from a specified directory.
        /// </summary>
        /// <param name="directory"></param>
        /// <returns></returns>
        public static DeviceProfile[] GetProfiles ( string directory )
        {
            List<DeviceProfile> profileList = new List<DeviceProfile>();
            
            if (Directory.Exists(directory))
            {
                // Only immediate subdirectories are searched, so <dir>\Phone\phone.profile.xml is
                // found but <dir>\phone.profile.xml and deeper files are not.
                foreach (string subDirectory in Directory.GetDirectories(directory))
                {
                    string searchPattern = string.Format("*{0}", DeviceProfile.ProfileIdentifier);
                    string[] profileFilePaths = Directory.GetFiles(subDirectory, searchPattern);

                    foreach (string file in profileFilePaths)
                    {
                        // Invalid profiles are skipped silently, but only ApplicationException is
                        // caught, so other errors such as access failures propagate.
                        try
                        {
                            DeviceProfile profile = DeviceProfile.Open(file);
                            profileList.Add(profile);
                        }
                        catch (ApplicationException)
                        {
                        }
                    }
                }
            }
            return profileList.ToArray();
        }

        /// <summary>
        /// Get a profile by name.  The profile name may be the name of a profile or a path to the xml profile file.
        /// </summary>
        /// <param name="profileName">Name of a profile, or path to profile file.</param>
        /// <returns>A profile or null if the profile cannot be located.</returns>
        public static DeviceProfile GetProfile ( string profileName )
        {
            DeviceProfile profile = null;
            foreach ( DeviceProfile deviceProfile in GetProfiles ( ) )
            {
                // The comparison uses the decorated Name, so "Phone (SDK)" matches while "Phone"
                // does not. It is exact and case-sensitive, and the first match in
                // library-then-platform order wins.
                if ( deviceProfile.Name == profileName )
                {
                    profile = deviceProfile;
                    break;
                }
            }
            // File path
            if ( profile == null )
            {
                string profileDir;
                // The argument is treated as a folder, and a relative one is taken from the
                // current directory. A path to the profile file itself fails Directory.Exists and
                // yields null.
                if ( Path.IsPathRooted ( profileName ) )
                {
                    profileDir = profileName;
                }
                else
                {
                    profileDir = Path.Combine ( Directory.GetCurrentDirectory ( ), profileName );
                }
                
                if (Directory.Exists(profileDir))
                {
                    String[] files = Directory.GetFiles(profileDir, "*" + DeviceProfile.ProfileIdentifier);
                    // The first matching file is used. Errors from Open propagate here, and the
                    // returned profile has no ParentPlatform.
                    if (files != null && files.Length >= 1)
                        profile = DeviceProfile.Open ( files[0] );
                }
            }
            return profile;
        }
    }
}
