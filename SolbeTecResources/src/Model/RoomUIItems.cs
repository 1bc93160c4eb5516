using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using SolbeTec.Inspector;

namespace SolbeTec.Resources
{
	/// <summary>The unit of a flex layout value (the layout library's units).</summary>
	public enum eYGUnit
	{
		Undefined = 0,
		Point = 1,
		Percent = 2,
		Auto = 3,
		Content = 4,

	}

	/// <summary>How a text item breaks its lines: between words only, or inside a word too.</summary>
	public enum eTextWrapMode
	{
		Word = 0,
		SplitWord = 1,

	}

	/// <summary>A size or position of the flex layout: a value and its unit.</summary>
	[DataContract]
	public class FlexValue
	{
		[DataMember] public float value { get; set; }
		[DataMember] public eYGUnit unit { get; set; }

		public FlexValue() : this(0f, eYGUnit.Undefined) { }
		public FlexValue(float _value) : this(_value, eYGUnit.Point) { }
		public FlexValue(float _value, eYGUnit _unit) { value = _value; unit = _unit; }

		public bool Equals(FlexValue _other) => _other != null && _other.unit == unit && _other.value.Equals(value);
		public override bool Equals(object _obj) => Equals(_obj as FlexValue);
		public override int GetHashCode() => HashCode.Combine(value, unit);
	}

	/// <summary>How a room item placed in the UI sits in its parent: the point it is anchored to and whether it stretches.</summary>
	[DataContract]
	public class InstanceFlexProps : IChangeable
	{
		private eOrigin mAnchor;
		private bool mStretchWidth;
		private bool mStretchHeight;
		private bool mKeepAspect;
		private bool mTileH;
		private bool mTileV;

		[DataMember]
		public eOrigin anchor { get { return Changeable.GetValue(mAnchor); } set { Changeable.SetValueAndThrowChangeIn(value, ref mAnchor, this, nameof(anchor), true); } }
		[DataMember]
		public bool stretchWidth { get { return Changeable.GetValue(mStretchWidth); } set { Changeable.SetValueAndThrowChangeIn(value, ref mStretchWidth, this, nameof(stretchWidth), true); } }
		[DataMember]
		public bool stretchHeight { get { return Changeable.GetValue(mStretchHeight); } set { Changeable.SetValueAndThrowChangeIn(value, ref mStretchHeight, this, nameof(stretchHeight), true); } }
		[DataMember]
		public bool keepAspect { get { return Changeable.GetValue(mKeepAspect); } set { Changeable.SetValueAndThrowChangeIn(value, ref mKeepAspect, this, nameof(keepAspect), true); } }
		/// <summary>A sprite item repeats across its width (tileH) or height (tileV) in place of stretching.</summary>
		[DataMember]
		public bool tileH { get { return Changeable.GetValue(mTileH); } set { Changeable.SetValueAndThrowChangeIn(value, ref mTileH, this, nameof(tileH), true); } }
		[DataMember]
		public bool tileV { get { return Changeable.GetValue(mTileV); } set { Changeable.SetValueAndThrowChangeIn(value, ref mTileV, this, nameof(tileV), true); } }

		private readonly Dictionary<string, List<ChangedEventCallback>> watchedProperties = new Dictionary<string, List<ChangedEventCallback>>();
		[InspectableIgnore][UndoDisable][IgnoreDataMember] public IChangeable Owner { get; set; }
		bool IChangeable.EventsSuppressed { get; set; }
		void IChangeable.PreUndo() { Owner?.PreUndo(); }
		object IChangeable.Undo() { return this; }
		void IChangeable.PostUndo() { Owner?.PostUndo(); }
		void IChangeable.PreRedo() { Owner?.PreRedo(); }
		object IChangeable.Redo() { return this; }
		void IChangeable.PostRedo() { Owner?.PostRedo(); }
		void IChangeable.StoreUndoCommand(IUndoCommand _cmd) { if (_cmd != null) Owner?.StoreUndoCommand(_cmd); }
		public void Throw_Change([System.Runtime.CompilerServices.CallerMemberName] string _property = null, object _object = null, bool _setDirty = true)
		{
			if (_object == null) _object = this;
			Changeable.ThrowChangeIn(watchedProperties, _property, _object);
			Owner?.Throw_Change(_property, _object, _setDirty);
		}
		void IChangeable.StartWatchingForChange(ChangedEventCallback _callback, string _property) { Changeable.StartWatchingForChangeIn(watchedProperties, _callback, _property); }
		void IChangeable.StopWatchingForChange(ChangedEventCallback _callback, string _property) { Changeable.StopWatchingForChangeIn(watchedProperties, _callback, _property); }
	}

