/*
 * Defines the sprite resource as a model, a controller and a view. The model keeps every setting
 * as a config property read and written through the base model. A locked or deleted sprite
 * therefore ignores writes, and each accepted write raises a change named after the property.
 * Frames, layers and the looping sequence are sub-models that the sprite copies, registers,
 * dirties, finalises and tears down along with itself. The controller exposes the settings to the
 * inspector and drops writes on a locked model, while the view only reads. SyncSequenceToFrames
 * keeps the sequence's frames track in step with the frame list, and AutoFixMask derives the
 * collision box from frame pixels.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using SolbeTec.Core.Utils;
using SolbeTec.Inspector;
using SolbeTec.MVC;
using SolbeTec.MVC.Sequences;

namespace SolbeTec.MVCFormat
{
	/// <summary>
	/// A sprite: its frames, image layers, size, collision mask and playback settings.
	/// </summary>
	[DataContract]
	public class GMSprite_Model : GMResource_Model
	{
		/// <summary>
		/// The plain and id constructors stamp this into m_mvcversion.
		/// </summary>
		internal static new MVCVersion LatestMVCVersion { get { return MVCVersion.Parse("1.0"); } }

		/// <summary>
		/// Controller and view are created on first access by CreateController and CreateView, then
		/// reused.
		/// </summary>
		public new GMSprite_Controller controller { get { if (m_controller == null) { CreateController(); } return m_controller as GMSprite_Controller; } }
		public new GMSprite_View view { get { if (m_view == null) { CreateView(); } return m_view as GMSprite_View; } }

		public new Type parentType { get { return typeof(GMResource_Model); } }
		public new GMResource_Model parent { get { return this; } }

		/// <summary>
		/// Leaves the sequence null; only the id constructor calls CreateSequence.
		/// </summary>
		public GMSprite_Model() : base()
		{
			m_modelName = "GMSprite";
			m_mvcversion = LatestMVCVersion;
		}

		public GMSprite_Model(Guid _id, ModelManager _pModelManager) : base(_id, _pModelManager)
		{
			m_modelName = "GMSprite";
			m_mvcversion = LatestMVCVersion;
			// Every sprite made with an id and a manager starts with its looping sequence and
			// frames track, built after the name and version are set.
			CreateSequence();
		}

		/// <summary>
		/// Takes its values through the base cloning constructor and builds no new sequence.
		/// </summary>
		public GMSprite_Model(Guid _id, ModelManager _pModelManager, GMSprite_Model _cloneModel) : base(_id, _pModelManager, _cloneModel)
		{
			m_modelName = "GMSprite";
		}

		/// <summary>
		/// Called once every sprite texture group patch of a GMX import has been applied.
		/// </summary>
		public static void PatchCompleted()
		{
			// Only writes a developer log line; no sprite is changed here.
			Log.WriteLine(eLog.Developer, "GMX import: sprite texture groups patched");
		}

		private eGMSpriteType m_type;
		[DataMember]
		public eGMSpriteType type
		{
			// Every setting follows one pattern. The getter reads through GetConfigProperty with
			// the backing field. The setter does nothing when the model is locked or deleted, or
			// when the value equals the current one. Otherwise it stores through SetConfigProperty
			// and raises a change carrying the property's name.
			get { return (eGMSpriteType)GetConfigProperty("type", m_type); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, type)) { SetConfigProperty("type", value, ref m_type); Throw_OnChange("type"); } }
		}

		private eSpriteColKind m_collisionKind;
		[DataMember]
		public eSpriteColKind collisionKind
		{
			get { return (eSpriteColKind)GetConfigProperty("collisionKind", m_collisionKind); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, collisionKind)) { SetConfigProperty("collisionKind", value, ref m_collisionKind); Throw_OnChange("collisionKind"); } }
		}

		private eBboxMode m_bboxMode;
		[DataMember]
		public eBboxMode bboxMode
		{
			get { return (eBboxMode)GetConfigProperty("bboxMode", m_bboxMode); }
			// AutoFixMask leaves the box alone in Manual mode and uses the whole image in
			// FullImage mode.
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, bboxMode)) { SetConfigProperty("bboxMode", value, ref m_bboxMode); Throw_OnChange("bboxMode"); } }
		}

		private int m_width;
		[DataMember]
		public int width
		{
			get { return (int)GetConfigProperty("width", m_width); }
			// width and height bound the pixel scan in AutoFixMask and size its full-image box.
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, width)) { SetConfigProperty("width", value, ref m_width); Throw_OnChange("width"); } }
		}

		private int m_height;
		[DataMember]
		public int height
		{
			get { return (int)GetConfigProperty("height", m_height); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, height)) { SetConfigProperty("height", value, ref m_height); Throw_OnChange("height"); } }
		}

		private int m_bbox_left;
		[DataMember]
		public int bbox_left
		{
			get { return (int)GetConfigProperty("bbox_left", m_bbox_left); }
			// When AutoFixMask fills the four bbox values, a full 64 by 48 image gives left 0, top
			// 0, right 63 and bottom 47.
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, bbox_left)) { SetConfigProperty("bbox_left", value, ref m_bbox_left); Throw_OnChange("bbox_left"); } }
		}

		private int m_bbox_right;
		[DataMember]
		public int bbox_right
		{
			get { return (int)GetConfigProperty("bbox_right", m_bbox_right); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, bbox_right)) { SetConfigProperty("bbox_right", value, ref m_bbox_right); Throw_OnChange("bbox_right"); } }
		}

		private int m_bbox_top;
		[DataMember]
		public int bbox_top
		{
			get { return (int)GetConfigProperty("bbox_top", m_bbox_top); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, bbox_top)) { SetConfigProperty("bbox_top", value, ref m_bbox_top); Throw_OnChange("bbox_top"); } }
		}

		private int m_bbox_bottom;
		[DataMember]
		public int bbox_bottom
		{
			get { return (int)GetConfigProperty("bbox_bottom", m_bbox_bottom); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, bbox_bottom)) { SetConfigProperty("bbox_bottom", value, ref m_bbox_bottom); Throw_OnChange("bbox_bottom"); } }
		}

		private bool m_HTile;
		[DataMember]
		public bool HTile
		{
			get { return (bool)GetConfigProperty("HTile", m_HTile); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, HTile)) { SetConfigProperty("HTile", value, ref m_HTile); Throw_OnChange("HTile"); } }
		}

		private bool m_VTile;
		[DataMember]
		public bool VTile
		{
			get { return (bool)GetConfigProperty("VTile", m_VTile); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, VTile)) { SetConfigProperty("VTile", value, ref m_VTile); Throw_OnChange("VTile"); } }
		}

		private bool m_For3D;
		[DataMember]
		public bool For3D
		{
			get { return (bool)GetConfigProperty("For3D", m_For3D); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, For3D)) { SetConfigProperty("For3D", value, ref m_For3D); Throw_OnChange("For3D"); } }
		}

		private bool m_DynamicTexturePage;
		[DataMember]
		public bool DynamicTexturePage
		{
			get { return (bool)GetConfigProperty("DynamicTexturePage", m_DynamicTexturePage); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, DynamicTexturePage)) { SetConfigProperty("DynamicTexturePage", value, ref m_DynamicTexturePage); Throw_OnChange("DynamicTexturePage"); } }
		}

		private uint m_coltolerance;
		[DataMember]
		public uint coltolerance
		{
			get { return (uint)GetConfigProperty("coltolerance", m_coltolerance); }
			// AutoFixMask passes this as the threshold to TextureHelper.GetPixelBounds for each
			// frame's pixels.
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, coltolerance)) { SetConfigProperty("coltolerance", value, ref m_coltolerance); Throw_OnChange("coltolerance"); } }
		}

		private float m_swfPrecision;
		[DataMember]
		public float swfPrecision
		{
			get { return (float)GetConfigProperty("swfPrecision", m_swfPrecision); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, swfPrecision)) { SetConfigProperty("swfPrecision", value, ref m_swfPrecision); Throw_OnChange("swfPrecision"); } }
		}

		private bool m_premultiplyAlpha;
		[DataMember]
		public bool premultiplyAlpha
		{
			get { return (bool)GetConfigProperty("premultiplyAlpha", m_premultiplyAlpha); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, premultiplyAlpha)) { SetConfigProperty("premultiplyAlpha", value, ref m_premultiplyAlpha); Throw_OnChange("premultiplyAlpha"); } }
		}

		private bool m_isImporting;
		[DataMember]
		public bool isImporting
		{
			get { return (bool)GetConfigProperty("isImporting", m_isImporting); }
			// isImporting goes through the same guarded setter as the other settings, so it is
			// recorded and raises a change like them.
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, isImporting)) { SetConfigProperty("isImporting", value, ref m_isImporting); Throw_OnChange("isImporting"); } }
		}

		private int m_xorig;
		[DataMember]
		public int xorig
		{
			get { return (int)GetConfigProperty("xorig", m_xorig); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, xorig)) { SetConfigProperty("xorig", value, ref m_xorig); Throw_OnChange("xorig"); } }
		}

		private int m_yorig;
		[DataMember]
		public int yorig
		{
			get { return (int)GetConfigProperty("yorig", m_yorig); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, yorig)) { SetConfigProperty("yorig", value, ref m_yorig); Throw_OnChange("yorig"); } }
		}

		private float m_playbackSpeed;
		[DataMember]
		public float playbackSpeed
		{
			get { return (float)GetConfigProperty("playbackSpeed", m_playbackSpeed); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, playbackSpeed)) { SetConfigProperty("playbackSpeed", value, ref m_playbackSpeed); Throw_OnChange("playbackSpeed"); } }
		}

		private eAnimSpeedType m_playbackSpeedType;
		[DataMember]
		public eAnimSpeedType playbackSpeedType
		{
			get { return (eAnimSpeedType)GetConfigProperty("playbackSpeedType", m_playbackSpeedType); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, playbackSpeedType)) { SetConfigProperty("playbackSpeedType", value, ref m_playbackSpeedType); Throw_OnChange("playbackSpeedType"); } }
		}

		private float m_sequenceSpeed;
		[DataMember]
		public float sequenceSpeed
		{
			get { return (float)GetConfigProperty("sequenceSpeed", m_sequenceSpeed); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, sequenceSpeed)) { SetConfigProperty("sequenceSpeed", value, ref m_sequenceSpeed); Throw_OnChange("sequenceSpeed"); } }
		}

		private eAnimSpeedType m_sequencePlaybackSpeedType;
		[DataMember]
		public eAnimSpeedType sequencePlaybackSpeedType
		{
			get { return (eAnimSpeedType)GetConfigProperty("sequencePlaybackSpeedType", m_sequencePlaybackSpeedType); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, sequencePlaybackSpeedType)) { SetConfigProperty("sequencePlaybackSpeedType", value, ref m_sequencePlaybackSpeedType); Throw_OnChange("sequencePlaybackSpeedType"); } }
		}

		private Guid m_textureGroupId;
		[DataMember]
		public Guid textureGroupId
		{
			get { return (Guid)GetConfigProperty("textureGroupId", m_textureGroupId); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, textureGroupId)) { SetConfigProperty("textureGroupId", value, ref m_textureGroupId); Throw_OnChange("textureGroupId"); } }
		}

		private string m_iconFile = "";
		[DataMember]
		public string iconFile
		{
			get { return (string)GetConfigProperty("iconFile", m_iconFile); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, iconFile)) { SetConfigProperty("iconFile", value, ref m_iconFile); Throw_OnChange("iconFile"); } }
		}

		private string m_edit_command = "";
		/// <summary>
		/// The command run to edit the sprite's images; SWF and Spine sprites name the external editor.
		/// </summary>
		[DataMember]
		public string edit_command
		{
			get { return (string)GetConfigProperty("edit_command", m_edit_command); }
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, edit_command)) { SetConfigProperty("edit_command", value, ref m_edit_command); Throw_OnChange("edit_command"); } }
		}

		private bool m_frameCountIsLength;
		/// <summary>
		/// The sequence length follows the frame count (see SyncSequenceToFrames).
		/// </summary>
		[DataMember]
		public bool frameCountIsLength
		{
			get { return (bool)GetConfigProperty("frameCountIsLength", m_frameCountIsLength); }
			// Read only by SyncSequenceToFrames. With no frames it sets the sequence length to 0.
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, frameCountIsLength)) { SetConfigProperty("frameCountIsLength", value, ref m_frameCountIsLength); Throw_OnChange("frameCountIsLength"); } }
		}

		private GMSequence_Model m_sequence;
		/// <summary>
		/// The looping sequence that plays the frames, through its "frames" track.
		/// </summary>
		[DataMember]
		public GMSequence_Model sequence
		{
			get { return (GMSequence_Model)GetConfigProperty("sequence", m_sequence); }
			// The sequence is a sub-model: Copy clones it, and it is registered, dirtied,
			// finalised and torn down together with the sprite.
			set { if (!m_locked && !m_deleted && !ComparePropertyValue(value, sequence)) { SetConfigProperty("sequence", value, ref m_sequence); Throw_OnChange("sequence"); } }
		}

		private List<GMSpriteFrame_Model> m_frames = new List<GMSpriteFrame_Model>();
		[DataMember]
		public List<GMSpriteFrame_Model> frames
		{
			get { return (List<GMSpriteFrame_Model>)GetConfigProperty("frames", m_frames); }
			// Unlike the value settings, frames and layers skip the equality check, so assigning
			// even the same list is stored and raises a change. Editing the list in place goes
			// around this setter, which is why ImportProcess_AddFrame builds a new list and
			// assigns it.
			set { if (!m_locked && !m_deleted) { SetConfigProperty("frames", value, ref m_frames); Throw_OnChange("frames"); } }
		}

		private List<GMImageLayer_Model> m_layers = new List<GMImageLayer_Model>();
		[DataMember]
		public List<GMImageLayer_Model> layers
		{
			get { return (List<GMImageLayer_Model>)GetConfigProperty("layers", m_layers); }
			set { if (!m_locked && !m_deleted) { SetConfigProperty("layers", value, ref m_layers); Throw_OnChange("layers"); } }
		}

		public override void Copy(ModelBase _copyModel, bool _sendEvents = true)
		{
			// Base values first. Each setting is then taken over only when it differs, and its
			// change is raised only in that case and only when _sendEvents is set.
			base.Copy(_copyModel, _sendEvents);
			GMSprite_Model copyModel = _copyModel as GMSprite_Model;
			if (copyModel != null)
			{
				if (!ComparePropertyValue(m_type, copyModel.m_type)) { m_type = copyModel.m_type; if (_sendEvents) { Throw_OnChange("type"); } }
				if (!ComparePropertyValue(m_collisionKind, copyModel.m_collisionKind)) { m_collisionKind = copyModel.m_collisionKind; if (_sendEvents) { Throw_OnChange("collisionKind"); } }
				if (!ComparePropertyValue(m_bboxMode, copyModel.m_bboxMode)) { m_bboxMode = copyModel.m_bboxMode; if (_sendEvents) { Throw_OnChange("bboxMode"); } }
				if (!ComparePropertyValue(m_width, copyModel.m_width)) { m_width = copyModel.m_width; if (_sendEvents) { Throw_OnChange("width"); } }
				if (!ComparePropertyValue(m_height, copyModel.m_height)) { m_height = copyModel.m_height; if (_sendEvents) { Throw_OnChange("height"); } }
				if (!ComparePropertyValue(m_bbox_left, copyModel.m_bbox_left)) { m_bbox_left = copyModel.m_bbox_left; if (_sendEvents) { Throw_OnChange("bbox_left"); } }
				if (!ComparePropertyValue(m_bbox_right, copyModel.m_bbox_right)) { m_bbox_right = copyModel.m_bbox_right; if (_sendEvents) { Throw_OnChange("bbox_right"); } }
				if (!ComparePropertyValue(m_bbox_top, copyModel.m_bbox_top)) { m_bbox_top = copyModel.m_bbox_top; if (_sendEvents) { Throw_OnChange("bbox_top"); } }
				if (!ComparePropertyValue(m_bbox_bottom, copyModel.m_bbox_bottom)) { m_bbox_bottom = copyModel.m_bbox_bottom; if (_sendEvents) { Throw_OnChange("bbox_bottom"); } }
				if (!ComparePropertyValue(m_HTile, copyModel.m_HTile)) { m_HTile = copyModel.m_HTile; if (_sendEvents) { Throw_OnChange("HTile"); } }
				if (!ComparePropertyValue(m_VTile, copyModel.m_VTile)) { m_VTile = copyModel.m_VTile; if (_sendEvents) { Throw_OnChange("VTile"); } }
				if (!ComparePropertyValue(m_For3D, copyModel.m_For3D)) { m_For3D = copyModel.m_For3D; if (_sendEvents) { Throw_OnChange("For3D"); } }
				if (!ComparePropertyValue(m_DynamicTexturePage, copyModel.m_DynamicTexturePage)) { m_DynamicTexturePage = copyModel.m_DynamicTexturePage; if (_sendEvents) { Throw_OnChange("DynamicTexturePage"); } }
				if (!ComparePropertyValue(m_coltolerance, copyModel.m_coltolerance)) { m_coltolerance = copyModel.m_coltolerance; if (_sendEvents) { Throw_OnChange("coltolerance"); } }
				if (!ComparePropertyValue(m_swfPrecision, copyModel.m_swfPrecision)) { m_swfPrecision = copyModel.m_swfPrecision; if (_sendEvents) { Throw_OnChange("swfPrecision"); } }
				if (!ComparePropertyValue(m_premultiplyAlpha, copyModel.m_premultiplyAlpha)) { m_premultiplyAlpha = copyModel.m_premultiplyAlpha; if (_sendEvents) { Throw_OnChange("premultiplyAlpha"); } }
				if (!ComparePropertyValue(m_isImporting, copyModel.m_isImporting)) { m_isImporting = copyModel.m_isImporting; if (_sendEvents) { Throw_OnChange("isImporting"); } }
				if (!ComparePropertyValue(m_xorig, copyModel.m_xorig)) { m_xorig = copyModel.m_xorig; if (_sendEvents) { Throw_OnChange("xorig"); } }
				if (!ComparePropertyValue(m_yorig, copyModel.m_yorig)) { m_yorig = copyModel.m_yorig; if (_sendEvents) { Throw_OnChange("yorig"); } }
				if (!ComparePropertyValue(m_playbackSpeed, copyModel.m_playbackSpeed)) { m_playbackSpeed = copyModel.m_playbackSpeed; if (_sendEvents) { Throw_OnChange("playbackSpeed"); } }
				if (!ComparePropertyValue(m_playbackSpeedType, copyModel.m_playbackSpeedType)) { m_playbackSpeedType = copyModel.m_playbackSpeedType; if (_sendEvents) { Throw_OnChange("playbackSpeedType"); } }
				if (!ComparePropertyValue(m_sequenceSpeed, copyModel.m_sequenceSpeed)) { m_sequenceSpeed = copyModel.m_sequenceSpeed; if (_sendEvents) { Throw_OnChange("sequenceSpeed"); } }
				if (!ComparePropertyValue(m_sequencePlaybackSpeedType, copyModel.m_sequencePlaybackSpeedType)) { m_sequencePlaybackSpeedType = copyModel.m_sequencePlaybackSpeedType; if (_sendEvents) { Throw_OnChange("sequencePlaybackSpeedType"); } }
				if (!ComparePropertyValue(m_textureGroupId, copyModel.m_textureGroupId)) { m_textureGroupId = copyModel.m_textureGroupId; if (_sendEvents) { Throw_OnChange("textureGroupId"); } }
				if (!ComparePropertyValue(m_iconFile, copyModel.m_iconFile)) { m_iconFile = copyModel.m_iconFile; if (_sendEvents) { Throw_OnChange("iconFile"); } }
				if (!ComparePropertyValue(m_edit_command, copyModel.m_edit_command)) { m_edit_command = copyModel.m_edit_command; if (_sendEvents) { Throw_OnChange("edit_command"); } }
				if (!ComparePropertyValue(m_frameCountIsLength, copyModel.m_frameCountIsLength)) { m_frameCountIsLength = copyModel.m_frameCountIsLength; if (_sendEvents) { Throw_OnChange("frameCountIsLength"); } }
				// Sub-models are never shared. The sequence, frames and layers are replaced by
				// clones of the source's items, with null items kept as null. Their changes are
				// raised whenever _sendEvents is set, even when nothing differs.
				m_sequence = copyModel.m_sequence?.Clone(); if (_sendEvents) { Throw_OnChange("sequence"); }
				m_frames = copyModel.m_frames?.ConvertAll(_m => _m != null ? (GMSpriteFrame_Model)_m.Clone() : null); if (_sendEvents) { Throw_OnChange("frames"); }
				m_layers = copyModel.m_layers?.ConvertAll(_m => _m != null ? (GMImageLayer_Model)_m.Clone() : null); if (_sendEvents) { Throw_OnChange("layers"); }
			}
		}

		internal override void OverwriteWithModel(ModelBase _copyModel, List<ModelPropertyChange> _changeList)
		{
			// Same order as Copy, but changes are gathered in _changeList rather than raised here.
			base.OverwriteWithModel(_copyModel, _changeList);
			GMSprite_Model copyModel = _copyModel as GMSprite_Model;
			if (copyModel != null)
			{
				if (!ComparePropertyValue(m_type, copyModel.m_type)) { m_type = copyModel.m_type; _changeList.Add(new ModelPropertyChange(this, "type")); }
				if (!ComparePropertyValue(m_collisionKind, copyModel.m_collisionKind)) { m_collisionKind = copyModel.m_collisionKind; _changeList.Add(new ModelPropertyChange(this, "collisionKind")); }
				if (!ComparePropertyValue(m_bboxMode, copyModel.m_bboxMode)) { m_bboxMode = copyModel.m_bboxMode; _changeList.Add(new ModelPropertyChange(this, "bboxMode")); }
				if (!ComparePropertyValue(m_width, copyModel.m_width)) { m_width = copyModel.m_width; _changeList.Add(new ModelPropertyChange(this, "width")); }
				if (!ComparePropertyValue(m_height, copyModel.m_height)) { m_height = copyModel.m_height; _changeList.Add(new ModelPropertyChange(this, "height")); }
				if (!ComparePropertyValue(m_bbox_left, copyModel.m_bbox_left)) { m_bbox_left = copyModel.m_bbox_left; _changeList.Add(new ModelPropertyChange(this, "bbox_left")); }
				if (!ComparePropertyValue(m_bbox_right, copyModel.m_bbox_right)) { m_bbox_right = copyModel.m_bbox_right; _changeList.Add(new ModelPropertyChange(this, "bbox_right")); }
				if (!ComparePropertyValue(m_bbox_top, copyModel.m_bbox_top)) { m_bbox_top = copyModel.m_bbox_top; _changeList.Add(new ModelPropertyChange(this, "bbox_top")); }
				if (!ComparePropertyValue(m_bbox_bottom, copyModel.m_bbox_bottom)) { m_bbox_bottom = copyModel.m_bbox_bottom; _changeList.Add(new ModelPropertyChange(this, "bbox_bottom")); }
				if (!ComparePropertyValue(m_HTile, copyModel.m_HTile)) { m_HTile = copyModel.m_HTile; _changeList.Add(new ModelPropertyChange(this, "HTile")); }
				if (!ComparePropertyValue(m_VTile, copyModel.m_VTile)) { m_VTile = copyModel.m_VTile; _changeList.Add(new ModelPropertyChange(this, "VTile")); }
				if (!ComparePropertyValue(m_For3D, copyModel.m_For3D)) { m_For3D = copyModel.m_For3D; _changeList.Add(new ModelPropertyChange(this, "For3D")); }
				if (!ComparePropertyValue(m_DynamicTexturePage, copyModel.m_DynamicTexturePage)) { m_DynamicTexturePage = copyModel.m_DynamicTexturePage; _changeList.Add(new ModelPropertyChange(this, "DynamicTexturePage")); }
				if (!ComparePropertyValue(m_coltolerance, copyModel.m_coltolerance)) { m_coltolerance = copyModel.m_coltolerance; _changeList.Add(new ModelPropertyChange(this, "coltolerance")); }
				if (!ComparePropertyValue(m_swfPrecision, copyModel.m_swfPrecision)) { m_swfPrecision = copyModel.m_swfPrecision; _changeList.Add(new ModelPropertyChange(this, "swfPrecision")); }
				if (!ComparePropertyValue(m_premultiplyAlpha, copyModel.m_premultiplyAlpha)) { m_premultiplyAlpha = copyModel.m_premultiplyAlpha; _changeList.Add(new ModelPropertyChange(this, "premultiplyAlpha")); }
				if (!ComparePropertyValue(m_isImporting, copyModel.m_isImporting)) { m_isImporting = copyModel.m_isImporting; _changeList.Add(new ModelPropertyChange(this, "isImporting")); }
				if (!ComparePropertyValue(m_xorig, copyModel.m_xorig)) { m_xorig = copyModel.m_xorig; _changeList.Add(new ModelPropertyChange(this, "xorig")); }
				if (!ComparePropertyValue(m_yorig, copyModel.m_yorig)) { m_yorig = copyModel.m_yorig; _changeList.Add(new ModelPropertyChange(this, "yorig")); }
				if (!ComparePropertyValue(m_playbackSpeed, copyModel.m_playbackSpeed)) { m_playbackSpeed = copyModel.m_playbackSpeed; _changeList.Add(new ModelPropertyChange(this, "playbackSpeed")); }
				if (!ComparePropertyValue(m_playbackSpeedType, copyModel.m_playbackSpeedType)) { m_playbackSpeedType = copyModel.m_playbackSpeedType; _changeList.Add(new ModelPropertyChange(this, "playbackSpeedType")); }
				if (!ComparePropertyValue(m_sequenceSpeed, copyModel.m_sequenceSpeed)) { m_sequenceSpeed = copyModel.m_sequenceSpeed; _changeList.Add(new ModelPropertyChange(this, "sequenceSpeed")); }
				if (!ComparePropertyValue(m_sequencePlaybackSpeedType, copyModel.m_sequencePlaybackSpeedType)) { m_sequencePlaybackSpeedType = copyModel.m_sequencePlaybackSpeedType; _changeList.Add(new ModelPropertyChange(this, "sequencePlaybackSpeedType")); }
				if (!ComparePropertyValue(m_textureGroupId, copyModel.m_textureGroupId)) { m_textureGroupId = copyModel.m_textureGroupId; _changeList.Add(new ModelPropertyChange(this, "textureGroupId")); }
				if (!ComparePropertyValue(m_iconFile, copyModel.m_iconFile)) { m_iconFile = copyModel.m_iconFile; _changeList.Add(new ModelPropertyChange(this, "iconFile")); }
				if (!ComparePropertyValue(m_edit_command, copyModel.m_edit_command)) { m_edit_command = copyModel.m_edit_command; _changeList.Add(new ModelPropertyChange(this, "edit_command")); }
				if (!ComparePropertyValue(m_frameCountIsLength, copyModel.m_frameCountIsLength)) { m_frameCountIsLength = copyModel.m_frameCountIsLength; _changeList.Add(new ModelPropertyChange(this, "frameCountIsLength")); }
				// Unlike in Copy, the sequence reference is taken over as is, so both models point
				// at the same sequence object.
				if (!ComparePropertyValue(m_sequence, copyModel.m_sequence)) { m_sequence = copyModel.m_sequence; _changeList.Add(new ModelPropertyChange(this, "sequence")); }
				// The frame and layer lists become new lists holding the source's own sub-model
				// objects. Both are always added to the change list, even when the contents match.
				m_frames = copyModel.m_frames != null ? new List<GMSpriteFrame_Model>(copyModel.m_frames) : null; _changeList.Add(new ModelPropertyChange(this, "frames"));
				m_layers = copyModel.m_layers != null ? new List<GMImageLayer_Model>(copyModel.m_layers) : null; _changeList.Add(new ModelPropertyChange(this, "layers"));
			}
		}

		public override List<ModelBase> AllSubMVCModels()
		{
			// Collects depth first: each frame then its own sub-models, then each layer likewise,
			// then the sequence. Null entries are skipped.
			List<ModelBase> submodels = base.AllSubMVCModels();
			// Every loop over frames or layers in this class walks a copy of the list, so a call
			// that changes the sprite's list during the loop does not break the enumeration.
			if (m_frames != null) { foreach (GMSpriteFrame_Model subModel in new List<GMSpriteFrame_Model>(m_frames)) { if (subModel != null) { submodels.Add(subModel); submodels.AddRange(subModel.AllSubMVCModels()); } } }
			if (m_layers != null) { foreach (GMImageLayer_Model subModel in new List<GMImageLayer_Model>(m_layers)) { if (subModel != null) { submodels.Add(subModel); submodels.AddRange(subModel.AllSubMVCModels()); } } }
			if (m_sequence != null) { submodels.Add(m_sequence); submodels.AddRange(m_sequence.AllSubMVCModels()); }
			return submodels;
		}

		protected override void CreateController() { m_controller = CreateAccess(typeof(GMSprite_Controller)); }
		protected override void CreateView() { m_view = CreateAccess(typeof(GMSprite_View)); }

		internal override void DeleteMVCObjectReferences()
		{
			// Children are deleted before the base call, in the order frames, layers, sequence.
			// Destroy and Dispose below keep the same order.
			if (m_frames != null) { foreach (GMSpriteFrame_Model subModel in new List<GMSpriteFrame_Model>(m_frames)) { if (subModel != null) { subModel.Delete(); } } }
			if (m_layers != null) { foreach (GMImageLayer_Model subModel in new List<GMImageLayer_Model>(m_layers)) { if (subModel != null) { subModel.Delete(); } } }
			m_sequence?.Delete();
			base.DeleteMVCObjectReferences();
		}

		internal override void DestroyMVCObjectReferences()
		{
			if (m_frames != null) { foreach (GMSpriteFrame_Model subModel in new List<GMSpriteFrame_Model>(m_frames)) { if (subModel != null) { subModel.Destroy(); } } }
			if (m_layers != null) { foreach (GMImageLayer_Model subModel in new List<GMImageLayer_Model>(m_layers)) { if (subModel != null) { subModel.Destroy(); } } }
			m_sequence?.Destroy();
			base.DestroyMVCObjectReferences();
		}

		internal override void DisposeMVCObjectReferences()
		{
			if (m_frames != null) { foreach (GMSpriteFrame_Model subModel in new List<GMSpriteFrame_Model>(m_frames)) { if (subModel != null) { subModel.Dispose(); } } }
			if (m_layers != null) { foreach (GMImageLayer_Model subModel in new List<GMImageLayer_Model>(m_layers)) { if (subModel != null) { subModel.Dispose(); } } }
			m_sequence?.Dispose();
			base.DisposeMVCObjectReferences();
		}

		internal override void PushConfig_Collections(string _configName)
		{
			ConfigDelta config;
			// The lists are restored only when a delta is recorded under _configName, and this
			// happens before the base push runs.
			if (ConfigDeltas.TryGetValue(_configName, out config))
			{
				config.RestoreListChanges(m_frames, "frames");
				config.RestoreListChanges(m_layers, "layers");
			}
			base.PushConfig_Collections(_configName);
		}

		internal override void PopConfig_Collections()
		{
			if (ConfigStack.Count > 0)
			{
				// Peek leaves the stack as it is. The top delta records the current frames and
				// layers lists before the base call runs.
				ConfigDelta config = ConfigStack.Peek();
				config.EnumerateListChanges(m_frames, "frames");
				config.EnumerateListChanges(m_layers, "layers");
			}
			base.PopConfig_Collections();
		}

		protected override void MVCConfigsFunction(MethodBase _method, object[] _params)
		{
			// Runs the reflected method on every non-null frame and layer and on the sequence, all
			// with the same arguments.
			if (m_frames != null) { foreach (GMSpriteFrame_Model subModel in new List<GMSpriteFrame_Model>(m_frames)) { if (subModel != null) { _method.Invoke(subModel, _params); } } }
			if (m_layers != null) { foreach (GMImageLayer_Model subModel in new List<GMImageLayer_Model>(m_layers)) { if (subModel != null) { _method.Invoke(subModel, _params); } } }
			if (m_sequence != null) { _method.Invoke(m_sequence, _params); }
		}

		protected override void AddSubMVCDeltas(Dictionary<string, Dictionary<Guid, ConfigDelta>> _configDeltas)
		{
			// Each sub-model merges its own deltas into the shared dictionary, which is keyed by
			// config name and then by id.
			if (m_frames != null) { foreach (GMSpriteFrame_Model subModel in new List<GMSpriteFrame_Model>(m_frames)) { if (subModel != null) { subModel.AbsorbConfigDeltas(_configDeltas); } } }
			if (m_layers != null) { foreach (GMImageLayer_Model subModel in new List<GMImageLayer_Model>(m_layers)) { if (subModel != null) { subModel.AbsorbConfigDeltas(_configDeltas); } } }
			m_sequence?.AbsorbConfigDeltas(_configDeltas);
		}

		protected override void ClearSubMVCConfigDeltas(string _config)
		{
			// The named config is cleared on every sub-model before the base clears the rest.
			if (m_frames != null) { foreach (GMSpriteFrame_Model subModel in new List<GMSpriteFrame_Model>(m_frames)) { if (subModel != null) { subModel.ClearConfigDelta(_config); } } }
			if (m_layers != null) { foreach (GMImageLayer_Model subModel in new List<GMImageLayer_Model>(m_layers)) { if (subModel != null) { subModel.ClearConfigDelta(_config); } } }
			m_sequence?.ClearConfigDelta(_config);
			base.ClearSubMVCConfigDeltas(_config);
		}

		protected override bool CheckSubMVCDirty()
		{
			// Stops at the first dirty sub-model, checked in the order frames, layers, sequence.
			// Only when none is dirty does the base decide the result.
			if (m_frames != null) { foreach (GMSpriteFrame_Model subModel in new List<GMSpriteFrame_Model>(m_frames)) { if (subModel != null) { if (subModel.CheckDirty()) { return true; }; } } }
			if (m_layers != null) { foreach (GMImageLayer_Model subModel in new List<GMImageLayer_Model>(m_layers)) { if (subModel != null) { if (subModel.CheckDirty()) { return true; }; } } }
			if (m_sequence != null && m_sequence.CheckDirty()) { return true; }
			return base.CheckSubMVCDirty();
		}

		protected override void SetSubMVCDirty(bool _dirty)
		{
			// Pushes _dirty down to every sub-model before the base call.
			if (m_frames != null) { foreach (GMSpriteFrame_Model subModel in new List<GMSpriteFrame_Model>(m_frames)) { if (subModel != null) { subModel.SetDirty(_dirty, true); } } }
			if (m_layers != null) { foreach (GMImageLayer_Model subModel in new List<GMImageLayer_Model>(m_layers)) { if (subModel != null) { subModel.SetDirty(_dirty, true); } } }
			m_sequence?.SetDirty(_dirty, true);
			base.SetSubMVCDirty(_dirty);
		}

		public override void RegisterSubMVCModels()
		{
			// When ModelManager is null, the sub-models are not registered, but the recursion into
			// their own sub-models still runs.
			if (m_frames != null) { foreach (GMSpriteFrame_Model subModel in new List<GMSpriteFrame_Model>(m_frames)) { if (subModel != null) { ModelManager?.RegisterObject(subModel); subModel.RegisterSubMVCModels(); } } }
			if (m_layers != null) { foreach (GMImageLayer_Model subModel in new List<GMImageLayer_Model>(m_layers)) { if (subModel != null) { ModelManager?.RegisterObject(subModel); subModel.RegisterSubMVCModels(); } } }
			if (m_sequence != null) { ModelManager?.RegisterObject(m_sequence); m_sequence.RegisterSubMVCModels(); }
			base.RegisterSubMVCModels();
		}

		internal override void ReregisterSubMVCModels()
		{
			if (m_frames != null) { foreach (GMSpriteFrame_Model subModel in new List<GMSpriteFrame_Model>(m_frames)) { if (subModel != null) { ModelManager?.ReregisterObject(subModel); subModel.ReregisterSubMVCModels(); } } }
			if (m_layers != null) { foreach (GMImageLayer_Model subModel in new List<GMImageLayer_Model>(m_layers)) { if (subModel != null) { ModelManager?.ReregisterObject(subModel); subModel.ReregisterSubMVCModels(); } } }
			if (m_sequence != null) { ModelManager?.ReregisterObject(m_sequence); m_sequence.ReregisterSubMVCModels(); }
			base.ReregisterSubMVCModels();
		}

		public override void Finalise()
		{
			// Sub-models are finalised before the sprite's own base finalise.
			if (m_frames != null) { foreach (GMSpriteFrame_Model subModel in new List<GMSpriteFrame_Model>(m_frames)) { if (subModel != null) { subModel.Finalise(); } } }
			if (m_layers != null) { foreach (GMImageLayer_Model subModel in new List<GMImageLayer_Model>(m_layers)) { if (subModel != null) { subModel.Finalise(); } } }
			m_sequence?.Finalise();
			base.Finalise();
		}

		public new GMSprite_Model Clone() { return (GMSprite_Model)base.Clone(); }

		/// <summary>
		/// Counts null entries too, and gives 0 when the list is null. hasFrames is built on it.
		/// </summary>
		public int frameCount { get { return frames != null ? frames.Count : 0; } }
		public bool hasFrames { get { return frameCount > 0; } }
		public int LayerCount { get { return layers != null ? layers.Count : 0; } }

		/// <summary>
		/// The image layers in order, with the layers inside folders in place of the folders.
		/// </summary>
		public List<GMImageLayer_Model> flatLayers
		{
			get
			{
				// A new list on every read, so changing it leaves the sprite's layers untouched.
				List<GMImageLayer_Model> flat = new List<GMImageLayer_Model>();
				Flatten(layers, flat);
				return flat;
			}
		}

		/// <summary>
		/// Depth first: a folder is replaced by its flattened contents and is never added itself,
		/// and null entries are dropped. For [A, Folder[B, Folder[C]], D] the result is [A, B, C,
		/// D].
		/// </summary>
		private static void Flatten(List<GMImageLayer_Model> _layers, List<GMImageLayer_Model> _flat)
		{
			if (_layers == null) return;
			foreach (GMImageLayer_Model layer in _layers)
			{
				GMImageFolderLayer_Model folder = layer as GMImageFolderLayer_Model;
				if (folder != null) Flatten(folder.layers, _flat);
				else if (layer != null) _flat.Add(layer);
			}
		}

		/// <summary>
		/// Adds an empty frame at the end while the sprite is being imported.
		/// </summary>
		public GMSpriteFrame_Controller ImportProcess_AddFrame()
		{
			// The frame is made through the ModelManager when there is one; otherwise it is
			// constructed directly.
			GMSpriteFrame_Model frame = ModelManager != null ? ModelManager.CreateObject<GMSpriteFrame_Model>("GMSpriteFrame") : new GMSpriteFrame_Model();
			// A copy of the list gets the new frame and is assigned back, so the change passes
			// through the frames setter. On a locked or deleted sprite that setter ignores the
			// list, but the new frame's controller is still returned.
			List<GMSpriteFrame_Model> list = frames != null ? new List<GMSpriteFrame_Model>(frames) : new List<GMSpriteFrame_Model>();
			list.Add(frame);
			frames = list;
			return frame.controller;
		}

		/// <summary>
		/// Adds an image layer at the end while the sprite is being imported.
		/// </summary>
		public GMImageLayer_Controller ImportProcess_AddLayer()
		{
			GMImageLayer_Model layer = ModelManager != null ? ModelManager.CreateObject<GMImageLayer_Model>("GMImageLayer") : new GMImageLayer_Model();
			// Same copy-and-assign as ImportProcess_AddFrame, applied to layers.
			List<GMImageLayer_Model> list = layers != null ? new List<GMImageLayer_Model>(layers) : new List<GMImageLayer_Model>();
			list.Add(layer);
			layers = list;
			return layer.controller;
		}

		/// <summary>
		/// Where frame _index starts on the sprite's timeline: each frame lasts one unit.
		/// </summary>
		public float GetHeadAtFrameIndex(int _index)
		{
			// Clamps into the valid frame range. With 5 frames, index 7 gives 4 and index -2 gives
			// 0. With no frames, every index gives 0.
			return Math.Clamp(_index, 0, Math.Max(frameCount - 1, 0));
		}

		/// <summary>
		/// Gives the sprite its looping sequence, holding one "frames" track, as every new sprite has.
		/// </summary>
		public void CreateSequence()
		{
			// The sequence and its track are both tied to this sprite through its id.
			GMSequence_Model seq = ModelManager != null ? ModelManager.CreateObject<GMSequence_Model>("GMSequence") : new GMSequence_Model();
			seq.spriteId = id;
			// Starts one time unit long and looping. SyncSequenceToFrames later sets the length
			// when the length follows the frame count.
			seq.length = 1.0f;
			seq.playback = eSequencePlayback.Loop;

			GMSpriteFramesTrack_Model framesTrack = ModelManager != null ? ModelManager.CreateObject<GMSpriteFramesTrack_Model>("GMSpriteFramesTrack") : new GMSpriteFramesTrack_Model();
			// getFramesTrack finds the track by this exact name and type, so renaming it leaves
			// SyncSequenceToFrames with nothing to do.
			framesTrack.name = "frames";
			framesTrack.spriteId = id;
			seq.tracks = new List<GMBaseTrack_Model>() { framesTrack };
			// Assigned through the sequence setter, so the new sequence raises a change, and it is
			// ignored on a locked or deleted sprite.
			sequence = seq;
		}

		/// <summary>
		/// The sequence's root track named "frames"; null with no sequence.
		/// </summary>
		public GMSpriteFramesTrack_Model getFramesTrack()
		{
			// Searches only the sequence's top-level tracks and returns the first match. It also
			// gives null when the tracks list is null or no track matches.
			return sequence?.tracks?.Find(_t => _t is GMSpriteFramesTrack_Model && _t.name == "frames") as GMSpriteFramesTrack_Model;
		}

		/// <summary>
		/// Set while SyncSequenceToFrames runs, so a nested call returns at once.
		/// </summary>
		private bool m_syncing;

		/// <summary>
		/// Makes the frames track hold one keyframe per frame, in frame order: keys of removed frames
		/// go, new frames get a key where the previous key ends, keys out of place are swapped into
		/// place. The store is replaced (not edited) only when something changed, so undo keeps the
		/// old one; then, when the length follows the frame count, the length becomes the end of the
		/// last key.
		/// </summary>
		public void SyncSequenceToFrames()
		{
			GMSpriteFramesTrack_Model framesTrack = getFramesTrack();
			// Setting the keyframes raises changes that can lead back here.
			if (framesTrack == null || m_syncing)
				return;
			m_syncing = true;

			// frames is read once, so the whole pass works on a single list.
			List<GMSpriteFrame_Model> frameList = frames;
			if (frameList == null || frameList.Count == 0)
			{
				// With no frames, the keys are cleared by assigning a new empty store, whether or
				// not any keys were there.
				framesTrack.keyframes = new KeyframeStore<SpriteFrameKeyframe>();
				if (frameCountIsLength)
					sequence.length = 0.0f;
				m_syncing = false;
				return;
			}

			// A missing store is treated as empty.
			KeyframeStore<SpriteFrameKeyframe> store = framesTrack.keyframes ?? new KeyframeStore<SpriteFrameKeyframe>();
			bool cloned = false;
			// Clones the store at most once, on the first needed change. Later edits go to the
			// clone, and the track's own store stays untouched until the clone is assigned at the
			// end.
			Action cloneStoreForUndoable = () =>
			{
				store = (store.CloneForUndoable(framesTrack.controller) as KeyframeStore<SpriteFrameKeyframe>) ?? new KeyframeStore<SpriteFrameKeyframe>();
				cloned = true;
			};

			// Walks a copy of the key list, since keys are removed during the loop, and after
			// cloning store is a different object from the one being walked.
			foreach (Keyframe<SpriteFrameKeyframe> kf in new List<Keyframe<SpriteFrameKeyframe>>(store.Keyframes))
			{
				// A key survives only when its first value's FrameId equals the id of some
				// non-null frame still in the list. A key whose GetValue(0) is null never matches.
				if (!frameList.Exists(_f => _f != null && _f.id == kf.GetValue(0)?.FrameId))
				{
					if (!cloned)
						cloneStoreForUndoable();
					// The key is looked up again by id because kf may belong to the original
					// store, while the removal has to happen in the clone.
					store.Remove(store.Keyframes.Find(_kf => _kf.id == kf.id).Key, true);
				}
			}

			// iframe is the frame's position in frameList, which is also the slot its key should
			// hold.
			int iframe = 0;
			foreach (GMSpriteFrame_Model frame in frameList)
			{
				// Slot of this frame's key in the store, or -1 when the frame has no key yet.
				int index = store.Keyframes.FindIndex(_kf => _kf.GetValue(0)?.FrameId == frame.id);
				if (index == -1)
				{
					if (!cloned)
						cloneStoreForUndoable();
					// a new frame's key starts where the previous key ends
					float keytime = 0;
					// Example: frames A, B, C with keys A at 0 and B at 1, each 1 long. C is new
					// at iframe 2, so previous is the key in slot 1 and C's key goes in at 1 + 1 =
					// 2. The first frame, or a frame whose previous slot is past the end of the
					// keys, gets time 0.
					if (iframe > 0 && iframe - 1 < store.Keyframes.Count)
					{
						Keyframe<SpriteFrameKeyframe> previous = store.Keyframes[iframe - 1];
						keytime = previous.Key + previous.Length;
					}
					store.Add(keytime, 0, new SpriteFrameKeyframe(frame.id), false);
				}
				else if (index != iframe)
				{
					if (!cloned)
						cloneStoreForUndoable();
					// When the store holds no key in slot iframe, there is nothing to swap with.
					if (store.Keyframes.Count <= iframe)
						continue;
					// swap the two keys, their places and their times
					float prevKey = store.Keyframes[index].Key;
					store.Keyframes[index].Key = store.Keyframes[iframe].Key;
					store.Keyframes[iframe].Key = prevKey;
					Keyframe<SpriteFrameKeyframe> held = store.Keyframes[index];
					store.Keyframes[index] = store.Keyframes[iframe];
					store.Keyframes[iframe] = held;
				}
				// iframe advances here once the frame has been handled.
				++iframe;
			}

			// With nothing changed, the track keeps its existing store and the sequence length is
			// left as it is.
			if (cloned)
			{
				framesTrack.keyframes = store;
				if (frameCountIsLength && store.Keyframes.Count > 0)
				{
					Keyframe<SpriteFrameKeyframe> last = store.Keyframes[store.Keyframes.Count - 1];
					// Example: a last key at 4 with length 1 gives a sequence length of 5.
					sequence.length = last.Key + last.Length;
				}
			}
			m_syncing = false;
		}

		/// <summary>
		/// Fits the collision box to the frames unless it is set by hand: the full image for
		/// FullImage mode or no frames, else the smallest box holding every bitmap frame's pixels
		/// whose alpha is above coltolerance (the full image when no frame has one).
		/// </summary>
		public void AutoFixMask()
		{
			// Returns early with no frame list or in Manual mode, leaving the stored box as it is.
			if (frames == null || bboxMode == eBboxMode.Manual)
				return;

			// Width and height are read once, so the size check, the scan and the full-image box
			// all use the same values.
			int w = width, h = height;
			List<irect> rects = new List<irect>();
			if (bboxMode != eBboxMode.FullImage)
			{
				foreach (GMSpriteFrame_Model frame in frames)
				{
					// Only frames whose composite image is a GMSpriteBitmap_Model with pixels are
					// scanned; other frames add no rectangle.
					uint[] pixels = (frame?.compositeImage as GMSpriteBitmap_Model)?.GetPixels();
					// The buffer must hold at least width times height pixels, for example 1024
					// for 32 by 32, before it is scanned. A shorter buffer, or a null result from
					// GetPixelBounds, adds no rectangle.
					irect rct = pixels != null && pixels.Length >= w * h ? Utils.TextureHelper.GetPixelBounds(coltolerance, pixels, w, h) : null;
					if (rct != null)
						rects.Add(rct);
				}
			}

			// Rectangles from all frames are merged into one box. With none, the box is the whole
			// image, from 0,0 to width-1,height-1.
			irect box = rects.Count > 0 ? irect.MergeRects(rects) : new irect(0, 0, w - 1, h - 1, false);
			// Each edge goes through its own setter, so each raises its own change, and none is
			// applied on a locked or deleted sprite.
			bbox_left = box.left;
			bbox_top = box.top;
			bbox_right = box.right;
			bbox_bottom = box.bottom;
		}
	}

	/// <summary>
	/// Inspector-facing wrapper of GMSprite_Model. Each setting reads straight from the model.
	/// Writes are dropped here when the model is locked, before the model's own setter applies its
	/// checks.
	/// </summary>
	[Inspectable("GMSprite", null, IsLocalised = false)]
	public class GMSprite_Controller : GMResource_Controller
	{
		/// <summary>
		/// The model this controller was built for, cast on every access.
		/// </summary>
		private GMSprite_Model objectModel { get { return m_pObject as GMSprite_Model; } }
		internal override Type ModelType { get { return typeof(GMSprite_Model); } }
		public new GMSprite_View view { get { return m_pObject.view as GMSprite_View; } }

		[Inspectable("type", "Inspector_Tooltip_type", IsLocalised = false)]
		public eGMSpriteType type
		{
			get { return objectModel.type; }
			set { if (!objectModel.locked) { objectModel.type = value; } }
		}

		[Inspectable("collisionKind", "Inspector_Tooltip_collisionKind", IsLocalised = false)]
		public eSpriteColKind collisionKind
		{
			get { return objectModel.collisionKind; }
			set { if (!objectModel.locked) { objectModel.collisionKind = value; } }
		}

		[Inspectable("bboxMode", "Inspector_Tooltip_bboxMode", IsLocalised = false)]
		public eBboxMode bboxMode
		{
			get { return objectModel.bboxMode; }
			set { if (!objectModel.locked) { objectModel.bboxMode = value; } }
		}

		[Inspectable("width", "Inspector_Tooltip_width", IsLocalised = false)]
		public int width
		{
			get { return objectModel.width; }
			set { if (!objectModel.locked) { objectModel.width = value; } }
		}

		[Inspectable("height", "Inspector_Tooltip_height", IsLocalised = false)]
		public int height
		{
			get { return objectModel.height; }
			set { if (!objectModel.locked) { objectModel.height = value; } }
		}

		[Inspectable("bbox_left", "Inspector_Tooltip_bbox_left", IsLocalised = false)]
		public int bbox_left
		{
			get { return objectModel.bbox_left; }
			set { if (!objectModel.locked) { objectModel.bbox_left = value; } }
		}

		[Inspectable("bbox_right", "Inspector_Tooltip_bbox_right", IsLocalised = false)]
		public int bbox_right
		{
			get { return objectModel.bbox_right; }
			set { if (!objectModel.locked) { objectModel.bbox_right = value; } }
		}

		[Inspectable("bbox_top", "Inspector_Tooltip_bbox_top", IsLocalised = false)]
		public int bbox_top
		{
			get { return objectModel.bbox_top; }
			set { if (!objectModel.locked) { objectModel.bbox_top = value; } }
		}

		[Inspectable("bbox_bottom", "Inspector_Tooltip_bbox_bottom", IsLocalised = false)]
		public int bbox_bottom
		{
			get { return objectModel.bbox_bottom; }
			set { if (!objectModel.locked) { objectModel.bbox_bottom = value; } }
		}

		[Inspectable("HTile", "Inspector_Tooltip_HTile", IsLocalised = false)]
		public bool HTile
		{
			get { return objectModel.HTile; }
			set { if (!objectModel.locked) { objectModel.HTile = value; } }
		}

		[Inspectable("VTile", "Inspector_Tooltip_VTile", IsLocalised = false)]
		public bool VTile
		{
			get { return objectModel.VTile; }
			set { if (!objectModel.locked) { objectModel.VTile = value; } }
		}

		[Inspectable("For3D", "Inspector_Tooltip_For3D", IsLocalised = false)]
		public bool For3D
		{
			get { return objectModel.For3D; }
			set { if (!objectModel.locked) { objectModel.For3D = value; } }
		}

		[Inspectable("DynamicTexturePage", "Inspector_Tooltip_DynamicTexturePage", IsLocalised = false)]
		public bool DynamicTexturePage
		{
			get { return objectModel.DynamicTexturePage; }
			set { if (!objectModel.locked) { objectModel.DynamicTexturePage = value; } }
		}

		[Inspectable("coltolerance", "Inspector_Tooltip_coltolerance", IsLocalised = false)]
		public uint coltolerance
		{
			get { return objectModel.coltolerance; }
			set { if (!objectModel.locked) { objectModel.coltolerance = value; } }
		}

		[Inspectable("swfPrecision", "Inspector_Tooltip_swfPrecision", IsLocalised = false)]
		public float swfPrecision
		{
			get { return objectModel.swfPrecision; }
			set { if (!objectModel.locked) { objectModel.swfPrecision = value; } }
		}

		[Inspectable("premultiplyAlpha", "Inspector_Tooltip_premultiplyAlpha", IsLocalised = false)]
		public bool premultiplyAlpha
		{
			get { return objectModel.premultiplyAlpha; }
			set { if (!objectModel.locked) { objectModel.premultiplyAlpha = value; } }
		}

		[Inspectable("isImporting", "Inspector_Tooltip_isImporting", IsLocalised = false)]
		public bool isImporting
		{
			get { return objectModel.isImporting; }
			set { if (!objectModel.locked) { objectModel.isImporting = value; } }
		}

		[Inspectable("xorig", "Inspector_Tooltip_xorig", IsLocalised = false)]
		public int xorig
		{
			get { return objectModel.xorig; }
			set { if (!objectModel.locked) { objectModel.xorig = value; } }
		}

		[Inspectable("yorig", "Inspector_Tooltip_yorig", IsLocalised = false)]
		public int yorig
		{
			get { return objectModel.yorig; }
			set { if (!objectModel.locked) { objectModel.yorig = value; } }
		}

		[Inspectable("playbackSpeed", "Inspector_Tooltip_playbackSpeed", IsLocalised = false)]
		public float playbackSpeed
		{
			get { return objectModel.playbackSpeed; }
			set { if (!objectModel.locked) { objectModel.playbackSpeed = value; } }
		}

		[Inspectable("playbackSpeedType", "Inspector_Tooltip_playbackSpeedType", IsLocalised = false)]
		public eAnimSpeedType playbackSpeedType
		{
			get { return objectModel.playbackSpeedType; }
			set { if (!objectModel.locked) { objectModel.playbackSpeedType = value; } }
		}

		[Inspectable("sequenceSpeed", "Inspector_Tooltip_sequenceSpeed", IsLocalised = false)]
		public float sequenceSpeed
		{
			get { return objectModel.sequenceSpeed; }
			set { if (!objectModel.locked) { objectModel.sequenceSpeed = value; } }
		}

		[Inspectable("sequencePlaybackSpeedType", "Inspector_Tooltip_sequencePlaybackSpeedType", IsLocalised = false)]
		public eAnimSpeedType sequencePlaybackSpeedType
		{
			get { return objectModel.sequencePlaybackSpeedType; }
			set { if (!objectModel.locked) { objectModel.sequencePlaybackSpeedType = value; } }
		}

		[Inspectable("textureGroupId", "Inspector_Tooltip_textureGroupId", IsLocalised = false)]
		public Guid textureGroupId
		{
			get { return objectModel.textureGroupId; }
			set { if (!objectModel.locked) { objectModel.textureGroupId = value; } }
		}

		[Inspectable("iconFile", "Inspector_Tooltip_iconFile", IsLocalised = false)]
		public string iconFile
		{
			get { return objectModel.iconFile; }
			set { if (!objectModel.locked) { objectModel.iconFile = value; } }
		}

		public List<GMSpriteFrame_Controller> frames
		{
			get
			{
				// Returns a new list of controllers with null model entries left out, so its count
				// can differ from frameCount. Changing the returned list alters nothing until it
				// is assigned back.
				if (objectModel.frames == null) return null;
				List<GMSpriteFrame_Controller> list = new List<GMSpriteFrame_Controller>();
				foreach (GMSpriteFrame_Model model in objectModel.frames)
				{
					if (model != null) list.Add(model.controller);
				}
				return list;
			}
			set
			{
				// The lock is checked before any lookup, so a locked sprite's list is not resolved
				// at all.
				if (!objectModel.locked)
				{
					// Each controller is mapped back to its model by id through the ModelManager,
					// keeping the controller list's order. A null list is passed on as null.
					objectModel.frames = value?.ConvertAll(_c => m_pObject.ModelManager.FindObject<GMSpriteFrame_Model>(_c.id));
				}
			}
		}

		public List<GMImageLayer_Controller> layers
		{
			get
			{
				if (objectModel.layers == null) return null;
				List<GMImageLayer_Controller> list = new List<GMImageLayer_Controller>();
				foreach (GMImageLayer_Model model in objectModel.layers)
				{
					if (model != null) list.Add(model.controller);
				}
				return list;
			}
			set
			{
				if (!objectModel.locked)
				{
					// Same id lookup as frames, applied to layers.
					objectModel.layers = value?.ConvertAll(_c => m_pObject.ModelManager.FindObject<GMImageLayer_Model>(_c.id));
				}
			}
		}

		public int frameCount { get { return objectModel.frameCount; } }
		public bool hasFrames { get { return objectModel.hasFrames; } }
		public int LayerCount { get { return objectModel.LayerCount; } }
		/// <summary>
		/// Controllers of flatLayers, in the same flattened order.
		/// </summary>
		public List<GMImageLayer_Controller> flatLayers { get { return objectModel.flatLayers.ConvertAll(_l => _l.controller); } }

		/// <summary>
		/// Built for one model, which every member reads and writes through.
		/// </summary>
		public GMSprite_Controller(GMSprite_Model _model) : base(_model) { }

		public new GMSprite_Controller Clone() { return (GMSprite_Controller)base.Clone(); }
	}

	/// <summary>
	/// Read-only face of GMSprite_Model: every member reads the model's current value, and there
	/// are no setters.
	/// </summary>
	public class GMSprite_View : GMResource_View
	{
		private GMSprite_Model objectModel { get { return m_pObject as GMSprite_Model; } }
		internal override Type ModelType { get { return typeof(GMSprite_Model); } }

		public eGMSpriteType type { get { return objectModel.type; } }
		public eSpriteColKind collisionKind { get { return objectModel.collisionKind; } }
		public eBboxMode bboxMode { get { return objectModel.bboxMode; } }
		public int width { get { return objectModel.width; } }
		public int height { get { return objectModel.height; } }
		public int bbox_left { get { return objectModel.bbox_left; } }
		public int bbox_right { get { return objectModel.bbox_right; } }
		public int bbox_top { get { return objectModel.bbox_top; } }
		public int bbox_bottom { get { return objectModel.bbox_bottom; } }
		public bool HTile { get { return objectModel.HTile; } }
		public bool VTile { get { return objectModel.VTile; } }
		public bool For3D { get { return objectModel.For3D; } }
		public bool DynamicTexturePage { get { return objectModel.DynamicTexturePage; } }
		public uint coltolerance { get { return objectModel.coltolerance; } }
		public float swfPrecision { get { return objectModel.swfPrecision; } }
		public bool premultiplyAlpha { get { return objectModel.premultiplyAlpha; } }
		public bool isImporting { get { return objectModel.isImporting; } }
		public int xorig { get { return objectModel.xorig; } }
		public int yorig { get { return objectModel.yorig; } }
		public float playbackSpeed { get { return objectModel.playbackSpeed; } }
		public eAnimSpeedType playbackSpeedType { get { return objectModel.playbackSpeedType; } }
		public float sequenceSpeed { get { return objectModel.sequenceSpeed; } }
		public eAnimSpeedType sequencePlaybackSpeedType { get { return objectModel.sequencePlaybackSpeedType; } }
		public Guid textureGroupId { get { return objectModel.textureGroupId; } }
		public string iconFile { get { return objectModel.iconFile; } }

		/// <summary>
		/// Null frames map to null views, and a null frame list gives null.
		/// </summary>
		public List<GMSpriteFrame_View> frames { get { return objectModel.frames?.ConvertAll(_f => _f?.view); } }
		public List<GMImageLayer_View> layers { get { return objectModel.layers?.ConvertAll(_l => _l?.view); } }
		public int frameCount { get { return objectModel.frameCount; } }
		public bool hasFrames { get { return objectModel.hasFrames; } }
		/// <summary>
		/// Like the controller's flatLayers, this gives controllers for the layers in flattened
		/// order.
		/// </summary>
		public List<GMImageLayer_Controller> flatLayers { get { return objectModel.flatLayers.ConvertAll(_l => _l.controller); } }

		public GMSprite_View(GMSprite_Model _model) : base(_model) { }

		public new GMSprite_View Clone() { return (GMSprite_View)base.Clone(); }

		/// <summary>
		/// Passes through to the model, so the same clamping to the frame range applies.
		/// </summary>
		public float GetHeadAtFrameIndex(int _index) { return objectModel.GetHeadAtFrameIndex(_index); }
	}
}
