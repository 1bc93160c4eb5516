using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using SolbeTec.Inspector;

namespace SolbeTec.Resources
{
	/// <summary>
	/// Number keyframe of a real track: a plain value, or the value given by an animation curve,
	/// linked from the project or embedded in the keyframe.
	/// </summary>
	[DataContract]
	public class RealKeyframe : IKeyframeData, IChangeable
	{
		private SerialiseVersion version = new SerialiseVersion(1, 0);
		private readonly Dictionary<string, List<ChangedEventCallback>> watchedProperties = new Dictionary<string, List<ChangedEventCallback>>();

		[DataMember] public float RealValue { get; set; }
		[DataMember][JsonConverter(typeof(ResourceLinkConverter))] public GMAnimCurve AnimCurveId { get; set; }
		[DataMember] public GMAnimCurve EmbeddedAnimCurve { get; set; }
		[DataMember] public string resourceVersion { get { return version.ToString(); } }
		[DataMember] public string resourceType { get { return GetType().Name; } }
		public SerialiseVersion loadedVersion { get; set; }

		public bool ShouldSerializeEmbeddedAnimCurve() => EmbeddedAnimCurve != null;
		public bool IsCurveKey => AnimCurveId != null || EmbeddedAnimCurve != null;

		public RealKeyframe() { }
		public RealKeyframe(float _value) { RealValue = _value; }

		public IKeyframeData Clone()
		{
			return new RealKeyframe(RealValue) { AnimCurveId = AnimCurveId, EmbeddedAnimCurve = EmbeddedAnimCurve?.Duplicate(true) as GMAnimCurve };
		}

		public void PostDeserialise(GMProject _project, ResourceBase _parent)
		{
			if (EmbeddedAnimCurve != null)
			{
				EmbeddedAnimCurve.parent = _parent;
				EmbeddedAnimCurve.PostDeserialise(_project);
			}
			if (AnimCurveId != null) _parent?.m_refPatchList.Add(new ResourceBase.SIdRefProp(AnimCurveId, nameof(AnimCurveId)));
		}

		public ResourceBase GetResource() => AnimCurveId ?? EmbeddedAnimCurve;

		public string Serialise() => JsonConvert.SerializeObject(this, JSONSerialiseInfo.DefaultSettings);
		public object Deserialise(string _object) => JsonConvert.DeserializeObject<RealKeyframe>(_object, JSONSerialiseInfo.DefaultSettings);
		public bool Populate(string _object)
		{
			try { JsonConvert.PopulateObject(_object, this, JSONSerialiseInfo.DefaultSettings); return true; }
			catch (Exception e) { MessageIO.ShowError(e.Message); return false; }
		}
		public string Upgrade(string _object) => JsonConvert.SerializeObject(Newtonsoft.Json.Linq.JObject.Parse(_object), JSONSerialiseInfo.DefaultSettings);
		public bool Verify(string _object) => _object == Serialise();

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

	/// <summary>
	/// Colour keyframe of a colour track, the colour as 0xAABBGGRR.
	/// </summary>
	[DataContract]
	public class ColourKeyframe : IKeyframeData, IChangeable
	{
		private SerialiseVersion version = new SerialiseVersion(1, 0);
		private readonly Dictionary<string, List<ChangedEventCallback>> watchedProperties = new Dictionary<string, List<ChangedEventCallback>>();

		[DataMember] public uint Colour { get; set; } = 0xFFFFFFFF;
		[DataMember] public string resourceVersion { get { return version.ToString(); } }
		[DataMember] public string resourceType { get { return GetType().Name; } }
		public SerialiseVersion loadedVersion { get; set; }

		public ColourKeyframe() { }
		public ColourKeyframe(uint _colour) { Colour = _colour; }

		public IKeyframeData Clone() => new ColourKeyframe(Colour);
		public void PostDeserialise(GMProject _project, ResourceBase _parent) { }
		public ResourceBase GetResource() => null;

		public string Serialise() => JsonConvert.SerializeObject(this, JSONSerialiseInfo.DefaultSettings);
		public object Deserialise(string _object) => JsonConvert.DeserializeObject<ColourKeyframe>(_object, JSONSerialiseInfo.DefaultSettings);
		public bool Populate(string _object)
		{
			try { JsonConvert.PopulateObject(_object, this, JSONSerialiseInfo.DefaultSettings); return true; }
			catch (Exception e) { MessageIO.ShowError(e.Message); return false; }
		}
		public string Upgrade(string _object) => JsonConvert.SerializeObject(Newtonsoft.Json.Linq.JObject.Parse(_object), JSONSerialiseInfo.DefaultSettings);
		public bool Verify(string _object) => _object == Serialise();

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
}
