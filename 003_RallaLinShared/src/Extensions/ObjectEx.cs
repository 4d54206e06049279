/*
 * Adds reflection and conversion helpers to any object: reading a property by name, including
 * non-public and inherited ones, and converting to string or long with a fallback value instead of
 * an exception.
 */
using System;
using System.Reflection;

namespace RallaLin.Shared.Extensions
{
    public static class ObjectEx
    {
        /// <summary>
        /// Walks up the base types because GetProperty with NonPublic does not return private
        /// properties declared in a base class; null means no type in the chain has the property.
        /// </summary>
        private static PropertyInfo GetPropertyInfo(Type type, string propertyName)
        {
            PropertyInfo propInfo = null;
            do
            {
                propInfo = type.GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                type = type.BaseType;
            }
            while (propInfo == null && type != null);
            return propInfo;
        }

        public static object GetPropertyValue(this object obj, string propertyName)
        {
            if (obj == null) { throw new ArgumentNullException("obj"); }

            Type objType = obj.GetType();
            PropertyInfo propInfo = GetPropertyInfo(objType, propertyName);
            if (propInfo == null) { throw new ArgumentOutOfRangeException("propertyName", string.Format("Couldn't find property {0} in type {1}", propertyName, objType.FullName)); }

            return propInfo.GetValue(obj, null);
        }

        /// <summary>
        /// Returns defaultVal for null, or when the object's ToString throws.
        /// </summary>
        public static string TryToString(this object obj, string defaultVal = null)
        {
            if (obj == null) return defaultVal;
            try
            {
                return obj.ToString();
            }
            catch (Exception) { return defaultVal; }
        }

        /// <summary>
        /// Parses the object's string form. "42" gives 42, while "12.5", "abc" or a null object
        /// give defaultVal, which is -1 unless given, so a real -1 cannot be told apart from a
        /// failure.
        /// </summary>
        public static long TryToLong(this object obj, long defaultVal = -1)
        {
            if (obj == null) return defaultVal;
            try
            {
                return long.Parse(obj.ToString());
            }
            catch (Exception) { return defaultVal; }
        }
    }
}
