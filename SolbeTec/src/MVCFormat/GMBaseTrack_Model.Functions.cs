/*
 * Keeps a sequence track's place in a tree of tracks and the data hung on it: child tracks, owned
 * resources, tags, events, keyframes and named parameter tracks. A root track knows its sequence
 * through m_parentSequence, and a child knows its parent through parentTrack; lookups such as
 * getParentSequence walk up that chain. List edits copy the current list, change the copy and
 * assign it back through the property. A link tag (id 0) redirects keyframe and value reads to
 * another track. The keyframe-store and value methods here are virtual stubs that subclasses
 * override, so on this base class every keyframe edit does nothing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.MVC;
using SolbeTec.MVC.Sequences;

namespace SolbeTec.MVCFormat
{
	/// <summary>
	/// The track functions its controller (GMBaseTrack_Controller) and view forward to: child tracks,
	/// owned resources, tags, keyframes, parameter tracks and value lookup. Keyframe edits work on a
	/// clone of the store (CloneForUndoable) which is then set back, so the change raises one event.
	/// </summary>
	public partial class GMBaseTrack_Model
	{
		/// <summary>
		/// Backing list for tags; the property reads and writes it through GetConfigProperty and
		/// SetConfigProperty.
		/// </summary>
		private List<ITag> m_tags = new List<ITag>();
		/// <summary>
		/// Set only while the track sits directly in a sequence; AdoptTrack clears it when the
		/// track becomes a child.
		/// </summary>
		private GMSequence_Model m_parentSequence;
		// UniqueTagTypeId of DisableTag.
		private const int DISABLE_TAG_ID = 2;

		#region Properties
		/// <summary>
		/// Serialized with the track, so tags such as the link and disable tags persist.
		/// </summary>
		[DataMember]
		public List<ITag> tags
		{
			get { return (List<ITag>)GetConfigProperty("tags", m_tags); }
			// Writes are dropped while the track is locked or deleted. There is no equality check,
			// so assigning any list raises a "tags" change.
			set { if (!m_locked && !m_deleted) { SetConfigProperty("tags", value, ref m_tags); Throw_OnChange("tags"); } }
		}

		/// <summary>
		/// The sequence holding this track as a root track; null for a child track.
		/// </summary>
		public GMSequence_Model parentSequence
		{
			get { return m_parentSequence; }
			// Does not touch parentTrack; AdoptTrack sets both fields when a track becomes a
			// child.
			set { m_parentSequence = value; }
		}
		#endregion Properties

		#region Owned resources
		/// <summary>
		/// An id the ModelManager cannot resolve, or a missing ModelManager, leaves the list alone.
		/// A model already present is not added twice.
		/// </summary>
		public void addOwnedResource(Guid _id)
		{
			ModelBase model = ModelManager?.FindObject<ModelBase>(_id);
			if (model == null) { return; }
			List<ModelBase> owned = ownedResourceModels ?? new List<ModelBase>();
			if (owned.Contains(model)) { return; }
			owned = new List<ModelBase>(owned);
			owned.Add(model);
			ownedResourceModels = owned;
		}

		/// <summary>
		/// Every entry with that id is removed and null entries are skipped. The list is reassigned
		/// only if something was removed, so a miss raises no change.
		/// </summary>
		public void removeOwnedResource(Guid _id)
		{
			List<ModelBase> owned = ownedResourceModels;
			if (owned == null) { return; }
			owned = new List<ModelBase>(owned);
			if (owned.RemoveAll(_m => _m != null && _m.id == _id) > 0)
			{
				ownedResourceModels = owned;
			}
		}

		/// <summary>
		/// Each id goes through addOwnedResource on its own, so n ids can mean n separate list
		/// assignments.
		/// </summary>
		public void addOwnedResources(IEnumerable<Guid> _ids)
		{
			foreach (Guid id in _ids) { addOwnedResource(id); }
		}

		/// <summary>
		/// As with adding, each id is removed and assigned separately.
		/// </summary>
		public void removeOwnedResources(IEnumerable<Guid> _ids)
		{
			foreach (Guid id in _ids) { removeOwnedResource(id); }
		}
		#endregion Owned resources

		#region Hierarchy
		/// <summary>
		/// Gives null for a null controller or one whose model is not a track.
		/// </summary>
		private static GMBaseTrack_Model ModelOf(GMBaseTrack_Controller _track)
		{
			return _track?.BaseModel as GMBaseTrack_Model;
		}

		/// <summary>
		/// True when _track is this track's parent or any ancestor above it.
		/// </summary>
		public bool isChildOf(GMBaseTrack_Controller _track)
		{
			// Compares controller references while walking up parentTrack. A null _track gives
			// false, because the loop stops before it reaches a null parent.
			GMBaseTrack_Controller parent = parentTrack;
			while (parent != null)
			{
				if (parent == _track) { return true; }
				parent = parent.parentTrack;
			}
			return false;
		}

		/// <summary>
		/// A null name has the hash -2. The hash comparison rejects most names before the string
		/// comparison runs; the cached hash and builtinName follow the current name.
		/// </summary>
		public bool compareName(string _name, int _hashcode)
		{
			// The hash and builtin name are cached in m_nameHashCode and m_builtinName and
			// refreshed whenever the current name's hash changes, even if the comparison then
			// fails. A null name matches only a null _name passed with -2.
			string current = name;
			int hash = current?.GetHashCode() ?? -2;
			if (hash != m_nameHashCode)
			{
				m_nameHashCode = hash;
				m_builtinName = TrackNames.GetBuiltinTrackFromName(current);
			}
			return hash == _hashcode && current == _name;
		}

		/// <summary>
		/// The removed child is unsubscribed and loses its parent. Its parentSequence stays null,
		/// so it is detached until it is adopted or placed in a sequence again.
		/// </summary>
		public bool removeTrack(GMBaseTrack_Controller _track)
		{
			GMBaseTrack_Model model = ModelOf(_track);
			List<GMBaseTrack_Model> list = tracks;
			if (model == null || list == null) { return false; }
			list = new List<GMBaseTrack_Model>(list);
			bool removed = list.Remove(model);
			if (removed)
			{
				model.OnChange -= ChildTrackChanged;
				model.parentTrack = null;
			}
			// The list is assigned back so the property setter runs.
			tracks = list;
			return removed;
		}

		/// <summary>
		/// Returns the former index, for example to reinsert the track there.
		/// </summary>
		public int removeFromParent()
		{
			// The index is read before the removal. It is -1 when the track has no parent track
			// and no sequence track list.
			GMBaseTrack_Model parent = ModelOf(parentTrack);
			if (parent != null)
			{
				int index = parent.indexOf(controller);
				parent.removeTrack(controller);
				return index;
			}
			GMSequence_Model sequence = m_parentSequence;
			if (sequence != null && sequence.tracks != null)
			{
				// The sequence list uses IndexOf, the first occurrence, while the parent path uses
				// indexOf, which searches from the end.
				int index = sequence.tracks.IndexOf(this);
				List<GMBaseTrack_Model> list = new List<GMBaseTrack_Model>(sequence.tracks);
				list.Remove(this);
				sequence.tracks = list;
				return index;
			}
			return -1;
		}

		/// <summary>
		/// A change in a child track is reported as a change of this track's "tracks".
		/// </summary>
		public void ChildTrackChanged(object sender, string property)
		{
			// Each parent subscribes to its children in AdoptTrack, so any property change in a
			// descendant bubbles up as a "tracks" change on each ancestor.
			Throw_OnChange("tracks");
		}

		/// <summary>
		/// The track is not removed from any earlier parent's list. A caller moving a track should
		/// call removeFromParent first, or the track stays listed and subscribed there too.
		/// </summary>
		private void AdoptTrack(GMBaseTrack_Model _model)
		{
			_model.parentTrack = controller;
			_model.parentSequence = null;
			_model.OnChange += ChildTrackChanged;
		}

		public void addTrack(GMBaseTrack_Controller _track)
		{
			// The index -1 is out of range, so insertTrack appends.
			insertTrack(_track, -1);
		}

		public void addTracks(IEnumerable<GMBaseTrack_Controller> _tracks)
		{
			// Null controllers and non-track models are skipped. All additions go out in one
			// assignment, where repeated addTrack calls would assign once per track.
			List<GMBaseTrack_Model> list = new List<GMBaseTrack_Model>(tracks ?? new List<GMBaseTrack_Model>());
			foreach (GMBaseTrack_Controller track in _tracks)
			{
				GMBaseTrack_Model model = ModelOf(track);
				if (model == null) { continue; }
				list.Add(model);
				AdoptTrack(model);
			}
			tracks = list;
		}

		public void insertTrack(GMBaseTrack_Controller _track, int _index)
		{
			GMBaseTrack_Model model = ModelOf(_track);
			if (model == null) { return; }
			List<GMBaseTrack_Model> list = new List<GMBaseTrack_Model>(tracks ?? new List<GMBaseTrack_Model>());
			// An index outside 0 to Count-1 appends. With 3 children, index 1 inserts before the
			// second one, while index 3 or 5 appends as the fourth.
			if (_index >= 0 && _index < list.Count) { list.Insert(_index, model); }
			else { list.Add(model); }
			AdoptTrack(model);
			tracks = list;
		}

		/// <summary>
		/// The search runs from the end, so a track listed twice gives its last position.
		/// </summary>
		public int indexOf(GMBaseTrack_Controller _track)
		{
			List<GMBaseTrack_Model> list = tracks;
			GMBaseTrack_Model model = ModelOf(_track);
			if (list == null) { return -1; }
			for (int i = list.Count - 1; i >= 0; --i)
			{
				if (list[i] == model) { return i; }
			}
			return -1;
		}

		public int indexInParent()
		{
			GMBaseTrack_Model parent = ModelOf(parentTrack);
			if (parent != null) { return parent.indexOf(controller); }
			// Root tracks report their position in the sequence's list; a track with neither kind
			// of parent gives -1.
			return m_parentSequence?.tracks?.IndexOf(this) ?? -1;
		}

		public GMBaseTrack_Controller getTrackByName(string _trackName)
		{
			// A null name hashes to -2, the same value compareName gives a null track name. The
			// first child in list order that matches is returned, unlike getParameterRemap, which
			// searches from the end.
			int hashcode = _trackName != null ? _trackName.GetHashCode() : -2;
			List<GMBaseTrack_Model> list = tracks;
			if (list == null) { return null; }
			foreach (GMBaseTrack_Model track in list)
			{
				if (track != null && track.compareName(_trackName, hashcode)) { return track.controller; }
			}
			return null;
		}

		public GMSequence_Controller getParentSequence()
		{
			// Climbs through parent tracks until one sits directly in a sequence; null if the top
			// track has no sequence.
			if (m_parentSequence != null) { return m_parentSequence.controller; }
			return ModelOf(parentTrack)?.getParentSequence();
		}

		/// <summary>
		/// Only sequence tracks check their own keyframes; child tracks are always searched.
		/// </summary>
		public bool containsSequence(Guid _sequenceId)
		{
			if (this is GMSequenceTrack_Model)
			{
				IList<IKeyframe> keys = getKeyframes();
				if (keys != null)
				{
					foreach (IKeyframe key in keys)
					{
						foreach (int channel in key.GetChannels())
						{
							// A channel with no value, or one without embedded ids, is skipped.
							IList<Guid> ids = key.GetValue(channel)?.GetEmbeddedResourceIds();
							if (ids != null && ids.Contains(_sequenceId)) { return true; }
						}
					}
				}
			}
			List<GMBaseTrack_Model> list = tracks;
			if (list == null) { return false; }
			foreach (GMBaseTrack_Model track in list)
			{
				if (track != null && track.containsSequence(_sequenceId)) { return true; }
			}
			return false;
		}

		/// <summary>
		/// The base class supplies nothing to draw; track types that draw on the canvas override
		/// this.
		/// </summary>
		public virtual CanvasItem getCanvasItem(SequenceCanvas canvas, IKeyframe keyframe)
		{
			return null;
		}

		/// <summary>
		/// As with getCanvasItem, the base class has no dope-sheet key.
		/// </summary>
		public virtual SequenceDopeSheetKey getDopeSheetKey(SequenceDopeSheet dopesheet, IKeyframe keyframe)
		{
			return null;
		}
		#endregion Hierarchy

		#region Events
		/// <summary>
		/// For event type 4 (collision) the collision object is matched instead of the sub-event
		/// number, and a null collision object never matches.
		/// </summary>
		public GMEvent_Controller FindEvent(int _eventNum, int _subEventNum, GMObject_View _collisionObject)
		{
			List<GMEvent_Model> list = events;
			if (list == null) { return null; }
			foreach (GMEvent_Model ev in list)
			{
				// The first matching event in list order wins.
				if (ev == null || ev.eventtype != _eventNum) { continue; }
				if (_eventNum == 4)
				{
					if (_collisionObject != null && ev.collisionObjectView == _collisionObject) { return ev.controller; }
				}
				else if (ev.enumb == _subEventNum)
				{
					return ev.controller;
				}
			}
			return null;
		}

		/// <summary>
		/// An equal event already present is returned as it is, so calling twice never adds a
		/// duplicate. A new event gets a fresh Guid and is appended.
		/// </summary>
		public GMEvent_Controller AddNewEvent(int _eventNum, int _subEventNum, GMObject_View _collisionObject, object _undoContext)
		{
			GMEvent_Controller found = FindEvent(_eventNum, _subEventNum, _collisionObject);
			if (found != null) { return found; }
			GMEvent_Model ev = new GMEvent_Model(Guid.NewGuid(), ModelManager);
			ev.eventtype = _eventNum;
			ev.enumb = _subEventNum;
			ev.collisionObjectView = _collisionObject;
			List<GMEvent_Model> list = new List<GMEvent_Model>(events ?? new List<GMEvent_Model>());
			list.Add(ev);
			events = list;
			return ev.controller;
		}

		/// <summary>
		/// The code file of an event of this track: the owning sequence's code path for the event.
		/// </summary>
		public string GetEventPath(GMEvent_Controller _event)
		{
			// Null when the track is not under any sequence or _event is null.
			GMSequence_Controller sequence = getParentSequence();
			if (sequence == null || _event == null) { return null; }
			return ResourceManager.GetObjectCodePath(sequence.id, _event.view);
		}
		#endregion Events

		#region Tags
		public bool hasTag(int _id)
		{
			return getTag(_id) != null;
		}

		public ITag getTag(int _id)
		{
			// Returns the first tag of that kind and skips null entries.
			List<ITag> list = tags;
			if (list == null) { return null; }
			foreach (ITag tag in list)
			{
				if (tag != null && tag.UniqueTagTypeId == _id) { return tag; }
			}
			return null;
		}

		/// <summary>
		/// A track holds at most one tag of each kind; a second one is refused.
		/// </summary>
		public bool addTag(ITag _tag)
		{
			// A null tag is refused like a duplicate kind, so callers can test the result without
			// checking for null first.
			if (_tag == null || hasTag(_tag.UniqueTagTypeId)) { return false; }
			List<ITag> list = new List<ITag>(tags ?? new List<ITag>());
			list.Add(_tag);
			tags = list;
			return true;
		}

		/// <summary>
		/// Replaces any tag of the same kind.
		/// </summary>
		public void setTag(ITag _tag)
		{
			// _tag must not be null. When an old tag existed, the removal and the addition each
			// assign tags, raising two "tags" changes.
			removeTag(_tag.UniqueTagTypeId);
			addTag(_tag);
		}

		public bool removeTag(int _id)
		{
			List<ITag> list = tags;
			if (list == null) { return false; }
			list = new List<ITag>(list);
			// Nothing is assigned when no tag of that kind was present.
			if (list.RemoveAll(_t => _t != null && _t.UniqueTagTypeId == _id) == 0) { return false; }
			tags = list;
			return true;
		}

		private GMBaseTrack_Controller getLinkedTrack()
		{
			// Tag kind 0 is taken as the link tag. If its DestinationId resolves to no track, the
			// result is null and reads fall back to this track's own data.
			LinkTag link = getTag(0) as LinkTag;
			if (link == null) { return null; }
			return (ModelManager?.FindObject<GMBaseTrack_Model>(link.DestinationId))?.controller;
		}
		#endregion Tags

		#region Keyframes
		/// <summary>
		/// The base class accepts no keyframe type, so the keyframe edits below return early unless
		/// a subclass overrides this.
		/// </summary>
		public virtual bool supportsKeyframe(Type _keyframeType)
		{
			return false;
		}

		/// <summary>
		/// With no store, every edit and read below returns null, false or nothing.
		/// </summary>
		public virtual IKeyframeStore getKeyframeStore()
		{
			return null;
		}

		public virtual IKeyframeStore createEmptyKeyframeStore()
		{
			return null;
		}

		public virtual void setKeyframeStore(IKeyframeStore _store)
		{
		}

		public IList<IKeyframe> getKeyframes()
		{
			// Gives an empty array rather than null, so callers can loop over the result without a
			// check.
			return getKeyframeStore()?.GetKeyframes() ?? new IKeyframe[0];
		}

		public IList<IKeyframe> evalGetKeyframes()
		{
			GMBaseTrack_Controller linked = getLinkedTrack();
			// Follows links recursively until a track without a link tag supplies its own
			// keyframes.
			return linked != null ? ModelOf(linked).evalGetKeyframes() : getKeyframes();
		}

		public void setKeyframe(float _key, int _channel, object _value, bool _stretch, float _length = 1.0f, bool _disabled = false)
		{
			IKeyframeData keyframe;
			// The raw value is first turned into keyframe data by the extension manager. A failed
			// conversion or an unsupported type drops the call without a change.
			if (!SequenceExtensionManager.TryMakeKeyframe(_value, out keyframe) || !supportsKeyframe(keyframe.GetType())) { return; }
			setKeyframe(_key, _channel, keyframe, _stretch, _length, _disabled);
		}

		public void setKeyframe(float _key, int _channel, IKeyframeData _keyframe, bool _stretch, float _length, bool _disabled)
		{
			// Checked again because this overload can be called directly with data of any type.
			if (!supportsKeyframe(_keyframe.GetType())) { return; }
			IKeyframeStore store = getKeyframeStore();
			if (store == null) { return; }
			// The edit goes to a clone, and the live store is replaced only after it succeeds, so
			// an exception before setKeyframeStore leaves the track unchanged.
			IKeyframeStore edit = store.CloneForUndoable(controller);
			edit.Set(_key, _channel, _keyframe, _stretch, _length).Disabled = _disabled;
			setKeyframeStore(edit);
		}

		/// <summary>
		/// This multi-channel overload does no supportsKeyframe check on the channel data.
		/// </summary>
		public void setKeyframe(float _key, ChannelValueCollection<IKeyframeData> _channels, bool _stretch, float _length, bool _disabled)
		{
			IKeyframeStore store = getKeyframeStore();
			if (store == null) { return; }
			IKeyframeStore edit = store.CloneForUndoable(controller);
			edit.Set(_key, _channels, _stretch, _length).Disabled = _disabled;
			setKeyframeStore(edit);
		}

		public IKeyframe addKeyframe(float _key, int _channel, object _value, bool _stretch, float _length, bool _disabled)
		{
			IKeyframeData keyframe;
			if (!SequenceExtensionManager.TryMakeKeyframe(_value, out keyframe) || !supportsKeyframe(keyframe.GetType())) { return null; }
			return addKeyframe(_key, _channel, keyframe, _stretch, _length, _disabled);
		}

		public IKeyframe addKeyframe(float _key, int _channel, IKeyframeData _keyframe, bool _stretch, float _length, bool _disabled)
		{
			if (!supportsKeyframe(_keyframe.GetType())) { return null; }
			IKeyframeStore store = getKeyframeStore();
			if (store == null) { return null; }
			IKeyframeStore edit = store.CloneForUndoable(controller);
			// The key returned comes from the clone, which becomes the track's store in the next
			// lines.
			IKeyframe key = edit.Add(_key, _channel, _keyframe, _stretch, _length);
			key.Disabled = _disabled;
			setKeyframeStore(edit);
			return key;
		}

		public IKeyframe addKeyframe(float _key, ChannelValueCollection<IKeyframeData> _channels, bool _stretch, float _length, bool _disabled)
		{
			IKeyframeStore store = getKeyframeStore();
			if (store == null) { return null; }
			IKeyframeStore edit = store.CloneForUndoable(controller);
			IKeyframe key = edit.Add(_key, _channels, _stretch, _length);
			key.Disabled = _disabled;
			setKeyframeStore(edit);
			return key;
		}

		public IKeyframe replaceKeyframe(Guid _idToReplace, float _key, ChannelValueCollection<IKeyframeData> _channels, bool _stretch, float _length, bool _disabled)
		{
			IKeyframeStore store = getKeyframeStore();
			if (store == null) { return null; }
			IKeyframeStore edit = store.CloneForUndoable(controller);
			// Whatever keyframe sits at _key is dropped first. The new key then takes
			// _idToReplace, so it carries the id passed in rather than a fresh one.
			edit.Remove(_key, false);
			IKeyframe key = edit.Add(_key, _channels, _stretch, _length);
			key.Disabled = _disabled;
			key.OverrideId(_idToReplace);
			setKeyframeStore(edit);
			return key;
		}

		public bool removeKeyframe(float _key)
		{
			IKeyframeStore store = getKeyframeStore();
			if (store == null) { return false; }
			IKeyframeStore edit = store.CloneForUndoable(controller);
			// A null from Remove means no keyframe sits at _key; the store is then left unreplaced
			// and no change is raised.
			if (edit.Remove(_key, false) == null) { return false; }
			setKeyframeStore(edit);
			return true;
		}

		public IKeyframe getThisOrPreviousKeyframe(float _key)
		{
			// Null when there is no store.
			return getKeyframeStore()?.GetThisOrPrevious(_key);
		}
		#endregion Keyframes

		#region Parameters
		/// <summary>
		/// A child parameter track named _parameterName wins; else the remappings registered for the
		/// name are tried, last first.
		/// </summary>
		public TrackRemap.DestMap getParameterRemap(string _parameterName, int _channel)
		{
			if (_parameterName == null) { return null; }
			List<GMBaseTrack_Model> list = tracks;
			if (list == null) { return null; }
			int hashcode = _parameterName.GetHashCode();
			// The search runs from the end, so when two children share the name the later one
			// wins.
			for (int i = list.Count - 1; i >= 0; --i)
			{
				if (list[i] is GMParameterTrack_Model param && param.compareName(_parameterName, hashcode))
				{
					return new TrackRemap.DestMap(param.controller as GMParameterTrack_Controller, _channel);
				}
			}
			IList<TrackRemap.Remap> mappings = TrackRemap.GetMappings(_parameterName, _channel);
			if (mappings == null) { return null; }
			// Example: a parameter with no child of its name and two remaps. The second remap is
			// tried first, and the last child named remap.dest returns a DestMap with
			// remap.channel in place of the requested channel.
			for (int m = mappings.Count - 1; m >= 0; --m)
			{
				TrackRemap.Remap remap = mappings[m];
				for (int i = list.Count - 1; i >= 0; --i)
				{
					if (list[i] is GMParameterTrack_Model param && param.compareName(remap.dest, remap.hashcode))
					{
						return new TrackRemap.DestMap(param.controller as GMParameterTrack_Controller, remap.channel);
					}
				}
			}
			return null;
		}

		public GMParameterTrack_Controller getParameterByName(string _parameterName)
		{
			// Channel 0 is used only to run the lookup; only the track is returned.
			return getParameterRemap(_parameterName, 0)?.track;
		}

		/// <summary>
		/// The new track gets this track as its parent but is not added to the children; the
		/// caller adds it.
		/// </summary>
		public GMBaseTrack_Controller createParameterTrack(Type _type)
		{
			GMBaseTrack_Model track;
			if (SequenceExtensionManager.TryMakeTrack(_type, out track))
			{
				track.parentTrack = controller;
				return track.controller;
			}
			// Logs and returns null when no extension can create the type.
			Log.WriteLine(eLog.Critical, "createParameterTrack: track type " + _type + " is not supported by any loaded extension");
			return null;
		}

		public GMBaseTrack_Controller addParameterTrack(Type _type)
		{
			GMBaseTrack_Model track;
			if (SequenceExtensionManager.TryMakeTrack(_type, out track))
			{
				// addTrack adopts the new track, so it also gets this track as parent and is
				// subscribed.
				addTrack(track.controller);
				return track.controller;
			}
			Log.WriteLine(eLog.Critical, "addParameterTrack: track type " + _type + " is not supported by any loaded extension");
			return null;
		}

		/// <summary>
		/// Without a parameter track of that name, one is made from the value's type, so _value
		/// must not be null.
		/// </summary>
		public void setParameter(string _parameter, float _key, int _channel, object _value)
		{
			TrackRemap.DestMap dest = getParameterRemap(_parameter, _channel);
			GMBaseTrack_Controller track = dest?.track;
			if (track == null)
			{
				track = addParameterTrack(_value.GetType());
				if (track == null) { return; }
				// The new track is named after the parameter, so later lookups find it directly.
				// It stays even if the keyframe below is refused.
				ModelOf(track).name = _parameter;
			}
			// A track found through a remap is written on the remap's channel; a new or directly
			// named track uses _channel. The keyframe is unstretched, of length 1 and enabled.
			ModelOf(track).setKeyframe(_key, dest != null ? dest.channel : _channel, _value, false, 1.0f, false);
		}

		/// <summary>
		/// A parameter track carrying a disable tag is ignored and _default is returned.
		/// </summary>
		public T getParameter<T>(string _parameter, int _channel, float _key, float _length, T _default)
		{
			TrackRemap.DestMap dest = getParameterRemap(_parameter, _channel);
			GMBaseTrack_Model track = ModelOf(dest?.track);
			// The disable tag is checked on the parameter track itself, not on this track.
			if (track == null || track.getTag(DISABLE_TAG_ID) != null) { return _default; }
			return track.evalValue<T>(dest.channel, _key, _length, _default);
		}

		public T getParameterWithoutBaseValue<T>(string _parameter, int _channel, float _key, float _length, T _default)
		{
			TrackRemap.DestMap dest = getParameterRemap(_parameter, _channel);
			GMBaseTrack_Model track = ModelOf(dest?.track);
			if (track == null || track.getTag(DISABLE_TAG_ID) != null) { return _default; }
			// Same lookup as getParameter, but the value read skips the track's base value.
			return track.evalValueWithoutBaseValue<T>(dest.channel, _key, _length, _default);
		}
		#endregion Parameters

		#region Values
		public virtual object getValue(int _channel, float _key, float _length, object _default)
		{
			// The base class has no data, so every read gives the default.
			return _default;
		}

		public virtual object getValueWithoutBaseValue(int _channel, float _key, float _length, object _default)
		{
			// Unless a subclass overrides this, there is no separate base value and it gives the
			// same result as getValue.
			return getValue(_channel, _key, _length, _default);
		}

		/// <summary>
		/// Links are followed until a track without a link tag; the result is unboxed to T.
		/// </summary>
		public T evalValue<T>(int _channel, float _key, float _length, T _default)
		{
			GMBaseTrack_Controller linked = getLinkedTrack();
			// The default is passed down the link chain unchanged. Whatever getValue returns is
			// cast to T, so overrides must return a T or the given default.
			return linked != null ? ModelOf(linked).evalValue<T>(_channel, _key, _length, _default) : (T)getValue(_channel, _key, _length, _default);
		}

		public T evalValueWithoutBaseValue<T>(int _channel, float _key, float _length, object _default)
		{
			GMBaseTrack_Controller linked = getLinkedTrack();
			// Unlike evalValue, the default is passed as object and only the result is cast to T.
			return linked != null ? ModelOf(linked).evalValueWithoutBaseValue<T>(_channel, _key, _length, _default) : (T)getValueWithoutBaseValue(_channel, _key, _length, _default);
		}
		#endregion Values
	}
}
