using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolbeTec.Inspector;

namespace SolbeTec.Resources
{
	/// <summary>
	/// Something written to and read from text.
	/// </summary>
	public interface ISerialise
	{
		string Serialise();
		object Deserialise(string _object);
		bool Populate(string _object);
		string Upgrade(string _object);
		bool Verify(string _object);
	}

	/// <summary>
	/// Something written as JSON that names its type and version, so it can be read back as the
	/// right type and upgraded from older versions.
	/// </summary>
	public interface IJSONSerialise : ISerialise
	{
		string resourceType { get; }
		string resourceVersion { get; }
		SerialiseVersion loadedVersion { get; set; }
	}

	public delegate ResourceBase ResourceCreateCallback();

	/// <summary>
	/// What the project knows of one resource type: whether it is an asset of its own (primary),
	/// its icon, its display name, its converter, its editor adapter and how its names are checked.
	/// </summary>
	public class ResourceMetaData : SerialiseMetaData
	{
		public bool isPrimary { get; private set; }
		public string icon { get; private set; }
		public string displayName { get; private set; }
		public Type adapterType { get; private set; }
		public ValidateResourceName nameValidator;
		public ResourceCreateCallback createResource;
		private object m_userData;

		protected ResourceMetaData(bool _isPrimary, Type _type, string _icon, string _displayName, JsonConverter _converter)
			: base(_type, _type.Name, _converter ?? DefaultConverter)
		{
			isPrimary = _isPrimary;
			icon = _icon;
			displayName = _displayName;
			// A plain new one of the type; ResourceCreation gives some types their own creator.
			createResource = () => ResourceActivator.CreateInstance(_type) as ResourceBase;
		}

		public static ResourceMetaData Create(bool _isPrimary, Type _type, string _icon, string _displayName, JsonConverter _converter)
		{
			return new ResourceMetaData(_isPrimary, _type, _icon, _displayName, _converter);
		}

		public void SetAdapterType(Type _adapterType) { adapterType = _adapterType; }
		public void SetUserData(object _data) { m_userData = _data; }
		public T GetUserData<T>() where T : class => m_userData as T;
		public bool IsDeprecated() => typeof(GMOptionsBase).IsAssignableFrom(type) && (ResourceActivator.CreateInstance(type) as GMOptionsBase)?.IsDeprecated == true;
	}

	/// <summary>
	/// The settings every resource is written and read with.
	/// </summary>
	public static class JSONSerialiseInfo
	{
		public static readonly JsonSerializerSettings DefaultSettings = new JsonSerializerSettings
		{
			Converters = new List<JsonConverter> { SerialiseMetaData.DefaultConverter },
			Culture = System.Globalization.CultureInfo.InvariantCulture,
			MissingMemberHandling = MissingMemberHandling.Ignore,
			ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
			FloatFormatHandling = FloatFormatHandling.DefaultValue,
		};

		public static JsonSerializer DefaultSerialiser => JsonSerializer.Create(DefaultSettings);
	}

	/// <summary>
	/// Reads anything that names its type (its "resourceType") as that type, taken from the
	/// registered metadata, and brings an older version up to date through its Upgrade. While a
	/// resource is read it is the serialiser's context, so links inside it are recorded against it.
	/// </summary>
	public class ConverterBase : JsonConverter
	{
		public override bool CanWrite => false;
		public override bool CanRead => true;

		public override bool CanConvert(Type objectType)
		{
			return typeof(ResourceBase).IsAssignableFrom(objectType)
				|| ((objectType.IsInterface || objectType.IsAbstract) && typeof(IJSONSerialise).IsAssignableFrom(objectType));
		}

		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			throw new NotSupportedException();
		}

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			if (reader.TokenType == JsonToken.Null) return null;
			string outerPath = reader.Path;
			JObject jo = JObject.Load(reader);

