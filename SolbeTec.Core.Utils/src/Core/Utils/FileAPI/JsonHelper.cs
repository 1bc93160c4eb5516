using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolbeTec.Core.Utils.FileAPI
{
	/// <summary>
	/// JSON reading and writing on plain objects: an object is a Dictionary&lt;string, object&gt;,
	/// an array an ArrayList, an integer a long and any other number a double.
	/// </summary>
	public static class JsonHelper
	{
		/// <summary>
		/// Reads a JSON object; null for empty text.
		/// </summary>
		public static Dictionary<string, object> DeserializeObject(string json)
		{
			if (string.IsNullOrWhiteSpace(json))
				return null;
			return ToPlain(Parse(json)) as Dictionary<string, object>;
		}

		public static ArrayList DeserializeList(string json)
		{
			if (string.IsNullOrWhiteSpace(json))
				return null;
			return ToPlain(Parse(json)) as ArrayList;
		}

		public static string[] DeserializeStringArray(string json) => DeserializeList(json)?.Cast<object>().Select(o => o?.ToString()).ToArray();

		public static int[] DeserializeIntArray(string json) => DeserializeList(json)?.Cast<object>().Select(Convert.ToInt32).ToArray();

		/// <summary>
		/// Reads JSON into a typed object; on failure returns default and the reason in _error.
		/// </summary>
		public static T Deserialize<T>(string json, out string _error)
		{
			_error = null;
			try
			{
				return JsonConvert.DeserializeObject<T>(json);
			}
			catch (Exception e)
			{
				_error = e.Message;
				return default;
			}
		}

		public static string Serialize(object _obj) => JsonConvert.SerializeObject(_obj, Formatting.Indented);

		/// <summary>
		/// Writes plain objects; _ignoreNulls leaves out null values, _pretty indents.
		/// </summary>
		public static string SerializeObject(object _obj, bool _ignoreNulls = false, bool _pretty = false)
		{
			var settings = new JsonSerializerSettings { NullValueHandling = _ignoreNulls ? NullValueHandling.Ignore : NullValueHandling.Include };
			return JsonConvert.SerializeObject(_obj, _pretty ? Formatting.Indented : Formatting.None, settings);
		}

		/// <summary>
		/// The same JSON re-written, indented when _indent is set.
		/// </summary>
		public static string FormatJson(string json, bool _indent = true)
		{
			return Parse(json).ToString(_indent ? Formatting.Indented : Formatting.None);
		}

		/// <summary>
		/// The field converted to T, or default when missing or not convertible.
		/// </summary>
		public static T ReadField<T>(Dictionary<string, object> obj, string name)
		{
			if (obj == null || !obj.TryGetValue(name, out object value) || value == null)
				return default;
			if (value is T t)
				return t;
			try
			{
				Type target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
				if (target.IsEnum)
					return (T)(value is string s ? Enum.Parse(target, s, true) : Enum.ToObject(target, value));
				return (T)Convert.ChangeType(value, target, System.Globalization.CultureInfo.InvariantCulture);
			}
			catch (Exception)
			{
				return default;
			}
		}

		public static string ReadStringField(Dictionary<string, object> obj, string name) => ReadField<object>(obj, name)?.ToString();

		public static string[] ReadStringArrayField(Dictionary<string, object> obj, string name)
		{
			return (ReadField<object>(obj, name) as ArrayList)?.Cast<object>().Select(o => o?.ToString()).ToArray();
		}

		/// <summary>
		/// Date-like strings stay strings.
		/// </summary>
		private static JToken Parse(string json)
		{
			using var reader = new JsonTextReader(new System.IO.StringReader(json)) { DateParseHandling = DateParseHandling.None };
			return JToken.ReadFrom(reader);
		}

		private static object ToPlain(JToken _token)
		{
			switch (_token.Type)
			{
				case JTokenType.Object:
					var dict = new Dictionary<string, object>();
					foreach (JProperty p in ((JObject)_token).Properties())
						dict[p.Name] = ToPlain(p.Value);
					return dict;
				case JTokenType.Array:
					var list = new ArrayList();
					foreach (JToken t in (JArray)_token)
						list.Add(ToPlain(t));
					return list;
				case JTokenType.Integer:
					return _token.Value<long>();
				case JTokenType.Float:
					return _token.Value<double>();
				case JTokenType.Null:
				case JTokenType.Undefined:
					return null;
				case JTokenType.Boolean:
					return _token.Value<bool>();
				case JTokenType.Date:
					return ((JValue)_token).Value;
				default:
					return _token.ToString();
			}
		}
	}
}
