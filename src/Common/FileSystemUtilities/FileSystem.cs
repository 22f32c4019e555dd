using System.IO;

namespace Common.FileSystemUtilities
{
    public class FileSystem
    {
        /// <summary>
        /// Resolve a path relative to the directory that holds a file.
        /// </summary>
        /// <param name="basePath">Path of the file the path is relative to.</param>
        /// <param name="path">Relative path.</param>
        /// <returns>The full path.</returns>
        public static string ResolvePath(string basePath, string path)
        {
            // basePath names a file, so the path is resolved against that file's directory. For
            // example, ("/p/a.profile.xml", "fs/x") gives "/p/fs/x". A rooted path replaces the
            // base entirely.
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(basePath)), path));
        }

        /// <summary>
        /// Delete a directory with all its files and subdirectories, read-only files included.
        /// </summary>
        /// <param name="path"></param>
        public static void DeleteDirectory(string path)
        {
            DirectoryInfo directoryInfo = new DirectoryInfo(path);
            foreach (FileInfo fileInfo in directoryInfo.GetFiles("*", SearchOption.AllDirectories))
            {
                // Attributes are reset first because a recursive delete fails on read-only files.
                fileInfo.Attributes = FileAttributes.Normal;
            }
            directoryInfo.Delete(true);
        }
    }
}
