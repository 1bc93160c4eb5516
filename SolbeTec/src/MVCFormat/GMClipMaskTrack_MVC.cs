using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.Reflection;
using SolbeTec.Utils;
using SolbeTec.MVC;
using SolbeTec.Inspector;

// MVCTemplate_CS.dot Header

namespace SolbeTec.MVCFormat
{
#pragma warning disable 0108 // the keyword new is not required

#pragma warning disable 0169 // never used

#pragma warning disable 0109 // never used

#pragma warning disable 0067 // never used events

    // Data Model
    [DataContract]
    public class GMClipMaskTrack_Model : GMComponentTrack_Model
    {
        #region MVC Version Info
        /// <summary>
        /// Clipping mask tracks stay at 1.0, unlike group tracks at 1.1.
        /// </summary>
        internal static MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }
        #endregion

        #region Members

        #region allowChildren
        // Specialised allowChildren
        private bool m_allowChildren;

        /// <summary>
        /// Serialized as false always, because the getter ignores the backing field.
        /// </summary>
        [DataMember]
        // Custom allowChildren
        override public bool allowChildren {
            // Fixed at false, so the user can never add children, though setDefaultTracks still
            // assigns the mask and subject tracks directly.
            get {
                // user code
                return false;
            }
            set {
                // Writes are dropped while locked or deleted.
                if(m_locked || m_deleted)
                    return;

                // Only true differs from the fixed getter, so only assigning true stores and
                // notifies.
                if (!ComparePropertyValue(value, allowChildren))
                {
                    // The name string must match the property name for the config lookup.
                    this.SetConfigProperty< bool>("allowChildren", value, ref m_allowChildren); 
                    Throw_OnChange("allowChildren");
                }
            }

        }
        #endregion allowChildren
        #region hasCanvasElement
        // Specialised hasCanvasElement
        private bool m_hasCanvasElement;

        /// <summary>
        /// Serialized as true always, because the getter ignores the backing field.
        /// </summary>
        [DataMember]
        // Custom hasCanvasElement
        override public bool hasCanvasElement {
            // A clipping mask track always shows on the canvas.
            get {
                // user code
                return true;
            }
            set {
                // Writes are dropped while locked or deleted.
                if(m_locked || m_deleted)
                    return;

                // Only false differs from the fixed getter, so only assigning false stores and
                // notifies.
                if (!ComparePropertyValue(value, hasCanvasElement))
                {
                    this.SetConfigProperty< bool>("hasCanvasElement", value, ref m_hasCanvasElement); 
                    Throw_OnChange("hasCanvasElement");
                }
            }

        }
        #endregion hasCanvasElement
        #region isCanvasElementActive
        // Specialised isCanvasElementActive
        private bool m_isCanvasElementActive;

        /// <summary>
        /// Serialized from the computed getter, so the saved value reflects whether both child
        /// tracks existed at save time.
        /// </summary>
        [DataMember]
        // Custom isCanvasElementActive
        override public bool isCanvasElementActive {
            // Active only while both a track named "mask" and one named "subject" are found;
            // renaming or removing either one deactivates the canvas element.
            get {
                // user code
                return (getSubjectTrack() != null && getMaskTrack() != null);
            }
            set {
                // Writes are dropped while locked or deleted.
                if(m_locked || m_deleted)
                    return;

                // The comparison uses the computed state, so the result of a write depends on the
                // current child tracks and the stored value is never read back.
                if (!ComparePropertyValue(value, isCanvasElementActive))
                {
                    // The name string must match the property name for the config lookup.
                    this.SetConfigProperty< bool>("isCanvasElementActive", value, ref m_isCanvasElementActive); 
                    Throw_OnChange("isCanvasElementActive");
                }
            }

        }
        #endregion isCanvasElementActive
        #region isCanvasElementPersistent
        // Specialised isCanvasElementPersistent
        private bool m_isCanvasElementPersistent;

