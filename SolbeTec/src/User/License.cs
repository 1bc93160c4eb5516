using System;
using System.Collections.Generic;
using System.Xml;
using Newtonsoft.Json.Linq;

namespace SolbeTec.User
{
	/// <summary>
	/// Reads the text of a downloaded licence file into its entries. The file comes either as a
	/// property list (XML) or as a JSON object; both give a flat map of entry name to text. A list
	/// entry in JSON is joined with ';', the separator the "components" entry uses.
	/// </summary>
	internal static class License
	{
		internal static Dictionary<string, string> ParseLicenseDataFromString(string _data)
		{
			if (string.IsNullOrWhiteSpace(_data))
			{
				return new Dictionary<string, string>();
			}
			if (_data.TrimStart().StartsWith("<"))
			{
				return ConvertPlistToDictionary(_data);
			}

			var result = new Dictionary<string, string>();
			try
			{
				foreach (var property in JObject.Parse(_data).Properties())
				{
					if (property.Value is JArray array)
					{
						var items = new List<string>();
						foreach (var item in array)
						{
							items.Add(item.ToString());
						}
						result[property.Name] = string.Join(";", items);
					}
					else
					{
						result[property.Name] = property.Value.ToString();
					}
				}
			}
			catch (Exception)
			{
				// Unreadable text gives no entries, so every check on it fails.
				result.Clear();
			}
			return result;
		}

		/// <summary>
		/// Takes the top-level dict of a property list: each key with the text of the value after
		/// it. true and false give "true"/"false"; an array gives its items joined with ';'.
		/// </summary>
		internal static Dictionary<string, string> ConvertPlistToDictionary(string _plist)
		{
			var result = new Dictionary<string, string>();
			try
			{
				var doc = new XmlDocument();
				doc.XmlResolver = null;
				doc.LoadXml(_plist);
				XmlNode dict = doc.SelectSingleNode("/plist/dict") ?? doc.SelectSingleNode("//dict");
				if (dict == null)
				{
					return result;
				}

				string key = null;
				foreach (XmlNode node in dict.ChildNodes)
				{
					if (node.NodeType != XmlNodeType.Element)
					{
						continue;
					}
					if (node.Name == "key")
					{
						key = node.InnerText;
						continue;
					}
					if (key == null)
					{
						continue;
					}
					switch (node.Name)
					{
					case "true":
					case "false":
						result[key] = node.Name;
						break;
					case "array":
						{
							var items = new List<string>();
							foreach (XmlNode item in node.ChildNodes)
							{
								if (item.NodeType == XmlNodeType.Element)
								{
									items.Add(item.InnerText);
								}
							}
							result[key] = string.Join(";", items);
						}
						break;
					default:
						result[key] = node.InnerText;
						break;
					}
					key = null;
				}
			}
			catch (XmlException)
			{
				// A damaged file gives no entries.
				result.Clear();
			}
			return result;
		}
	}
}
