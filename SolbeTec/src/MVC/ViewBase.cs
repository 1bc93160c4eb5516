/*
 * Wraps a ModelBase and exposes a view-level, mostly read-only face of it: identity, name, lock,
 * deleted and dirty state, config deltas and sub-model traversal are all forwarded to the shared
 * model. The view keeps its own weak event slots instead of forwarding them. Cloning goes through
 * the model, so a cloned view belongs to a new model copy. The model is supplied once in the
 * constructor and is never replaced afterwards.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;

namespace SolbeTec.MVC
{
    // Base class for all Views.
    public abstract class ViewBase : IModelAccess, ICloneable
    {
        // The model.
        protected ModelBase m_pObject;
        internal ModelBase BaseModel { get { return m_pObject; } }

        /// <summary>
        /// These event slots belong to this view object alone and are not taken from the model;
        /// each setter replaces the whole WeakEvent, and a slot stays null until something assigns
        /// it.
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

        internal virtual Type ModelType => typeof(ModelBase);
        /// <summary>
        /// The views of every sub model (AllSubMVCModels), in the same order.
        /// </summary>
        public virtual List<ViewBase> AllSubMVCViews()
        {
            // Builds one entry per sub model in the order AllSubMVCModels gives; because of the
            // `as` cast, a sub model whose view is not a ViewBase yields a null entry rather than
            // being skipped.
            return m_pObject.AllSubMVCModels().ConvertAll(_m => _m.view as ViewBase);
        }
        public Guid id => m_pObject.id;
        public string modelName => m_pObject.modelName;
        /// <summary>
        /// Unlike ControllerBase, locked has no setter here, so code holding only the view cannot
        /// change the model's lock.
        /// </summary>
        public bool locked => m_pObject.locked;
        public bool deleted => m_pObject.deleted;
        public bool IsDirty()
        {
            return m_pObject.CheckDirty();
        }
        public eMVCLevel MVCLevel => eMVCLevel.eView;

        public ViewBase(ModelBase _model)
        {
            m_pObject = _model;
        }

        public void Delete()
        {
            m_pObject.Delete();
        }

        public virtual Dictionary<string,Dictionary<Guid, ConfigDelta>> GetConfigDeltasForSave() {
            return m_pObject.GetConfigDeltasForSave();
        }

        public ViewBase Clone()
        {
            // Clones the underlying model and returns that clone's view, so the result never
            // shares this view's model; the cast throws if the cloned model's view is not a
            // ViewBase.
            return (ViewBase)m_pObject.Clone().view;
        }

        // Implemented for ICloneable
        object ICloneable.Clone()
        {
            return Clone();
        }

     
        /// <summary>
        ///  Will return if this mvc system has configs
        ///  </summary>
        /// <returns>true if the model supports configs</returns>
        internal virtual bool SupportsConfigs()
        {
            return m_pObject.SupportsConfigs(); 
        }
    }
}
