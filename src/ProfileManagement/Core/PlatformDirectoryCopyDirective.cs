/*
 * Describes copying a directory tree from a platform into a target. Parse reads the source and
 * destination attributes plus optional Include/File, Exclude/File and Exclude/Directory path
 * lists. IdentifyMissingSources checks the source directory and any listed include files under a
 * given platform directory. GetCopyCommands only builds source/destination path pairs and touches
 * no files. A non-empty include list copies just those files; otherwise IdentifyFilesToCopy walks
 * the whole tree and drops the excluded entries.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using System.Linq;

namespace ProfileManagement.Core
{
    class PlatformDirectoryCopyDirective
    {
        private List<string> _includeFiles = new List<string>();
        private List<string> _excludeFiles = new List<string>();
        private List<string> _excludeDirectories = new List<string>();
        
        /// <summary>
        /// Source path relative to the platform directory passed to IdentifyMissingSources and
        /// GetCopyCommands.
        /// </summary>
        public string PlatformPath { get; private set; }

        /// <summary>
        /// Unresolved destination, later passed with the target and fs root directories to
        /// PlatformCopyDirective.BuildFullDestinationPath.
        /// </summary>
        public string Destination { get; private set; }

        public string[] IncludeFiles
        {
            // These properties return copies, so callers cannot change the lists.
            get {return _includeFiles.ToArray ( );}
        }

        public string[] ExcludeFiles
        {
            get { return _excludeFiles.ToArray();}
        }

        public string[] ExcludeDirectories
        {
            get { return _excludeDirectories.ToArray();}
        }

        private PlatformDirectoryCopyDirective()
        {
        }

        public static PlatformDirectoryCopyDirective Parse(XmlNode node)
        {
            // Both source and destination must be present and non-empty, or parsing throws
            // ApplicationException.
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

            PlatformDirectoryCopyDirective copyDirective = new PlatformDirectoryCopyDirective();
            copyDirective.PlatformPath = sourceAttribute.Value;
            copyDirective.Destination = destinationAttribute.Value;

            // Paths are selected relative to this node and kept in document order, duplicates
            // included; every entry needs a path attribute.
            foreach ( XmlNode includeFileNode in node.SelectNodes ( "Include/File" ) )
            {
                XmlAttribute filePathAttribute = includeFileNode.Attributes[ "path" ];
                if ( filePathAttribute == null )
                {
                    throw new ApplicationException ( string.Format ( "Include/File node does not have a \"path\" attribute{0}{1}", Environment.NewLine, includeFileNode.OuterXml ) );
                }
                copyDirective._includeFiles.Add ( filePathAttribute.Value );
            }

            foreach (XmlNode excludeFileNode in node.SelectNodes("Exclude/File"))
            {
                XmlAttribute filePathAttribute = excludeFileNode.Attributes["path"];
                if (filePathAttribute == null)
                {
                    throw new ApplicationException(string.Format("Exclude/File node does not have a \"path\" attribute{0}{1}", Environment.NewLine, excludeFileNode.OuterXml));
                }
                copyDirective._excludeFiles.Add(filePathAttribute.Value);
            }

            foreach (XmlNode excludeDirectoryNode in node.SelectNodes("Exclude/Directory"))
            {
                XmlAttribute filePathAttribute = excludeDirectoryNode.Attributes["path"];
                if (filePathAttribute == null)
                {
                    throw new ApplicationException(string.Format("Exclude/Directory node does not have a \"path\" attribute{0}{1}", Environment.NewLine, excludeDirectoryNode.OuterXml));
                }
                copyDirective._excludeDirectories.Add(filePathAttribute.Value);
            }

            return copyDirective;
        }

        public string[] IdentifyMissingSources(string platformDirectory)
        {
            List<string> missingSources = new List<string>();
            
            // The source might not exist.
            string fullSourceDirectory = System.IO.Path.Combine(platformDirectory, PlatformPath);
            // A missing source directory is reported as a single entry (its relative path), and
            // its include files are not checked.
            if (!System.IO.Directory.Exists(fullSourceDirectory))
            {
                missingSources.Add(this.PlatformPath);
            }
            else
            {
                // We only check include files since we can check these quickly.
                foreach (string includePath in this._includeFiles)
                {
                    // Missing files are reported relative to the platform, so PlatformPath "lib"
                    // with include "a.dll" gives "lib\a.dll". Excludes are never checked, and with
                    // no includes only the directory's existence is checked.
                    string includeFullPath = System.IO.Path.Combine(fullSourceDirectory, includePath);
                    if (!System.IO.File.Exists(includeFullPath))
                    {
                        missingSources.Add(System.IO.Path.Combine(this.PlatformPath, includePath));
                    }
                }
            }
            return missingSources.ToArray();
        }

        public List<KeyValuePair<string, string>> GetCopyCommands(string platformDirectory, string targetDirectory, string fsRootDirectory)
        {
            List<KeyValuePair<string, string>> copyCommands = new List<KeyValuePair<string, string>>();

            DirectoryInfo sourceDirectory = new DirectoryInfo(System.IO.Path.Combine(platformDirectory, PlatformPath));
            // The destination is resolved once per call and shared by every command this directive
            // produces.
            string fullDestination = PlatformCopyDirective.BuildFullDestinationPath(Destination, targetDirectory, fsRootDirectory);
            DirectoryInfo destinationDirectory = new DirectoryInfo(fullDestination);
            
            // Include specific files.
            if (this._includeFiles.Count > 0)
            {
                // When includes exist, the exclude lists are ignored. Each file is flattened to
                // its own name, so "sub/a.dll" lands at <dest>\a.dll. Two includes with the same
                // file name map to the same destination, and the later copy overwrites the earlier
                // one. Source existence is not checked here.
                foreach ( string includePath in _includeFiles )
                {
                    FileInfo source = new FileInfo ( System.IO.Path.Combine ( sourceDirectory.FullName, includePath ) );
                    copyCommands.Add ( new KeyValuePair<string, string> ( source.FullName, Path.Combine ( destinationDirectory.FullName, source.Name ) ) );
                }
            }
            // Include everything except excluded directories and files.
            else
            {
                // Excludes are made absolute under the source directory so they compare equal to
                // the paths returned by Directory.GetFiles and GetDirectories. The comparison is
                // exact and case-sensitive: "Docs" does not exclude "docs", and a nested directory
                // must be given as, for example, "help/docs".
                List<string> fullExcludeDirectories = new List<string>();
                foreach (string excludeDirectory in _excludeDirectories)
                {
                    fullExcludeDirectories.Add(System.IO.Path.Combine(sourceDirectory.FullName, excludeDirectory));
                }

                List<string> fullExcludeFiles = new List<string>();
                foreach (string excludeFile in _excludeFiles)
                {
                    fullExcludeFiles.Add(System.IO.Path.Combine(sourceDirectory.FullName, excludeFile));
                }

                copyCommands.AddRange(IdentifyFilesToCopy(sourceDirectory.FullName, destinationDirectory.FullName, fullExcludeDirectories.ToArray(), fullExcludeFiles.ToArray()));
            }

            return copyCommands;
        }

        // Recusive file enumeration excluding specified directories.
        private List<KeyValuePair<string, string>> IdentifyFilesToCopy(string sourceDirectory, string destinationDirectory, string[] excludeDirectories, string[] excludeFiles)
        {
            List<KeyValuePair<string, string>> copyCommands = new List<KeyValuePair<string, string>>();

            // Returned paths start with the full source path passed in, which makes the string
            // comparison with the excludes line up. A missing source directory throws
            // DirectoryNotFoundException.
            foreach (string fileName in Directory.GetFiles(sourceDirectory))
            {
                if (!excludeFiles.Contains(fileName))
                {
                    FileInfo sourceFileInfo = new FileInfo(fileName);
                    copyCommands.Add(new KeyValuePair<string, string>(fileName, Path.Combine(destinationDirectory, sourceFileInfo.Name)));
                }
            }

            foreach (string directoryName in Directory.GetDirectories(sourceDirectory))
            {
                // An excluded directory skips its whole subtree. Other subdirectories keep their
                // names under the destination. Empty directories produce no commands, so they are
                // not created in the target.
                if (!excludeDirectories.Contains(directoryName))
                {
                    DirectoryInfo directoryInfo = new DirectoryInfo(directoryName);
                    copyCommands.AddRange(IdentifyFilesToCopy(directoryName, Path.Combine(destinationDirectory, directoryInfo.Name), excludeDirectories, excludeFiles));
                }
            }
            return copyCommands;
        }
    }
}
