/*
 * STAND-IN for System.Management (WMI), which Mono does not implement: only the members the
 * RallaLin projects call. Queries are answered from a repository file named by the environment
 * variable RALLALIN_WMI_REPOSITORY; without one there are no instances. The file holds instances
 * under class headers, one typed property per line (types string, datetime, uint16, uint32,
 * uint64; nothing after '=' means null), and the out values of methods as Method.Parameter:
 *
 *   [Win32_Processor]
 *   string DeviceID = CPU0
 *   uint32 MaxClockSpeed = 2400
 *   [Win32_EncryptableVolume]
 *   string DriveLetter = C:
 *   uint32 GetEncryptionMethod.EncryptionMethod = 1
 *
 * Supported: SELECT * FROM Class, optionally WHERE Prop='value' or Prop="value" (backslash
 * escapes), and object paths Class.Key='value'. Names and values match without case, as WQL does;
 * namespaces are not told apart. Missing properties, and instances a path does not find, read as
 * null. Datetime values stay DMTF text, as WMI hands them out.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementScope
    {
        public ManagementScope(string path) { }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string query) { QueryString = query; }

        internal string QueryString { get; }
    }

    public class InvokeMethodOptions
    {
    }

    public class PropertyData
    {
        internal PropertyData(object value) { Value = value; }

        public object Value { get; }
    }

    public class PropertyDataCollection
    {
        private readonly Dictionary<string, object> _values;

        internal PropertyDataCollection(Dictionary<string, object> values) { _values = values; }

        public PropertyData this[string propertyName] =>
            _values.TryGetValue(propertyName, out object value) ? new PropertyData(value) : null;
    }

    public class ManagementBaseObject
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public PropertyDataCollection Properties => new PropertyDataCollection(Values);

        public object this[string propertyName] => GetPropertyValue(propertyName);

        public object GetPropertyValue(string propertyName) =>
            Values.TryGetValue(propertyName, out object value) ? value : null;
    }

    public class ManagementObject : ManagementBaseObject, IDisposable
    {
        internal ManagementObject() { }

        /// <summary>
        /// Path form Class.Key='value'; the first instance that matches lends its values.
        /// </summary>
        public ManagementObject(string path)
        {
            Match match = Regex.Match(path, @"^\s*(\w+)\.(\w+)\s*=\s*(.*)$");
            ManagementObject found = match.Success
                ? WmiRepository.Find(match.Groups[1].Value, match.Groups[2].Value, WmiRepository.Unquote(match.Groups[3].Value)).FirstOrDefault()
                : null;
            if (found != null)
            {
                foreach (var pair in found.Values) Values[pair.Key] = pair.Value;
            }
        }

        /// <summary>
        /// The out values held as Method.Parameter lines for this instance.
        /// </summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            var result = new ManagementBaseObject();
            string prefix = methodName + ".";
            foreach (var pair in Values.Where(p => p.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
            {
                result.Values[pair.Key.Substring(prefix.Length)] = pair.Value;
            }

            return result;
        }

        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementBaseObject>, IDisposable
    {
        private readonly List<ManagementObject> _items;

        internal ManagementObjectCollection(List<ManagementObject> items) { _items = items; }

        public IEnumerator<ManagementBaseObject> GetEnumerator() => _items.Cast<ManagementBaseObject>().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string _query;

        public ManagementObjectSearcher(string queryString) { _query = queryString; }

        public ManagementObjectSearcher(string scope, string queryString) { _query = queryString; }

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) { _query = query.QueryString; }

        /// <summary>
        /// Throws ArgumentException for a query other than SELECT * FROM Class [WHERE Prop='value'].
        /// </summary>
        public ManagementObjectCollection Get()
        {
            Match match = Regex.Match(_query, @"^\s*SELECT\s+\*\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*(.+?))?\s*$", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                throw new ArgumentException("Query not supported: " + _query);
            }

            string property = match.Groups[2].Success ? match.Groups[2].Value : null;
            string value = property == null ? null : WmiRepository.Unquote(match.Groups[3].Value);
            return new ManagementObjectCollection(WmiRepository.Find(match.Groups[1].Value, property, value).ToList());
        }

        public void Dispose() { }
    }

    public static class ManagementDateTimeConverter
    {
        /// <summary>
        /// DMTF text yyyyMMddHHmmss.ffffff+UUU (minutes from UTC), read as local time.
        /// </summary>
        public static DateTime ToDateTime(string dmtfDate)
        {
            if (dmtfDate == null || dmtfDate.Length < 25) throw new ArgumentOutOfRangeException(nameof(dmtfDate));
            DateTime stamp = DateTime.ParseExact(dmtfDate.Substring(0, 21), "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
            int offsetMinutes = int.Parse(dmtfDate.Substring(21), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
            return DateTime.SpecifyKind(stamp.AddMinutes(-offsetMinutes), DateTimeKind.Utc).ToLocalTime();
        }
    }

    internal static class WmiRepository
    {
        public const string Setting = "RALLALIN_WMI_REPOSITORY";

        /// <summary>
        /// Reads the repository afresh, so a test may write it just before its first query.
        /// </summary>
        public static IEnumerable<ManagementObject> Find(string className, string property, string value)
        {
            string path = Environment.GetEnvironmentVariable(Setting);
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                yield break;
            }

            string currentClass = null;
            ManagementObject current = null;
            foreach (string rawLine in File.ReadAllLines(path).Concat(new[] { "[]" }))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    if (current != null && string.Equals(currentClass, className, StringComparison.OrdinalIgnoreCase)
                        && (property == null || string.Equals(current[property]?.ToString(), value, StringComparison.OrdinalIgnoreCase)))
                    {
                        yield return current;
                    }

                    currentClass = line.Substring(1, line.Length - 2).Trim();
                    current = new ManagementObject();
                    continue;
                }

                Match match = Regex.Match(line, @"^(\w+)\s+([\w.]+)\s*=\s?(.*)$");
                if (!match.Success || current == null)
                {
                    throw new FormatException("Bad WMI repository line: " + rawLine);
                }

                current.Values[match.Groups[2].Value] = ParseValue(match.Groups[1].Value, match.Groups[3].Value);
            }
        }

        /// <summary>
        /// 'a\'b' and "a\"b" give a'b and a"b; a backslash escapes any character.
        /// </summary>
        public static string Unquote(string literal)
        {
            literal = literal.Trim();
            if (literal.Length >= 2 && (literal[0] == '\'' || literal[0] == '"') && literal[literal.Length - 1] == literal[0])
            {
                literal = literal.Substring(1, literal.Length - 2);
            }

            return Regex.Replace(literal, @"\\(.)", "$1");
        }

        private static object ParseValue(string type, string text)
        {
            if (text.Length == 0) return null;
            switch (type.ToLowerInvariant())
            {
                case "string":
                case "datetime":
                    return text;
                case "uint16":
                    return ushort.Parse(text, CultureInfo.InvariantCulture);
                case "uint32":
                    return uint.Parse(text, CultureInfo.InvariantCulture);
                case "uint64":
                    return ulong.Parse(text, CultureInfo.InvariantCulture);
                default:
                    throw new FormatException("Unknown WMI type: " + type);
            }
        }
    }
}
