using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.MVCFormat;

namespace SolbeTec.MVC
{
	/// <summary>
	/// Base class for all Models. A model holds the data; its controller (read/write) and view
	/// (read-only) are made on first use through CreateAccess and forward to it.
	/// Properties read through GetConfigProperty and write through SetConfigProperty, so while a
	/// configuration is pushed (PushConfig) a configurable property reads and writes that
	/// configuration's ConfigDelta instead of its field. Throw_OnChange tells the model's,
	/// controller's and view's OnChange subscribers about a changed property.
	/// </summary>
	[DataContract]
	public abstract class ModelBase : IModelAccess, ICloneable
	{
		private const BindingFlags CtorFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

		#region Fields
		protected Guid m_id;
		protected ModelManager m_pModelManager;
		protected string m_modelName = "";
		protected MVCVersion m_mvcversion;
		protected bool m_locked;
		protected bool m_deleted;
		/// <summary>
		/// Set once Finalise has run (the model is fully loaded).
		/// </summary>
		protected bool m_loaded;
		protected IModelAccess m_controller;
		protected IModelAccess m_view;

		private Dictionary<string, ConfigDelta> m_configDeltas = new Dictionary<string, ConfigDelta>();
		private Stack<ConfigDelta> m_configStack = new Stack<ConfigDelta>();
		private List<string> m_configStash;

		/// <summary>
		/// Members of the loaded data this model no longer has (older layouts), for
		/// FixDeprecatedValues.
		/// </summary>
		[JsonExtensionData]
		private IDictionary<string, JToken> m_extensionData;

		private WeakEvent<DeleteEventCallback> m_OnDestroy;
		private WeakEvent<DeleteEventCallback> m_OnDispose;
		private WeakEvent<DeleteEventCallback> m_OnDelete;
		private WeakEvent<RestoreEventCallback> m_OnRestore;
		private WeakEvent<ChangedEventCallback> m_OnChange;
		private WeakEvent<ReplacedEventCallback> m_OnReplaced;
		#endregion Fields

		#region Construction
		protected ModelBase()
		{
			m_id = Guid.NewGuid();
		}

		protected ModelBase(Guid _id, ModelManager _pModelManager)
		{
			m_id = _id;
			m_pModelManager = _pModelManager;
		}

		/// <summary>
		/// Clone construction: takes the source's name, version, lock and configuration deltas;
		/// Clone then copies the derived values through Copy.
		/// </summary>
		protected ModelBase(Guid _id, ModelManager _pModelManager, ModelBase _cloneModel) : this(_id, _pModelManager)
		{
			if (_cloneModel != null)
			{
				m_modelName = _cloneModel.m_modelName;
				m_mvcversion = _cloneModel.m_mvcversion;
				m_locked = _cloneModel.m_locked;
				foreach (var pair in _cloneModel.m_configDeltas)
				{
					m_configDeltas[pair.Key] = pair.Value.Clone();
				}
			}
		}
		#endregion Construction

		#region Properties
		[DataMember(Name = "id", Order = 0)]
		public Guid id
		{
			get { return m_id; }
			set { m_id = value; }
		}

		[DataMember(Name = "modelName", Order = 1)]
		public string modelName
		{
			get { return m_modelName; }
			set { m_modelName = value; }
		}

		[DataMember(Name = "mvc", Order = 2)]
		public string mvcVersion
		{
			get { return m_mvcversion?.ToString(); }
			set { m_mvcversion = value == null ? null : MVCVersion.Parse(value); }
		}

		public MVCVersion MVCVersion { get { return m_mvcversion; } }

		public ModelManager ModelManager
		{
			get { return m_pModelManager; }
			internal set { m_pModelManager = value; }
		}

		public bool locked
		{
			get { return m_locked; }
			set { m_locked = value; }
		}

		public bool deleted { get { return m_deleted; } }

		/// <summary>
		/// Set by any change; cleared when the model is saved.
		/// </summary>
		public bool Dirty { get; set; }

		public eMVCLevel MVCLevel { get { return eMVCLevel.eModel; } }

		public IModelAccess controller { get { if (m_controller == null) { CreateController(); } return m_controller; } }
		public IModelAccess view { get { if (m_view == null) { CreateView(); } return m_view; } }

		public Dictionary<string, ConfigDelta> ConfigDeltas { get { return m_configDeltas; } }
		public Stack<ConfigDelta> ConfigStack { get { return m_configStack; } }

