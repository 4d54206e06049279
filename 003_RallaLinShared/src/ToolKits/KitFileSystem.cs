/*
 * Path and file helpers. Sizes that cannot be read come back as null rather than as an exception.
 */
using System.IO;

namespace RallaLin.Shared.ToolKits
{
    public static class KitFileSystem
    {
        public static string Combine(params string[] paths)
        {
            return Path.Combine(paths);
        }

        /// <summary>
        /// Checks for a file, or for a folder when isFile is false.
        /// </summary>
        public static bool CheckIfPathExists(string path, bool isFile = true)
        {
            return isFile ? File.Exists(path) : Directory.Exists(path);
        }

        /// <summary>
        /// The folder above the path; a trailing separator is ignored, so C:\A\B\ gives C:\A. A
        /// blank path or a root has no parent and gives an empty string.
        /// </summary>
        public static string GetParentFolder(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            return Path.GetDirectoryName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) ?? string.Empty;
        }

        public static long? GetFileSize(string path)
        {
            try
            {
                return new FileInfo(path).Length;
            }
            catch
            {
                return null;
            }
        }

        public static void DeleteFile(string path)
        {
            File.Delete(path);
        }

        /// <summary>
        /// Creates an empty temp file and returns its path.
        /// </summary>
        public static string GetTempFileName()
        {
            return Path.GetTempFileName();
        }

        public static string GetDirectoryName(string path)
        {
            return Path.GetDirectoryName(path);
        }
    }
}
