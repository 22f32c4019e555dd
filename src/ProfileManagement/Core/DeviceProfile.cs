/*
 * Represents one device profile read from a .profile.xml file. Open validates the XML and captures
 * the SWF, target DLL, icon, device settings, platform copy directives and empty directories to
 * create. Paths from the file are kept relative and resolved against the profile file's folder on
 * each access. Copy duplicates the profile into a new folder and reopens the result.
 * IdentifyMissingSources and CopyPlatformFiles look up each directive's platform in a
 * caller-supplied name-to-directory map, falling back to a "<name> PRO" entry. Copy progress and
 * deletion are reported through events whose handlers can cancel the work.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Common.FileSystemUtilities;
using PlatformManagement.Core;

namespace ProfileManagement.Core
{
    public class DeviceProfile
    {
        /// <summary>
        /// Raised before scanning each directive and before each file copy; a handler may set
        /// Cancel on the args to stop the copy loop.
        /// </summary>
        public event ProgressMessageEventHandler CopyPlatformFilesProgress;
        public event DeletingProfileEventHandler DeletingProfile;

        private string _filePath;
        private string _name;
        private string _swfName;
        private List<PlatformCopyDirective> _platformCopyDirectives = new List<PlatformCopyDirective>();
        private List<string> _emptyDirectories = new List<string>();
        /// <summary>
        /// Open never sets this; it is assigned through ParentPlatform or UpdatePlatformName, and a
        /// non-null value makes Delete refuse.
        /// </summary>
        private Platform _parentPlatform = null;
        private string _targetDllPath;
        private string _iconPath;
        private XmlNode _deviceSettings;
        /// <summary>
        /// Comes from the first Platform directive's source attribute, or from the resolved
        /// platform's name when that source is {PROFILE}; it is shown in Name only when
        /// ParentPlatform is null.
        /// </summary>
        private String _platformName;

        /// <summary>
        /// Suffix used both to find profile files and to strip from file names when building
        /// default names.
        /// </summary>
        public static String ProfileIdentifier { get { return ".profile.xml"; } }

        public string Name
        {
            get
            {
                // The display name always carries a platform suffix. For example, _name "Phone"
                // with a parent platform named "SDK" gives "Phone (SDK)". Without a parent the
                // stored PlatformName is used, and a null one yields "Phone ()".
                string name = _name;
                if ( ParentPlatform != null )
                    name = String.Format ( "{0} ({1})", _name, ParentPlatform.Name );
                else
                    name = String.Format ( "{0} ({1})", _name, PlatformName );
                return name;
            }
        }

        /// <summary>
        /// The Platform that defines the profile.
        /// </summary>
        public Platform ParentPlatform
        {
            get { return _parentPlatform; }
            set { _parentPlatform = value; }
        }

        /// <summary>
        /// Name of the Platform that defines this profile.
        /// </summary>
        public String PlatformName
        {
            get { return _platformName; }
            set { _platformName = value; }
        }

        /// <summary>
        /// Updates to a newly specified platform name.
        /// </summary>
        /// <param name="platformName">The new platform name.</param>
        public void UpdatePlatformName(String platformName)
        {
            // Nothing changes when the name is the same. Otherwise the parent is re-resolved
            // through PlatformManager and only the first copy directive is renamed; later
            // directives keep their old platform names.
            if (platformName != _platformName)
            {
                _platformName = platformName;
                _parentPlatform = PlatformManager.GetPlatform(_platformName);
                if (_platformCopyDirectives.Count > 0)
                {
                    _platformCopyDirectives[0].PlatformName = platformName;
                }
            }
        }

        public string FilePath 
        {
            get { return _filePath ; }
        }

        public string SwfFilePath
        {
            // Resolved against the folder holding the profile file: "C:\lib\Phone\x.profile.xml"
            // with SwfFile "app.swf" gives "C:\lib\Phone\app.swf".
            get { return Path.Combine(Path.GetDirectoryName(_filePath), _swfName); }
        }

        public string TargetDllPath
        {
            get { return Path.Combine(Path.GetDirectoryName(_filePath), _targetDllPath); }
        }

        public string IconPath
        {
            get 
            {
                // Icon is optional in the XML, so this returns null when it is absent instead of
                // combining a null path.
                if (_iconPath != null)
                {
                    return Path.Combine(Path.GetDirectoryName(_filePath), _iconPath);
                }
                return null;
            }
        }

        public XmlNode DeviceSettings
        {
            // Returns the live DeviceSettings node of the loaded document, which GetDeviceSetting
            // queries.
            get { return _deviceSettings; }
        }

        /// <summary>
        /// Instances come only from Open, which fills the fields after validating the XML.
        /// </summary>
        private DeviceProfile()
        {
            
        }

        /// <summary>
        /// Open an existing device profile file.
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static DeviceProfile Open(string filePath)
        {
            FileInfo fileInfo = new FileInfo(filePath);
            if (!fileInfo.Exists)
            {
                throw new ApplicationException(String.Format("Profile \"{0}\" does not exist.", fileInfo.Name));
            }

            XmlDocument xmlDoc = new XmlDocument();
            try
            {
                xmlDoc.Load(fileInfo.FullName);
            }
            catch
            {
                // Any load failure, including malformed XML, becomes an ApplicationException
                // without the inner exception; ProfileManager.GetProfiles relies on that type to
                // skip bad files.
                throw new ApplicationException(String.Format("Error loading {0}.", fileInfo.FullName));
            }

            // Verify required nodes.
            XmlNode swfFile = xmlDoc.DocumentElement.SelectSingleNode("SwfFile");
            // SwfFile, TargetDll, DeviceSettings and PlatformFiles are required and are checked in
            // this order; Icon and CreateDirectory are optional.
            if (swfFile == null)
            {
                throw new ApplicationException(@"Missing ""SwfFile"" node.");
            }

            XmlNode targetDll = xmlDoc.DocumentElement.SelectSingleNode("TargetDll");
            if (targetDll == null)
            {
                throw new ApplicationException(@"Missing ""TargetDll"" node.");
            }

            XmlNode icon = xmlDoc.DocumentElement.SelectSingleNode("Icon");

            XmlNode deviceSettings = xmlDoc.DocumentElement.SelectSingleNode("DeviceSettings");
            if (deviceSettings == null)
            {
                throw new ApplicationException(@"Missing ""DeviceSettings"" node.");
            }

            XmlNode platformFiles = xmlDoc.DocumentElement.SelectSingleNode("PlatformFiles");
            if (platformFiles == null)
            {
                throw new ApplicationException(@"Missing ""PlatformFiles"" node.");
            }

            XmlNode createDirectory = xmlDoc.DocumentElement.SelectSingleNode("CreateDirectory");

            // Name can be missing, will default to using the name of the file.
            string name = string.Empty;
            XmlNode nameNode = xmlDoc.DocumentElement.SelectSingleNode("Name");
            if (nameNode != null)
            {
                name = nameNode.InnerText;
            }

            // populate the profile object.
            DeviceProfile profile = new DeviceProfile();
            profile._name = name;
            // A missing or empty Name falls back to the file name, so "phone.profile.xml" becomes
            // "phone".
            if (string.IsNullOrEmpty(profile._name))
            {
                profile._name = GetProfileNameFromFileName(fileInfo.Name);
            }

            profile._filePath = fileInfo.FullName;
            profile._swfName = swfFile.InnerText;
            profile._targetDllPath = targetDll.InnerText;

            if (icon != null)
            {
                profile._iconPath = icon.InnerText;
            }

            profile._deviceSettings = deviceSettings;

            XmlNodeList platformNodes = platformFiles.SelectNodes("Platform");

            // Only the first Platform node decides PlatformName; every node still becomes a copy
            // directive below. A PlatformFiles element with no Platform nodes leaves PlatformName
            // null.
            if ( platformNodes.Count > 0 )
            {
                profile.PlatformName = platformNodes[0].Attributes [ "source" ].Value;
                //We need to resolve relative profiles defined under the same platform folder
                //profiles are identified by the name {PROFILE}
                if (profile.PlatformName.Equals("{PROFILE}"))
                {
                    DirectoryInfo platformDir = new DirectoryInfo(fileInfo.DirectoryName);
                    
                    //move up in the hierarchy - platform profiles called platform.xml are processed in place
                    //while other profiles are copied to some other location
                    platformDir = platformDir.Parent.Parent;
                    Platform thisPlatform = Platform.LoadFrom(platformDir.FullName);

                    if (thisPlatform != null)
                        profile.PlatformName = thisPlatform.Name;
                }
            }
            
            foreach ( XmlNode node in platformNodes )
            {
                // Directives are kept in document order, which is also the order in which
                // CopyPlatformFiles copies their files.
                profile._platformCopyDirectives.Add ( PlatformCopyDirective.Parse ( node ) );
            }

            // CreateDirectory nodes can be missing, so check first.
            if (createDirectory != null)
            {
                XmlNodeList directoryNodes = createDirectory.SelectNodes("Directory");
                // Each Directory node needs a path attribute; any failure reading it is rethrown
                // as ApplicationException.
                foreach (XmlNode directoryNode in directoryNodes)
                {
                    try
                    {
                        profile._emptyDirectories.Add(directoryNode.Attributes["path"].Value);
                    }
                    catch
                    {
                        throw new ApplicationException(@"CreatDirectory node missing ""path"" attribute.");
                    }
                }
            }
            return profile;
        }

        /// <summary>
        /// Create a profile name (as displayed to the user) from the file name.
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static string GetProfileNameFromFileName(string fileName)
        {
            // Path.GetFileName drops any folders, and Replace removes every occurrence of the
            // suffix; a name without the suffix is returned unchanged.
            return Path.GetFileName(fileName).Replace(ProfileIdentifier, "");
        }

        /// <summary>
        /// Create a device profile from an existing one.
        /// </summary>
        /// <param name="destinationDirectory">Directory into which the new profile will be copied.</param>
        /// <returns></returns>
        public DeviceProfile Copy ( string destinationDirectory )
        {
            // File.Copy is called without overwrite, so copying into a folder that already holds
            // the profile file or SWF file throws IOException.
            if ( !Directory.Exists ( destinationDirectory ) )
            {
                Directory.CreateDirectory ( destinationDirectory );
            }
            FileInfo fileInfo = new FileInfo ( _filePath );

            string destinationProfilePath = System.IO.Path.Combine ( destinationDirectory, Path.GetFileName ( _filePath ) );
            File.Copy ( _filePath, destinationProfilePath );
            // The SWF is placed in the destination root under its own file name, even when SwfFile
            // held a subpath.
            File.Copy ( Path.Combine ( fileInfo.Directory.FullName, _swfName ), Path.Combine ( destinationDirectory, Path.GetFileName ( _swfName ) ) );

            // Some platform files are empty directories.  Create them here, replacing 
            // the {FS_ROOT} alias with "fs".
            foreach ( string directory in _emptyDirectories )
            {
                // For example, "{FS_ROOT}/data" becomes "fs/data", which FileSystem.ResolvePath
                // resolves against the new profile file's path.
                string resolvedDirectory = directory.Replace ( "{FS_ROOT}", @"fs" );
                string fullpath = FileSystem.ResolvePath ( destinationProfilePath, resolvedDirectory );
                if ( !Directory.Exists ( fullpath ) )
                    Directory.CreateDirectory ( fullpath );
            }
            // Reopening validates the copy again and returns a profile with no ParentPlatform,
            // whose paths point into the destination folder.
            return Open ( destinationProfilePath );
        }

        public void IdentifyMissingSources ( Dictionary<string, string> platforms, ref List<string> missingPlatforms, ref Dictionary<string, List<string>> missingSources )
        {
            // Both collections are cleared first, so they describe only this profile's directives.
            missingPlatforms.Clear ( );
            missingSources.Clear ( );
            foreach ( PlatformCopyDirective platformCopyDirective in _platformCopyDirectives )
            {
                String platformPro = String.Format ( "{0} PRO", platformCopyDirective.PlatformName );
                // {PROFILE} directives are checked against the profile's own folder and are never
                // reported as missing platforms.
                if (platformCopyDirective.PlatformName == "{PROFILE}")
                {
                    //For platform profiles we need the root
                    DirectoryInfo profileRoot = Directory.GetParent(FilePath);
                    List<String> missingSourcesForPlatform = new List<String>(platformCopyDirective.IdentifyMissingSources(profileRoot.FullName));
                    if (missingSourcesForPlatform.Count > 0)
                    {
                        missingSources.Add(platformCopyDirective.PlatformName, missingSourcesForPlatform);
                    }
                }
                else if ( !platforms.ContainsKey ( platformCopyDirective.PlatformName ) && !platforms.ContainsKey ( platformPro ) )
                    missingPlatforms.Add ( platformCopyDirective.PlatformName );
                else if ( platforms.ContainsKey ( platformCopyDirective.PlatformName ) )
                {
                    // An exact name match wins over the "<name> PRO" entry, and results are keyed
                    // by the exact name.
                    string platformLocation = platforms [ platformCopyDirective.PlatformName ];
                    List<String> missingSourcesForPlatform = new List<String> ( platformCopyDirective.IdentifyMissingSources ( platformLocation ) );
                    if ( missingSourcesForPlatform.Count > 0 )
                    {
                        // Keys can be added only once; a second directive for the same platform
                        // that also has missing sources makes Dictionary.Add throw
                        // ArgumentException.
                        missingSources.Add ( platformCopyDirective.PlatformName, missingSourcesForPlatform );
                    }
                }
                else
                {
                    // Only the PRO entry exists here, so results are keyed by "<name> PRO", for
                    // example "SDK PRO".
                    string platformProLocation = platforms[platformPro];
                    List<String> missingSourcesForPlatform = new List<String>(platformCopyDirective.IdentifyMissingSources(platformProLocation));
                    if (missingSourcesForPlatform.Count > 0)
                    {
                        missingSources.Add(platformPro, missingSourcesForPlatform);
                    }
                }
            }
        }

        public string[] CopyPlatformFiles ( Dictionary<string, string> platforms, string targetDirectory, string fsRootDirectory )
        {
            // Gets one entry per directive resolved through the map, so the same platform can
            // appear more than once; {PROFILE} directives add nothing.
            List<string> usedPlatforms = new List<string> ( );
            List<KeyValuePair<string, string>> copyCommands = new List<KeyValuePair<string, string>> ( );
            
            //Process every platformCopyDirective entry from the profile xml.
            //Every directive contains a platform or profile name and a file or folder copy command.
            foreach ( PlatformCopyDirective platformCopyDirective in _platformCopyDirectives )
            {
                // Reported with progress 0 while scanning; Cancel is not checked at this stage.
                OnCopyPlatformFilesProgress ( new ProgressMessageEventArgs ( string.Format("Scanning files for platform \"{0}\"", platformCopyDirective.PlatformName), 0 ) );
                string platformToBrowse = null;
                String platformPro = String.Format ( "{0} PRO", platformCopyDirective.PlatformName );
                if (platformCopyDirective.PlatformName == "{PROFILE}")
                {
                    //We found a relative profile, we need to set the platform location to the directory where the profile xml resides
                    DirectoryInfo profileFolder = Directory.GetParent(FilePath);
                    platformToBrowse = profileFolder.FullName;
                }
                else
                {
                    if (!platforms.ContainsKey(platformCopyDirective.PlatformName) &&
                        !platforms.ContainsKey(platformPro))
                    {
                        // All copy commands are gathered before any copying, so an unknown
                        // platform throws before any file is written.
                        throw new ApplicationException(string.Format("Missing platform \"{0}\"", platformCopyDirective.PlatformName));
                    }
                    if (platforms.ContainsKey(platformCopyDirective.PlatformName))
                    {
                        usedPlatforms.Add(platformCopyDirective.PlatformName);
                        platformToBrowse = platforms[platformCopyDirective.PlatformName];
                    }
                    else
                        if (platforms.ContainsKey(platformPro))
                        {
                            usedPlatforms.Add(platformPro);
                            platformToBrowse = platforms[platformPro];
                        }
                }
                copyCommands.AddRange ( platformCopyDirective.GetCopyCommands ( platformToBrowse, targetDirectory, fsRootDirectory ));
            }

            // Progress is reported before each copy as index / count * 100. With 4 commands it
            // reports 0, 25, 50 and 75; 100 is never reported.
            int index = 0;
            // Execute copy commands.
            foreach ( KeyValuePair<string, string> copyCommand in copyCommands )
            {
                FileInfo sourceFile = new FileInfo ( copyCommand.Key );
                // A missing source throws partway through the run; files already copied stay in
                // place.
                if ( !sourceFile.Exists )
                {
                    throw new ApplicationException ( string.Format ( "Source file does not exist - {0}", sourceFile.FullName ) );
                }

                FileInfo destinationFile = new FileInfo ( copyCommand.Value );
                if ( !destinationFile.Directory.Exists )
                {
                    destinationFile.Directory.Create ( );
                }
                // If destination file exists, change attributes to ensure it isn't readonly etc.
                if ( destinationFile.Exists )
                {
                    // Clears read-only and similar attributes so the overwriting CopyTo below does
                    // not fail.
                    destinationFile.Attributes = FileAttributes.Normal;
                }
                double progress = ((double) index / copyCommands.Count) * 100 ;
                
                ProgressMessageEventArgs eventArgs = new ProgressMessageEventArgs ( string.Format("Copying to {0}",destinationFile.ToString ( )), progress );
                
                OnCopyPlatformFilesProgress ( eventArgs );

                // Cancelling stops the loop and leaves already copied files in place.
                if ( eventArgs.Cancel )
                {
                    throw new OperationCancelledException ( );
                }
                
                FileInfo fileInfo = sourceFile.CopyTo ( destinationFile.FullName, true );
                // Resets the copy's attributes so a read-only source does not produce a read-only
                // copy.
                fileInfo.Attributes = FileAttributes.Normal;
                index++;
            }
            return usedPlatforms.ToArray ( );
        }

        private string GetRelativePath ( FileInfo sourceFileInfo )
        {
            string sourceFileFullPath = sourceFileInfo.FullName;
            string relativePath = null;
            // Requires ParentPlatform to be set. It returns null when the path is not under the
            // platform folder; otherwise "<platform>\bin\a.dll" gives "bin\a.dll".
            if ( sourceFileFullPath.Contains ( this.ParentPlatform.DirectoryPath ) )
            {
                relativePath = sourceFileFullPath.Replace ( ParentPlatform.DirectoryPath + Path.DirectorySeparatorChar, "" );
            }
            return relativePath;
        }
        /// <summary>
        /// Passes progress args unchanged to CopyPlatformFilesProgress subscribers, so their Cancel
        /// choice is visible to the original sender.
        /// </summary>
        private void PlatformProgressMessage ( object sender, ProgressMessageEventArgs e )
        {
            OnCopyPlatformFilesProgress ( e );
        }

        public string GetDeviceSetting(string xPath)
        {
            string deviceSetting = null;
            // The XPath is evaluated relative to the DeviceSettings node. It returns null when
            // nothing matches and an empty string for an empty element.
            XmlNode node = _deviceSettings.SelectSingleNode(xPath);
            if (node != null)
            {
                deviceSetting = node.InnerText;
            }
            return deviceSetting;
        }

        public override string ToString()
        {
            // Returns the decorated Name, platform suffix included.
            return this.Name;
        }

        protected void OnCopyPlatformFilesProgress(ProgressMessageEventArgs e)
        {
            // With no subscribers nothing is raised, and Cancel stays false.
            if (CopyPlatformFilesProgress != null)
            {
                CopyPlatformFilesProgress(this, e);
            }
        }

        /// <summary>Deletes a profile from the library
        /// </summary>
        /// <exception cref="ApplicationException">Thrown when the delete cannot be completed.</exception>
        public void Delete()
        {
            // Raise a DeletingProfile event and check that the caller allows the operation.
            DeletingProfileEventArgs eventArgs = new DeletingProfileEventArgs();
            // Handlers run before any other check, so they can veto even a platform profile.
            OnDeletingProfile(eventArgs);
            if (eventArgs.Cancel)
            {
                // Message can be null when a handler sets only Cancel.
                throw new ApplicationException(eventArgs.Message);
            }

            // Ensure this profile is from the profile library rather than the platform.
            if (_parentPlatform != null)
            {
                // Profiles loaded from a platform's profiles folder get a ParentPlatform from
                // ProfileManager and cannot be deleted here.
                throw new ApplicationException("Deleting a platform profile is not supported!.");
            }

            // Delete the profile.
            try
            {
                FileInfo fileInfo = new FileInfo(_filePath);
                // Deletes the whole folder containing the profile file, not just the file, along
                // with the SWF and any other content in that folder.
                FileSystem.DeleteDirectory(fileInfo.Directory.ToString());
            }
            catch (Exception ex)
            {
                // Keeps the original failure as the inner exception.
                throw new ApplicationException(String.Format("Unable to delete profile {0}", _name), ex);
            }
        }

        protected void OnDeletingProfile(DeletingProfileEventArgs eventArgs)
        {
            // Without a handler the deletion is not vetoed.
            if (DeletingProfile != null)
            {
                DeletingProfile(this, eventArgs);
            }
        }
    }
}