	public partial class GMRItem
	{
		private float m_x;
		[DataMember]
		public float x { get { return GetValue(m_x); } set { SetValueAndThrowChange(value, ref m_x); } }
		private float m_y;
		[DataMember]
		public float y { get { return GetValue(m_y); } set { SetValueAndThrowChange(value, ref m_y); } }
		private InstanceFlexProps m_flexProperties;
		/// <summary>Set for an item placed in the UI (its anchor and stretching); null for an item of a room layer.</summary>
		[DataMember]
		public InstanceFlexProps flexProperties { get { return GetValue(m_flexProperties); } set { if (value != null) value.Owner = this; SetValueAndAlwaysThrowChange(value, ref m_flexProperties); } }

		/// <summary>Gives an item placed in the UI its flex properties (anchor and stretching), keeping those it has.</summary>
		public void CreateItemFlexProperties() { if (flexProperties == null) flexProperties = new InstanceFlexProps(); }

		/// <summary>A frozen item cannot be selected or changed in the room editor.</summary>
		public bool CanEdit() => !frozen;

		/// <summary>Makes the item part of _project: it reaches the project and is entered in its name lookup.</summary>
		public void AddToProject(GMProject _project)
		{
			project = _project;
			_project?.AddResourceNameLookup(this, true);
		}

		/// <summary>A loaded item is entered in its project's name lookup too, as a placed one is.</summary>
		public override void PostDeserialise(GMProject _project)
		{
			base.PostDeserialise(_project);
			_project?.AddResourceNameLookup(this, true);
		}
	}

	/// <summary>A text placed on an asset layer: its font, size of frame, wrapping, alignment and spacing.</summary>
	[DataContract]
	public class GMRTextItem : GMRItem
	{
		public override string itemBaseName => "text_";