        /// <summary>
        /// Serialized as true always, because the getter ignores the backing field.
        /// </summary>
        [DataMember]
        // Custom isCanvasElementPersistent
        override public bool isCanvasElementPersistent {
            // A clipping mask's canvas element is always treated as persistent.
            get {
                // user code
                return true;
            }
            set {
                // Writes are dropped while locked or deleted.
                if(m_locked || m_deleted)
                    return;

                // Only false differs from the fixed getter, so only assigning false stores and
                // notifies.
                if (!ComparePropertyValue(value, isCanvasElementPersistent))
                {
                    this.SetConfigProperty< bool>("isCanvasElementPersistent", value, ref m_isCanvasElementPersistent); 
                    Throw_OnChange("isCanvasElementPersistent");
                }
            }

        }
        #endregion isCanvasElementPersistent



        #endregion Members

        #region Access

        // Custom Controller
        new public GMClipMaskTrack_Controller controller
        {
            get
            {
                if (m_controller == null)
                    CreateController();
                
                // Null if a derived model's CreateController stores a controller of another type.
                return m_controller as GMClipMaskTrack_Controller;
            }
        }

        // Specialised View
        new public GMClipMaskTrack_View view
        {
            get
            {
                if (m_view == null)
                    CreateView();

                // Null if a derived model's CreateView stores a view of another type.
                return m_view as GMClipMaskTrack_View;
            }
        }
        #endregion Access

        #region Class hierarchy handling

        // System.Type of the direct inheritance parent of this class
        public Type parentType { get { return typeof(GMComponentTrack_Model); } }
        // the direct inheritance parent instance of this class
        public GMComponentTrack_Model parent { get { return this as GMComponentTrack_Model; } }

        #endregion Class hierarchy handling


        #region Construction and Configuration

        /// <summary>
        /// Creates a model object of type GMClipMaskTrack_Model and id <paramref name="_id">_id</paramref>.
        /// </summary>
        public GMClipMaskTrack_Model()
            : base()
        {
            // Stamped after the component constructor, replacing its model name and version.
            m_modelName = "GMClipMaskTrack";
            m_mvcversion = LatestMVCVersion;

            // Every new clipping mask starts with this name and two fresh child tracks.
            name = "clipping_mask";
            // Runs in every non-clone constructor, so each new clipping mask creates its own new
            // mask and subject models through the global model manager.
            setDefaultTracks();
        }

        /// <summary>
        /// Creates a model object of type GMClipMaskTrack_Model and id <paramref name="_id">_id</paramref>.
        /// </summary>
        public GMClipMaskTrack_Model(System.Guid _id, ModelManager _pModelManager )
            : base(_id, _pModelManager )
        {
            m_modelName = "GMClipMaskTrack";
            m_mvcversion = LatestMVCVersion;

            // The same defaults apply when constructed under a given manager, but the child tracks
            // still come from the global manager, not the one passed in.
            name = "clipping_mask";
            setDefaultTracks();
        }

