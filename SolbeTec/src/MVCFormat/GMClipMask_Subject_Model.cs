/*
 * Defines the data model for a group track named "subject" that the MVC framework pairs lazily
 * with a matching controller and view. It holds two canvas flags whose getters always report true.
 * Copy and OverwriteWithModel take those flags from another model of the same type. It contributes
 * nothing of its own to the sequence canvas or dope sheet. Copy raises a change event per changed
 * flag, OverwriteWithModel records changes in a list instead, and both leave all other state to
 * the base class.
 */
using IKeyframeStore = SolbeTec.MVC.Sequences.IKeyframeStore;
using IKeyframe = SolbeTec.MVC.Sequences.IKeyframe;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.Inspector;
using SolbeTec.MVC;
using SolbeTec.MVC.Sequences;
using SolbeTec.Resources;

namespace SolbeTec.MVCFormat
{
	[DataContract]
	public class GMClipMask_Subject_Model : GMGroupTrack_Model
	{
		/// <summary>
		/// Backing store written by the setter, Copy and OverwriteWithModel; the public getter
		/// never reads it, so its value only travels through those copy paths.
		/// </summary>
		bool m_hasCanvasElement;
		bool m_isCanvasElementPersistent;

		#region MVC Properties
		/// <summary>
		/// Parsed again on each access; the first two constructors stamp this value into
		/// m_mvcversion.
		/// </summary>
		internal static MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }
		/// <summary>
		/// Built on first access through CreateController; if the stored controller has another
		/// type, the as-cast gives null.
		/// </summary>
		public new GMClipMask_Subject_Controller controller { get { if (m_controller == null) { CreateController(); } return m_controller as GMClipMask_Subject_Controller; } }
		public new GMClipMask_Subject_View view { get { if (m_view == null) { CreateView(); } return m_view as GMClipMask_Subject_View; } }
		public Type parentType { get { return typeof(GMGroupTrack_Model); } }
		/// <summary>
		/// Returns this instance typed as the base model, so callers reach the base members through
		/// it; parentType names that same base type.
		/// </summary>
		public new GMGroupTrack_Model parent { get { return this; } }
		#endregion
		#region Properties
		/// <summary>
		/// The getter is fixed at true, so the setter's comparison passes only for false. A false
		/// value on an unlocked, undeleted model is stored in m_hasCanvasElement through
		/// SetConfigProperty and announced with Throw_OnChange, but reads still give true.
		/// </summary>
		[DataMember]
		public override bool hasCanvasElement { get { return true; } set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, hasCanvasElement)) { this.SetConfigProperty("hasCanvasElement", value, ref m_hasCanvasElement); Throw_OnChange("hasCanvasElement"); } } }
		/// <summary>
		/// Same pattern as hasCanvasElement: only false, on an unlocked and undeleted model,
		/// reaches the field and raises an event.
		/// </summary>
		[DataMember]
		public override bool isCanvasElementPersistent { get { return true; } set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, isCanvasElementPersistent)) { this.SetConfigProperty("isCanvasElementPersistent", value, ref m_isCanvasElementPersistent); Throw_OnChange("isCanvasElementPersistent"); } } }
		#endregion
		#region Constructors & Default Values
		/// <summary>
		/// A new subject track starts with reordering disabled and the display name "subject".
		/// </summary>
		public GMClipMask_Subject_Model() { m_modelName = "GMClipMask_Subject"; m_mvcversion = LatestMVCVersion; allowReorder = false; name = "subject"; }
		public GMClipMask_Subject_Model(Guid _id, ModelManager _pModelManager) : base(_id, _pModelManager) { m_modelName = "GMClipMask_Subject"; m_mvcversion = LatestMVCVersion; allowReorder = false; name = "subject"; }
		/// <summary>
		/// Sets only the model name; version, reorder flag and name are left to the base clone
		/// constructor working from _cloneModel.
		/// </summary>
		public GMClipMask_Subject_Model(Guid _id, ModelManager _pModelManager, GMClipMask_Subject_Model _cloneModel) : base(_id, _pModelManager, _cloneModel) { m_modelName = "GMClipMask_Subject"; }
		public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
		{
			// Base state is copied before the two flags below.
			base.Copy(_copyModel, _sendEvents);
			GMClipMask_Subject_Model pCopyModel = _copyModel as GMClipMask_Subject_Model;
			// A source of another type skips the flag copy but still reaches PostCloneBaseTrack.
			if (pCopyModel != null)
			{
				// Compares backing fields rather than properties, because the getters always
				// return true and would hide any difference; an event fires only on a real change
				// and only when _sendEvents is set.
				if (m_hasCanvasElement != pCopyModel.m_hasCanvasElement) { m_hasCanvasElement = pCopyModel.m_hasCanvasElement; if (_sendEvents) { Throw_OnChange("hasCanvasElement"); } }
				if (m_isCanvasElementPersistent != pCopyModel.m_isCanvasElementPersistent) { m_isCanvasElementPersistent = pCopyModel.m_isCanvasElementPersistent; if (_sendEvents) { Throw_OnChange("isCanvasElementPersistent"); } }
			}
			// Runs after every Copy, whatever the source type, with this track's keyframe store.
			GMTracks.PostCloneBaseTrack(this, getKeyframeStore());
		}
		internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
			base.OverwriteWithModel(_copyModel, _changeList);
			GMClipMask_Subject_Model pCopyModel = _copyModel as GMClipMask_Subject_Model;
			if (pCopyModel != null)
			{
				// Unlike Copy, raises no event here: each flag that differs adds one entry to
				// _changeList.
				if (m_hasCanvasElement != pCopyModel.m_hasCanvasElement) { m_hasCanvasElement = pCopyModel.m_hasCanvasElement; _changeList.Add(new ModelPropertyChange(this, "hasCanvasElement")); }
				if (m_isCanvasElementPersistent != pCopyModel.m_isCanvasElementPersistent) { m_isCanvasElementPersistent = pCopyModel.m_isCanvasElementPersistent; _changeList.Add(new ModelPropertyChange(this, "isCanvasElementPersistent")); }
			}
		}
		public override List<ModelBase> AllSubMVCModels()
		{
			// Adds no sub-models beyond those the base collects.
			List<ModelBase> models = base.AllSubMVCModels();
			return models;
		}
		#endregion
		#region Custom Code

		#endregion
		#region MVC Functions
		protected override void CreateController() { m_controller = CreateAccess(typeof(GMClipMask_Subject_Controller)); }
		protected override void CreateView() { m_view = CreateAccess(typeof(GMClipMask_Subject_View)); }
		internal override void DeleteMVCObjectReferences() { base.DeleteMVCObjectReferences(); }
		internal override void DestroyMVCObjectReferences() { base.DestroyMVCObjectReferences(); }
		internal override void DisposeMVCObjectReferences() { base.DisposeMVCObjectReferences(); }
		internal override void PushConfig_Collections(string _configName) { base.PushConfig_Collections(_configName); }
		internal override void PopConfig_Collections() { base.PopConfig_Collections(); }
		/// <summary>
		/// Both per-type config hooks are empty, so config handling stays with the base class.
		/// </summary>
		protected override void MVCConfigsFunction(MethodBase _method, object[] _params)
		{
		}
		protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
		{
		}
		new public GMClipMask_Subject_Model Clone() { return (GMClipMask_Subject_Model)base.Clone(); }
		#endregion
		#region Sequencing
		/// <summary>
		/// Returns null here and in getDopeSheetKey; the controller forwards its own calls to these
		/// methods.
		/// </summary>
		public override CanvasItem getCanvasItem(SequenceCanvas canvas, IKeyframe keyframe)
		{
			return null;
		}
		public override SequenceDopeSheetKey getDopeSheetKey(SequenceDopeSheet dopesheet, IKeyframe keyframe)
		{
			return null;
		}
		#endregion
	}

}