		public WeakEvent<DeleteEventCallback> OnDestroy { get { return m_OnDestroy; } set { m_OnDestroy = value; } }
		public WeakEvent<DeleteEventCallback> OnDispose { get { return m_OnDispose; } set { m_OnDispose = value; } }
		public WeakEvent<DeleteEventCallback> OnDelete { get { return m_OnDelete; } set { m_OnDelete = value; } }
		public WeakEvent<RestoreEventCallback> OnRestore { get { return m_OnRestore; } set { m_OnRestore = value; } }
		public WeakEvent<ChangedEventCallback> OnChange { get { return m_OnChange; } set { m_OnChange = value; } }
		public WeakEvent<ReplacedEventCallback> OnReplaced { get { return m_OnReplaced; } set { m_OnReplaced = value; } }
		#endregion Properties

		/// <summary>
		/// Finds a model registered with any model manager.
		/// </summary>
		public static ModelBase FindModel(Guid _id)
		{
			return ModelManager.FindInAnyManager(_id);
		}

		#region Events
		/// <summary>
		/// Marks the model dirty and tells the model's, controller's and view's OnChange
		/// subscribers, each with itself as sender.
		/// </summary>
		public void Throw_OnChange(string _propertyName)
		{
			Dirty = true;
			m_OnChange?.Throw(this, _propertyName);
			m_controller?.OnChange?.Throw(m_controller, _propertyName);
			m_view?.OnChange?.Throw(m_view, _propertyName);
		}

		private void Throw_OnDelete()
		{
			m_OnDelete?.Throw(this);
			m_controller?.OnDelete?.Throw(m_controller);
			m_view?.OnDelete?.Throw(m_view);
		}

		private void Throw_OnRestore(object _userData)
		{
			m_OnRestore?.Throw(this, _userData);
			m_controller?.OnRestore?.Throw(m_controller, _userData);
			m_view?.OnRestore?.Throw(m_view, _userData);
		}

		private void Throw_OnDestroy()
		{
			m_OnDestroy?.Throw(this);
			m_controller?.OnDestroy?.Throw(m_controller);
			m_view?.OnDestroy?.Throw(m_view);
		}

		private void Throw_OnDispose()
		{
			m_OnDispose?.Throw(this);
			m_controller?.OnDispose?.Throw(m_controller);
			m_view?.OnDispose?.Throw(m_view);
		}

		public void Throw_OnReplaced(object _replacement)
		{
			m_OnReplaced?.Throw(this, _replacement);
			m_controller?.OnReplaced?.Throw(m_controller, _replacement);
			m_view?.OnReplaced?.Throw(m_view, _replacement);
		}
		#endregion Events

		#region Property helpers
		/// <summary>
		/// The value of a property under the pushed configurations, the most recently pushed
		/// first; _default (the field) when none of them sets it.
		/// </summary>
		protected object GetConfigProperty(string _name, object _default)
		{
			foreach (ConfigDelta delta in m_configStack)
			{
				object value;
				if (delta.TryGetProperty(_name, out value))
				{
					return value;
				}
			}
			return _default;
		}

		/// <summary>
		/// GetConfigProperty for callers that read the value as the field's own type.
		/// </summary>
		protected T GetConfigProperty<T>(string _name, T _default)
		{
			return (T)GetConfigProperty(_name, (object)_default);
		}

		/// <summary>
		/// Writes into the top pushed configuration when the property is configurable, else into
		/// the field.
		/// </summary>
		protected void SetConfigProperty<T>(string _name, T _value, ref T _field)
		{
			if (m_configStack.Count > 0 && SupportsConfigs() && IsPropConfigurable(_name))
			{
				m_configStack.Peek().SetProperty(_name, _value);
			}
			else
			{
				_field = _value;
			}
		}

		/// <summary>
		/// True when the two values are equal; lists are equal when their items are.
		/// </summary>
		protected bool ComparePropertyValue(object _a, object _b)
		{
			if (ReferenceEquals(_a, _b)) return true;
			if (_a == null || _b == null) return false;
			if (_a is IList && _b is IList && !(_a is string))
			{
				return ((IList)_a).Cast<object>().SequenceEqual(((IList)_b).Cast<object>());
			}
			return _a.Equals(_b);
		}

		protected bool ComparePropertyValue<T>(T _a, T _b)
		{
			return ComparePropertyValue((object)_a, (object)_b);
		}

