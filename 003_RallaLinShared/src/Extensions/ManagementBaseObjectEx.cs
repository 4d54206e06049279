/*
 * Reads a WMI property as a string; a null value, or any exception while looking the property up
 * or reading it, yields null.
 */
using System.Management;

namespace RallaLin.Shared.Extensions
{
    public static class ManagementBaseObjectEx
    {
        public static string GetWmiPropertyValue(this ManagementBaseObject device, string propertyName)
        {
            try
            {
                return device.Properties[propertyName]?.Value?.ToString();
            }
            catch { return null; }
        }
    }
}
