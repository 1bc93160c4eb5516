/*
 * An intermediate model between GMBaseTrack_Model and the concrete resource tracks. It adds no
 * data and passes every copy, overwrite, lifetime and config call to the base, setting only its
 * own model name and version. The KnownType attribute points the data-contract serializer at
 * SerializationTypes, so instances of the listed subclasses can be written and read wherever this
 * type is declared.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;

using SolbeTec;

using SolbeTec.Resources;
using SolbeTec.Inspector;

using SolbeTec.MVC;
using SolbeTec.MVC.Sequences;

namespace SolbeTec.MVCFormat { 
    [DataContract]
	[KnownType("SerializationTypes")]
	public class GMResourceTrack_Model : GMBaseTrack_Model
    {
    
        // MVC Versioning
		internal static SolbeTec.MVC.MVCVersion LatestMVCVersion { get { return SolbeTec.MVC.MVCVersion.Parse("1.0"); } }
			/// <summary>
			/// Subclasses override CreateController, so on a graphic track model this returns a
			/// GMGraphicTrack_Controller seen through this base type.
			/// </summary>
			public GMResourceTrack_Controller controller { get { if (this.m_controller == null) CreateController(); return this.m_controller as GMResourceTrack_Controller; } }
		public GMResourceTrack_View view { get { if (this.m_view == null) CreateView(); return this.m_view as GMResourceTrack_View; } }
		public System.Type parentType { get { return typeof(GMBaseTrack_Model); } }
		public GMBaseTrack_Model parent { get { return (GMBaseTrack_Model)this; } }
		
		public GMResourceTrack_Model() : base()
		{
			m_modelName = "GMResourceTrack";
			m_mvcversion = LatestMVCVersion;
			
		}
		
		public GMResourceTrack_Model( Guid _id, ModelManager _pModelManager ) : base(_id, _pModelManager)
		{
			m_modelName = "GMResourceTrack";
			m_mvcversion = LatestMVCVersion;
		}
		
		/// <summary>
		/// Clone constructor that sets only the model name; it does not assign m_mvcversion.
		/// </summary>
		public GMResourceTrack_Model( Guid _id, ModelManager _pModelManager, GMResourceTrack_Model _cloneModel ) : base(_id, _pModelManager, (GMBaseTrack_Model)_cloneModel)
		{
			m_modelName = "GMResourceTrack";
		}
		
		        public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
		{
			base.Copy(_copyModel, _sendEvents);
		}
		
		internal override void OverwriteWithModel(SolbeTec.MVC.ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
			base.OverwriteWithModel(_copyModel, _changeList);
		}

		public override List<ModelBase> AllSubMVCModels()
		{
			List<ModelBase> allModels = base.AllSubMVCModels();
			return allModels;
		}
		
		protected override void CreateController()
		{
			m_controller = CreateAccess(typeof(GMResourceTrack_Controller));
		}

		protected override void CreateView()
		{
			m_view = CreateAccess(typeof(GMResourceTrack_View));
		}
		
		internal override void DeleteMVCObjectReferences()
		{
			base.DeleteMVCObjectReferences();
		}

		internal override void DestroyMVCObjectReferences()
		{
			base.DestroyMVCObjectReferences();
		}

		internal override void DisposeMVCObjectReferences()
		{
			base.DisposeMVCObjectReferences();
		}

		internal override void PushConfig_Collections( string _configName )
		{
			base.PushConfig_Collections( _configName );
		}
		
		internal override void PopConfig_Collections()
		{
			base.PopConfig_Collections();
		}

		#region Configs Event Function

		protected override void MVCConfigsFunction(System.Reflection.MethodBase _method, object[] _params) { }

		#endregion

		#region Delta-Config

		protected override void AddSubMVCDeltas( Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas ) { }

		#endregion
        public GMResourceTrack_Model Clone() { return (GMResourceTrack_Model)base.Clone(); }
		
		#region Serialization
		
		/// <summary>
		/// Reached by name through the KnownType attribute. A track model subclass missing from
		/// this list is an unexpected type to the data-contract serializer where
		/// GMResourceTrack_Model is declared, so serializing or reading it fails. A new list is
		/// built on each call.
		/// </summary>
		public static System.Collections.Generic.IEnumerable<System.Type> SerializationTypes()
        {
            return new List<Type>()
            {
                typeof(GMGraphicTrack_Model),
				typeof(GMInstanceTrack_Model),
				typeof(GMAudioTrack_Model),
				typeof(GMSequenceTrack_Model),
				typeof(GMCodeTrack_Model),
				typeof(GMSpriteFramesTrack_Model)
            };
        }
		#endregion

    }
}