        /// <summary>
        /// Creates a model object of type GMClipMaskTrack_Model and id <paramref name="_id">_id</paramref>, then makes a deep duplicate copy of <paramref name="_cloneModel">_cloneModel</paramref> into it.
        /// </summary>
        public GMClipMaskTrack_Model(System.Guid _id, ModelManager _pModelManager, GMClipMaskTrack_Model _cloneModel)
            : base(_id, _pModelManager, _cloneModel)
        {
            // No default tracks are created here, so a clone keeps only the children copied from
            // the source and does not gain a duplicate mask and subject pair.
            m_modelName = "GMClipMaskTrack";
        }

       
        /// <summary>
        /// Copies the information from <paramref name="_copyModel">_copyModel</paramref> to this model.
        /// </summary>
        /// <remarks>
        /// If you need to transfer properties from one model to another while maintaining undo/redo recordings, use this function.
        /// </remarks>
        public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
        { 

            // Base data, including child tracks, is copied first so the post-clone step sees the
            // final keyframe store.
            base.Copy(_copyModel, _sendEvents);

            
            // Copy each model property value over and fire their property changed if they were modified
            GMClipMaskTrack_Model modelValue = _copyModel as GMClipMaskTrack_Model;
            // A source of another track type leaves all four fields untouched, but the post-clone
            // step still runs.
            if(modelValue != null)
            {
                // Backing fields are compared directly, so stored values travel with copies even
                // though the getters are fixed or computed.
                if(m_allowChildren != modelValue.m_allowChildren)   
                {
                    m_allowChildren = modelValue.m_allowChildren;
                    // fire model changes if needed
                    if(_sendEvents)
                    {
                        Throw_OnChange("allowChildren");
                    }
                }
                if(m_hasCanvasElement != modelValue.m_hasCanvasElement)   
                {
                    m_hasCanvasElement = modelValue.m_hasCanvasElement;
                    // fire model changes if needed
                    if(_sendEvents)
                    {
                        Throw_OnChange("hasCanvasElement");
                    }
                }
                if(m_isCanvasElementActive != modelValue.m_isCanvasElementActive)   
                {
                    m_isCanvasElementActive = modelValue.m_isCanvasElementActive;
                    // fire model changes if needed
                    if(_sendEvents)
                    {
                        Throw_OnChange("isCanvasElementActive");
                    }
                }
                if(m_isCanvasElementPersistent != modelValue.m_isCanvasElementPersistent)   
                {
                    m_isCanvasElementPersistent = modelValue.m_isCanvasElementPersistent;
                    // fire model changes if needed
                    if(_sendEvents)
                    {
                        Throw_OnChange("isCanvasElementPersistent");
                    }
                }
            }

            // Runs on every Copy, even when no field changed.
            GMTracks.PostCloneBaseTrack(this, getKeyframeStore());
               
        }

        
        /// <summary>
        /// Attempts to match properties from a variant class from the current class instance with another class by overwriting them where different.
        /// </summary>
        internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
        {
            // Base properties are added to the change list before this type's own.
            base.OverwriteWithModel(_copyModel, _changeList);

            
            // Copy each model property value over and fire their property changed if they were modified
            GMClipMaskTrack_Model modelValue = _copyModel as GMClipMaskTrack_Model;
            // Non-clipping-mask sources contribute no entries for these fields.
            if(modelValue != null)
            {
                if(m_allowChildren != modelValue.m_allowChildren)   
                {
                    m_allowChildren = modelValue.m_allowChildren;
                    // Changes are only listed here, not raised, so the caller decides when to
                    // notify.
                    _changeList.Add(new ModelPropertyChange(this, "allowChildren"));
                }
                if(m_hasCanvasElement != modelValue.m_hasCanvasElement)   
                {
                    m_hasCanvasElement = modelValue.m_hasCanvasElement;
                    _changeList.Add(new ModelPropertyChange(this, "hasCanvasElement"));
                }
                if(m_isCanvasElementActive != modelValue.m_isCanvasElementActive)   
                {
                    m_isCanvasElementActive = modelValue.m_isCanvasElementActive;
                    _changeList.Add(new ModelPropertyChange(this, "isCanvasElementActive"));
                }
                if(m_isCanvasElementPersistent != modelValue.m_isCanvasElementPersistent)   
                {
                    m_isCanvasElementPersistent = modelValue.m_isCanvasElementPersistent;
                    _changeList.Add(new ModelPropertyChange(this, "isCanvasElementPersistent"));
                }
            }
               
        }
        #endregion Construction and Configuration

        #region Children Handling
        
        /// <summary>
        /// Recursively collates a full list of sub MVC models for this object. 
        /// </summary>       
        public override List< ModelBase > AllSubMVCModels()
        {

            // No sub models of its own beyond the base list.
            List<ModelBase> modellist = base.AllSubMVCModels();

            return modellist;

        }      
        #endregion Children Handling

