/*
 * Holds an instance track's data, a KeyframeStore of GuidKeyframe entries and a canvas flag, and
 * applies every change to it that the controller forwards. Property writes pass through
 * SetConfigProperty and Throw_OnChange and are dropped while the model is locked or deleted. Copy
 * pulls in another model's fields with optional events, while OverwriteWithModel does so silently
 * and lists each change. Controller and view come into being lazily through CreateAccess.
 */
using IKeyframeStore = SolbeTec.MVC.Sequences.IKeyframeStore;
using IKeyframe = SolbeTec.MVC.Sequences.IKeyframe;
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
	public class GMInstanceTrack_Model : GMResourceTrack_Model
    {
		/// <summary>
		/// Written by the setter, Copy and OverwriteWithModel; the hasCanvasElement getter ignores
		/// it.
		/// </summary>
		private bool m_hasCanvasElement;
		
		private SolbeTec.MVC.Sequences.KeyframeStore<SolbeTec.MVC.Sequences.GuidKeyframe> m_keyframes;
		
        // MVC Versioning
		internal static SolbeTec.MVC.MVCVersion LatestMVCVersion { get { return SolbeTec.MVC.MVCVersion.Parse("1.0"); } }
			/// <summary>
			/// Created the first time it is read through CreateController, then reused while
			/// m_controller is set.
			/// </summary>
			public GMInstanceTrack_Controller controller { get { if (this.m_controller == null) CreateController(); return this.m_controller as GMInstanceTrack_Controller; } }
		public GMInstanceTrack_View view { get { if (this.m_view == null) CreateView(); return this.m_view as GMInstanceTrack_View; } }
		public System.Type parentType { get { return typeof(GMResourceTrack_Model); } }
		public GMResourceTrack_Model parent { get { return (GMResourceTrack_Model)this; } }
		
		#region Properties

		[System.Runtime.Serialization.DataMember()]
		public override bool hasCanvasElement { get { return true; } set {
			// The getter returns true regardless, so the comparison below checks the new value
			// against true, not against m_hasCanvasElement. A locked or deleted model drops the
			// assignment silently.
			if(!m_locked && !m_deleted)
			{
				if(!ComparePropertyValue( value, this.hasCanvasElement ))
				{
					{
					this.SetConfigProperty<bool>("hasCanvasElement", value, ref m_hasCanvasElement);
					Throw_OnChange("hasCanvasElement");
				}
			}
		}
		}}
				[System.Runtime.Serialization.DataMember()]
		public SolbeTec.MVC.Sequences.KeyframeStore<SolbeTec.MVC.Sequences.GuidKeyframe> keyframes { get { return (SolbeTec.MVC.Sequences.KeyframeStore<SolbeTec.MVC.Sequences.GuidKeyframe>) GetConfigProperty("keyframes", this.m_keyframes); } set {
			// There is no comparison here, so each accepted assignment raises a keyframes change,
			// even for the store already held.
			if(!m_locked && !m_deleted)
			{
				{
				this.SetConfigProperty<SolbeTec.MVC.Sequences.KeyframeStore<SolbeTec.MVC.Sequences.GuidKeyframe>>("keyframes", value, ref m_keyframes);
				Throw_OnChange("keyframes");
			}
		}
		}}
				#endregion
		
		/// <summary>
		/// The starting empty store goes through the property setter, which applies the lock and
		/// deleted checks and raises a keyframes change.
		/// </summary>
		public GMInstanceTrack_Model() : base()
		{
			m_modelName = "GMInstanceTrack";
			m_mvcversion = LatestMVCVersion;
			
			this.keyframes = new SolbeTec.MVC.Sequences.KeyframeStore<SolbeTec.MVC.Sequences.GuidKeyframe>();
		}
		
		public GMInstanceTrack_Model( Guid _id, ModelManager _pModelManager ) : base(_id, _pModelManager)
		{
			m_modelName = "GMInstanceTrack";
			m_mvcversion = LatestMVCVersion;
			
			this.keyframes = new SolbeTec.MVC.Sequences.KeyframeStore<SolbeTec.MVC.Sequences.GuidKeyframe>();
		}
		
		/// <summary>
		/// Sets only the model name; this constructor does not assign m_mvcversion or the keyframe
		/// store.
		/// </summary>
		public GMInstanceTrack_Model( Guid _id, ModelManager _pModelManager, GMInstanceTrack_Model _cloneModel ) : base(_id, _pModelManager, (GMResourceTrack_Model)_cloneModel)
		{
			m_modelName = "GMInstanceTrack";
		}
		
		        public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
		{
			// The base copy runs first, then this type's fields, then PostCloneBaseTrack.
			base.Copy(_copyModel, _sendEvents);

		    // For a source of another model type, both fields stay as they are, but
		    // PostCloneBaseTrack still runs.
		    GMInstanceTrack_Model _GMInstanceTrack_Model = _copyModel as GMInstanceTrack_Model;
			if(_GMInstanceTrack_Model != null)
			{
				// Direct field copy that skips the setter's lock, deleted and comparison checks.
				if(this.m_hasCanvasElement != _GMInstanceTrack_Model.m_hasCanvasElement)
				{
					this.m_hasCanvasElement = _GMInstanceTrack_Model.m_hasCanvasElement;
					if(_sendEvents)
					{
						Throw_OnChange("hasCanvasElement");
					}
				}
				// If the stores differ under !=, a new store built from the source's is passed to
				// the setter, so the two models do not share a store object. The setter raises a
				// keyframes change whatever _sendEvents says, and it ignores the store on a locked
				// or deleted model.
				if(this.m_keyframes != _GMInstanceTrack_Model.m_keyframes)
				{
					this.keyframes = new SolbeTec.MVC.Sequences.KeyframeStore<SolbeTec.MVC.Sequences.GuidKeyframe>(_GMInstanceTrack_Model.m_keyframes);
					if(_sendEvents)
					{
						Throw_OnChange("keyframes");
					}
				}
			}
			// Gets the store now held, which is the new one whenever the stores differed.
			GMTracks.PostCloneBaseTrack(this, getKeyframeStore());
		}
		
		/// <summary>
		/// Writes the fields without events and appends one entry per changed field to _changeList:
		/// a differing flag and store give two entries, and matching ones give none.
		/// </summary>
		internal override void OverwriteWithModel(SolbeTec.MVC.ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
			base.OverwriteWithModel(_copyModel, _changeList);

		    GMInstanceTrack_Model _GMInstanceTrack_Model = _copyModel as GMInstanceTrack_Model;
			if(_GMInstanceTrack_Model != null)
			{
				if(this.m_hasCanvasElement != _GMInstanceTrack_Model.m_hasCanvasElement)
				{
					this.m_hasCanvasElement = _GMInstanceTrack_Model.m_hasCanvasElement;
					_changeList.Add(new ModelPropertyChange(this, "hasCanvasElement"));
				}
				if(this.m_keyframes != _GMInstanceTrack_Model.m_keyframes)
				{
					// Assigns the source's store object itself, so both models then point at one
					// store, whereas Copy builds a new one.
					this.m_keyframes = _GMInstanceTrack_Model.m_keyframes;
					_changeList.Add(new ModelPropertyChange(this, "keyframes"));
				}
			}
		}

		/// <summary>
		/// No sub-models of its own, so the base list is returned unchanged.
		/// </summary>
		public override List<ModelBase> AllSubMVCModels()
		{
			List<ModelBase> allModels = base.AllSubMVCModels();
			return allModels;
		}
		
		protected override void CreateController()
		{
			m_controller = CreateAccess(typeof(GMInstanceTrack_Controller));
		}

		protected override void CreateView()
		{
			m_view = CreateAccess(typeof(GMInstanceTrack_View));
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
        public GMInstanceTrack_Model Clone() { return (GMInstanceTrack_Model)base.Clone(); }
		
		#region [Lemur.Sequences.IKeyframeTrack]
		/// <summary>
		/// An exact type match: only GuidInstanceKeyframe itself returns true, and any subclass
		/// returns false.
		/// </summary>
		public override bool supportsKeyframe(Type _keyframeType) 
		{
			return _keyframeType == typeof(SolbeTec.MVC.Sequences.GuidInstanceKeyframe);
		}
		
		/// <summary>
		/// The store object from the keyframes property itself, not a copy.
		/// </summary>
		public override IKeyframeStore getKeyframeStore() 
		{
			return this.keyframes;
		}
		
		public override IKeyframeStore createEmptyKeyframeStore() 
		{
			return new SolbeTec.MVC.Sequences.KeyframeStore<SolbeTec.MVC.Sequences.GuidKeyframe>();
		}
		
		/// <summary>
		/// The cast throws InvalidCastException for any other store type; null gets past it and
		/// reaches the setter.
		/// </summary>
		public override void setKeyframeStore(IKeyframeStore _store) 
		{
			this.keyframes = (SolbeTec.MVC.Sequences.KeyframeStore<SolbeTec.MVC.Sequences.GuidKeyframe>)_store;
		}
		
		/// <summary>
		/// Null for every canvas and keyframe.
		/// </summary>
		public override SolbeTec.GUI.Gadgets.Sequences.CanvasItem getCanvasItem(SolbeTec.GUI.Gadgets.Sequences.Canvas.SequenceCanvas canvas, IKeyframe keyframe) 
		{
			return  null;
		}
		
		public override SolbeTec.GUI.Gadgets.Sequences.SequenceDopeSheetKey getDopeSheetKey(SolbeTec.GUI.Gadgets.Sequences.SequenceDopeSheet dopesheet, IKeyframe keyframe)
		{
			return null;
		}
		#endregion
	}
}
