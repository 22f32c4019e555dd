/*
 * Builds a platform from the platform.xml in a directory and exposes its name, its directory and
 * an XPath navigator over the whole document. The constructor is private, so LoadFrom is the only
 * way to create one, and it sets every field exactly once.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.XPath;

namespace PlatformManagement.Core
{
    public class Platform
    {
        private string _name;
        private string _directoryPath;
        private XPathNavigator _xPathNavigator;

        public string Name
        {
            get { return _name; }
        }

        public string DirectoryPath
        {
            get { return _directoryPath; }
        }

        public XPathNavigator XPathNavigator
        {
            get { return _xPathNavigator; }
        }

        private Platform()
        {
        }

        /// <summary>
        /// Load the platform whose platform.xml is in the specified directory.
        /// </summary>
        /// <param name="directory"></param>
        /// <returns>The platform, or null if the directory holds no platform.xml.</returns>
        public static Platform LoadFrom(string directory)
        {
            DirectoryInfo directoryInfo = new DirectoryInfo(directory);
            // Only the given directory is checked for platform.xml; subdirectories are not
            // searched.
            FileInfo fileInfo = new FileInfo(Path.Combine(directoryInfo.FullName, "platform.xml"));
            if (!fileInfo.Exists)
            {
                // A folder without platform.xml yields null rather than an exception, which lets
                // callers skip it.
                return null;
            }

            XmlDocument xmlDoc = new XmlDocument();
            try
            {
                // Any failure while loading, including malformed XML, is replaced by an
                // ApplicationException that names the file, and the original exception is dropped.
                xmlDoc.Load(fileInfo.FullName);
            }
            catch
            {
                throw new ApplicationException(String.Format("Error loading {0}.", fileInfo.FullName));
            }

            // Name can be missing, will default to using the name of the directory.
            Platform platform = new Platform();
            // The name defaults to the folder's last segment, for example "alpha" for
            // ".../platforms/alpha".
            platform._name = directoryInfo.Name;
            // This XPath matches only a direct Name child of the root element; an empty Name keeps
            // the folder-name default.
            XmlNode nameNode = xmlDoc.DocumentElement.SelectSingleNode("Name");
            if (nameNode != null && !string.IsNullOrEmpty(nameNode.InnerText))
            {
                platform._name = nameNode.InnerText;
            }
            // The stored directory path is the full path with any trailing separator removed.
            platform._directoryPath = Path.TrimEndingDirectorySeparator(directoryInfo.FullName);
            platform._xPathNavigator = xmlDoc.CreateNavigator();
            return platform;
        }
    }
}