        #region Management Handling
        // Instance Creation
        protected override void CreateController()
        {
            // fetch specialised controller for the proper view and model
            m_controller = CreateAccess(typeof(GMClipMaskTrack_Controller));
        }
        // Instance Creation
        protected override void CreateView()
        {
            // fetch specialised view for the proper view and model
            m_view = CreateAccess(typeof(GMClipMaskTrack_View));
        }

        /// <summary>
        /// The three reference teardown overrides only forward to the base because this type holds
        /// no extra references.
        /// </summary>
        internal override void DeleteMVCObjectReferences()
        {
            // delete references first so children wont propagate back
            base.DeleteMVCObjectReferences();

        }

        internal override void DestroyMVCObjectReferences()
        {
            // delete references first so children wont propagate back
            base.DestroyMVCObjectReferences();

        }

        internal override void DisposeMVCObjectReferences()
        {
            // delete references first so children wont propagate back
            base.DisposeMVCObjectReferences();

        }


        /// <summary>
        /// Enables all the collections of itself and all of its children.
        /// </summary>
        internal override void PushConfig_Collections(string _configName)
        {            

            // call base last to ensure that this collection is setup before children are touched - probably not needed.
            base.PushConfig_Collections(_configName);

        }

        /// <summary>
        /// Applies the given config to itself and all of its children.
        /// </summary>
        internal override void PopConfig_Collections()
        {
            // call base first to ensure that this collection is setup before children are touched - needed for property change summaries.
            base.PopConfig_Collections();

        }

     
        /*
         * Configuration dependent function calls, used by the code base to adjust properties per config.
         */

        // manage all config setting functions and test for any configs on private setting functions.
        protected override void MVCConfigsFunction(System.Reflection.MethodBase _method, object[] _params)
        {
             //these are setters and wont need anything to be set
        }

        // Config deltas for sub mvc objects should they exist and if the model hierarchy is setup.
        protected override void AddSubMVCDeltas(Dictionary< string, Dictionary< Guid,  ConfigDelta > > _configDeltas)
        {
        }
        #endregion Management Handling

        #region Additional members



        #endregion Additional members
        /// <summary>
        /// Throws InvalidCastException if the base clone does not produce a clipping mask model.
        /// </summary>
        public GMClipMaskTrack_Model Clone() { return (GMClipMaskTrack_Model)base.Clone(); }

		// Configuration dependent function calls for custom config functions specified in the xml
        public void setDefaultTracks()
        {
            {
                // default track setting
                var maskTrack = IDE.ModelManager.CreateObject<GMClipMask_Mask_Model>("GMClipMask_Mask");
                // Creation order fixes the child order: mask first, then subject.
                var subjectTrack = IDE.ModelManager.CreateObject<GMClipMask_Subject_Model>("GMClipMask_Subject");
                // Capacity 2 matches the two default children.
                List<GMBaseTrack_Model> l = new List<GMBaseTrack_Model>(2);
                l.Add(maskTrack);
                l.Add(subjectTrack);
                // The whole track list is replaced, so any children present before this call are
                // dropped.
                tracks = l;
            }

        }

		// Configuration dependent function calls for custom config functions specified in the xml
        public GMBaseTrack_Controller getMaskTrack()
        {
            {
                // Lookup is by name, so the child must be named "mask"; a null result makes
                // isCanvasElementActive false.
                return getTrackByName("mask");
            }
        }
        public GMBaseTrack_Controller getSubjectTrack()
        {
            {
                // Lookup is by name, so the child must be named "subject"; a null result makes
                // isCanvasElementActive false.
                return getTrackByName("subject");
            }
        }

        // serialization support
        // no serialisable relationships found
		public override SolbeTec.GUI.Gadgets.Sequences.CanvasItem getCanvasItem(SolbeTec.GUI.Gadgets.Sequences.Canvas.SequenceCanvas canvas, SolbeTec.MVC.Sequences.IKeyframe keyframe) {
            {
				// Clipping masks supply no canvas item per keyframe; callers must handle null.
				return null;
			}
		}

