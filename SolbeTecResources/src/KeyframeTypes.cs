/*
 * Defines the per-channel payloads kept in keyframes: AnimCurveKeyframe holds an animation curve
 * either embedded or as a link to a curve resource, and AssetKeyframe holds a resource link, with
 * subclasses for sprites, objects, sequences, particle systems, sounds and scripts. Resource links
 * are set through setters that, once a parent is known, go through the parent's
 * UpdateResourceReference instead of writing the field. After loading, PostDeserialise records the
 * parent and registers linked resources in its patch list and references. Each type serialises
 * itself as JSON, Upgrade renames properties from data written without a version, and undo hooks
 * and change notices go to an owning IChangeable.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using static SolbeTec.Resources.ResourceBase;

namespace SolbeTec.Resources
{
	#region Animation Curve

	[DataContract]
	public class AnimCurveKeyframe : IKeyframeData
	{
		/// <summary>
		/// Backing field of the linked curve; write it through AnimCurveId so the parent track sees
		/// the change.
		/// </summary>
		GMAnimCurve mAnimCurveId;

		[DataMember]
		public GMAnimCurve EmbeddedAnimCurve;

		[JsonConverter(typeof(ResourceLinkConverter))]
		[DataMember]
		public GMAnimCurve AnimCurveId
		{
			get { return this.mAnimCurveId; }
			internal set
			{
				if (this.mParent != null)
				{
					this.mParent.UpdateResourceReference(value, ref this.mAnimCurveId);
					return;
				}

				this.mAnimCurveId = value;
			}
		}
		/// <summary>
		/// Track owning this payload; while null, AnimCurveId is written directly.
		/// </summary>
		GMRealTrack mParent = null;

		/// <summary>
		/// True when either an embedded curve or a linked one is present.
		/// </summary>
		public bool IsCurveKey { get { return this.EmbeddedAnimCurve != null || this.AnimCurve != null; } }

		//---------
		[DataMember] public string resourceVersion { get { return version.ToString(); } }
		public SerialiseVersion loadedVersion { get; set; }
		[DataMember] public string resourceType { get { return GetType().Name; } }
		SerialiseVersion version = new SerialiseVersion(1, 0);

		public bool ShouldSerializeEmbeddedAnimCurve { get { return this.EmbeddedAnimCurve != null; } }
		public bool ShouldSerializeAnimCurveId { get { return this.AnimCurveId != null; } }

		#region Changable Bits

		//----
		readonly Dictionary<string, List<ChangedEventCallback>> watchedProperties = new Dictionary<string, List<ChangedEventCallback>>();

		#endregion
		//------------------------------------------

		public GMAnimCurve AnimCurve
		{
			// The embedded curve wins over the link when both are set.
			get { return (this.EmbeddedAnimCurve == null) ? this.AnimCurveId : this.EmbeddedAnimCurve; }
		}

		//----
		public AnimCurveKeyframe() { }

		//----
		public AnimCurveKeyframe(GMAnimCurve _animCurve, bool _embedded, GMRealTrack _realTrack)
		{
			// mParent is set first so the AnimCurveId assignment below goes through the track.
			// With _embedded the given curve ends up in EmbeddedAnimCurve and the link is cleared;
			// otherwise it is held only as a link.
			this.mParent = _realTrack;
			this.AnimCurveId = _animCurve;
			this.EmbeddedAnimCurve = (_embedded) ? new GMAnimCurve() : null;
			if (_embedded)
			{
				this.EmbeddedAnimCurve = _animCurve;
				this.AnimCurveId = null;
			}

		}

		//----
		protected AnimCurveKeyframe(GMAnimCurve _animCurve, GMAnimCurve _curve)
		{
			// No parent is set here, so both fields are assigned directly.
			this.AnimCurveId = _animCurve;
			this.EmbeddedAnimCurve = _curve;
		}

		//----
		public virtual IKeyframeData Clone()
		{
			// An embedded curve is duplicated into the embedded slot, and the link is kept as well.
			return new AnimCurveKeyframe(this.AnimCurveId, this.CloneEmbeddedCurve());
		}

		//----
		protected GMAnimCurve CloneEmbeddedCurve()
		{
			// Returns null when there is no embedded curve, or when Duplicate yields something
			// other than a GMAnimCurve.
			if (this.EmbeddedAnimCurve == null)
				return null;

			return this.EmbeddedAnimCurve.Duplicate(false) as GMAnimCurve;
		}


		//----
		public virtual void PostDeserialise(GMProject _project, ResourceBase _parent)
		{
			// A parent that is not a GMRealTrack leaves mParent null. An embedded curve is
			// re-parented and finishes its own loading; a linked curve goes into the parent's
			// patch list under the name AnimCurveId and records the parent as a reference.
			this.mParent = _parent as GMRealTrack;
			if (this.EmbeddedAnimCurve != null)
			{
				this.EmbeddedAnimCurve.parent = _parent;
				this.EmbeddedAnimCurve.PostDeserialise(_project);
			}

			if (this.AnimCurveId != null)
			{
				_parent.m_refPatchList.Add(new SIdRefProp(this.AnimCurveId, "AnimCurveId"));
				this.AnimCurveId.AddReference(_parent);
			}
		}

		//----
		public ResourceBase GetResource()
		{
			// Only the linked curve is reported; an embedded curve is not.
			return this.AnimCurveId;
		}
		public string Serialise()
		{
			return Newtonsoft.Json.JsonConvert.SerializeObject(this, JSONSerialiseInfo.DefaultSettings);
		}

		//----
		public object Deserialise(string _object)
		{
			// Uses the runtime type, so a derived instance deserialises as its own type.
			return Newtonsoft.Json.JsonConvert.DeserializeObject(_object, GetType(), JSONSerialiseInfo.DefaultSettings);
		}

		//----
		public bool Populate(string _object)
		{
			try
			{
				// On an exception the message is shown and false returned.
				Newtonsoft.Json.JsonConvert.PopulateObject(_object, this, JSONSerialiseInfo.DefaultSettings);
				return true;
			}
			catch (Exception e)
			{
				MessageIO.ShowError(e.Message);
				return false;
			}
		}

		//----
		public virtual string Upgrade(string _object)
		{
			JObject v = JObject.Parse(_object);

			// Data with no loaded version keeps its embedded curve under "animcurve"; it is moved
			// to EmbeddedAnimCurve.
			if ((SerialiseVersion)null == this.loadedVersion && v.ContainsKey("animcurve"))
			{
				v["EmbeddedAnimCurve"] = v["animcurve"];
				v.Property("animcurve").Remove();
			}

			return Newtonsoft.Json.JsonConvert.SerializeObject(v, JSONSerialiseInfo.DefaultSettings);
		}

		//----
		public bool Verify(string _object)
		{
			// Exact text match with a fresh Serialise.
			string compare = Serialise();

			return _object == compare;
		}

		#region Changeable Code

		//----
		[Inspector.InspectableIgnore]
		[UndoDisable]
		[System.Runtime.Serialization.IgnoreDataMember]
		public IChangeable Owner { get; set; }

		//----
		bool IChangeable.EventsSuppressed { get; set; }

		//----
		void IChangeable.PreUndo()
		{
			// Undo and redo hooks pass to Owner; without an owner they do nothing.
			this.Owner?.PreUndo();
		}

		//----
		object IChangeable.Undo()
		{
			return this; // We ARE the data ;)
		}

		//----
		void IChangeable.PostUndo()
		{
			this.Owner?.PostUndo();
		}

		//----
		void IChangeable.PreRedo()
		{
			this.Owner?.PreRedo();
		}

		//----
		object IChangeable.Redo()
		{
			return this; // We ARE the data ;)
		}

		//----
		void IChangeable.PostRedo()
		{
			this.Owner?.PostRedo();
		}

		//----
		void IChangeable.StoreUndoCommand(IUndoCommand _cmd)
		{
			if (_cmd == null)
				return;

			this.Owner?.StoreUndoCommand(_cmd);
		}

		//----
		public void Throw_Change([System.Runtime.CompilerServices.CallerMemberName] string _property = null, object _object = null, bool _setDirty = true)
		{
			// Local watchers hear first, then Owner; _object defaults to this payload.
			if (_object == null)
				_object = this;

			Changeable.ThrowChangeIn(watchedProperties, _property, _object);
			Owner?.Throw_Change(_property, _object, _setDirty);
		}

		//----
		void IChangeable.StartWatchingForChange(ChangedEventCallback _callback, string _property)
		{
			Changeable.StartWatchingForChangeIn(watchedProperties, _callback, _property);
		}

		//----
		void IChangeable.StopWatchingForChange(ChangedEventCallback _callback, string _property)
		{
			Changeable.StopWatchingForChangeIn(watchedProperties, _callback, _property);
		}

		#endregion
	}

	#endregion

	#region Asset Keyframe
	//--------------------------------------------
	[DataContract]
	public class AssetKeyframe : IKeyframeData
	{
		#region Private
		/// <summary>
		/// mId backs Id; mParent is the owning resource, whose presence makes the Id setter route
		/// changes through UpdateResourceReference.
		/// </summary>
		ResourceBase mId;
		ResourceBase mParent;
		#endregion

		#region Properties
		
		[JsonConverter(typeof(ResourceLinkConverter))]
		[DataMember]
		public ResourceBase Id
		{
			get { return this.mId; }
			set
			{
				// Without a parent, as right after construction or deserialisation, the field is
				// written directly.
				if (this.mParent != null)
				{
					this.mParent.UpdateResourceReference(value, ref this.mId);
					return;
				}
				this.mId = value;
			}
		}

		//---
		[DataMember]
		public string resourceVersion { get { return version.ToString(); } }
		public SerialiseVersion loadedVersion { get; set; }
		[DataMember]
		public string resourceType { get { return GetType().Name; } }
		SerialiseVersion version = new SerialiseVersion(1, 0);
		#endregion

		#region Changable Bits

		//----
		readonly Dictionary<string, List<ChangedEventCallback>> watchedProperties = new Dictionary<string, List<ChangedEventCallback>>();

		#endregion
		//------------------------------------------

		#region Construction

		//----
		public AssetKeyframe() { }

		//----
		public AssetKeyframe(ResourceBase _id)
		{
			this.Id = _id;
		}
		#endregion

		//----
		public virtual IKeyframeData Clone()
		{
			// The clone points at the same resource object and has no parent until one is
			// assigned.
			return new AssetKeyframe(this.Id);
		}

		//----
		public virtual void PostDeserialise(GMProject _project, ResourceBase _parent)
		{
			// Stored first so any later Id change goes through the parent. A resource hosted in
			// the same file as the parent is left out of the patch list and references.
			this.mParent = _parent;
			// Need to patch up the reference
			if (this.Id != null && _parent.GetHostedFilePath() != this.Id.GetHostedFilePath())
			{
				_parent.m_refPatchList.Add(new SIdRefProp(this.Id, "Id"));
				this.Id.AddReference(_parent);
			}
		}

		//----
		public ResourceBase GetResource()
		{
			return this.Id;
		}

		/// <summary>The track the keyframe sits on; set when the key is placed on a track.</summary>
		public ResourceBase ParentTrack
		{
			// Setting this also switches the Id setter to route through the new parent.
			get => this.mParent;
			set => this.mParent = value;
		}

		//----
		public virtual string Serialise()
		{
			return Newtonsoft.Json.JsonConvert.SerializeObject(this, JSONSerialiseInfo.DefaultSettings);
		}

		//----
		public virtual object Deserialise(string _object)
		{
			return Newtonsoft.Json.JsonConvert.DeserializeObject(_object, GetType(), JSONSerialiseInfo.DefaultSettings);
		}

		//----
		public virtual bool Populate(string _object)
		{
			try
			{
				Newtonsoft.Json.JsonConvert.PopulateObject(_object, this, JSONSerialiseInfo.DefaultSettings);
				return true;
			}
			catch (Exception e)
			{
				MessageIO.ShowError(e.Message);
				return false;
			}
		}

		//----
		public virtual string Upgrade(string _object)
		{
			// No renames exist at this version; the JSON is parsed and re-serialised with the
			// default settings, and subclasses build on that.
			JObject v = JObject.Parse(_object);

			return Newtonsoft.Json.JsonConvert.SerializeObject(v, JSONSerialiseInfo.DefaultSettings);
		}

		//----
		public virtual bool Verify(string _object)
		{
			// Exact text match with a fresh Serialise.
			string compare = Serialise();

			return _object == compare;
		}

		#region Changeable Code

		//----
		[Inspector.InspectableIgnore]
		[UndoDisable]
		[System.Runtime.Serialization.IgnoreDataMember]
		public IChangeable Owner { get; set; }

		//----
		bool IChangeable.EventsSuppressed { get; set; }

		//----
		void IChangeable.PreUndo()
		{
			// Undo and redo hooks pass to Owner; without an owner they do nothing.
			this.Owner?.PreUndo();
		}

		//----
		object IChangeable.Undo()
		{
			return this; // We ARE the data ;)
		}

		//----
		void IChangeable.PostUndo()
		{
			this.Owner?.PostUndo();
		}

		//----
		void IChangeable.PreRedo()
		{
			this.Owner?.PreRedo();
		}

		//----
		object IChangeable.Redo()
		{
			return this; // We ARE the data ;)
		}

		//----
		void IChangeable.PostRedo()
		{
			this.Owner?.PostRedo();
		}

		//----
		void IChangeable.StoreUndoCommand(IUndoCommand _cmd)
		{
			if (_cmd == null)
				return;

			this.Owner?.StoreUndoCommand(_cmd);
		}

		//----
		public void Throw_Change([System.Runtime.CompilerServices.CallerMemberName]string _property = null, object _object = null, bool _setDirty = true)
		{
			// Local watchers hear first, then Owner; _object defaults to this payload.
			if (_object == null)
				_object = this;
			Changeable.ThrowChangeIn(watchedProperties, _property, _object);
			Owner?.Throw_Change(_property, _object, _setDirty);
		}

		//----
		void IChangeable.StartWatchingForChange(ChangedEventCallback _callback, string _property)
		{
			Changeable.StartWatchingForChangeIn(watchedProperties, _callback, _property);
		}

		//----
		void IChangeable.StopWatchingForChange(ChangedEventCallback _callback, string _property)
		{
			Changeable.StopWatchingForChangeIn(watchedProperties, _callback, _property);
		}

		#endregion
	}
	//--------------------------------------------

	[DataContract]
	public class AssetSpriteKeyframe : AssetKeyframe
	{
		#region Construction

		//----
		public AssetSpriteKeyframe() { }

		//----
		public AssetSpriteKeyframe(GMSprite _sprite) : base(_sprite)
		{}

		#endregion

		//----
		public override IKeyframeData Clone()
		{
			// An Id that is not a GMSprite becomes null in the clone through the as cast; the
			// other typed subclasses behave the same way.
			return new AssetSpriteKeyframe(this.Id as GMSprite);
		}
	}
	//--------------------------------------------
	[DataContract]
	public class AssetInstanceKeyframe : AssetKeyframe
	{
		#region Construction

		//----
		public AssetInstanceKeyframe() { }

		//----
		public AssetInstanceKeyframe(GMObject _object) : base(_object)
		{}

		#endregion

		//----
		public override IKeyframeData Clone()
		{
			return new AssetInstanceKeyframe(this.Id as GMObject);
		}
	}
	//--------------------------------------------
	[DataContract]
	public class AssetSequenceKeyframe : AssetKeyframe
	{
		#region Construction

		//----
		public AssetSequenceKeyframe() { }

		//----
		public AssetSequenceKeyframe(GMSequence _sequence) : base(_sequence)
		{ }

		#endregion

		//----
		public override IKeyframeData Clone()
		{
			return new AssetSequenceKeyframe(this.Id as GMSequence);
		}
	}

	//--------------------------------------------
	[DataContract]
	public class AssetParticleSystemKeyframe : AssetKeyframe
	{
		#region Construction

		//----
		public AssetParticleSystemKeyframe() { }

		//----
		public AssetParticleSystemKeyframe(ResourceBase _asset) : base(_asset)
		{ }

		#endregion

		//----
		public override IKeyframeData Clone()
		{
			// Any ResourceBase is accepted here, so the clone keeps the Id unchanged.
			return new AssetParticleSystemKeyframe(this.Id);
		}
	}

	//--------------------------------------------
	[DataContract]
	public class AudioKeyframe : AssetKeyframe
	{
		/// <summary>
		/// Serialised with the key and carried over by Clone.
		/// </summary>
		[DataMember] public eSoundMode Mode { get; set; }

		//----
		public AudioKeyframe()
		{
			// Both constructors start in Single mode.
			this.Mode = eSoundMode.Single;
		}

		//----
		public AudioKeyframe(GMSound _sound) : base(_sound)
		{
			this.Mode = eSoundMode.Single;
		}


		//----
		public override IKeyframeData Clone()
		{
			// Mode is copied so the clone keeps the same playback mode.
			return new AudioKeyframe(this.Id as GMSound) { Mode = this.Mode };
		}

		//----
		public override string Upgrade(string _object)
		{
			// The base upgrade runs first; then data with no loaded version storing its sound
			// under "sound" has it moved to "id".
			_object = base.Upgrade(_object);
			JObject v = JObject.Parse(_object);

			if ((SerialiseVersion)null == this.loadedVersion && v.ContainsKey("sound"))
			{
				v["id"] = v["sound"];
				v.Property("sound").Remove();
			}
			return Newtonsoft.Json.JsonConvert.SerializeObject(v, JSONSerialiseInfo.DefaultSettings);
		}
	}
	//--------------------------------------------
	[DataContract]
	public class CodeKeyframe : AssetKeyframe
	{
		#region Construction

		public CodeKeyframe() { }

		public CodeKeyframe(GMScript _script) : base(_script)
		{

		}

		//----
		public override IKeyframeData Clone()
		{
			// Keeps the link when Id is a GMScript, null otherwise.
			return new CodeKeyframe(this.Id as GMScript);
		}
		#endregion
	}
	#endregion
}
