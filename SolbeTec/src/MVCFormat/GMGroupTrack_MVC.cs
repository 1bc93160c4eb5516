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
    [DataContract, KnownType("SerializationTypes")]
    public class GMGroupTrack_Model : GMComponentTrack_Model
    {
        #region MVC Version Info
        /// <summary>
        /// Group tracks are stamped with 1.1 while the other tracks in this set use 1.0, so saved
        /// groups carry a higher version than their parent type.
        /// </summary>
        internal static MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.1"); } }
        #endregion

        #region Members

        #region hasCanvasElement
        // Specialised hasCanvasElement
        private bool m_hasCanvasElement;

        /// <summary>
        /// Serialized through the getter, so a group track always writes true whatever is stored in
        /// the backing field.
        /// </summary>
        [DataMember]
        // Custom hasCanvasElement
        override public bool hasCanvasElement {
            // Fixed at true, so a group track always shows on the canvas; anything assigned to the
            // setter is never read back here.
            get {
                // user code
                return true;
            }
            set {
                // Locked or deleted models ignore writes silently, with no change event.
                if(m_locked || m_deleted)
                    return;

                // Compares against the getter, which is always true, so assigning true never
                // fires; assigning false updates the field and fires a change that the getter then
                // contradicts.
                if (!ComparePropertyValue(value, hasCanvasElement))
                {
                    // Stored through the config system so per-config values can apply to the
                    // backing field; the name string must match the property name for that lookup.
                    this.SetConfigProperty< bool>("hasCanvasElement", value, ref m_hasCanvasElement); 
                    // Raised only after the field is stored, so listeners read the new state.
                    Throw_OnChange("hasCanvasElement");
                }
            }

        }
        #endregion hasCanvasElement
        #region isCanvasElementPersistent
        // Specialised isCanvasElementPersistent
        private bool m_isCanvasElementPersistent;

        /// <summary>
        /// Serialized as true always, because the getter ignores the backing field.
        /// </summary>
        [DataMember]
        // Custom isCanvasElementPersistent
        override public bool isCanvasElementPersistent {
            // A group's canvas element is always treated as persistent, regardless of the setter.
            get {
                // user code
                return true;
            }
            set {
                // Writes are dropped while locked or deleted, as for hasCanvasElement.
                if(m_locked || m_deleted)
                    return;

                // Only false differs from the fixed getter value, so only assigning false stores
                // and notifies.
                if (!ComparePropertyValue(value, isCanvasElementPersistent))
                {
                    // The name string must match the property name for the config lookup.
                    this.SetConfigProperty< bool>("isCanvasElementPersistent", value, ref m_isCanvasElementPersistent); 
                    Throw_OnChange("isCanvasElementPersistent");
                }
            }

        }
        #endregion isCanvasElementPersistent



        #endregion Members

        #region Access

        // Custom Controller
        new public GMGroupTrack_Controller controller
        {
            get
            {
                if (m_controller == null)
                    CreateController();
                
                // Null if a derived model's CreateController stores a controller of another type.
                return m_controller as GMGroupTrack_Controller;
            }
        }

        // Specialised View
        new public GMGroupTrack_View view
        {
            get
            {
                if (m_view == null)
                    CreateView();

                // Null if a derived model's CreateView stores a view of another type.
                return m_view as GMGroupTrack_View;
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
        /// Creates a model object of type GMGroupTrack_Model and id <paramref name="_id">_id</paramref>.
        /// </summary>
        public GMGroupTrack_Model()
            : base()
        {
            // Runs after the component constructor, so the group's model name and version replace
            // the component ones.
            m_modelName = "GMGroupTrack";
            m_mvcversion = LatestMVCVersion;

            // Every new group starts with this name and trait; the trait is assigned, not
            // combined, so any traits set by the base constructor are replaced.
            name = "group";
            traits = SolbeTec.MVC.Sequences.eTrackTraits.ChildrenShouldIgnoreOrigin;
        }

        /// <summary>
        /// Creates a model object of type GMGroupTrack_Model and id <paramref name="_id">_id</paramref>.
        /// </summary>
        public GMGroupTrack_Model(System.Guid _id, ModelManager _pModelManager )
            : base(_id, _pModelManager )
        {
            m_modelName = "GMGroupTrack";
            m_mvcversion = LatestMVCVersion;

            // Same defaults for managed construction, so registered groups match unregistered
            // ones.
            name = "group";
            traits = SolbeTec.MVC.Sequences.eTrackTraits.ChildrenShouldIgnoreOrigin;
        }

        /// <summary>
        /// Creates a model object of type GMGroupTrack_Model and id <paramref name="_id">_id</paramref>, then makes a deep duplicate copy of <paramref name="_cloneModel">_cloneModel</paramref> into it.
        /// </summary>
        public GMGroupTrack_Model(System.Guid _id, ModelManager _pModelManager, GMGroupTrack_Model _cloneModel)
            : base(_id, _pModelManager, _cloneModel)
        {
            // Clones keep the source's name, traits and version; only the model name is restamped.
            m_modelName = "GMGroupTrack";
        }

       
        /// <summary>
        /// Copies the information from <paramref name="_copyModel">_copyModel</paramref> to this model.
        /// </summary>
        /// <remarks>
        /// If you need to transfer properties from one model to another while maintaining undo/redo recordings, use this function.
        /// </remarks>
        public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
        { 

            // Base data is copied first so the keyframe store is in place before the post-clone
            // step below runs.
            base.Copy(_copyModel, _sendEvents);

            
            // Copy each model property value over and fire their property changed if they were modified
            GMGroupTrack_Model modelValue = _copyModel as GMGroupTrack_Model;
            // A source of another track type leaves both group fields untouched, but the
            // post-clone step still runs.
            if(modelValue != null)
            {
                // Backing fields are compared directly, bypassing the fixed getters, so the stored
                // values still travel with copies.
                if(m_hasCanvasElement != modelValue.m_hasCanvasElement)   
                {
                    m_hasCanvasElement = modelValue.m_hasCanvasElement;
                    // fire model changes if needed
                    if(_sendEvents)
                    {
                        Throw_OnChange("hasCanvasElement");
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

            // Runs on every Copy, even when no group field changed and even when the source is not
            // a group.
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
            GMGroupTrack_Model modelValue = _copyModel as GMGroupTrack_Model;
            // Non-group sources contribute no entries for these two fields.
            if(modelValue != null)
            {
                if(m_hasCanvasElement != modelValue.m_hasCanvasElement)   
                {
                    m_hasCanvasElement = modelValue.m_hasCanvasElement;
                    // Changes are only listed here, not raised, so the caller decides when to
                    // notify.
                    _changeList.Add(new ModelPropertyChange(this, "hasCanvasElement"));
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
            m_controller = CreateAccess(typeof(GMGroupTrack_Controller));
        }
        // Instance Creation
        protected override void CreateView()
        {
            // fetch specialised view for the proper view and model
            m_view = CreateAccess(typeof(GMGroupTrack_View));
        }

        /// <summary>
        /// The three reference teardown overrides only forward to the base because groups hold no
        /// extra references.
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
        /// Throws InvalidCastException if the base clone does not produce a group model.
        /// </summary>
        public GMGroupTrack_Model Clone() { return (GMGroupTrack_Model)base.Clone(); }

        // serialization support
        public static IEnumerable<Type> SerializationTypes()
        {
		 	// Lets the data contract serializer accept the clipping mask child track types inside
		 	// a group's data.
		 	return new List<Type>()
            {
                typeof(GMClipMask_Mask_Model),
					typeof(GMClipMask_Subject_Model),
					};
        }

		public override SolbeTec.GUI.Gadgets.Sequences.CanvasItem getCanvasItem(SolbeTec.GUI.Gadgets.Sequences.Canvas.SequenceCanvas canvas, SolbeTec.MVC.Sequences.IKeyframe keyframe) {
            {
				// Groups supply no canvas item per keyframe; callers must handle null.
				return null;
			}
		}

		public override SolbeTec.GUI.Gadgets.Sequences.SequenceDopeSheetKey getDopeSheetKey(SolbeTec.GUI.Gadgets.Sequences.SequenceDopeSheet dopesheet, SolbeTec.MVC.Sequences.IKeyframe keyframe) {
            {
				// Groups supply no dope sheet key per keyframe; callers must handle null.
				return null;
			}
		}
}


    #region Controller

    // class is an observer of the model, and can create and control a view, it is async
    [Inspectable("GMGroupTrack", null, 8585, IsLocalised = false)]
    public class GMGroupTrack_Controller : GMComponentTrack_Controller
    {
        #region Access to models and views
        /// <summary>
        /// Null if the controlled object is not a group model, and the accessors below would then
        /// throw.
        /// </summary>
        private GMGroupTrack_Model objectModel { get { return m_pObject as GMGroupTrack_Model; } }
        internal override Type ModelType { get { return typeof(GMGroupTrack_Model); } }
        
        public new GMGroupTrack_View view
        {
            // Null when the model's view is not a GMGroupTrack_View.
            get { return m_pObject.view as GMGroupTrack_View; }
        }

        #endregion Access to models and views

        #region Class Hierarchy Handling

        // System.Type of the direct inheritance parent of this class
        public Type parentType { get { return typeof(GMComponentTrack_Controller); } }
        // the direct inheritance parent instance of this class
        public GMComponentTrack_Controller parent { get { return this as GMComponentTrack_Controller; } }
        #endregion Class Hierarchy Handling

        #region views Accessors
            #region hasCanvasElement
            /// <summary>
            /// Shown in the inspector, but reading it always gives true because of the model
            /// getter.
            /// </summary>
            [Inspectable("hasCanvasElement", "Inspector_Tooltip_hasCanvasElement", 8614, IsLocalised = false)]
            public bool hasCanvasElement 
            {
                get
                {
                    return objectModel.hasCanvasElement;
                }
                set
                {
                    // Skipped while locked, matching the model setter's own guard.
                    if(!objectModel.locked)
                        objectModel.hasCanvasElement = value;
                }

            }
            #endregion hasCanvasElement
            #region isCanvasElementPersistent
            /// <summary>
            /// Shown in the inspector, but reading it always gives true because of the model
            /// getter.
            /// </summary>
            [Inspectable("isCanvasElementPersistent", "Inspector_Tooltip_isCanvasElementPersistent", 8624, IsLocalised = false)]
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
        public GMGroupTrack_Controller(GMGroupTrack_Model _model) : base(_model) { }

        #endregion Construction and Copy/Paste
        /// <summary>
        /// Throws InvalidCastException if the base clone does not produce a group controller.
        /// </summary>
        public new GMGroupTrack_Controller Clone() { return (GMGroupTrack_Controller)base.Clone(); }

		// override wrapper for base function call
		 public override SolbeTec.GUI.Gadgets.Sequences.CanvasItem getCanvasItem(SolbeTec.GUI.Gadgets.Sequences.Canvas.SequenceCanvas canvas, SolbeTec.MVC.Sequences.IKeyframe keyframe){ return objectModel.getCanvasItem(canvas,keyframe); }

		 /// <summary>
		 /// Forwards to the model, which returns null for groups.
		 /// </summary>
		 public override SolbeTec.GUI.Gadgets.Sequences.SequenceDopeSheetKey getDopeSheetKey(SolbeTec.GUI.Gadgets.Sequences.SequenceDopeSheet dopesheet, SolbeTec.MVC.Sequences.IKeyframe keyframe){ return objectModel.getDopeSheetKey(dopesheet,keyframe); }
		

    }

    #endregion Controller

    #region View

    // class is an observer of the model, and can create and control a view, it is async
    public class GMGroupTrack_View : GMComponentTrack_View
    {
        
		#region Model Properties
        /// <summary>
        /// Read-only mirrors of the model getters, so both always return true.
        /// </summary>
        new public bool hasCanvasElement { get { return objectModel.hasCanvasElement; }}
		new public bool isCanvasElementPersistent { get { return objectModel.isCanvasElementPersistent; }}
        #endregion Model Properties

        #region Access to models

        /// <summary>
        /// Null if the viewed object is not a group model.
        /// </summary>
        private GMGroupTrack_Model objectModel { get { return m_pObject as GMGroupTrack_Model; } }
        internal override Type ModelType { get { return typeof(GMGroupTrack_Model); } }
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
        public GMGroupTrack_View(GMGroupTrack_Model _model) : base( _model ) { }

        #endregion Construction and Configuration
        /// <summary>
        /// Throws InvalidCastException if the base clone does not produce a group view.
        /// </summary>
        public new GMGroupTrack_View Clone() { return (GMGroupTrack_View)base.Clone(); }

    }

    #endregion View
}
