using System;
using System.IO;
using System.Collections.Generic;
using System.Xml;
using PlatformManagement.Core;

namespace ProfileManagement.Core
{
    /// <summary>
    /// Copy rules for one platform, named by the source attribute. File and directory directives
    /// share one list in document order, so copy commands come out in that order.
    /// </summary>
    class PlatformCopyDirective
    {
        /// <summary>
        /// Holds both directive kinds as object. The typed properties below filter this list and
        /// build a new array on every call.
        /// </summary>
        private List<object> _copyDirectives = new List<object>();
        public String PlatformName { get; set; }

        public PlatformFileCopyDirective[] CopyFileDirectives
        {
            get 
            {
                List<PlatformFileCopyDirective> fileCopyDirectives = new List<PlatformFileCopyDirective>();
                foreach (object copyDirective in _copyDirectives)
                {
                    PlatformFileCopyDirective fileCopyDirective = copyDirective as PlatformFileCopyDirective;
                    if ( fileCopyDirective != null)
                    {
                        fileCopyDirectives.Add(fileCopyDirective);
                    }
                }
                return fileCopyDirectives.ToArray();
            }
        }

        public PlatformDirectoryCopyDirective[] CopyDirectoryDirectives
        {
            get
            {
                List<PlatformDirectoryCopyDirective> directoryCopyDirectives = new List<PlatformDirectoryCopyDirective>();
                foreach (object copyDirective in _copyDirectives)
                {
                    PlatformDirectoryCopyDirective directoryCopyDirective = copyDirective as PlatformDirectoryCopyDirective;
                    if (directoryCopyDirective != null)
                    {
                        directoryCopyDirectives.Add(directoryCopyDirective);
                    }
                }
                return directoryCopyDirectives.ToArray();
            }
        }

        /// <summary>
        /// Child nodes not named File or Directory, such as comments, text or unknown elements, are
        /// skipped without error. A missing source attribute throws, but an empty one is accepted
        /// here.
        /// </summary>
        public static PlatformCopyDirective Parse ( XmlNode node )
        {
            XmlAttribute sourceAttribute = node.Attributes [ "source" ];
            if ( sourceAttribute == null )
            {
                throw new ApplicationException ( "Source attribute not found" );
            }

            PlatformCopyDirective platformCopyDirective = new PlatformCopyDirective ( );

            platformCopyDirective.PlatformName = sourceAttribute.Value;

            foreach ( XmlNode childNode in node.ChildNodes )
            {
                if ( childNode.Name == "File" )
                {
                    platformCopyDirective._copyDirectives.Add(PlatformFileCopyDirective.Parse(childNode));
                }
                else if ( childNode.Name == "Directory" )
                {
                    platformCopyDirective._copyDirectives.Add(PlatformDirectoryCopyDirective.Parse(childNode));
                }
            }
            return platformCopyDirective ;
        }

        public string[] IdentifyMissingSources(Platform platform)
        {
            return IdentifyMissingSources(platform.DirectoryPath);
        }

        /// <summary>
        /// Returns the missing source paths relative to platformDirectory, or an empty array when
        /// every source exists. File entries are checked one at a time; directory entries report
        /// their own list.
        /// </summary>
        public string[] IdentifyMissingSources(string platformDirectory)
        {
            List<string> missingSources = new List<string>();
            foreach (object copyDirective in _copyDirectives)
            {
                if (copyDirective is PlatformFileCopyDirective)
                {
                    PlatformFileCopyDirective fileCopyDirective = copyDirective as PlatformFileCopyDirective;
                    if (!fileCopyDirective.ValidateSource(platformDirectory))
                    {
                        missingSources.Add(fileCopyDirective.PlatformPath);
                    }
                }
                else if (copyDirective is PlatformDirectoryCopyDirective)
                {
                    PlatformDirectoryCopyDirective directoryCopyDirective = copyDirective as PlatformDirectoryCopyDirective;
                    missingSources.AddRange(directoryCopyDirective.IdentifyMissingSources(platformDirectory) );
                }
            }
            return missingSources.ToArray();
        }

        /// <summary>
        /// Each pair is a full source path and a full destination path. A file directive adds one
        /// pair; a directory directive can add several.
        /// </summary>
        public List<KeyValuePair<String, String>> GetCopyCommands(string platformDirectory, string targetDirectory, string fsRootDirectory)
        {
            List<KeyValuePair<String, String>> copyCommands = new List<KeyValuePair<string,string>>();
            foreach (object copyDirective in _copyDirectives)
            {
                if (copyDirective is PlatformFileCopyDirective)
                {
                    PlatformFileCopyDirective fileCopyDirective = copyDirective as PlatformFileCopyDirective;
                    copyCommands.Add(fileCopyDirective.GetCopyCommand(platformDirectory, targetDirectory, fsRootDirectory));
                }
                else if (copyDirective is PlatformDirectoryCopyDirective)
                {
                    PlatformDirectoryCopyDirective directoryCopyDirective = copyDirective as PlatformDirectoryCopyDirective;
                    copyCommands.AddRange(directoryCopyDirective.GetCopyCommands(platformDirectory, targetDirectory, fsRootDirectory));
                }
            }
            return copyCommands;
        }

        /// <summary>
        /// {FS_ROOT} is replaced before {TARGET_DIR}, so a {TARGET_DIR} inside fsRootDirectory is
        /// expanded too. Matching is case-sensitive and replaces every occurrence. For example,
        /// "{TARGET_DIR}/etc" with target "/t" gives "/t/etc".
        /// </summary>
        public static string BuildFullDestinationPath(string destination, string targetDirectory, string fsRootDirectory)
        {
            string fullDestination = destination;
            if (fullDestination.Contains(@"{FS_ROOT}"))
            {
                fullDestination = fullDestination.Replace(@"{FS_ROOT}", fsRootDirectory);
            }
            if (fullDestination.Contains(@"{TARGET_DIR}"))
            {
                fullDestination = fullDestination.Replace(@"{TARGET_DIR}", targetDirectory);
            }
            return fullDestination;
        }
    }
}
