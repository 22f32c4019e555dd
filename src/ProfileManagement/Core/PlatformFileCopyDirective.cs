/*
 * Describes copying a single platform file. Parse requires non-empty source and destination
 * attributes. ValidateSource tests that the file exists under a platform directory, and
 * GetCopyCommand pairs its full path with a target inside the resolved destination directory.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;

namespace ProfileManagement.Core
{
    class PlatformFileCopyDirective
    {
        public string PlatformPath { get; private set; }

        public string Destination { get; private set; }

        private PlatformFileCopyDirective()
        {
        }

        public static PlatformFileCopyDirective Parse(XmlNode node)
        {
            XmlAttribute sourceAttribute = node.Attributes["source"];
            if (sourceAttribute == null)
            {
                throw new ApplicationException("Node is missing the \"source\" attribute.");
            }
            if ( string.IsNullOrEmpty ( sourceAttribute.Value ) )
            {
                throw new ApplicationException ( string.Format ( "Source attribute is not valid - \"{0}\"", sourceAttribute.Value ) );
            }

            XmlAttribute destinationAttribute = node.Attributes[ "destination" ];
            if (destinationAttribute == null)
            {
                throw new ApplicationException("Node is missing the \"destination\" attribute.");
            }
            if ( string.IsNullOrEmpty ( destinationAttribute.Value ) )
            {
                throw new ApplicationException ( string.Format ( "Destination attribute is not valid - \"{0}\"", destinationAttribute.Value ) );
            }

            PlatformFileCopyDirective copyDirective = new PlatformFileCopyDirective();
            copyDirective.PlatformPath = sourceAttribute.Value;
            copyDirective.Destination = destinationAttribute.Value;

            return copyDirective;
        }

        public bool ValidateSource(string platformDirectory)
        {
            string sourceDir = Path.Combine(platformDirectory, PlatformPath);
            // File.Exists returns false for a directory, so a source that names a directory fails
            // validation.
            return(File.Exists(sourceDir));
        }

        public KeyValuePair<string,string> GetCopyCommand(string platformDirectory, string targetDirectory, string fsRootDirectory)
        {
            FileInfo sourceFileInfo = new FileInfo(Path.Combine(platformDirectory, PlatformPath));
            DirectoryInfo destinationDirectoryInfo = new DirectoryInfo(PlatformCopyDirective.BuildFullDestinationPath(Destination, targetDirectory, fsRootDirectory));
            // The destination names a folder, and the file keeps its own name. For example, source
            // "bin/x.dll" with a destination resolved to "T\fs\bin" gives "T\fs\bin\x.dll".
            // Existence is not checked here.
            string destinationFilePath = Path.Combine(destinationDirectoryInfo.FullName, sourceFileInfo.Name);
            return new KeyValuePair<string, string>(sourceFileInfo.FullName, destinationFilePath);
        }
    }
}