			string typeName = jo.Value<string>("resourceType");
			SerialiseMetaData md = SerialiseInfo.GetMetaData(typeName);
			// A converter of its own (e.g. the project's) reads the type.
			if (md != null && md.jsonConverter is ConverterBase own && own.GetType() != GetType() && objectType.IsAssignableFrom(md.type))
				return own.ReadObject(jo, md.type, existingValue, serializer, outerPath);
			return ReadObject(jo, md?.type, existingValue, serializer, outerPath);
		}

		protected object ReadObject(JObject _jo, Type _type, object _existingValue, JsonSerializer _serializer, string _outerPath)
		{
			object target = CreateTarget(_jo, _type, _existingValue);
			if (target == null) return null;

			ResourceBase res = target as ResourceBase;
			if (target is IJSONSerialise js)
			{
				js.loadedVersion = SerialiseVersion.Parse(_jo.Value<string>("resourceVersion"));
				if (js.loadedVersion is not null && js.resourceVersion != null && js.loadedVersion != js.resourceVersion)
				{
					if (res != null) res.State = ResourceState.Deserialising;
					_jo = JObject.Parse(js.Upgrade(_jo.ToString(Formatting.None)));
				}
			}

			StreamingContext oldContext = _serializer.Context;
			ResourceState oldState = res?.State ?? ResourceState.Created;
			try
			{
				if (res != null)
				{
					res.State = ResourceState.Deserialising;
					_serializer.Context = new StreamingContext(StreamingContextStates.All, res);
					using (var sub = _jo.CreateReader()) Populate(_serializer, sub, target);
				}
				else
				{
					using (var sub = new JTokenReader(_jo, _outerPath)) _serializer.Populate(sub, target);
				}
			}
			finally
			{
				_serializer.Context = oldContext;
				if (res != null) res.State = oldState == ResourceState.Deserialising ? ResourceState.Created : oldState;
			}
			if (target is DummyResource dummy) dummy.originalType = _jo.Value<string>("resourceType") ?? string.Empty;
			return target;
		}

		protected virtual void Populate(JsonSerializer _serializer, JsonReader _reader, object _target)
		{
			_serializer.Populate(_reader, _target);
		}

		protected virtual object CreateTarget(JObject _jo, Type _type, object _existingValue)
		{
			if (_type == null)
				return _existingValue ?? (_jo["resourceType"] != null ? new DummyResource() : null);
			if (_existingValue != null && _existingValue.GetType() == _type) return _existingValue;
			return ResourceActivator.CreateInstance(_type) ?? Activator.CreateInstance(_type, true);
		}
	}

	/// <summary>
	/// Reads the project file: the project itself, plus the list of resource files to load next.
	/// </summary>
	public class ProjectConverter : ConverterBase
	{
		public override bool CanConvert(Type objectType) => typeof(GMProject).IsAssignableFrom(objectType);

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			if (reader.TokenType == JsonToken.Null) return null;
			string outerPath = reader.Path;
			return ReadObject(JObject.Load(reader), typeof(GMProject), existingValue, serializer, outerPath);
		}

		protected override void Populate(JsonSerializer _serializer, JsonReader _reader, object _target)
		{
			// The links of the project file are recorded against the project being read, so they
			// are patched once its resources are loaded.
			GMProject loading = ProjectInfo.Loading;
			if (loading == null) ProjectInfo.Loading = _target as GMProject;
			try { base.Populate(_serializer, _reader, _target); }
			finally { if (loading == null) ProjectInfo.Loading = null; }
		}

		protected override object CreateTarget(JObject _jo, Type _type, object _existingValue)
		{
			var project = base.CreateTarget(_jo, _type, _existingValue) as GMProject;
			if (project == null) return null;
			if (_jo["resources"] is JArray resources)
			{
				int order = 0;
				foreach (JToken entry in resources)
				{
					// Entries are {"id":{"name","path"},"order"} since 1.3, plain links before.
					JToken id = entry["id"] is JObject ? entry["id"] : entry;
					string path = id?.Value<string>("path");
					if (string.IsNullOrWhiteSpace(path)) continue;
					int sort = entry["order"]?.Type == JTokenType.Integer ? entry.Value<int>("order") : order;
					project.ResourcePathsToLoad.Add(new KeyValuePair<string, int>(path, sort));
					++order;
				}
			}
			return project;
		}
	}

	/// <summary>
	/// A link to a resource as written in a file: its name and the file that holds it.
	/// </summary>
	[DataContract]
	public class ResourceLinkTarget
	{
		[DataMember] public string name { get; set; }
		[DataMember] public string path { get; set; }
	}

	/// <summary>
	/// Writes a resource held in a property as a link (name and hosted file) and, on reading,
	/// records the link so it is patched in once every resource is loaded.
	/// </summary>
	public class ResourceLinkConverter : JsonConverter
	{
		public override bool CanRead => true;
		public override bool CanWrite => true;

		public override bool CanConvert(Type objectType) => typeof(ResourceBase).IsAssignableFrom(objectType);

		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			if (value is ResourceBase res)
			{
				writer.WriteStartObject();
				writer.WritePropertyName("name");
				writer.WriteValue(res.name);
				writer.WritePropertyName("path");
				writer.WriteValue(res.GetHostedFilePath());
				writer.WriteEndObject();
			}
			else
				writer.WriteNull();
		}

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			if (reader.TokenType == JsonToken.Null) return null;
			string path = reader.Path.Replace('[', '/').Replace("]", "").Replace('.', '/');
			JToken token = JToken.Load(reader);
			string name = null, file = null;
			if (token is JObject jo)
			{
				name = jo.Value<string>("name");
				file = jo.Value<string>("path");
			}
			if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(file))
				ProjectInfo.AddIdReferenceLink(new ResourceLocator(serializer.Context.Context as ResourceBase, path, false), name, file);
			return null;
		}
	}

	/// <summary>
	/// The JSON writer resources are saved with: indented, with the resource being written at hand.
	/// </summary>
	public class ResourceWriter : JsonTextWriter
	{
		public ResourceBase Resource { get; private set; }

		public ResourceWriter(ResourceBase _resource, TextWriter _writer) : base(_writer)
		{
			Resource = _resource;
			Formatting = Formatting.Indented;
			Culture = System.Globalization.CultureInfo.InvariantCulture;
		}
	}

	/// <summary>
	/// The writer rooms are saved with.
	/// </summary>
	public class RoomResourceWriter : ResourceWriter
	{
		public RoomResourceWriter(ResourceBase _resource, TextWriter _writer) : base(_resource, _writer) { }
	}

	/// <summary>
	/// A resource of a type this program does not know: kept as it was read and written back the
	/// same way.
	/// </summary>
	[DataContract]
	public class DummyResource : ResourceBase
	{
		[JsonExtensionData]
		private IDictionary<string, JToken> m_unknown = new Dictionary<string, JToken>();

		public string originalType { get; set; } = string.Empty;

		public override string resourceType => string.IsNullOrEmpty(originalType) ? base.resourceType : originalType;

		public override string GetDirectory(string _name = null)
		{
			string dir = originalType.StartsWith("GM") ? originalType.Substring(2).ToLowerInvariant() + "s" : "unknown";
			return FileIO.PathCombine(dir, _name ?? name ?? string.Empty);
		}
	}

	/// <summary>
	/// A set of changes to a resource kept as JSON, to be applied over it.
	/// </summary>
	[DataContract]
	public class ResourcePatch : ResourceBase
	{
		[DataMember] public string patch { get; set; }

		public bool Apply(ResourceBase _target) => _target != null && patch != null && _target.Populate(patch);
	}

	/// <summary>
	/// The editor side of a resource: made by the editor for each resource type it handles (its
	/// type is set on the metadata) and told when the resource is saved, renamed or deleted.
	/// </summary>
	public class ResourceAdapter : IChangeable
	{
		public ResourceBase Resource { get; private set; }

		public ResourceAdapter(ResourceBase _resource) { Resource = _resource; }

		/// <summary>Writes what the editor keeps beside the resource's .yy (e.g. its code or images).</summary>
		public virtual bool Save(ResourceBase.OnProgressBarUpdate _onUpdate = null) => true;
		public virtual List<string> GetAssociatedScriptFiles() => new List<string>();
		public virtual void Renamed(string _oldName) { }
		/// <summary>Called as the resource starts to be deleted, while it is still in its project (e.g. to keep its files for undo).</summary>
		public virtual void PreDelete() { }
		public virtual void Deleted() { }
		public virtual void PostDeserialise(GMProject _project) { }
		public virtual void PostDuplicate(ResourceBase _from) { }
		public virtual void AddedToProject(GMProject _project) { }
		public virtual void Finalise() { }
		public virtual void Refresh() { }

		/// <summary>The feature flag each gated property needs, by property name; none by default.</summary>
		protected virtual Dictionary<string, string> FeatureFlagsOfProperties { get; } = new Dictionary<string, string>();

		/// <summary>The feature flag the property needs to be shown; null when it is not gated.</summary>
		public string FeatureFlagFor(string _property)
			=> _property != null && FeatureFlagsOfProperties != null && FeatureFlagsOfProperties.TryGetValue(_property, out string flag) ? flag : null;

		public void Throw_Change([System.Runtime.CompilerServices.CallerMemberName] string _property = null, object _object = null, bool _setDirty = true)
			=> Resource?.Throw_Change(_property, _object, _setDirty);
		public void StartWatchingForChange(ChangedEventCallback _callback, string _property = null) => Resource?.StartWatchingForChange(_callback, _property);
		public void StopWatchingForChange(ChangedEventCallback _callback, string _property = null) => Resource?.StopWatchingForChange(_callback, _property);

		// The rest of IChangeable is the resource's: an adapter bound to a gadget changes through it.
		public IChangeable Owner { get => Resource?.Owner; set { if (Resource != null) Resource.Owner = value; } }
		public bool EventsSuppressed { get => Resource != null && Resource.EventsSuppressed; set { if (Resource != null) Resource.EventsSuppressed = value; } }
		public void PreUndo() => Resource?.PreUndo();
		public object Undo() => Resource?.Undo();
		public void PostUndo() => Resource?.PostUndo();
		public void PreRedo() => Resource?.PreRedo();
		public object Redo() => Resource?.Redo();
		public void PostRedo() => Resource?.PostRedo();
		public void StoreUndoCommand(IUndoCommand _cmd) => Resource?.StoreUndoCommand(_cmd);
	}
}
