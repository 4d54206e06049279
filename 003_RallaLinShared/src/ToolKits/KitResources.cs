/*
 * Copies resources embedded in an assembly to a file on disk or into a string, and finds the
 * assembly through a Type that lives in it. The two extract methods copy the resource stream byte
 * by byte into a newly created file. They turn any exception into a null result, logged unless
 * logError is false. The temp variant first builds its path in the temp directory and reuses an
 * existing file of that name. The two text readers differ on a missing resource: one returns
 * null, logged unless logError is false, the other throws.
 */
using RallaLin.Shared.Enums;
using RallaLin.Shared.Helpers;
using System;
using System.IO;

namespace RallaLin.Shared.ToolKits
{
    /// <summary>
    /// Every method is static, and the Type argument is used only to pick the assembly whose
    /// manifest resources are read.
    /// </summary>
    public class KitResources
    {
        /// <summary>
        /// Extracts the resource out to a file
        /// </summary>
        /// <param name="typeToLoadFrom">the Type of the Class/Assembly that the resource is embedded in</param>
        /// <param name="resourceName">the name of the embedded resource, i.e. [Program].Data.VideoControls_cnt.xml</param>
        /// <param name="fileName">the path and filename to the extracted file</param>
        /// <param name="showError"></param>
        /// <param name="logError"></param>
        /// <returns>the path and filename, or null if the resource could not be extracted</returns>
        public static string ExtractResourceToFile(Type typeToLoadFrom, string resourceName, string fileName, bool showError = true, bool logError = true)
        {
            try
            {
                typeToLoadFrom.Assembly.GetManifestResourceNames();
                // GetManifestResourceStream returns null when no resource has exactly this
                // case-sensitive name. The Length read below then throws, and the catch turns that
                // into a null return, logged unless logError is false.
                var resourceStream = typeToLoadFrom.Assembly.GetManifestResourceStream(resourceName);
                using (resourceStream)
                {
                    // FileMode.Create truncates any existing file at this path, so earlier content
                    // is replaced rather than appended to.
                    using (var fs = new FileStream(fileName, FileMode.Create))
                    {
                        // Copies exactly Length bytes, one ReadByte per iteration, so the file
                        // ends up the same size as the resource.
                        for (var i = 0; i < resourceStream.Length; i++)
                            fs.WriteByte((byte)resourceStream.ReadByte());
                        fs.Close();
                    }
                }
                // On success the caller gets back the same path it passed in.
                return fileName;
            }
            catch (Exception ex)
            {
                // Every failure ends here, whether the resource is missing or the path cannot be
                // written, so callers must check for null.
                if (logError)
                {
                    LoggingHelper.LogMessage(LogLevel.Error, "Error extracting resource" + $"\r\nResource: {resourceName}", ex);
                }
                return null;
            }
        }

        /// <summary>
        /// Gets a resource text file from an alternate assembly using an OpenStream Reader
        /// </summary>
        /// <param name="typeToLoadFrom">the Type of the Class/Assembly that the resource is embedded in</param>
        /// <param name="filename">the Assembly-Name of the FileResource</param>
        /// <param name="showError"></param>
        /// <param name="logError"></param>
        /// <returns>the contents of the file as a String</returns>
        public static string GetResourceTextFileFromAlternateAssembly(Type typeToLoadFrom, string filename, bool showError = true, bool logError = true)
        {
            string s;
            // A null stream means no resource has this exact name; the method logs that unless
            // logError is false, and returns null instead of throwing.
            var stream = typeToLoadFrom.Assembly.GetManifestResourceStream(filename);
            if (stream == null)
            {
                if (logError)
                {
                    LoggingHelper.LogMessage(LogLevel.Error, "Resource not Found" + $"\r\nResource: {filename}", null);
                }
                return null;
            }

            // StreamReader decodes as UTF-8 unless the stream starts with a byte order mark that
            // names another encoding.
            using (var reader = new StreamReader(stream))
            {
                s = reader.ReadToEnd();
            }
            stream.Dispose();

            return s;
        }

        /// <summary>
        /// Reads an embedded text resource
        /// </summary>
        /// <param name="typeToLoadFrom">the Type of the Class/Assembly that the resource is embedded in</param>
        /// <param name="resourceName">the name of the embedded resource, i.e. [Program].Data.VideoControls_cnt.xml</param>
        /// <returns></returns>
        public static string GetEmbeddedResourceText(Type typeToLoadFrom, string resourceName)
        {
            // Unlike GetResourceTextFileFromAlternateAssembly, a missing resource here throws
            // InvalidOperationException instead of returning null, and nothing is logged.
            using (var stream = typeToLoadFrom.Assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    throw new InvalidOperationException("Embedded resource not found: " + resourceName);
                }

                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Extracts the resource out to a file
        /// </summary>
        /// <param name="typeToLoadFrom">the Type of the Class/Assembly that the resource is embedded in</param>
        /// <param name="resourceName">the name of the embedded resource, i.e. [Program].Data.VideoControls_cnt.xml</param>
        /// <param name="fileName">the path and filename to the extracted file</param>
        /// <param name="showError"></param>
        /// <param name="logError"></param>
        /// <returns>the path and filename, or null if the resource could not be extracted</returns>
        public static string ExtractResourceToTempFile(Type typeToLoadFrom, string resourceName, string fileName, bool showError = true, bool logError = true)
        {
            // The file goes into the directory part of the path that KitFileSystem.GetTempFileName
            // returns, under the caller's fileName. This line runs before the try, so its
            // exceptions reach the caller instead of producing null.
            var fullPath = KitFileSystem.Combine(KitFileSystem.GetDirectoryName(KitFileSystem.GetTempFileName()),
                fileName);
            try
            {
                // An existing file with this name is returned as it is, without comparing it to
                // the resource. Extraction therefore happens once per name, and later calls only
                // return the path.
                if (File.Exists(fullPath))
                {
                    return fullPath;
                }
                typeToLoadFrom.Assembly.GetManifestResourceNames();
                var resourceStream = typeToLoadFrom.Assembly.GetManifestResourceStream(resourceName);
                using (resourceStream)
                {
                    using (var fs = new FileStream(fullPath, FileMode.Create))
                    {
                        for (var i = 0; i < resourceStream.Length; i++)
                            fs.WriteByte((byte)resourceStream.ReadByte());
                        fs.Close();
                    }
                }
                return fullPath;
            }
            catch (Exception ex)
            {
                // Only this call can have created the file, as an existing one returned above; an
                // empty or partial copy left behind would be returned as extracted next time.
                if (File.Exists(fullPath))
                {
                    File.Delete(fullPath);
                }
                if (logError)
                {
                    LoggingHelper.LogMessage(LogLevel.Error, "Error extracting resource" + $"\r\nResource: {resourceName}", ex);
                }
                return null;
            }
        }
    }
}