		/// <summary>
		/// True when a model of _list has a delta for _configName.
		/// </summary>
		protected bool ListHasDeltaChanges<T>(List<T> _list, string _configName) where T : ModelBase
		{
			if (_list == null)
			{
				return false;
			}
			foreach (T model in _list)
			{
				ConfigDelta delta;
				if (model != null && model.m_configDeltas.TryGetValue(_configName, out delta) && !delta.IsEmpty)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Makes the model's controller or view of the given type (its constructor takes the
		/// model).
		/// </summary>
		protected IModelAccess CreateAccess(Type _type)
		{
			return (IModelAccess)Activator.CreateInstance(_type, CtorFlags, null, new object[] { this }, null);
		}
		#endregion Property helpers

		#region Configurations
		/// <summary>
		/// A model supports configurations when one of its properties is [Configurable].
		/// </summary>
		internal virtual bool SupportsConfigs()
		{
			return GetType().GetProperties(CtorFlags).Any(_p => _p.IsDefined(typeof(ConfigurableAttribute), true));
		}

		protected virtual bool IsPropConfigurable(string _name)
		{
			PropertyInfo property = GetType().GetProperty(_name, CtorFlags);
			return property != null && property.IsDefined(typeof(ConfigurableAttribute), true);
		}

		/// <summary>
		/// Makes _configName the active configuration of this model and its sub-models; with
		/// _throwChanges every property it sets is announced.
		/// </summary>
		public ConfigDelta PushConfig(string _configName, bool _throwChanges = false)
		{
			ConfigDelta delta;
			if (!m_configDeltas.TryGetValue(_configName, out delta))
			{
				delta = new ConfigDelta(_configName, GetType());
				m_configDeltas.Add(_configName, delta);
			}
			m_configStack.Push(delta);
			PushConfig_Collections(_configName);
			MVCConfigsFunction(typeof(ModelBase).GetMethod(nameof(PushConfig)), new object[] { _configName, _throwChanges });
			if (_throwChanges)
			{
				ThrowDeltaChanges(delta);
			}
			return delta;
		}

		/// <summary>
		/// Leaves the most recently pushed configuration (here and in the sub-models).
		/// </summary>
		public bool PopConfig(bool _throwChanges = false)
		{
			if (m_configStack.Count == 0)
			{
				return false;
			}
			MVCConfigsFunction(typeof(ModelBase).GetMethod(nameof(PopConfig)), new object[] { _throwChanges });
			ConfigDelta delta = m_configStack.Peek();
			PopConfig_Collections();
			if (m_configStack.Count > 0 && m_configStack.Peek() == delta)
			{
				m_configStack.Pop();
			}
			if (_throwChanges)
			{
				ThrowDeltaChanges(delta);
			}
			return true;
		}

		private void ThrowDeltaChanges(ConfigDelta _delta)
		{
			foreach (string name in _delta.ActiveProperties().Union(CollectionsWithDeltaChanges(_delta.ConfigName)))
			{
				Throw_OnChange(name);
			}
		}

		/// <summary>
		/// Pops every pushed configuration, remembering them for RestoreConfigStash.
		/// </summary>
		public bool StashConfigs()
		{
			m_configStash = m_configStack.Select(_d => _d.ConfigName).Reverse().ToList();
			while (m_configStack.Count > 0)
			{
				PopConfig(false);
			}
			return true;
		}

		public bool RestoreConfigStash(bool _throwChanges)
		{
			if (m_configStash == null)
			{
				return false;
			}
			foreach (string config in m_configStash)
			{
				PushConfig(config, _throwChanges);
			}
			m_configStash = null;
			return true;
		}

		public bool SetConfigDelta(ConfigDelta _delta)
		{
			if (_delta == null || _delta.ConfigName == null)
			{
				return false;
			}
			m_configDeltas[_delta.ConfigName] = _delta;
			return true;
		}

		public void ClearConfigDelta(string _configName)
		{
			m_configDeltas.Remove(_configName);
			ClearSubMVCConfigDeltas(_configName);
		}

		/// <summary>
		/// The non-empty deltas of this model and its sub-models, by configuration then model id.
		/// </summary>
		public Dictionary<string, Dictionary<Guid, ConfigDelta>> GetConfigDeltasForSave()
		{
			Dictionary<string, Dictionary<Guid, ConfigDelta>> deltas = new Dictionary<string, Dictionary<Guid, ConfigDelta>>();
			AbsorbConfigDeltas(deltas);
			return deltas;
		}

		public void AbsorbConfigDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
		{
			foreach (var pair in m_configDeltas)
			{
				if (pair.Value.IsEmpty)
				{
					continue;
				}
				Dictionary<Guid, ConfigDelta> byModel;
				if (!_configDeltas.TryGetValue(pair.Key, out byModel))
				{
					byModel = new Dictionary<Guid, ConfigDelta>();
					_configDeltas.Add(pair.Key, byModel);
				}
				byModel[m_id] = pair.Value;
			}
			AddSubMVCDeltas(_configDeltas);
		}

		internal virtual void PushConfig_Collections(string _configName) { }
		internal virtual void PopConfig_Collections() { }
		protected virtual List<string> CollectionsWithDeltaChanges(string _configName) { return new List<string>(); }
		/// <summary>
		/// Calls _method with _params on each sub-model.
		/// </summary>
		protected virtual void MVCConfigsFunction(MethodBase _method, object[] _params) { }
		protected virtual void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas) { }
		protected virtual void ClearSubMVCConfigDeltas(string _config) { }
		#endregion Configurations

		#region Dirty
		public void SetDirty(bool _dirty = true, bool _setsubmvc = false)
		{
			Dirty = _dirty;
			if (_setsubmvc)
			{
				SetSubMVCDirty(_dirty);
			}
		}

		public bool CheckDirty()
		{
			return Dirty || CheckSubMVCDirty();
		}

		protected virtual bool CheckSubMVCDirty() { return false; }
		protected virtual void SetSubMVCDirty(bool _dirty) { }
		#endregion Dirty

		#region Copy and clone
		/// <summary>
		/// A new model of the same type with a new id, registered with the same manager, holding
		/// a copy of this model's values.
		/// </summary>
		public ModelBase Clone()
		{
			Guid newId = Guid.NewGuid();
			ModelBase clone;
			ConstructorInfo cloneCtor = GetType().GetConstructor(CtorFlags, null, new Type[] { typeof(Guid), typeof(ModelManager), GetType() }, null);
			if (cloneCtor != null)
			{
				clone = (ModelBase)cloneCtor.Invoke(new object[] { newId, m_pModelManager, this });
			}
			else
			{
				clone = (ModelBase)Activator.CreateInstance(GetType(), CtorFlags, null, new object[] { newId, m_pModelManager }, null);
			}
			clone.Copy(this, false);
			m_pModelManager?.RegisterObject(clone);
			return clone;
		}

		object ICloneable.Clone()
		{
			return Clone();
		}

		/// <summary>
		/// Takes over another model's values; each derived model copies its own fields.
		/// </summary>
		public virtual void Copy(ModelBase _copyModel, bool _sendEvents = true)
		{
		}

		public virtual void CopyParent(bool _sendEvents) { }

		internal void Overwrite(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
			OverwriteWithModel(_copyModel, _changeList);
		}

		/// <summary>
		/// Like Copy, but records each change in _changeList instead of announcing it.
		/// </summary>
		internal virtual void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
		}
		#endregion Copy and clone

