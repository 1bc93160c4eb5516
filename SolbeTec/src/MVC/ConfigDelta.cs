using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolbeTec.MVC
{
	/// <summary>
	/// The values one model holds under one configuration, over its default values: plain
	/// properties by name, and for list properties the list's whole contents under that
	/// configuration. A model keeps one delta per configuration (ModelBase.ConfigDeltas); the
	/// pushed ones (ModelBase.ConfigStack) are the ones its getters read through.
	/// The undo system also uses a delta as a plain store of property values.
	/// </summary>
	[DataContract]
	public class ConfigDelta
	{
		[DataMember] public string ConfigName { get; private set; }
		public Type ModelType { get; private set; }

		[DataMember] private Dictionary<string, object> m_properties = new Dictionary<string, object>();
		/// <summary>
		/// The list contents under this configuration, for lists that differ from the default.
		/// </summary>
		[DataMember] private Dictionary<string, IList> m_listChanges = new Dictionary<string, IList>();
		/// <summary>
		/// The default contents of each list, taken when the configuration was pushed, so popping
		/// can put them back.
		/// </summary>
		private Dictionary<string, IList> m_listDefaults = new Dictionary<string, IList>();

		public ConfigDelta(string _configName, Type _modelType)
		{
			ConfigName = _configName;
			ModelType = _modelType;
		}

		/// <summary>
		/// True when the delta holds no value and no list change.
		/// </summary>
		public bool IsEmpty { get { return m_properties.Count == 0 && m_listChanges.Count == 0; } }

		public void SetProperty(string _name, object _value)
		{
			m_properties[_name] = _value;
		}

		public bool TryGetProperty(string _name, out object _value)
		{
			return m_properties.TryGetValue(_name, out _value);
		}

		public bool RemoveProperty(string _name)
		{
			return m_properties.Remove(_name) | m_listChanges.Remove(_name);
		}

		/// <summary>
		/// The live property store: changing the dictionary changes the delta.
		/// </summary>
		public Dictionary<string, object> AsDictionary()
		{
			return m_properties;
		}

		/// <summary>
		/// Names of the properties and lists this delta sets.
		/// </summary>
		public List<string> ActiveProperties()
		{
			return m_properties.Keys.Concat(m_listChanges.Keys).Distinct().ToList();
		}

		internal void Rename(string _configName)
		{
			ConfigName = _configName;
		}

		/// <summary>
		/// Copies this delta's values and list contents into _target, over what it holds.
		/// </summary>
		internal void MergeInto(ConfigDelta _target)
		{
			foreach (var pair in m_properties)
			{
				_target.m_properties[pair.Key] = pair.Value;
			}
			foreach (var pair in m_listChanges)
			{
				_target.m_listChanges[pair.Key] = CopyList(pair.Value);
			}
		}

		public ConfigDelta Clone()
		{
			ConfigDelta copy = new ConfigDelta(ConfigName, ModelType);
			copy.m_properties = new Dictionary<string, object>(m_properties);
			foreach (var pair in m_listChanges)
			{
				copy.m_listChanges[pair.Key] = CopyList(pair.Value);
			}
			return copy;
		}

		#region Lists
		/// <summary>
		/// Called as the configuration is pushed: remembers the list's default contents and, when
		/// this configuration holds other contents, puts those in the list (in place).
		/// </summary>
		public void RestoreListChanges<T>(List<T> _list, string _name)
		{
			if (_list == null)
			{
				return;
			}
			m_listDefaults[_name] = new List<T>(_list);
			IList changed;
			if (m_listChanges.TryGetValue(_name, out changed))
			{
				_list.Clear();
				foreach (object item in changed)
				{
					_list.Add((T)item);
				}
			}
		}

		/// <summary>
		/// Called as the configuration is popped: records the list's contents under this
		/// configuration when they differ from the defaults, then puts the defaults back.
		/// </summary>
		public void EnumerateListChanges<T>(List<T> _list, string _name)
		{
			if (_list == null)
			{
				return;
			}
			IList defaults;
			if (!m_listDefaults.TryGetValue(_name, out defaults))
			{
				return;
			}
			if (defaults.Cast<T>().SequenceEqual(_list))
			{
				m_listChanges.Remove(_name);
			}
			else
			{
				m_listChanges[_name] = new List<T>(_list);
			}
			_list.Clear();
			_list.AddRange(defaults.Cast<T>());
			m_listDefaults.Remove(_name);
		}

		private static IList CopyList(IList _list)
		{
			IList copy = (IList)Activator.CreateInstance(_list.GetType());
			foreach (object item in _list)
			{
				copy.Add(item);
			}
			return copy;
		}
		#endregion Lists

		#region Serialisation
		/// <summary>
		/// Writes the property values as JSON; a model value is written as its id.
		/// </summary>
		public string Serialize()
		{
			JObject root = new JObject();
			root["configName"] = ConfigName;
			JsonSerializer serializer = CreateSerializer();
			JObject properties = new JObject();
			foreach (var pair in m_properties)
			{
				properties[pair.Key] = pair.Value == null ? JValue.CreateNull() : JToken.FromObject(pair.Value, serializer);
			}
			root["properties"] = properties;
			JObject lists = new JObject();
			foreach (var pair in m_listChanges)
			{
				lists[pair.Key] = JToken.FromObject(pair.Value, serializer);
			}
			root["lists"] = lists;
			return root.ToString(Formatting.None);
		}

		/// <summary>
		/// Reads what Serialize wrote, typing each value as _model's property of that name (an id
		/// is looked up as the model it names).
		/// </summary>
		public void Deserialize(string _json, ModelBase _model)
		{
			JObject root = JObject.Parse(_json);
			ConfigName = (string)root["configName"] ?? ConfigName;
			ModelType = _model != null ? _model.GetType() : ModelType;
			JsonSerializer serializer = CreateSerializer();
			m_properties.Clear();
			m_listChanges.Clear();
			JObject properties = root["properties"] as JObject;
			if (properties != null)
			{
				foreach (var pair in properties)
				{
					Type type = PropertyType(pair.Key);
					m_properties[pair.Key] = (pair.Value.Type == JTokenType.Null) ? null : (type != null ? pair.Value.ToObject(type, serializer) : pair.Value.ToObject<object>());
				}
			}
			JObject lists = root["lists"] as JObject;
			if (lists != null)
			{
				foreach (var pair in lists)
				{
					Type type = PropertyType(pair.Key);
					if (type != null && typeof(IList).IsAssignableFrom(type))
					{
						m_listChanges[pair.Key] = (IList)pair.Value.ToObject(type, serializer);
					}
				}
			}
		}

		private Type PropertyType(string _name)
		{
			return ModelType?.GetProperty(_name)?.PropertyType;
		}

		private static JsonSerializer CreateSerializer()
		{
			JsonSerializer serializer = new JsonSerializer();
			serializer.Converters.Add(new ModelReferenceConverter());
			return serializer;
		}

		/// <summary>
		/// Writes a model as its id, and reads an id back as the registered model.
		/// </summary>
		private class ModelReferenceConverter : JsonConverter
		{
			public override bool CanConvert(Type _objectType)
			{
				return typeof(ModelBase).IsAssignableFrom(_objectType);
			}

			public override void WriteJson(JsonWriter _writer, object _value, JsonSerializer _serializer)
			{
				_writer.WriteValue(((ModelBase)_value).id.ToString());
			}

			public override object ReadJson(JsonReader _reader, Type _objectType, object _existingValue, JsonSerializer _serializer)
			{
				if (_reader.TokenType == JsonToken.Null)
				{
					return null;
				}
				Guid id;
				return Guid.TryParse(_reader.Value.ToString(), out id) ? ModelBase.FindModel(id) : null;
			}
		}
		#endregion Serialisation
	}
}
