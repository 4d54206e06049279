/*
 * Reads and writes values in an INI file through the Windows private-profile functions. Typed
 * helpers store booleans as TRUE or FALSE and numbers as text. Load and the path constructor only
 * record the file path; every call passes that path to the API, which opens the file itself, so
 * nothing is cached between calls. Reads that fail to parse fall back to fixed values instead of
 * throwing.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace RallaLin.Shared.Objects
{
    public class IniFile
    {
        public string Path;

        public IniFile(string iniPath)
        {
            Load(iniPath);
        }
        public IniFile() { }

        public void Load(string path)
        {
            Path = path;
        }

        /// <summary>
        /// Returns true whenever the native call completes without a managed exception; the API's
        /// own result is not examined.
        /// </summary>
        public bool IniWriteValue(string section, string key, string value)
        {
            try {
                WritePrivateProfileString(section, key, value, Path);
                return true;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// A null key and a null value make the API delete the whole section together with all its
        /// keys.
        /// </summary>
        public void IniWriteValue(string section)
        {
            WritePrivateProfileString(section, null, null, Path);
        }
        public void IniWriteValue(string section, string key, bool? value)
        {
            // Null is written as an empty value, which IniReadBoolNullValue reads back as null.
            WritePrivateProfileString(section, key, value == null ? "" : (value == true ? "TRUE" : "FALSE"), Path);
        }

        public void IniWriteValue(string section, string key, long value)
        {
            WritePrivateProfileString(section, key, value.ToString(), Path);
        }
        public void IniWriteValue(string section, string key, int value)
        {
            WritePrivateProfileString(section, key, value.ToString(), Path);
        }

        public void IniWriteValue(string section, string key, double value)
        {
            // The invariant culture keeps the decimal point a dot, matching the invariant parse in
            // IniReadDoubleValue.
            WritePrivateProfileString(section, key, value.ToString(CultureInfo.InvariantCulture), Path);
        }

        /// <summary>
        /// The buffer holds 16385 characters, so the API returns at most 16384 characters of a
        /// value. A missing key yields an empty string.
        /// </summary>
        public string IniReadValue(string section, string key)
        {
            StringBuilder temp = new StringBuilder(16385);
            GetPrivateProfileString(section, key, "", temp, 16385, Path);
            return temp.ToString();
        }

        public string IniReadValueNote(string section, string key)
        {
            var temp = new StringBuilder(16384 + 1);
            GetPrivateProfileString(section, key, "", temp, 16385, Path);
            return temp.ToString();
        }

        /// <summary>
        /// Case-insensitive: TRUE and true give true, FALSE gives false, and a missing, empty or
        /// any other value gives null. The 255-character buffer limits values to 254 characters.
        /// </summary>
        public bool? IniReadBoolNullValue(string section, string key)
        {
            StringBuilder buffer = new StringBuilder(255);
            GetPrivateProfileString(section, key, "", buffer, 255, Path);

            if (String.IsNullOrEmpty(buffer.ToString())) {
                return null;
            }
            if (buffer.ToString().ToUpper() == "TRUE")
                return true;
            if (buffer.ToString().ToUpper() == "FALSE")
                return false;
            return null;
        }
        /// <summary>
        /// Same parsing as IniReadBoolNullValue, but every result other than TRUE collapses to
        /// false.
        /// </summary>
        public bool IniReadBoolValue(string section, string key)
        {
            StringBuilder buffer = new StringBuilder(255);
            GetPrivateProfileString(section, key, "", buffer, 255, Path);

            if (String.IsNullOrEmpty(buffer.ToString())) {
                return false;
            }
            if (buffer.ToString().ToUpper() == "TRUE")
                return true;
            if (buffer.ToString().ToUpper() == "FALSE")
                return false;
            return false;
        }

        public double IniReadDoubleValue(string section, string key)
        {
            StringBuilder buffer = new StringBuilder(255);
            GetPrivateProfileString(section, key, "", buffer, 255, Path);

            // AllowThousands accepts forms such as 1,234.5. Anything unparsable or missing returns
            // -1, which cannot be told apart from a stored -1.
            if (Double.TryParse(buffer.ToString(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double doubleValue))
                return doubleValue;

            return -1;
        }

        public long IniReadLongValue(string section, string key)
        {
            StringBuilder buffer = new StringBuilder(255);
            GetPrivateProfileString(section, key, "", buffer, 255, Path);

            // Parsed with the current culture, unlike doubles; on failure it returns -1.
            if (long.TryParse(buffer.ToString(), out long longValue))
                return longValue;

            return -1;
        }

        public int IniReadIntValue(string section, string key)
        {
            StringBuilder buffer = new StringBuilder(255);
            GetPrivateProfileString(section, key, "", buffer, 255, Path);

            if (Int32.TryParse(buffer.ToString(), out Int32 intValue))
                return intValue;

            return -1;
        }

        /// <summary>
        /// With a null section, the API fills the buffer with all section names, each ending in a
        /// null, and the list ends in an extra null. When the buffer is too small, the API returns
        /// its size minus 2, so the loop doubles the buffer from 500 until the result fits.
        /// Example: sections A and B give A\0B\0\0 with a count of 4; dropping one character leaves
        /// A\0B, which splits into A and B. An empty file gives a single empty string.
        /// </summary>
        public string[] GetSectionNames()
        {
            int buffersize = 500;
            for (; ; ) {
                byte[] buffer = new byte[buffersize];
                int count = GetPrivateProfileString(0, "", "", buffer, buffersize, Path);
                if (count < buffersize - 2) {
                    return Encoding.ASCII.GetString(buffer, 0, count - (count > 0 ? 1 : 0)).Split('\0');
                }
                buffersize *= 2;
            }
        }

        [DllImport("kernel32")]
        static extern long WritePrivateProfileString(string section, string key,
            string val, string filePath);

        [DllImport("kernel32")]
        static extern int GetPrivateProfileString(string section, string key, string def,
           StringBuilder retVal, int size, string filePath);

        /// <summary>
        /// Overload whose int section lets 0 marshal as a null pointer, and whose byte array
        /// receives the null-separated list.
        /// </summary>
        [DllImport("kernel32")]
        static extern int GetPrivateProfileString(int section, string key,
           string val, [MarshalAs(UnmanagedType.LPArray)] byte[] result,
           int size, string fileName);
    }
}
