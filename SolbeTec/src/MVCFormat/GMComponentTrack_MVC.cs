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
    public class GMComponentTrack_Model : GMBaseTrack_Model
    {
        #region MVC Version Info
        /// <summary>
        /// Parsed on every read, so each access returns a fresh version value; new models are
        /// stamped with it, while cloned models keep the version carried over by the base clone
        /// constructor.
        /// </summary>
        internal static MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }
        #endregion

        #region Access

        // Custom Controller
        new public GMComponentTrack_Controller controller
        {
            get
            {
                // The controller is created lazily on first access and then reused;
                // CreateController is overridden per subclass, so a derived model gets its own
                // controller type here.
                if (m_controller == null)
                    CreateController();
                
                // The "as" cast yields null rather than throwing if a subclass override stored a
                // controller that is not a GMComponentTrack_Controller.
                return m_controller as GMComponentTrack_Controller;
            }
        }

        // Specialised View
        new public GMComponentTrack_View view
        {
            get
            {
                // Lazily created like the controller; the subclass override of CreateView decides
                // the concrete view type.
                if (m_view == null)
                    CreateView();

                // Null when the stored view is not a GMComponentTrack_View, for example if a
                // derived override creates an unrelated view type.
                return m_view as GMComponentTrack_View;
            }
        }
        #endregion Access

        #region Class hierarchy handling

        // System.Type of the direct inheritance parent of this class
        public Type parentType { get { return typeof(GMBaseTrack_Model); } }
        // the direct inheritance parent instance of this class
        public GMBaseTrack_Model parent { get { return this as GMBaseTrack_Model; } }

        #endregion Class hierarchy handling


        #region Construction and Configuration

        /// <summary>
        /// Creates a model object of type GMComponentTrack_Model and id <paramref name="_id">_id</paramref>.
        /// </summary>
        public GMComponentTrack_Model()
            : base()
        {
            // Set after the base constructor so this type name replaces whatever the base
            // assigned; derived constructors overwrite it again in turn.
            m_modelName = "GMComponentTrack";
            m_mvcversion = LatestMVCVersion;

        }

        /// <summary>
        /// Creates a model object of type GMComponentTrack_Model and id <paramref name="_id">_id</paramref>.
        /// </summary>
        public GMComponentTrack_Model(System.Guid _id, ModelManager _pModelManager )
            : base(_id, _pModelManager )
        {
            // Same stamping as the parameterless constructor, for models registered with a
            // ModelManager under a given id.
            m_modelName = "GMComponentTrack";
            m_mvcversion = LatestMVCVersion;

        }

        /// <summary>
        /// Creates a model object of type GMComponentTrack_Model and id <paramref name="_id">_id</paramref>, then makes a deep duplicate copy of <paramref name="_cloneModel">_cloneModel</paramref> into it.
        /// </summary>
        public GMComponentTrack_Model(System.Guid _id, ModelManager _pModelManager, GMComponentTrack_Model _cloneModel)
            : base(_id, _pModelManager, _cloneModel)
        {
            // The version is deliberately not reset here, so a cloned model keeps the version
            // copied from its source rather than being upgraded.
            m_modelName = "GMComponentTrack";
        }

       
        /// <summary>
        /// Copies the information from <paramref name="_copyModel">_copyModel</paramref> to this model.
        /// </summary>
        /// <remarks>
        /// If you need to transfer properties from one model to another while maintaining undo/redo recordings, use this function.
        /// </remarks>
        public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
        { 

            // This type adds no fields of its own, so copying and its change events are left
            // entirely to the base.
            base.Copy(_copyModel, _sendEvents);

               
        }

        
        /// <summary>
        /// Attempts to match properties from a variant class from the current class instance with another class by overwriting them where different.
        /// </summary>
        internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
        {
            // Nothing to add beyond the base; the change list is filled only by base properties.
            base.OverwriteWithModel(_copyModel, _changeList);

           
        }
        #endregion Construction and Configuration

        #region Children Handling
        
        /// <summary>
        /// Recursively collates a full list of sub MVC models for this object. 
        /// </summary>       
        public override List< ModelBase > AllSubMVCModels()
        {

            // No sub models of its own, so the list is exactly what the base collected.
            List<ModelBase> modellist = base.AllSubMVCModels();

            return modellist;

        }      
        #endregion Children Handling

        #region Management Handling
        // Instance Creation
        protected override void CreateController()
        {
            // fetch specialised controller for the proper view and model
            m_controller = CreateAccess(typeof(GMComponentTrack_Controller));
        }
        // Instance Creation
        protected override void CreateView()
        {
            // fetch specialised view for the proper view and model
            m_view = CreateAccess(typeof(GMComponentTrack_View));
        }

        /// <summary>
        /// All three reference teardown overrides only forward to the base because this type holds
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
        }

        // Config deltas for sub mvc objects should they exist and if the model hierarchy is setup.
        protected override void AddSubMVCDeltas(Dictionary< string, Dictionary< Guid,  ConfigDelta > > _configDeltas)
        {
        }
        #endregion Management Handling

        #region Additional members



        #endregion Additional members
        /// <summary>
        /// The cast fails with an exception if the base clone returns another type; subclasses hide
        /// this with their own typed Clone.
        /// </summary>
        public GMComponentTrack_Model Clone() { return (GMComponentTrack_Model)base.Clone(); }

        // serialization support
        public static IEnumerable<Type> SerializationTypes()
        {
		 	// Declared for KnownType so the data contract serializer accepts the group and
		 	// clipping mask subclasses wherever this type is expected.
		 	return new List<Type>()
            {
                typeof(GMGroupTrack_Model),
					typeof(GMClipMaskTrack_Model),
					};
        }
}


    #region Controller

    // class is an observer of the model, and can create and control a view, it is async
    [Inspectable("GMComponentTrack", null, 8262, IsLocalised = false)]
    public class GMComponentTrack_Controller : GMBaseTrack_Controller
    {
        #region Access to models and views
        /// <summary>
        /// Null if the controlled object is not a GMComponentTrack_Model; callers here dereference
        /// it without checking.
        /// </summary>
        private GMComponentTrack_Model objectModel { get { return m_pObject as GMComponentTrack_Model; } }
        internal override Type ModelType { get { return typeof(GMComponentTrack_Model); } }
        
        public new GMComponentTrack_View view
        {
            // Goes through the model's base view property, so the result is null if that view is
            // not a GMComponentTrack_View.
            get { return m_pObject.view as GMComponentTrack_View; }
        }

        #endregion Access to models and views

        #region Class Hierarchy Handling

        // System.Type of the direct inheritance parent of this class
        public Type parentType { get { return typeof(GMBaseTrack_Controller); } }
        // the direct inheritance parent instance of this class
        public GMBaseTrack_Controller parent { get { return this as GMBaseTrack_Controller; } }
        #endregion Class Hierarchy Handling
        
        #region Construction and Configuration
        /// <summary>
        /// No extra state; all setup is done by the base controller.
        /// </summary>
        public GMComponentTrack_Controller(GMComponentTrack_Model _model) : base(_model) { }

        #endregion Construction and Copy/Paste
        /// <summary>
        /// Throws InvalidCastException if the base clone does not produce this controller type.
        /// </summary>
        public new GMComponentTrack_Controller Clone() { return (GMComponentTrack_Controller)base.Clone(); }

    }

    #endregion Controller

    #region View

    // class is an observer of the model, and can create and control a view, it is async
    public class GMComponentTrack_View : GMBaseTrack_View
    {
        
		#region Model Properties
        #endregion Model Properties

        #region Access to models

        /// <summary>
        /// Null if the viewed object is not a GMComponentTrack_Model.
        /// </summary>
        private GMComponentTrack_Model objectModel { get { return m_pObject as GMComponentTrack_Model; } }
        internal override Type ModelType { get { return typeof(GMComponentTrack_Model); } }
        #endregion Access to models
      
        #region Class Hierarchy Handling

        // System.Type of the direct inheritance parent of this class
        public Type parentType { get { return typeof(GMBaseTrack_View); } }
        // the direct inheritance parent instance of this class
        public GMBaseTrack_View parent { get { return this as GMBaseTrack_View; } }
        #endregion Class Hierarchy Handling

        #region Construction and Configuration

        /// <summary>
        /// No extra state; all setup is done by the base view.
        /// </summary>
        public GMComponentTrack_View(GMComponentTrack_Model _model) : base( _model ) { }

        #endregion Construction and Configuration
        public new GMComponentTrack_View Clone() { return (GMComponentTrack_View)base.Clone(); }

    }

    #endregion View
}
