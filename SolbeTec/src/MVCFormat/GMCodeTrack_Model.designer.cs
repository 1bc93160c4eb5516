using Microsoft.CSharp;
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using SolbeTec.MVC;
using SolbeTec.Inspector;

namespace SolbeTec.MVCFormat
{
	using Sequences = SolbeTec.MVC.Sequences;
	[DataContract]
	public class GMCodeTrack_Model: GMResourceTrack_Model
	{
		internal static MVCVersion LatestMVCVersion
		{
			get
			{
				return MVCVersion.Parse("1.0");
			}
		}
		public GMCodeTrack_Controller controller
		{
			get
			{
				if (m_controller == null)
				{
					this.CreateController();
				}
				return m_controller as GMCodeTrack_Controller;
			}
		}
		public GMCodeTrack_View view
		{
			get
			{
				if (m_view == null)
				{
					this.CreateView();
				}
				return m_view as GMCodeTrack_View;
			}
		}
		public Type parentType { get { return typeof(GMResourceTrack_Model); } }
		public GMResourceTrack_Model parent { get { return this; } }
		private Sequences.KeyframeStore<Sequences.CodeKeyframe> m_keyframes;
		[DataMember]
		public Sequences.KeyframeStore<Sequences.CodeKeyframe> keyframes
		{
			get
			{
				return (Sequences.KeyframeStore<Sequences.CodeKeyframe>)this.GetConfigProperty("keyframes", this.m_keyframes);
			}
			set
			{
				if (m_locked || m_deleted) return;
				SetConfigProperty<Sequences.KeyframeStore<Sequences.CodeKeyframe>>("keyframes", value, ref m_keyframes);
				Throw_OnChange("keyframes");
			}
		}
		#region Constructors
		public GMCodeTrack_Model()
		{
			this.m_modelName = "GMCodeTrack";
			this.m_mvcversion = GMCodeTrack_Model.LatestMVCVersion;
			this.keyframes = new Sequences.KeyframeStore<Sequences.CodeKeyframe>();
		}
		public GMCodeTrack_Model(Guid _id, ModelManager _pModelManager)
			: base(_id, _pModelManager)
		{
			this.m_modelName = "GMCodeTrack";
			this.m_mvcversion = GMCodeTrack_Model.LatestMVCVersion;
			this.keyframes = new Sequences.KeyframeStore<Sequences.CodeKeyframe>();
		}
		public GMCodeTrack_Model(Guid _id, ModelManager _pModelManager, GMCodeTrack_Model _cloneModel)
			: base(_id, _pModelManager, _cloneModel)
		{
			this.m_modelName = "GMCodeTrack";
		}
		#endregion
		public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
		{
			base.Copy(_copyModel, _sendEvents);
			var copyFrom = _copyModel as GMCodeTrack_Model;
			if (copyFrom != null)
			{
				if (m_keyframes != copyFrom.m_keyframes)
				{
					keyframes = new Sequences.KeyframeStore<Sequences.CodeKeyframe>(copyFrom.m_keyframes);
					if (_sendEvents) ((ModelBase)this).Throw_OnChange("keyframes");
				}
			}
			GMTracks.PostCloneBaseTrack(this, getKeyframeStore());
		}
		internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
			base.OverwriteWithModel(_copyModel, _changeList);
			var copyFrom = _copyModel as GMCodeTrack_Model;
			if (copyFrom != null)
			{
				if (m_keyframes != copyFrom.m_keyframes)
				{
					m_keyframes = copyFrom.m_keyframes;
					_changeList.Add(new ModelPropertyChange(this, "keyframes"));
				}
			}
		}
		override public List<ModelBase> AllSubMVCModels()
		{
			return base.AllSubMVCModels();
		}
		protected override void CreateController()
		{
			m_controller = this.CreateAccess(typeof(GMCodeTrack_Controller));
		}
		protected override void CreateView()
		{
			m_view = this.CreateAccess(typeof(GMCodeTrack_View)); 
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
		override internal void PushConfig_Collections(string _configName)
		{
			base.PushConfig_Collections(_configName);
		}
		override internal void PopConfig_Collections()
		{
			base.PopConfig_Collections();
		}
		protected override void MVCConfigsFunction(MethodBase _method, object[] _params)
		{
		}
		protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
		{
		}
		public GMCodeTrack_Model Clone()
		{
			return (GMCodeTrack_Model) base.Clone();
		}
		public override bool supportsKeyframe(Type _keyframeType)
		{
			return (_keyframeType == typeof(SolbeTec.MVC.Sequences.CodeKeyframe));
		}
		public override SolbeTec.MVC.Sequences.IKeyframeStore getKeyframeStore()
		{
			return this.keyframes;
		}
		public override SolbeTec.MVC.Sequences.IKeyframeStore createEmptyKeyframeStore()
		{
			return new SolbeTec.MVC.Sequences.KeyframeStore<SolbeTec.MVC.Sequences.CodeKeyframe>();
		}
		public override void setKeyframeStore(SolbeTec.MVC.Sequences.IKeyframeStore _store)
		{
			this.keyframes = (SolbeTec.MVC.Sequences.KeyframeStore<SolbeTec.MVC.Sequences.CodeKeyframe>)_store;
		}
		public override SolbeTec.GUI.Gadgets.Sequences.CanvasItem getCanvasItem(SolbeTec.GUI.Gadgets.Sequences.Canvas.SequenceCanvas canvas, SolbeTec.MVC.Sequences.IKeyframe keyframe)
		{
			return null;
		}
		public override SolbeTec.GUI.Gadgets.Sequences.SequenceDopeSheetKey getDopeSheetKey(SolbeTec.GUI.Gadgets.Sequences.SequenceDopeSheet dopesheet, SolbeTec.MVC.Sequences.IKeyframe keyframe)
		{
			return null;
		}
	}
}