		private GMFont m_fontId;
		[DataMember]
		[JsonConverter(typeof(ResourceLinkConverter))]
		public GMFont fontId { get { return GetValue(m_fontId); } set { UpdateResourceReference(value, ref m_fontId); } }
		private string m_text = string.Empty;
		[DataMember]
		public string text { get { return GetValue(m_text); } set { SetValueAndThrowChange(value, ref m_text); } }
		private uint m_colour = 0xFFFFFFFF;
		[DataMember]
		public uint colour { get { return GetValue(m_colour); } set { SetValueAndThrowChange(value, ref m_colour); } }
		private float m_rotation;
		[DataMember]
		public float rotation { get { return GetValue(m_rotation); } set { SetValueAndThrowChange(value, ref m_rotation); } }
		private float m_scaleX = 1f;
		[DataMember]
		public float scaleX { get { return GetValue(m_scaleX); } set { SetValueAndThrowChange(value, ref m_scaleX); } }
		private float m_scaleY = 1f;
		[DataMember]
		public float scaleY { get { return GetValue(m_scaleY); } set { SetValueAndThrowChange(value, ref m_scaleY); } }
		private eOrigin m_origin;
		[DataMember]
		public eOrigin origin { get { return GetValue(m_origin); } set { SetValueAndThrowChange(value, ref m_origin); } }
		private bool m_wrap;
		[DataMember]
		public bool wrap { get { return GetValue(m_wrap); } set { SetValueAndThrowChange(value, ref m_wrap); } }
		private eTextWrapMode m_wrapMode;
		[DataMember]
		public eTextWrapMode wrapMode { get { return GetValue(m_wrapMode); } set { SetValueAndThrowChange(value, ref m_wrapMode); } }
		private float m_frameW;
		[DataMember]
		public float frameW { get { return GetValue(m_frameW); } set { SetValueAndThrowChange(value, ref m_frameW); } }
		private float m_frameH;
		[DataMember]
		public float frameH { get { return GetValue(m_frameH); } set { SetValueAndThrowChange(value, ref m_frameH); } }
		private eTextAlignment m_hAlign = eTextAlignment.Left;
		[DataMember]
		public eTextAlignment HAlign { get { return GetValue(m_hAlign); } set { SetValueAndThrowChange(value, ref m_hAlign); } }
		private eTextAlignment m_vAlign = eTextAlignment.Top;
		[DataMember]
		public eTextAlignment VAlign { get { return GetValue(m_vAlign); } set { SetValueAndThrowChange(value, ref m_vAlign); } }
		private float m_charSpacing;
		[DataMember]
		public float charSpacing { get { return GetValue(m_charSpacing); } set { SetValueAndThrowChange(value, ref m_charSpacing); } }
		private float m_lineSpacing;
		[DataMember]
		public float lineSpacing { get { return GetValue(m_lineSpacing); } set { SetValueAndThrowChange(value, ref m_lineSpacing); } }
		private float m_paragraphSpacing;
		[DataMember]
		public float paragraphSpacing { get { return GetValue(m_paragraphSpacing); } set { SetValueAndThrowChange(value, ref m_paragraphSpacing); } }

		public override ResourceBase GetReferencedResource() => fontId;

		/// <summary>Where the origin falls in an area of _w by _h (a custom origin is taken as the top left).</summary>
		public void GetOriginPos(float _w, float _h, out float _x, out float _y)
		{
			int o = (int)origin;
			if (origin == eOrigin.Custom) o = (int)eOrigin.TopLeft;
			_x = (o % 3) * _w * 0.5f;
			_y = (o / 3) * _h * 0.5f;
		}
	}

	/// <summary>A particle system placed on an asset layer.</summary>
	[DataContract]
	public class GMRParticleSystem : GMRItem
	{
		public override string itemBaseName => "particle_";

		private GMParticleSystem m_particleSystemId;
		[DataMember]
		[JsonConverter(typeof(ResourceLinkConverter))]
		public GMParticleSystem particleSystemId { get { return GetValue(m_particleSystemId); } set { UpdateResourceReference(value, ref m_particleSystemId); } }
		private uint m_colour = 0xFFFFFFFF;
		[DataMember]
		public uint colour { get { return GetValue(m_colour); } set { SetValueAndThrowChange(value, ref m_colour); } }
		private float m_rotation;
		[DataMember]
		public float rotation { get { return GetValue(m_rotation); } set { SetValueAndThrowChange(value, ref m_rotation); } }
		private float m_scaleX = 1f;
		[DataMember]
		public float scaleX { get { return GetValue(m_scaleX); } set { SetValueAndThrowChange(value, ref m_scaleX); } }
		private float m_scaleY = 1f;
		[DataMember]
		public float scaleY { get { return GetValue(m_scaleY); } set { SetValueAndThrowChange(value, ref m_scaleY); } }
		private bool m_flipX;
		[DataMember]
		public bool flipX { get { return GetValue(m_flipX); } set { SetValueAndThrowChange(value, ref m_flipX); } }
		private bool m_flipY;
		[DataMember]
		public bool flipY { get { return GetValue(m_flipY); } set { SetValueAndThrowChange(value, ref m_flipY); } }

		public override ResourceBase GetReferencedResource() => particleSystemId;
	}
}
