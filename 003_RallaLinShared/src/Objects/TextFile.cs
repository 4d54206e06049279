/*
 * Looks up settings in a plain text file by scanning lines for a key, and compares which of two
 * texts occurs later in a file. Load and the constructor only store the path, and each call reads
 * the file anew.
 */
using System;
using System.IO;
using RallaLin.Shared.Extensions;

namespace RallaLin.Shared.Objects
{
    public class TextFile
    {
        /// <summary>
        /// Lines whose trimmed text starts with this prefix are skipped. Null or empty turns
        /// comment skipping off.
        /// </summary>
        public string CommentString;
        public string PathToFile;

        public TextFile(string iniPath)
        {
            Load(iniPath);
        }
        public TextFile() { }

        public void Load(string path)
        {
            PathToFile = path;
        }

        /// <summary>
        /// Returns the rest of the first matching line, or an empty string when nothing matches,
        /// the file is missing or reading throws. With lineStartsWithText, the key must begin the
        /// trimmed line, ignoring case: the line "  Version 2.1 " with the key version gives 2.1.
        /// </summary>
        public string TextReadValue(string section, bool lineStartsWithText)
        {
            try {
                if (File.Exists(PathToFile)) {
                    string[] arr = File.ReadAllLines(PathToFile);
                    foreach (string line in arr) {
                        string trimmedLine = line.Trim();
                        if (!String.IsNullOrEmpty(CommentString) && trimmedLine.StartsWith(CommentString)) {
                            continue;
                        }
                        if (lineStartsWithText) {
                            if (!trimmedLine.StartsWith(section, StringComparison.InvariantCultureIgnoreCase))
                                continue;

                            return trimmedLine.Substring(section.Length).Trim();
                        }
                        if (trimmedLine.ContainsValue(section, true)) {
                            // Replace is case-sensitive and removes every occurrence of the key in
                            // the line, not just the first.
                            return trimmedLine.Replace(section, "").Trim();
                        }
                    }
                }
            } catch {
            }
            return string.Empty;
        }

        /// <summary>
        /// Opens with FileShare.ReadWrite so a file still held open for writing by another process
        /// can be read. Returns whichever text's last occurrence, ignoring case, starts later. If
        /// neither occurs, or both start at the same index, it returns secondTextLine. A missing
        /// file throws.
        /// </summary>
        public string TextFindLastOccurance(string textLine, string secondTextLine)
        {
            using (FileStream fs = new FileStream(PathToFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader reader = new StreamReader(fs)) {
                    string contents = reader.ReadToEnd();
                    reader.Close();

                    int indexTextLine = contents.LastIndexOf(textLine, StringComparison.OrdinalIgnoreCase);
                    int indexSecondTextLine = contents.LastIndexOf(secondTextLine, StringComparison.OrdinalIgnoreCase);

                    return indexTextLine > indexSecondTextLine ? textLine : secondTextLine;
                }
        }
    }
}
