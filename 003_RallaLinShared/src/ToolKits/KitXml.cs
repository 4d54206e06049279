/*
 * Reads typed values from XML, either from the node an XPath selects under a given node or from a
 * named attribute in an attribute collection. Each reader returns null, false or a default when
 * the node or attribute is missing or its text does not parse, so callers never see a parse
 * exception. Several methods only forward to another reader and return the same result. Dates are
 * parsed with a fixed en-US culture, and hex text is handed to conversion extensions.
 */
using RallaLin.Shared.Extensions;
using System;
using System.Globalization;
using System.Xml;

namespace RallaLin.Shared.ToolKits
{
	/// <summary>
	/// Helper class for XML objects
	/// </summary>
	public static class KitXml
	{
		/// <summary>
		/// A US English culture instance for parsing dates without affecting the global culture.
		/// </summary>
		private static readonly CultureInfo EnUs = new CultureInfo("en-US");

		/// <summary>
		/// Gets a value from Xml
		/// </summary>
		/// <param name="node"></param>
		/// <param name="path"></param>
		/// <returns></returns>
		public static bool? GetNullableBoolValueFromXml(XmlNode node, string path)
		{
			// SelectSingleNode evaluates path as XPath relative to node and returns the first
			// match. The node itself must not be null.
			var n = node.SelectSingleNode(path);
			if (n != null)
			{
				// Matches "true" and "false" in any letter case. Anything else, including "1" or
				// text with surrounding spaces, returns null.
				if (n.InnerText.ToUpper() == "TRUE")
				{
					return true;
				}
				if (n.InnerText.ToUpper() == "FALSE")
				{
					return false;
				}
			}
			return null;
		}

		/// <summary>
		/// Gets a value from Xml
		/// </summary>
		/// <param name="node"></param>
		/// <param name="path"></param>
		/// <returns></returns>
		public static int? GetIntValueFromXml(XmlNode node, string path)
		{
			int outint;
			var n = node.SelectSingleNode(path);
			// int.TryParse accepts surrounding whitespace and a leading sign. Text outside the int
			// range returns null rather than wrapping.
			if (n != null && int.TryParse(n.InnerText, out outint))
			{
				return outint;
			}
			return null;
		}

		/// <summary>
		/// Gets a value from Xml
		/// </summary>
		/// <param name="node"></param>
		/// <param name="path"></param>
		/// <returns></returns>
		public static string GetStringValueFromXml(XmlNode node, string path)
		{
			var n = node.SelectSingleNode(path);
			if (n != null)
			{
				// InnerText joins all descendant text, so an element with child elements returns
				// their combined text.
				return n.InnerText;
			}
			return null;
		}

		/// <summary>
		/// Gets a value from Xml
		/// </summary>
		/// <param name="attribs"></param>
		/// <param name="val"></param>
		/// <returns></returns>
		public static string GetStringValueFromXml(XmlAttributeCollection attribs, string val)
		{
			// The indexer returns null for an attribute name that is not present. The collection
			// itself must not be null.
			if (attribs[val] == null)
			{
				return null;
			}
			return attribs[val].Value;
		}

		/// <summary>
		/// Gets a value from Xml
		/// </summary>
		/// <param name="attribs"></param>
		/// <param name="val"></param>
		/// <returns></returns>
		public static bool GetBoolValueFromXml(XmlAttributeCollection attribs, string val)
		{
			// True for "true" in any case or for exactly "1"; a missing attribute or any other
			// value is false. The node reader, by contrast, returns null and does not accept "1".
			return attribs[val] != null && (attribs[val].Value.ToUpper() == "TRUE" || attribs[val].Value == "1");
		}

