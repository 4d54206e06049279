/*
 * Gives each test its own folder under the temp path, named by a new GUID, with a helper that
 * writes text files into it, creating subfolders as needed, and returns their full paths.
 */
using System;
using System.IO;

namespace RallaLin.Tests
{
    /// <summary>
    /// A fresh folder under the temp path, deleted with its contents on Dispose.
    /// </summary>
    internal sealed class TempFolder : IDisposable
    {
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "RallaLinTests", Guid.NewGuid().ToString("N"));

        public TempFolder()
        {
            Directory.CreateDirectory(Path);
        }

        public string File(string name, string content)
        {
            string filePath = System.IO.Path.Combine(Path, name);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(filePath));
            System.IO.File.WriteAllText(filePath, content);
            return filePath;
        }

        public void Dispose()
        {
            // Only IOException is caught, so a file still in use leaves the folder behind.
            try { Directory.Delete(Path, true); } catch (IOException) { }
        }
    }
}
