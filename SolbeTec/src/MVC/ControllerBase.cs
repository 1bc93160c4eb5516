using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;

namespace SolbeTec.MVC
{
    // Base class for all Controllers.
    public abstract class ControllerBase : IModelAccess, ICloneable
    {
        // The model.
        protected ModelBase m_pObject;
        internal ModelBase BaseModel { get { return m_pObject; } }

        /// <summary>
        /// These hooks are stored only on the controller; the model's own events are not forwarded
        /// through these properties.
        /// </summary>
        private WeakEvent<DeleteEventCallback> m_OnDestroy;
        private WeakEvent<DeleteEventCallback> m_OnDispose;
        private WeakEvent<DeleteEventCallback> m_OnDelete;
        private WeakEvent<RestoreEventCallback> m_OnRestore;
        private WeakEvent<ChangedEventCallback> m_OnChange;
        private WeakEvent<ReplacedEventCallback> m_OnReplaced;

        public WeakEvent<DeleteEventCallback> OnDestroy
        {
            get => m_OnDestroy;
            set => m_OnDestroy = value;
        }
        public WeakEvent<DeleteEventCallback> OnDispose
        {
            get => m_OnDispose;
            set => m_OnDispose = value;
        }
        public WeakEvent<DeleteEventCallback> OnDelete
        {
            get => m_OnDelete;
            set => m_OnDelete = value;
        }
        public WeakEvent<RestoreEventCallback> OnRestore
        {
            get => m_OnRestore;
            set => m_OnRestore = value;
        }
        public WeakEvent<ChangedEventCallback> OnChange
        {
            get => m_OnChange;
            set => m_OnChange = value;
        }
        public WeakEvent<ReplacedEventCallback> OnReplaced
        {
            get => m_OnReplaced;
            set => m_OnReplaced = value;
        }

        public void RegisterSubMVCModels()
        {
            m_pObject.RegisterSubMVCModels();
        }

        public void Finalise()
        {
            m_pObject.Finalise();
        }

        /// <summary>
        /// Derived controllers override this to name the model type they wrap.
        /// </summary>
        internal virtual Type ModelType => typeof(ModelBase);
        /// <summary>
        /// The controllers of every sub model (AllSubMVCModels), in the same order.
        /// </summary>
        public virtual List<ControllerBase> AllSubMVCControllers()
        {
            return m_pObject.AllSubMVCModels().ConvertAll(_m => _m.controller as ControllerBase);
        }
        public Guid id => m_pObject.id;
        public string modelName => m_pObject.modelName;
        public bool locked
        {
            get => m_pObject.locked;
            // Only the controller can change the lock; the view's property is read-only.
            set => m_pObject.locked = value;
        }
        public bool deleted => m_pObject.deleted;
        public eMVCLevel MVCLevel => eMVCLevel.eController;
        public IModelAccess view => m_pObject.view;

        /// <summary>
        /// Every member forwards to this model, so a null model only fails on first use rather than
        /// here.
        /// </summary>
        public ControllerBase(ModelBase _model)
        {
            m_pObject = _model;
        }

        public void Delete()
        {
            m_pObject.Delete();
        }

        /// <summary>
        /// By default this marks just this model dirty; sub-MVC models are marked too only when
        /// _setsubmvc is true.
        /// </summary>
        public void SetDirty(bool _dirty = true, bool _setsubmvc = false)
        {
            m_pObject.SetDirty(_dirty, _setsubmvc);
        }

        public bool IsDirty()
        {
            // This asks the model to check its state rather than reading a cached flag.
            return m_pObject.CheckDirty();
        }

        public ControllerBase Clone()
        {
            // Cloning works on the model, and the controller returned is the one that belongs to
            // the cloned model, not a copy of this object.
            return (ControllerBase)m_pObject.Clone().controller;
        }

        public ConfigDelta PushConfig(string _configName)
        {
            // The controller always passes true here, where a view has no way to push a config at
            // all.
            return m_pObject.PushConfig(_configName, true);
        }

        public bool PopConfig()
        {
            return m_pObject.PopConfig(true);
        }

        public virtual Dictionary<string, Dictionary<Guid, ConfigDelta>> GetConfigDeltasForSave()
        {
            return m_pObject.GetConfigDeltasForSave();
        }

        public bool SetConfigDelta(ConfigDelta _delta)
        {
            return m_pObject.SetConfigDelta(_delta);
        }

        public bool StashConfigs()
        {
            return m_pObject.StashConfigs();
        }

        public bool RestoreConfigStash(bool _throwChanges)
        {
            return m_pObject.RestoreConfigStash(_throwChanges);
        }

        public virtual bool OnDeserialize()
        {
            return m_pObject.OnDeserialize();
        }

        // Implemented for ICloneable
        object ICloneable.Clone()
        {
            // The explicit interface member returns the typed Clone result as an object.
            return Clone();
        }

        // Copy another object without creating a new object in memory.
        public void Copy(ControllerBase _copy, bool _sendevents = true)
        {
            // Only the models are involved: the controller keeps its own event hooks, and nothing
            // is allocated for _copy, which must not be null.
            m_pObject.Copy(_copy.m_pObject, _sendevents);
        }

        // Overwrite this controller with a copy of another controller. Events get stored in the
        // change-list structure. This function should not send events. The ThrowChangeEvents
        // function should be used to do that.
        public List<ModelPropertyChange> Overwrite(ControllerBase _copy)
        {
            List<ModelPropertyChange> changeList = new List<ModelPropertyChange>();
            // The model fills changeList in place; nothing is raised here, so the caller decides
            // when to pass the list to ThrowChangeEvents.
            m_pObject.Overwrite(_copy.m_pObject, changeList);
            return changeList;
        }

        public static void ThrowChangeEvents(List<ModelPropertyChange> _changeList)
        {
            // Events go out in list order, one per recorded property, each on the model that
            // changed rather than on this controller.
            foreach (ModelPropertyChange change in _changeList)
            {
                change.Model.Throw_OnChange(change.PropertyName);
            }
        }

        /// <summary>
        /// Internal function for checking if a model is in a valid state
        /// </summary>
        /// <returns>true if the model is valid</returns>
        internal virtual bool Validate()
        {
            return m_pObject.Validate();
        }

        /// <summary>
        ///  Will return if this mvc system has configs
        ///  </summary>
        /// <returns>true if the model supports configs</returns>
        internal virtual bool SupportsConfigs()
        {
            return m_pObject.SupportsConfigs(); 
        }

        // Restore the model from object stored at project load - apart from general variables
        public virtual void Restore()
        {
            // Null is passed as the source, so the model works out for itself what to restore
            // from.
            m_pObject.Restore(null);
        }
    }
}