		#region Sub-models
		public virtual List<ModelBase> AllSubMVCModels()
		{
			return new List<ModelBase>();
		}

		public virtual void RegisterSubMVCModels() { }
		internal virtual void ReregisterSubMVCModels() { }

		protected virtual void CreateController() { }
		protected virtual void CreateView() { }
		#endregion Sub-models

		#region Life cycle
		/// <summary>
		/// Called once the model is loaded; derived models upgrade older data here.
		/// </summary>
		public virtual void Finalise()
		{
			FixDeprecatedValues();
			m_loaded = true;
		}

		/// <summary>
		/// Reads values the loaded data holds under members this model no longer has.
		/// </summary>
		public virtual void FixDeprecatedValues() { }

		public virtual bool OnDeserialize()
		{
			return true;
		}

		internal virtual bool Validate()
		{
			return true;
		}

		protected bool HasExtensionData(string _name)
		{
			return m_extensionData != null && m_extensionData.ContainsKey(_name);
		}

		/// <summary>
		/// Reads the loaded data's members this model no longer has as a _type.
		/// </summary>
		protected object ParseExtensionData(Type _type, Type _modelType)
		{
			JObject data = new JObject();
			if (m_extensionData != null)
			{
				foreach (var pair in m_extensionData)
				{
					data[pair.Key] = pair.Value;
				}
			}
			return data.ToObject(_type);
		}

		/// <summary>
		/// Marks the model (and its sub-models) deleted; it stays registered so undo can Restore
		/// it.
		/// </summary>
		public virtual void Delete()
		{
			if (m_deleted)
			{
				return;
			}
			DeleteMVCObjectReferences();
			m_deleted = true;
			Dirty = true;
			Throw_OnDelete();
		}

		public void Restore(object _userData)
		{
			if (!m_deleted)
			{
				return;
			}
			m_deleted = false;
			Dirty = true;
			Throw_OnRestore(_userData);
		}

		/// <summary>
		/// Removes the model (and its sub-models) for good.
		/// </summary>
		public void Destroy()
		{
			Throw_OnDestroy();
			DestroyMVCObjectReferences();
			m_pModelManager?.ReleaseObject(m_id);
		}

		/// <summary>
		/// Releases the model when its owner (e.g. the project) closes.
		/// </summary>
		public void Dispose()
		{
			Throw_OnDispose();
			DisposeMVCObjectReferences();
			m_pModelManager?.ReleaseObject(m_id);
		}

		internal virtual void DeleteMVCObjectReferences() { }
		internal virtual void DestroyMVCObjectReferences() { }
		internal virtual void DisposeMVCObjectReferences() { }
		#endregion Life cycle
	}
}
