using System;
using System.Collections.Generic;
using System.Reflection;

namespace SolbeTec.MVC
{
	/// <summary>
	/// Keeps the models of one project (or other owner) by id. A model created through
	/// CreateObject or added with RegisterObject stays findable until it is released.
	/// </summary>
	public class ModelManager : IModelManager
	{
		private static readonly List<WeakReference<ModelManager>> ms_managers = new List<WeakReference<ModelManager>>();

		private readonly Dictionary<Guid, ModelBase> m_models = new Dictionary<Guid, ModelBase>();

		public ModelManager()
		{
			lock (ms_managers)
			{
				ms_managers.RemoveAll(_ref => !_ref.TryGetTarget(out _));
				ms_managers.Add(new WeakReference<ModelManager>(this));
			}
		}

		public int Count { get { return m_models.Count; } }

		/// <summary>
		/// Builds a T through its (Guid, ModelManager, _args...) constructor with a new id, and
		/// registers it.
		/// </summary>
		public T CreateObject<T>(string _name, params object[] _args) where T : ModelBase
		{
			object[] args = new object[2 + (_args != null ? _args.Length : 0)];
			args[0] = Guid.NewGuid();
			args[1] = this;
			if (_args != null)
			{
				Array.Copy(_args, 0, args, 2, _args.Length);
			}
			T model = (T)Activator.CreateInstance(typeof(T), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, args, null);
			if (string.IsNullOrEmpty(model.modelName))
			{
				model.modelName = _name;
			}
			RegisterObject(model);
			return model;
		}

		public T CreateUndoableObject<T>(string _name, params object[] _args) where T : ModelBase
		{
			// An undoable action picks new models up from the properties that reference them (see
			// MVCUndoAction), so creation itself is the same.
			return CreateObject<T>(_name, _args);
		}

		public void RegisterObject(ModelBase _model)
		{
			if (_model == null)
			{
				return;
			}
			m_models[_model.id] = _model;
			_model.ModelManager = this;
		}

		/// <summary>
		/// Registers the model again, e.g. after its sub-models were rebuilt or it came back from
		/// another manager.
		/// </summary>
		public void ReregisterObject(ModelBase _model)
		{
			RegisterObject(_model);
		}

		public bool ReleaseObject(Guid _modelID)
		{
			return m_models.Remove(_modelID);
		}

		public bool IsObjectRegistered(Guid _modelId)
		{
			return m_models.ContainsKey(_modelId);
		}

		public T FindObject<T>(Guid _id) where T : ModelBase
		{
			ModelBase model;
			m_models.TryGetValue(_id, out model);
			return model as T;
		}

		public IEnumerable<ModelBase> AllObjects()
		{
			return m_models.Values;
		}

		/// <summary>
		/// Every model of every live manager.
		/// </summary>
		internal static List<ModelBase> AllModelsOfAllManagers()
		{
			List<ModelBase> models = new List<ModelBase>();
			lock (ms_managers)
			{
				foreach (WeakReference<ModelManager> reference in ms_managers)
				{
					ModelManager manager;
					if (reference.TryGetTarget(out manager))
					{
						models.AddRange(manager.m_models.Values);
					}
				}
			}
			return models;
		}

		/// <summary>
		/// Looks the id up in every live manager.
		/// </summary>
		internal static ModelBase FindInAnyManager(Guid _id)
		{
			lock (ms_managers)
			{
				foreach (WeakReference<ModelManager> reference in ms_managers)
				{
					ModelManager manager;
					ModelBase model;
					if (reference.TryGetTarget(out manager) && manager.m_models.TryGetValue(_id, out model))
					{
						return model;
					}
				}
			}
			return null;
		}
	}
}