		public override SolbeTec.GUI.Gadgets.Sequences.SequenceDopeSheetKey getDopeSheetKey(SolbeTec.GUI.Gadgets.Sequences.SequenceDopeSheet dopesheet, SolbeTec.MVC.Sequences.IKeyframe keyframe) {
            {
				// Clipping masks supply no dope sheet key per keyframe; callers must handle null.
				return null;
			}
		}
}


    #region Controller

    // class is an observer of the model, and can create and control a view, it is async
    [Inspectable("GMClipMaskTrack", null, 9025, IsLocalised = false)]
    public class GMClipMaskTrack_Controller : GMComponentTrack_Controller
    {
        #region Access to models and views
        /// <summary>
        /// Null if the controlled object is not a clipping mask model, and every accessor below
        /// would then throw.
        /// </summary>
        private GMClipMaskTrack_Model objectModel { get { return m_pObject as GMClipMaskTrack_Model; } }
        internal override Type ModelType { get { return typeof(GMClipMaskTrack_Model); } }
        
        public new GMClipMaskTrack_View view
        {
            // Null when the model's view is not a GMClipMaskTrack_View.
            get { return m_pObject.view as GMClipMaskTrack_View; }
        }

        #endregion Access to models and views

        #region Class Hierarchy Handling

        // System.Type of the direct inheritance parent of this class
        public Type parentType { get { return typeof(GMComponentTrack_Controller); } }
        // the direct inheritance parent instance of this class
        public GMComponentTrack_Controller parent { get { return this as GMComponentTrack_Controller; } }
        #endregion Class Hierarchy Handling

        #region views Accessors
            #region allowChildren
            /// <summary>
            /// Shown in the inspector, but reading it always gives false because of the model
            /// getter.
            /// </summary>
            [Inspectable("allowChildren", "Inspector_Tooltip_allowChildren", 9054, IsLocalised = false)]
            public bool allowChildren 
            {
                get
                {
                    return objectModel.allowChildren;
                }
                set
                {
                    // Writes are ignored while the model is locked.
                    if(!objectModel.locked)
                        objectModel.allowChildren = value;
                }

            }
            #endregion allowChildren
            #region hasCanvasElement
            /// <summary>
            /// Shown in the inspector, but reading it always gives true because of the model
            /// getter.
            /// </summary>
            [Inspectable("hasCanvasElement", "Inspector_Tooltip_hasCanvasElement", 9064, IsLocalised = false)]
            public bool hasCanvasElement 
            {
                get
                {
                    return objectModel.hasCanvasElement;
                }
                set
                {
                    // Writes are ignored while the model is locked.
                    if(!objectModel.locked)
                        objectModel.hasCanvasElement = value;
                }

            }
            #endregion hasCanvasElement
            #region isCanvasElementActive
            /// <summary>
            /// The inspector shows the computed state of both child tracks being present, not a
            /// stored flag.
            /// </summary>
            [Inspectable("isCanvasElementActive", "Inspector_Tooltip_isCanvasElementActive", 9074, IsLocalised = false)]
            public bool isCanvasElementActive 
            {
                get
                {
                    return objectModel.isCanvasElementActive;
                }
                set
                {
                    // Writes are ignored while the model is locked.
                    if(!objectModel.locked)
                        objectModel.isCanvasElementActive = value;
                }

            }
            #endregion isCanvasElementActive
            #region isCanvasElementPersistent
            /// <summary>
            /// Shown in the inspector, but reading it always gives true because of the model
            /// getter.
            /// </summary>
            [Inspectable("isCanvasElementPersistent", "Inspector_Tooltip_isCanvasElementPersistent", 9084, IsLocalised = false)]
            public bool isCanvasElementPersistent 
            {
                get
                {
                    return objectModel.isCanvasElementPersistent;
                }
                set
                {
                    // Writes are ignored while the model is locked.
                    if(!objectModel.locked)
                        objectModel.isCanvasElementPersistent = value;
                }

            }
            #endregion isCanvasElementPersistent
            #endregion// views Accessors

        #region Construction and Configuration
        /// <summary>
        /// No extra state; all setup is done by the component controller.
        /// </summary>
        public GMClipMaskTrack_Controller(GMClipMaskTrack_Model _model) : base(_model) { }

        #endregion Construction and Copy/Paste
        /// <summary>
        /// Throws InvalidCastException if the base clone does not produce a clipping mask
        /// controller.
        /// </summary>
        public new GMClipMaskTrack_Controller Clone() { return (GMClipMaskTrack_Controller)base.Clone(); }

        // Configuration dependent function calls for custom config functions specified in the xml
        public void setDefaultTracks()
        {
			// Replaces the model's whole track list with a fresh mask and subject pair.
			objectModel.setDefaultTracks();

        }

		// Configuration dependent function calls for custom config functions specified in the xml
        public GMBaseTrack_Controller getMaskTrack()
        {
			// Null when no child is named "mask".
			return objectModel.getMaskTrack();
        }
        public GMBaseTrack_Controller getSubjectTrack()
        {
			// Null when no child is named "subject".
			return objectModel.getSubjectTrack();
        }

		 public override SolbeTec.GUI.Gadgets.Sequences.CanvasItem getCanvasItem(SolbeTec.GUI.Gadgets.Sequences.Canvas.SequenceCanvas canvas, SolbeTec.MVC.Sequences.IKeyframe keyframe){ return objectModel.getCanvasItem(canvas,keyframe); }

		 /// <summary>
		 /// Forwards to the model, which returns null for clipping masks.
		 /// </summary>
		 public override SolbeTec.GUI.Gadgets.Sequences.SequenceDopeSheetKey getDopeSheetKey(SolbeTec.GUI.Gadgets.Sequences.SequenceDopeSheet dopesheet, SolbeTec.MVC.Sequences.IKeyframe keyframe){ return objectModel.getDopeSheetKey(dopesheet,keyframe); }
		
	}

    #endregion Controller

    #region View

    // class is an observer of the model, and can create and control a view, it is async
    public class GMClipMaskTrack_View : GMComponentTrack_View
    {
        
		#region Model Properties
        /// <summary>
        /// Read-only mirrors of the model getters: allowChildren is always false and the canvas
        /// flags follow the model's fixed or computed values.
        /// </summary>
        new public bool allowChildren { get { return objectModel.allowChildren; }}
		new public bool hasCanvasElement { get { return objectModel.hasCanvasElement; }}
		new public bool isCanvasElementActive { get { return objectModel.isCanvasElementActive; }}
		new public bool isCanvasElementPersistent { get { return objectModel.isCanvasElementPersistent; }}
        #endregion Model Properties

        #region Access to models

        /// <summary>
        /// Null if the viewed object is not a clipping mask model.
        /// </summary>
        private GMClipMaskTrack_Model objectModel { get { return m_pObject as GMClipMaskTrack_Model; } }
        internal override Type ModelType { get { return typeof(GMClipMaskTrack_Model); } }
        #endregion Access to models
      
        #region Class Hierarchy Handling

        // System.Type of the direct inheritance parent of this class
        public Type parentType { get { return typeof(GMComponentTrack_View); } }
        // the direct inheritance parent instance of this class
        public GMComponentTrack_View parent { get { return this as GMComponentTrack_View; } }
        #endregion Class Hierarchy Handling

        #region Construction and Configuration

        /// <summary>
        /// No extra state; all setup is done by the component view.
        /// </summary>
        public GMClipMaskTrack_View(GMClipMaskTrack_Model _model) : base( _model ) { }

        #endregion Construction and Configuration
        /// <summary>
        /// Throws InvalidCastException if the base clone does not produce a clipping mask view.
        /// </summary>
        public new GMClipMaskTrack_View Clone() { return (GMClipMaskTrack_View)base.Clone(); }

    }

    #endregion View
}
