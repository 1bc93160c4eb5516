/*
 * Reads property-list XML into nested PList, list and scalar values, lets callers pull typed
 * values back out, and writes the same shapes back to XML. Deserialize and ReadValue walk the
 * elements recursively. Value converts on demand through Convert, and Serialize walks the tree
 * through WriteValue.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace SolbeTec.TextEditor2.TextMate
{
	/// <summary>
	/// A property-list dictionary (the XML form .tmLanguage and .tmTheme files use). Values are
	/// string, long, double, bool, PList or List&lt;object&gt;.
	/// </summary>
	public sealed class PList : Dictionary<string, object>
	{
		/// <summary>
		/// The value under key as T; lists convert element by element, numbers to the asked type.
		/// A missing key or a value of another kind gives default.
		/// </summary>
		public T Value<T>(string key)
		{
			if (!TryGetValue(key, out object value) || value == null)
				return default;
			return (T)Convert(value, typeof(T));
		}

		static object Convert(object value, Type type)
		{
			if (type.IsInstanceOfType(value))
				return value;
			// A nullable target is converted as its underlying type, so int? is handled as int.
			Type under = Nullable.GetUnderlyingType(type) ?? type;
			// Integers are stored as long, so a List<int> request converts each element: a list of
			// 1 and "x" gives [1], because "x" fails with FormatException, turns into null and is
			// dropped.
			if (value is IList list && under.IsGenericType && under.GetGenericTypeDefinition() == typeof(List<>))
			{
				Type element = under.GetGenericArguments()[0];
				var result = (IList)Activator.CreateInstance(under);
				foreach (object item in list)
				{
					object converted = item == null ? null : Convert(item, element);
					if (converted != null)
						result.Add(converted);
				}
				return result;
			}
			// Only primitives and decimal are converted; any other value that does not already
			// match gives null.
			if (value is IConvertible && (under.IsPrimitive || under == typeof(decimal)))
			{
				try { return System.Convert.ChangeType(value, under, CultureInfo.InvariantCulture); }
				catch (FormatException) { return null; }
			}
			return null;
		}

		public static PList Deserialize(string path)
		{
			if (!File.Exists(path))
				return null;
			XElement root = XDocument.Load(path).Root;
			// Accepts either a plist root wrapping one dictionary or a bare dict root; if the
			// result is not a dictionary, null is returned.
			XElement dict = root?.Name.LocalName == "plist" ? root.Elements().FirstOrDefault() : root;
			return ReadValue(dict) as PList;
		}

		static object ReadValue(XElement e)
		{
			if (e == null)
				return null;
			switch (e.Name.LocalName)
			{
				case "dict":
					var plist = new PList();
					string key = null;
					foreach (XElement child in e.Elements())
					{
						// Children alternate key and value. A value with no pending key is
						// skipped, two keys in a row keep the second, and a repeated key keeps its
						// last value.
						if (child.Name.LocalName == "key")
							key = child.Value;
						else if (key != null)
						{
							plist[key] = ReadValue(child);
							key = null;
						}
					}
					return plist;
				case "array": return e.Elements().Select(ReadValue).ToList();
				case "integer": return long.Parse(e.Value, CultureInfo.InvariantCulture);
				case "real": return double.Parse(e.Value, CultureInfo.InvariantCulture);
				case "true": return true;
				case "false": return false;
				// A string, or any tag not listed above such as date or data, becomes its text.
				default: return e.Value;
			}
		}

		public void Serialize(string path)
		{
			var doc = new XDocument(new XElement("plist", new XAttribute("version", "1.0"), WriteValue(this)));
			doc.Save(path);
		}

		static XElement WriteValue(object value)
		{
			switch (value)
			{
				// Order matters here, because dictionaries and strings are both enumerable and
				// would otherwise be written as arrays. An int written as integer reads back as
				// long.
				case IDictionary<string, object> dict:
					return new XElement("dict", dict.SelectMany(x => new[] { new XElement("key", x.Key), WriteValue(x.Value) }));
				case string s: return new XElement("string", s);
				case bool b: return new XElement(b ? "true" : "false");
				case int or long: return new XElement("integer", System.Convert.ToString(value, CultureInfo.InvariantCulture));
				case float or double: return new XElement("real", System.Convert.ToString(value, CultureInfo.InvariantCulture));
				case IEnumerable list: return new XElement("array", list.Cast<object>().Select(WriteValue));
				default: return new XElement("string", value?.ToString() ?? "");
			}
		}
	}
}