		/// <summary>
		/// Gets a value from Xml
		/// </summary>
		/// <param name="attribs"></param>
		/// <param name="val"></param>
		/// <returns></returns>
		public static int? GetIntValueFromXml(XmlAttributeCollection attribs, string val)
		{
			if (attribs[val] != null && int.TryParse(attribs[val].Value, out int outint))
			{
				return outint;
			}
			return null;
		}
		/// <summary>
		/// Gets a value from Xml
		/// </summary>
		/// <param name="attribs"></param>
		/// <param name="val"></param>
		/// <returns></returns>
		public static long? GetLongValueFromXml(XmlAttributeCollection attribs, string val)
		{
			// Same rules as the int attribute reader, but with the long range, so digits too large
			// for int still parse here.
			if (attribs[val] != null && long.TryParse(attribs[val].Value, out long outlng))
			{
				return outlng;
			}
			return null;
		}

		/// <summary>
		/// Gets a value from Xml
		/// </summary>
		/// <param name="node"></param>
		/// <param name="path"></param>
		/// <returns></returns>
		public static long? GetLongValueFromXml(XmlNode node, string path)
		{
			var n = node.SelectSingleNode(path);
			if (n != null && long.TryParse(n.InnerText, out long outlng))
			{
				return outlng;
			}
			return null;
		}

		/// <summary>
		/// Gets a value from Xml
		/// </summary>
		/// <param name="node"></param>
		/// <param name="path"></param>
		/// <returns></returns>
		public static bool? GetBoolValueFromXml(XmlNode node, string path)
		{
			return GetNullableBoolValueFromXml(node, path);
		}

		/// <summary>
		/// Gets a value from Xml
		/// </summary>
		/// <param name="node"></param>
		/// <param name="path"></param>
		/// <returns></returns>
		public static string GetStringInnerTextFromXml(XmlNode node, string path)
		{
			return GetStringValueFromXml(node, path);
		}

		/// <summary>
		/// Gets a value from Xml
		/// </summary>
		/// <param name="node"></param>
		/// <param name="path"></param>
		/// <param name="useUtf"></param>
		/// <returns></returns>
		public static string GetHexStringInnerTextFromXml(XmlNode node, string path, bool useUtf = false)
		{
			var value = GetStringInnerTextFromXml(node, path);
			// A missing node gives null before any conversion. Otherwise useUtf chooses
			// ConvertFromHexUtf over ConvertFromHex.
			if (value == null) return null;
			return useUtf ? value.ConvertFromHexUtf() : value.ConvertFromHex();
		}

		/// <summary>
		/// Gets a value from Xml
		/// </summary>
		/// <param name="node"></param>
		/// <param name="path"></param>
		/// <param name="dateFormat"></param>
		/// <returns></returns>
		public static DateTime? GetDateTimeInnerTextFromXml(XmlNode node, string path, string dateFormat)
		{
			var n = node.SelectSingleNode(path);
			// The text must match dateFormat exactly, with no extra whitespace under
			// DateTimeStyles.None. For example, with "MM" a one-digit month without a leading zero
			// fails and returns null.
			if (n != null && DateTime.TryParseExact(n.InnerText, dateFormat, EnUs, DateTimeStyles.None, out DateTime outdatetime))
			{
				return outdatetime;
			}
			return null;
		}

		/// <summary>
		/// Gets a value from Xml
		/// </summary>
		/// <param name="node"></param>
		/// <param name="path"></param>
		/// <returns></returns>
		public static bool GetBoolInnerTextFromXml(XmlNode node, string path)
        {
            var n = node.SelectSingleNode(path);
            // Only "true" in any case gives true; a missing node, "false", "1" and any other text
            // all give false.
            return n != null && n.InnerText.ToUpper() == "TRUE";                   
        }

		/// <summary>
		/// Gets a value from Xml
		/// </summary>
		/// <param name="node"></param>
		/// <param name="path"></param>
		/// <param name="defaultValue"></param>
		/// <returns></returns>
		public static int GetIntInnerTextFromXml(XmlNode node, string path, int defaultValue = 0)
        {
            var n = node.SelectSingleNode(path);
            // For example, text "42" returns 42, while text "abc" or a missing node with
            // defaultValue 5 returns 5.
            if(n != null && int.TryParse(n.InnerText, out int outint))
            {
                return outint;
            }
            return defaultValue;
        }
	}
}
