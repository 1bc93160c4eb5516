/*
 * Wraps a sequence track resource and provides editing operations for the child-track tree,
 * keyframes, named parameters, modifiers and colour. Every keyframe edit follows one pattern:
 * fetch the store from getKeyframeStore, clone it with CloneForUndoable, mutate the clone, then
 * write it back through setKeyframeStore. The base store hooks return null or do nothing, so
 * keyframe edits only take effect in subclasses that supply a store. Value reads and keyframe
 * lists follow a LinkModifier to its destination track. Parameter access resolves a name through
 * getParameterRemap to a child GMParameterTrack and channel, then reads or keys that track. The
 * constructor subscribes OnChange, which keeps the cached name hash, builtinName and the previous
 * and current parent in step with the resource.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet;
using SolbeTec.Sequences;
using SolbeTec.Sequences.Extensions;
using static SolbeTec.Sequences.TrackRemap;
using SolbeTec.Utils;
using eBuiltinTrack = SolbeTec.MVC.Sequences.eBuiltinTrack;

namespace SolbeTec.Resources
{
  /// <summary>
  /// Adapter over a GMBaseTrack resource; the virtual flags and factory methods let subclasses
  /// describe and edit specific track kinds.
  /// </summary>
  public class GMTrackAdapter : IDEResourceAdapter
  {
    private IDictionary<string, GMBaseTrack> trackLookup;
    public eTrackTraits traits;
    public bool shouldDisplayRenamePrompt;

    public virtual bool allowChildren => true;

    public virtual bool allowParameters => true;

    public virtual bool isParameterTrack => false;

    public virtual bool hasCanvasElement => false;

    public virtual bool isCanvasElementPersistent => false;

    public virtual bool allowReorder => true;

    public virtual bool allowReorderToRoot => true;

    public virtual bool allowReorderWithinParentType => false;

    public virtual bool allowModify => true;

    public virtual bool allowRename => true;

    public virtual bool isCanvasElementActive => true;

    public virtual eTrackBackgroundResize backgroundMode => eTrackBackgroundResize.Disabled;

    /// <summary>
    /// A user-defined track with a non-blank name shows that name; every other case shows the
    /// localised name of its builtinName.
    /// </summary>
    public virtual string displayName
    {
      get
      {
        GMBaseTrack resource = Resource as GMBaseTrack;
        if (resource.builtinName == eBuiltinTrack.UserDefined && !string.IsNullOrWhiteSpace(Resource.name))
          return Resource.name;
        return TrackNames.GetLocalisedTrackName(resource.builtinName);
      }
    }

    protected virtual object defaultKeyValue => (object) null;

    public GMBaseTrack parentTrack => Resource.Owner as GMBaseTrack;

    public IChangeable prevParent { get; private set; }

    private IChangeable currParent { get; set; }

    /// <summary>
    /// Maps a visible node index to an index in the child list, skipping creation tracks, which
    /// have no node. For children [A(creation), B, C], node 1 maps to index 2. An unmatched node
    /// gives tracks.Count, and a track with no child list returns the input unchanged.
    /// </summary>
    public int nodeToTrackIndex(int _nodeIndex)
    {
      int trackIndex = _nodeIndex;
      ResourceList<GMBaseTrack> tracks = (Resource as GMBaseTrack)?.tracks;
      if (tracks != null)
      {
        int nodeIndex = -1;
        trackIndex = tracks.Count;
        for (int index = 0; index < tracks.Count; ++index)
        {
          if (!tracks[index].isCreationTrack && ++nodeIndex == _nodeIndex)
          {
            trackIndex = index;
            break;
          }
        }
      }
      return trackIndex;
    }

    public GMBaseTrack lookupTrack(string _name) => (GMBaseTrack) null;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public GMBaseTrack getLinkedTrack() => getModifier<LinkModifier>()?.DestinationId as GMBaseTrack;

    /// <summary>
    /// Walks up the owner chain looking for _track. The walk continues only while the owner's
    /// runtime type is exactly GMBaseTrack; any other owner type, or a null owner, ends it with
    /// false.
    /// </summary>
    public bool isChildOf(GMBaseTrack _track)
    {
      GMBaseTrack resource = (GMBaseTrack) Resource;
      if (resource.Owner == null)
        return false;
      if (resource.Owner == _track)
        return true;
      return !(resource.Owner.GetType() != typeof (GMBaseTrack)) && (resource.Owner as GMBaseTrack).adapter<GMTrackAdapter>().isChildOf(_track);
    }

    /// <summary>
    /// nameHashCode at -2 means the hash has not been cached yet. The first call caches it and
    /// refreshes builtinName from the name. The cheap hash test rejects most names before the
    /// string comparison runs.
    /// </summary>
    public bool compareName(string _name, int _hashcode)
    {
      GMBaseTrack v = (GMBaseTrack) Resource;
      if (-2 == nameHashCode)
      {
        nameHashCode = Resource.name?.GetHashCode() ?? -2;
        v.builtinName = TrackNames.GetBuiltinTrackFromName(Resource.name);
      }
      return nameHashCode == _hashcode && Resource.name == _name;
    }

    /// <summary>
    /// The Delete call runs only when the track was actually in the list and _delete is set.
    /// </summary>
    public bool removeTrack(GMBaseTrack _track, bool _delete = true)
    {
      GMBaseTrack resource = (GMBaseTrack) Resource;
      ResourceList<GMBaseTrack> tracks = resource.tracks;
      bool removed = tracks.Remove(_track);
      if (removed & _delete)
        _track.Delete();
      resource.tracks = tracks;
      return removed;
    }

    /// <summary>
    /// Returns the index the track held before removal, so a caller can reinsert it at the same
    /// position. A track owned by another track is removed through that track's adapter; otherwise
    /// it is removed through the parent sequence's adapter.
    /// </summary>
    public int removeFromParent(bool _delete = true)
    {
      GMBaseTrack resource = (GMBaseTrack) Resource;
      GMBaseTrack owner = resource.Owner as GMBaseTrack;
      if (owner != null)
      {
        int ownerIndex = owner.tracks.IndexOf(resource);
        (resource.Owner as GMBaseTrack).adapter<GMTrackAdapter>().removeTrack(resource, _delete);
        return ownerIndex;
      }
      GMSequence parentSequence = getParentSequence();
      int index = parentSequence.tracks.IndexOf(resource);
      parentSequence.adapter<GMSequenceAdapter>().removeTrack(resource, _delete);
      return index;
    }

    /// <summary>
    /// A missing child list is created here and assigned back to the resource.
    /// </summary>
    public void addTrack(GMBaseTrack _track)
    {
      GMBaseTrack v = (GMBaseTrack) Resource;
      ResourceList<GMBaseTrack> tracks = v.tracks ?? new ResourceList<GMBaseTrack>(8);
      tracks.Add(_track);
      v.tracks = tracks;
    }

    public void addTracks(IEnumerable<GMBaseTrack> _tracks)
    {
      GMBaseTrack resource = Resource as GMBaseTrack;
      ResourceList<GMBaseTrack> tracks = resource.tracks ?? new ResourceList<GMBaseTrack>(8);
      tracks.AddRange(_tracks);
      resource.tracks = tracks;
    }

    /// <summary>
    /// A negative index, or one at or beyond Count, appends instead of inserting.
    /// </summary>
    public void insertTrack(GMBaseTrack _track, int _index)
    {
      GMBaseTrack v = (GMBaseTrack) Resource;
      ResourceList<GMBaseTrack> tracks = v.tracks ?? new ResourceList<GMBaseTrack>(8);
      if (_index >= 0 && _index < tracks.Count)
        tracks.Insert(_index, _track);
      else
        tracks.Add(_track);
      v.tracks = tracks;
    }

    /// <summary>
    /// Scans from the end, so if the same track appears twice the later index is returned. A null
    /// child list gives -1.
    /// </summary>
    public int indexOf(GMBaseTrack _track)
    {
      GMBaseTrack resource = (GMBaseTrack) Resource;
      if (resource.tracks == null)
        return -1;
      for (int index = resource.tracks.Count - 1; index >= 0; --index)
      {
        if (resource.tracks[index] == _track)
          return index;
      }
      return -1;
    }

    /// <summary>
    /// Owners derived from GMBaseTrack are asked through the track adapter; any other owner is
    /// treated as a sequence.
    /// </summary>
    public int indexInParent()
    {
      GMBaseTrack resource = (GMBaseTrack) Resource;
      return resource.Owner.GetType().IsSubclassOf(typeof (GMBaseTrack)) ? (resource.Owner as ResourceBase).adapter<GMTrackAdapter>().indexOf(resource) : (resource.Owner as ResourceBase).adapter<GMSequenceAdapter>().indexOf(resource);
    }

    /// <summary>
    /// Gives the track's position in the sequence's flattened traversal order. The traversal
    /// advances _orderIndex until it finds this resource. With no parent sequence, the index within
    /// the direct parent is used instead.
    /// </summary>
    public int indexInHierarchy()
    {
      GMSequence parentSequence = getParentSequence();
      if (parentSequence == null)
        return indexInParent();
      bool _found = false;
      int _orderIndex = 0;
      parentSequence.adapter<GMSequenceAdapter>().traverseHierarchyForItemIndex(parentSequence.tracks, (ResourceBase) Resource, ref _orderIndex, ref _found);
      return _orderIndex;
    }

    /// <summary>
    /// The hash is computed once for the search, with -2 standing for a null name, and each child
    /// compares against it through compareName.
    /// </summary>
    public GMBaseTrack getTrackByName(string _trackName)
    {
      GMBaseTrack trackByName = lookupTrack(_trackName);
      if (trackByName != null)
        return trackByName;
      GMBaseTrack resource = (GMBaseTrack) Resource;
      int _hashcode = _trackName != null ? _trackName.GetHashCode() : -2;
      ResourceList<GMBaseTrack> tracks = resource.tracks;
      if (tracks == null)
        return (GMBaseTrack) null;
      foreach (GMBaseTrack gmBaseTrack in tracks)
      {
        if (gmBaseTrack.adapter<GMTrackAdapter>().compareName(_trackName, _hashcode))
          return gmBaseTrack;
      }
      return (GMBaseTrack) null;
    }

    /// <summary>
    /// Climbs the owner chain to the first owner whose exact type is GMSequence. An owner that is
    /// not a GMBaseTrack subclass gives null. A null owner leaves the nullable without a value and
    /// also ends in null.
    /// </summary>
    public GMSequence getParentSequence()
    {
      GMBaseTrack asset = (GMBaseTrack) Resource;
      if (typeof (GMSequence) == asset.Owner?.GetType())
        return asset.Owner as GMSequence;
      bool? nullable = asset.Owner?.GetType().IsSubclassOf(typeof (GMBaseTrack));
      bool flag = false;
      return nullable.GetValueOrDefault() == flag & nullable.HasValue ? (GMSequence) null : (asset.Owner as GMBaseTrack)?.adapter<GMTrackAdapter>().getParentSequence();
    }

    /// <summary>
    /// The base implementation throws, so every track kind that appears in the dope sheet must
    /// override this.
    /// </summary>
    public virtual DopeSheetTrack getDopeSheetTrack(
      DopeSheetTrackPanel _trackPanel,
      IDopeSheetModel _model)
    {
      throw new NotImplementedException("Override getDopeSheetTrack, cannot edit GMBaseTrack");
    }

    public virtual SequenceDopeSheetHierarchyItem getSequenceDopeSheetHierarchyItem(
      SequenceDopeSheet _dopesheet,
      SequenceTrackModel _track)
    {
      throw new NotImplementedException("Override getDopeSheetHierarchyGadget, cannot edit GMBaseTrack");
    }

    public virtual CanvasItem getCanvasItem(GUI.Gadgets.Sequences.Canvas.SequenceCanvas canvas, IKeyframe keyframe) => (CanvasItem) null;

    public virtual SequenceDopeSheetKey getSequenceDopeSheetKey(
      SequenceDopeSheet dopesheet,
      IKeyframe keyframe)
    {
      throw new NotImplementedException("Override getDopeSheetKey, cannot edit GMBaseTrack");
    }

    public virtual IKeyframeValueDialog getKeyframeValueDialog() => throw new NotImplementedException("Override getKeyframeValueDialog, cannot edit GMBaseTrack");

    public virtual ICanvasEditPanel getCanvasEditPanel() => (ICanvasEditPanel) new DefaultCanvasEditPanel();

    /// <summary>
    /// For sequence tracks, every channel value of every keyframe is checked for an AssetKeyframe
    /// whose Id is _sequenceId. All tracks then recurse into their children, so a match anywhere in
    /// the subtree returns true.
    /// </summary>
    public bool containsSequence(GMSequence _sequenceId)
    {
      GMBaseTrack resource = Resource as GMBaseTrack;
      if (resource is GMSequenceTrack)
      {
        foreach (IKeyframe keyframe in getKeyframes())
        {
          foreach (int channel in keyframe.GetChannels())
          {
            if (keyframe.GetValue(channel) is AssetKeyframe assetKeyframe && (assetKeyframe.Id as GMSequence) == _sequenceId)
              return true;
          }
        }
      }
      ResourceList<GMBaseTrack> tracks2 = resource.tracks;
      if (tracks2 == null)
        return false;
      foreach (GMBaseTrack track in tracks2)
      {
        if (track.adapter<GMTrackAdapter>().containsSequence(_sequenceId))
          return true;
      }
      return false;
    }

    public ResourceList<GMBaseTrack> GetChildren() => (Resource as GMBaseTrack)?.tracks;

    /// <summary>
    /// Matches on eventType first. For event type 4 the match is by collision object, and a null
    /// _collisionObject never matches. For other types the match is by sub-event number.
    /// </summary>
    public GMEvent FindEvent(int _eventNum, int _subEventNum, GMObject _collisionObject)
    {
      ResourceList<GMEvent> events = (Resource as GMBaseTrack).events;
      if (events != null)
      {
        foreach (GMEvent gmEvent in events)
        {
          if (gmEvent.eventType == _eventNum)
          {
            if (_eventNum == 4)
            {
              if (_collisionObject != null && gmEvent.collisionObjectId == _collisionObject)
                return gmEvent;
            }
            else if (gmEvent.eventNum == _subEventNum)
              return gmEvent;
          }
        }
      }
      return (GMEvent) null;
    }

    /// <summary>
    /// An existing matching event is returned as is. Otherwise a new GMEvent is created, inside an
    /// undoable action when an undo context is given.
    /// </summary>
    public GMEvent AddNewEvent(
      int _eventNum,
      int _subEventNum,
      GMObject _collisionObject,
      object _undoContext = null)
    {
      GMEvent gmEvent = FindEvent(_eventNum, _subEventNum, _collisionObject);
      if (gmEvent != null)
        return gmEvent;
      Func<bool, GMEvent> createEvent = (Func<bool, GMEvent>) (_undoable => new GMEvent());
      GMEvent newEvent = (GMEvent) null;
      if (_undoContext != null)
        UndoManager.DoUndoableAction("create event", (object) this, (Action) (() => newEvent = createEvent(true)), _undoContext);
      else
        newEvent = createEvent(false);
      return newEvent;
    }

    /// <summary>
    /// Uses exact type equality, so subclasses of the supported keyframe type do not match. With
    /// the base getSupportedKeyframeType returning null, no keyframe type is supported.
    /// </summary>
    public virtual bool supportsKeyframe(Type _keyframeType) => _keyframeType == getSupportedKeyframeType();

    public virtual Type getSupportedKeyframeType() => (Type) null;

    /// <summary>
    /// Defers to the sequence extension registered for the track's runtime type. A type with no
    /// extension accepts nothing.
    /// </summary>
    public bool canAddKeyOfType(Type _type)
    {
      ISequenceExtension extensionForTrackType = SequenceExtensionManager.GetExtensionForTrackType(Resource.GetType());
      if (extensionForTrackType == null)
        return false;
      return extensionForTrackType.SupportsTypeAsTrack(_type);
    }

    public virtual IKeyframeStore getKeyframeStore() => (IKeyframeStore) null;

    public virtual IKeyframeStore createEmptyKeyframeStore() => (IKeyframeStore) null;

    public virtual void setKeyframeStore(IKeyframeStore _store)
    {
    }

    /// <summary>
    /// A track without a store yields an empty array rather than null, so callers can iterate
    /// without checks.
    /// </summary>
    public IReadOnlyList<IKeyframe> getKeyframes() => getKeyframeStore()?.GetKeyframes() ?? (IReadOnlyList<IKeyframe>) new IKeyframe[0];

    public IKeyframe getCreationKeyframeIfExists()
    {
      foreach (IKeyframe keyframe in getKeyframes())
      {
        if (keyframe.IsCreationKey)
          return keyframe;
      }
      return (IKeyframe) null;
    }

    /// <summary>
    /// The asset the track shows: the Id on the first keyframe's first value, or null when the
    /// track keys no asset. Tracks whose keys are not asset keys override this.
    /// </summary>
    public virtual ResourceBase getDefaultResource()
    {
      IReadOnlyList<IKeyframe> keys = getKeyframeStore()?.GetKeyframes();
      if (keys == null || keys.Count == 0)
        return null;
      return (keys[0].First() as AssetKeyframe)?.Id;
    }

    public virtual string getPreviewIcon() => (string) null;

    public virtual string getPreviewIconAtKey(IKeyframe _keyframe) => (string) null;

    /// <summary>
    /// Follows a LinkModifier chain and returns the keyframes of the last track in it.
    /// </summary>
    public IReadOnlyList<IKeyframe> evalGetKeyframes()
    {
      GMBaseTrack linkedTrack = getLinkedTrack();
      return linkedTrack != null ? linkedTrack.adapter<GMTrackAdapter>().evalGetKeyframes() : getKeyframes();
    }

    /// <summary>
    /// Flags the key at _key through a cloned store. Nothing happens if there is no store or no key
    /// sits exactly at _key.
    /// </summary>
    public void setKeyframeIsCreationKey(float _key, bool _isCreationKey)
    {
      IKeyframeStore currentStore = getKeyframeStore();
      if (currentStore == null)
        return;
      GMBaseTrack man = Resource as GMBaseTrack;
      IKeyframeStore undoableStore = currentStore.CloneForUndoable(man);
      IKeyframe thisOrNull = undoableStore.GetThisOrNull(_key);
      if (thisOrNull == null)
        return;
      thisOrNull.IsCreationKey = _isCreationKey;
      setKeyframeStore(undoableStore);
    }

    /// <summary>
    /// Any existing creation keyframe is moved to _key and demoted to a normal key, and the track
    /// stops being a creation track. The new value is then written as a normal key, so the first
    /// real edit replaces the placeholder creation state.
    /// </summary>
    public virtual void setKeyframeAndUpdateCreationStatus(
      float _key,
      int _channel,
      object _value,
      bool _stretch = false,
      float _length = 1f,
      bool _disabled = false)
    {
      GMBaseTrack resource = Resource as GMBaseTrack;
      IKeyframeData _keyframe;
      if (!SequenceExtensionManager.TryMakeKeyframe(_value, out _keyframe) || !supportsKeyframe(_keyframe.GetType()))
        return;
      IKeyframe creationKeyframeIfExists = getCreationKeyframeIfExists();
      if (creationKeyframeIfExists != null)
      {
        moveKeyframe(creationKeyframeIfExists, _key);
        setKeyframeIsCreationKey(creationKeyframeIfExists.Key, false);
      }
      if (resource.isCreationTrack)
        resource.isCreationTrack = false;
      setKeyframe(_key, _channel, _keyframe, _stretch, _length, _disabled, false);
    }

    /// <summary>
    /// Converts _value through the extension manager and drops it when conversion fails or the
    /// track rejects the type. An existing creation keyframe is moved to _key first, so the write
    /// lands on it.
    /// </summary>
    public void setKeyframe(
      float _key,
      int _channel,
      object _value,
      bool _stretch,
      float _length = 1f,
      bool _disabled = false,
      bool _overrideCreation = false)
    {
      IKeyframeData _keyframe;
      if (!SequenceExtensionManager.TryMakeKeyframe(_value, out _keyframe) || !supportsKeyframe(_keyframe.GetType()))
        return;
      GMBaseTrack resource = Resource as GMBaseTrack;
      IKeyframe creationKeyframeIfExists = getCreationKeyframeIfExists();
      bool hasCreationKeyframe = creationKeyframeIfExists != null;
      if (hasCreationKeyframe && creationKeyframeIfExists.Key != _key)
        moveKeyframe(creationKeyframeIfExists, _key);
      // The key is marked as a creation key when the track is a creation track or already had a
      // creation key, unless _overrideCreation is set. For example, a creation track with
      // _overrideCreation false gives (1 & 1) = 1.
      int creationKey = (resource.isCreationTrack ? 1 : (hasCreationKeyframe ? 1 : 0)) & (_overrideCreation ? 0 : 1);
      setKeyframe(_key, _channel, _keyframe, _stretch, _length, _disabled, creationKey != 0);
      // Only an overriding write on a creation track clears the track's creation flag.
      if (!(_overrideCreation & resource.isCreationTrack))
        return;
      resource.isCreationTrack = false;
    }

    public void setKeyframe(
      float _key,
      int _channel,
      IKeyframeData _keyframe,
      bool _stretch,
      float _length,
      bool _disabled,
      bool _isCreationKey)
    {
      if (!supportsKeyframe(_keyframe.GetType()))
        return;
      IKeyframeStore currentStore = getKeyframeStore();
      if (currentStore == null)
        return;
      GMBaseTrack man = Resource as GMBaseTrack;
      IKeyframeStore undoableStore = currentStore.CloneForUndoable(man);
      // Set creates or replaces the key at _key for this channel. Disabled and IsCreationKey are
      // applied to the clone before it is written back.
      IKeyframe keyframe = undoableStore.Set(_key, _channel, _keyframe, _stretch, _length);
      keyframe.Disabled = _disabled;
      keyframe.IsCreationKey = _isCreationKey;
      setKeyframeStore(undoableStore);
      // Asset keyframes record this track as their parent track.
      if (!(_keyframe is AssetKeyframe assetKeyframe))
        return;
      assetKeyframe.ParentTrack = (ResourceBase) man;
    }

    /// <summary>
    /// Adds _delta to the current value of each key on the parameter track that _trackName resolves
    /// to, on the resolved channel. The current value is read as a float at each key position, so
    /// the parameter is assumed to be numeric. _delta must be a boxed float, or the unboxing cast
    /// throws. Disabled parameter tracks and tracks without a store are left untouched.
    /// </summary>
    public void applyDeltaToKeyframes(
      string _trackName,
      int _channel,
      object _delta,
      bool _stretch,
      float _sequenceLength,
      bool _disabled = false)
    {
      DestMap destMap = getParameterRemap(_trackName, _channel);
      GMParameterTrack objA = destMap != null ? destMap.track : null;
      GMTrackAdapter gmTrackAdapter = objA?.adapter<GMTrackAdapter>();
      if (objA == null || gmTrackAdapter == null || gmTrackAdapter.hasModifier<DisableModifier>())
        return;
      IKeyframeStore currentStore = gmTrackAdapter.getKeyframeStore();
      if (currentStore == null)
        return;
      GMBaseTrack man = gmTrackAdapter.Resource as GMBaseTrack;
      IKeyframeStore undoableStore = currentStore.CloneForUndoable(man);
      foreach (IKeyframe keyframe in undoableStore.GetKeyframes())
      {
        float key = keyframe.Key;
        IKeyframeData _keyframe;
        if (SequenceExtensionManager.TryMakeKeyframe((object) (objA.adapter<GMTrackAdapter>().evalValue<float>(destMap.channel, key, _sequenceLength, 0f) + (float) _delta), out _keyframe) && gmTrackAdapter.supportsKeyframe(_keyframe.GetType()))
          undoableStore.Set(key, destMap.channel, _keyframe, _stretch, _sequenceLength).Disabled = _disabled;
      }
      gmTrackAdapter.setKeyframeStore(undoableStore);
    }

    /// <summary>
    /// Writes every channel of one key in a single Set call, then applies the disabled flag to the
    /// resulting key.
    /// </summary>
    public void setKeyframe(
      float _key,
      ChannelValueCollection<IKeyframeData> _channels,
      bool _stretch,
      float _length,
      bool _disabled = false)
    {
      IKeyframeStore currentStore = getKeyframeStore();
      if (currentStore == null)
        return;
      GMBaseTrack man = Resource as GMBaseTrack;
      IKeyframeStore undoableStore = currentStore.CloneForUndoable(man);
      undoableStore.Set(_key, _channels, _stretch, _length).Disabled = _disabled;
      setKeyframeStore(undoableStore);
    }

    /// <summary>
    /// Returns null when the value cannot be converted or the keyframe type is not supported;
    /// otherwise the result of the typed overload.
    /// </summary>
    public IKeyframe addKeyframe(
      float _key,
      int _channel,
      object _value,
      bool _stretch,
      float _length,
      bool _disabled = false)
    {
      IKeyframeData _keyframe;
      IKeyframe kf = (IKeyframe) null;
      if (SequenceExtensionManager.TryMakeKeyframe(_value, out _keyframe) && supportsKeyframe(_keyframe.GetType()))
        kf = addKeyframe(_key, _channel, _keyframe, _stretch, _length, _disabled);
      return kf;
    }

    /// <summary>
    /// Keys whatever the track currently evaluates to at _key, including values reached through a
    /// link. When there is no value, the channel's default key value is used.
    /// </summary>
    public virtual void addKeyframeWithCurrentValue(
      float _key,
      int _channel,
      float _keyLength,
      float _sequenceLength,
      bool _stretch = false,
      bool _disabled = false,
      bool _overrideCreation = false)
    {
      object keyValue = evalValue<object>(_channel, _key, _sequenceLength, getDefaultKeyValue(_channel));
      setKeyframe(_key, _channel, keyValue, _stretch, _keyLength, _disabled, _overrideCreation);
    }

    public virtual object getDefaultKeyValue(int _channel) => defaultKeyValue;

    /// <summary>
    /// Uses Add rather than Set. Null is returned when the type is unsupported or the track has no
    /// store.
    /// </summary>
    public IKeyframe addKeyframe(
      float _key,
      int _channel,
      IKeyframeData _keyframe,
      bool _stretch,
      float _length,
      bool _disabled = false)
    {
      IKeyframe keyframe = (IKeyframe) null;
      if (!supportsKeyframe(_keyframe.GetType()))
        return keyframe;
      IKeyframeStore currentStore = getKeyframeStore();
      if (currentStore != null)
      {
        GMBaseTrack man = Resource as GMBaseTrack;
        IKeyframeStore undoableStore = currentStore.CloneForUndoable(man);
        keyframe = undoableStore.Add(_key, _channel, _keyframe, _stretch, _length);
        keyframe.Disabled = _disabled;
        setKeyframeStore(undoableStore);
      }
      return keyframe;
    }

    /// <summary>
    /// The keyframe is cloned before removal so its channels and flags survive. Removal passes
    /// _resetCreation false, so emptying the store during the move does not recreate default
    /// creation keys.
    /// </summary>
    public void moveKeyframe(IKeyframe _keyframe, float _newKey)
    {
      IKeyframe clone = _keyframe.Clone();
      removeKeyframe(_keyframe.Key, false);
      setKeyframe(_newKey, clone.GetChannelCollection(), clone.Stretch, clone.Length, clone.Disabled);
    }

    /// <summary>
    /// Removes any key at _key and adds the new one under _idToReplace. The replacement therefore
    /// keeps the identity of the key it replaces, even though it holds new channel data.
    /// </summary>
    public IKeyframe replaceKeyframe(
      Guid _idToReplace,
      float _key,
      ChannelValueCollection<IKeyframeData> _channels,
      bool _stretch,
      float _length,
      bool _disabled)
    {
      IKeyframe keyframe1 = (IKeyframe) null;
      IKeyframeStore currentStore = getKeyframeStore();
      if (currentStore != null)
      {
        GMBaseTrack man = Resource as GMBaseTrack;
        IKeyframeStore undoableStore = currentStore.CloneForUndoable(man);
        undoableStore.Remove(_key, false);
        keyframe1 = undoableStore.Add(_key, _channels, _stretch, _length);
        keyframe1.Disabled = _disabled;
        keyframe1.OverrideId(_idToReplace);
        setKeyframeStore(undoableStore);
      }
      return keyframe1;
    }

    /// <summary>
    /// A keyframe covers [Key, Key + Length], with both ends inclusive. It is returned if either
    /// range end falls inside it, or if its start or end falls inside [_start, _end]. An empty
    /// track returns null, not an empty list.
    /// </summary>
    public IReadOnlyList<IKeyframe> getKeyframesInRange(float _start, float _end)
    {
      IReadOnlyList<IKeyframe> keyframes = getKeyframes();
      if (keyframes.Count == 0)
        return (IReadOnlyList<IKeyframe>) null;
      List<IKeyframe> keyframesInRange = new List<IKeyframe>();
      foreach (IKeyframe keyframe in keyframes)
      {
        float keyEnd = keyframe.Key + keyframe.Length;
        if (_start >= keyframe.Key && _start <= keyEnd || _end >= keyframe.Key && _end <= keyEnd || keyframe.Key >= _start && keyframe.Key <= _end || keyEnd >= _start && keyEnd <= _end)
          keyframesInRange.Add(keyframe);
      }
      return (IReadOnlyList<IKeyframe>) keyframesInRange;
    }

    /// <summary>
    /// Removes or cuts every keyframe that overlaps [_keyStart, _keyEnd]. Overlaps are found in the
    /// live store but edited in the clone by key. Returns false only when there is no store.
    /// </summary>
    public bool clipKeysInRange(float _keyStart, float _keyEnd)
    {
      IKeyframeStore currentStore = getKeyframeStore();
      if (currentStore == null)
        return false;
      IKeyframeStore undoableStore = currentStore.CloneForUndoable(Resource as GMBaseTrack);
      IReadOnlyList<IKeyframe> keyframesInRange = getKeyframesInRange(_keyStart, _keyEnd);
      if (keyframesInRange != null && keyframesInRange.Count != 0)
      {
        foreach (IKeyframe keyframe in keyframesInRange)
        {
          float keyEnd = keyframe.Key + keyframe.Length;
          // A keyframe lying wholly inside the range is removed outright.
          if (_keyStart <= keyframe.Key && _keyEnd >= keyEnd)
          {
            undoableStore.Remove(keyframe.Key, false);
          }
          else
          {
            // Range strictly inside the keyframe: the key is split in two. For key 10 with length
            // 10 and range 12..15, the first part keeps key 10 with length 2, and the second part
            // starts at 15 with length 10 - 5 = 5, still ending at 20.
            if (_keyStart > keyframe.Key && _keyEnd < keyEnd)
            {
              IKeyframe firstPart = keyframe.Clone();
              firstPart.Length = _keyStart - keyframe.Key;
              IKeyframe secondPart = keyframe.Clone();
              secondPart.Length -= _keyEnd - keyframe.Key;
              secondPart.Key = _keyEnd;
              undoableStore.Remove(keyframe.Key, false);
              undoableStore.Add(firstPart);
              undoableStore.Add(secondPart);
            }
            else if (_keyStart > keyframe.Key && _keyStart < keyEnd)
            {
              IKeyframe trimmed = keyframe.Clone();
              trimmed.Length = _keyStart - keyframe.Key;
              undoableStore.Remove(keyframe.Key, false);
              undoableStore.Add(trimmed);
            }
            else if (_keyEnd > keyframe.Key && _keyEnd < keyEnd)
            {
              IKeyframe trimmed = keyframe.Clone();
              trimmed.Key = _keyEnd;
              trimmed.Length -= _keyEnd - keyframe.Key;
              undoableStore.Remove(keyframe.Key, false);
              undoableStore.Add(trimmed);
            }
          }
        }
      }
      setKeyframeStore(undoableStore);
      return true;
    }

    /// <summary>
    /// Clears [_key, _key + _length] first so the new key does not overlap its neighbours. Returns
    /// false only when the track has no store.
    /// </summary>
    public bool insertKeyframe(
      float _key,
      ChannelValueCollection<IKeyframeData> _channels,
      bool _stretch,
      float _length,
      bool _disabled = false)
    {
      float _keyEnd = _key + _length;
      if (!clipKeysInRange(_key, _keyEnd))
        return false;
      setKeyframe(_key, _channels, _stretch, _length, _disabled);
      return true;
    }

    /// <summary>
    /// Deletes an embedded animation curve owned by the keyframe's first value, so removing a key
    /// does not leave the curve behind.
    /// </summary>
    protected void onKeyframeRemoved(IKeyframe _keyframe)
    {
      if (!(_keyframe.First() is AnimCurveKeyframe animCurveKeyframe))
        return;
      animCurveKeyframe.EmbeddedAnimCurve?.Delete();
    }

    /// <summary>
    /// When _resetCreation is set and the removal empties the store, default creation keys are
    /// recreated at the same position. A keyframe that refers to a resource has this track's
    /// reference removed from that resource once for each of its channels.
    /// </summary>
    public bool removeKeyframe(float _key, bool _resetCreation = true)
    {
      IKeyframeStore currentStore = getKeyframeStore();
      if (currentStore == null)
        return false;
      GMBaseTrack man = Resource as GMBaseTrack;
      IKeyframeStore undoableStore = currentStore.CloneForUndoable(man);
      IKeyframe keyframe = undoableStore.Remove(_key, false);
      if (keyframe != null)
      {
        setKeyframeStore(undoableStore);
        onKeyframeRemoved(keyframe);
        if (_resetCreation && undoableStore.GetKeyframes().Count == 0)
          setCreationKeyframes(_key);
        ResourceBase resource = keyframe.GetResource();
        if (resource != null && resource != null)
        {
          foreach (int channel in keyframe.GetChannels())
            resource.RemoveReference(Resource);
        }
        return true;
      }
      return false;
    }

    /// <summary>
    /// Uses the first builtin parameter flagged CreateOnInit. One creation key is written per key
    /// channel with that channel's default value, and channels whose default cannot be converted
    /// are skipped.
    /// </summary>
    public void setCreationKeyframes(float _key)
    {
      SequenceParameter sequenceParameter = SequenceExtensionManager.GetBuiltinParametersForTrack(Resource as GMBaseTrack).FirstOrDefault<SequenceParameter>((Func<SequenceParameter, bool>) (i => i.CreateOnInit));
      if (sequenceParameter == null)
        return;
      int length = sequenceParameter.KeyChannels.Length;
      for (int _channel = 0; _channel < length; ++_channel)
      {
        if (SequenceExtensionManager.TryMakeKeyframe(sequenceParameter.KeyChannels[_channel].DefaultValue, out IKeyframeData _keyframe))
          setKeyframe(_key, _channel, _keyframe, false, 1f, false, true);
      }
    }

    /// <summary>
    /// Each keyframe passes through onKeyframeRemoved before the store is cleared, so embedded
    /// curves are deleted too.
    /// </summary>
    public void removeAllKeyframes()
    {
      IKeyframeStore currentStore = getKeyframeStore();
      if (currentStore == null)
        return;
      GMBaseTrack man = Resource as GMBaseTrack;
      IKeyframeStore undoableStore = currentStore.CloneForUndoable(man);
      foreach (IKeyframe keyframe in undoableStore.GetKeyframes())
        onKeyframeRemoved(keyframe);
      undoableStore.RemoveAll();
      setKeyframeStore(undoableStore);
    }

    public bool keyExistsInPosition(float _key, bool _ignoreCreation)
    {
      IKeyframeStore keyframeStore = getKeyframeStore();
      return keyframeStore != null && keyframeStore.KeyExists(_key, _ignoreCreation);
    }

    public IKeyframe getThisOrPreviousKeyframe(float _key) => getKeyframeStore()?.GetThisOrPrevious(_key);

    public IKeyframe getThisOrNullKeyframe(float _key) => getKeyframeStore()?.GetThisOrNull(_key);

    public IKeyframe getThisOrNextKeyframe(float _key) => getKeyframeStore()?.GetThisOrNext(_key);

    public bool hasCreationKeys()
    {
      IKeyframeStore keyframeStore = getKeyframeStore();
      return keyframeStore != null && keyframeStore.GetKeyframes().Any<IKeyframe>((Func<IKeyframe, bool>) (i => i.IsCreationKey));
    }

    /// <summary>
    /// Delegates the cut at _key to the store's Trim on a cloned store. The result is null when
    /// there is no store.
    /// </summary>
    public IKeyframe trimKeyframe(
      float _key,
      bool _removeAfter,
      float _sequenceLength)
    {
      IKeyframeStore currentStore = getKeyframeStore();
      IKeyframe keyframe = (IKeyframe) null;
      if (currentStore != null)
      {
        IKeyframeStore undoableStore = currentStore.CloneForUndoable(Resource as GMBaseTrack);
        keyframe = undoableStore.Trim(_key, _removeAfter, _sequenceLength);
        setKeyframeStore(undoableStore);
      }
      return keyframe;
    }

    /// <summary>
    /// Resolves a parameter name to a parameter track and channel. The steps, in order, are: a
    /// direct lookup by name; a lookup of each remap destination, newest mapping first; child
    /// parameter tracks scanned from the end by name; then, per remap, a lookup of its destination
    /// and a child scan by destination name. A match found through a remap uses the remap's channel
    /// instead of _channel.
    /// </summary>
    public DestMap getParameterRemap(string _parameterName, int _channel)
    {
      if (_parameterName == null)
        return (DestMap) null;
      GMParameterTrack track = lookupTrack(_parameterName) as GMParameterTrack;
      if (track != null)
        return new DestMap(track, _channel);
      IList<SolbeTec.Sequences.TrackRemap.Remap> mappings = TrackRemap.GetMappings(_parameterName, _channel);
      if (mappings != null)
      {
        int count1 = mappings.Count;
        while (count1 > 0)
        {
          SolbeTec.Sequences.TrackRemap.Remap remap = mappings[--count1];
          if (lookupTrack(remap.dest) is GMParameterTrack track1)
            return new DestMap(track1, remap.channel);
        }
      }
      IList<GMBaseTrack> tracks = ((GMBaseTrack) Resource).tracks;
      if (tracks == null)
        return (DestMap) null;
      int hashCode = _parameterName.GetHashCode();
      int count2 = tracks.Count;
      while (count2 > 0)
      {
        if (tracks[--count2] is GMParameterTrack track2 && track2.adapter<GMTrackAdapter>().compareName(_parameterName, hashCode))
          return new DestMap(track2, _channel);
      }
      if (mappings == null)
        return (DestMap) null;
      int count3 = mappings.Count;
      while (count3 > 0)
      {
        SolbeTec.Sequences.TrackRemap.Remap remap = mappings[--count3];
        if (lookupTrack(remap.dest) is GMParameterTrack track3)
          return new DestMap(track3, remap.channel);
        int count4 = tracks.Count;
        while (count4 > 0)
        {
          if (tracks[--count4] is GMParameterTrack gmParameterTrack && gmParameterTrack.adapter<GMTrackAdapter>().compareName(remap.dest, remap.hashcode))
            return new DestMap(gmParameterTrack, remap.channel);
        }
      }
      return (DestMap) null;
    }

    public GMParameterTrack getParameterByName(string _parameterName) => getParameterRemap(_parameterName, 0)?.track;

    /// <summary>
    /// Builds the parameter track, parents it to this track and gives it this track's colour. It is
    /// not added to the child list. An unsupported type breaks into the debugger and yields null.
    /// </summary>
    public GMBaseTrack createParameterTrack(Type _type)
    {
      GMBaseTrack subTrack;
      GMBaseTrack resource = Resource as GMBaseTrack;
      if (SequenceExtensionManager.TryMakeTrack(_type, out subTrack))
      {
        subTrack.parent = (ResourceBase) resource;
        subTrack.adapter<GMTrackAdapter>().setTrackColour(resource.trackColour);
        return subTrack;
      }
      YYDebug.BreakDebugger("addParameterTrack: Sequence parameter track type " + _type?.ToString() + " is not supported by any loaded extension.", nameof (createParameterTrack), "D:\\a\\SolbeTec\\SolbeTec\\SolbeTec\\IDE\\Plugins\\Alice\\SequenceAdapters\\Tracks\\GMTrackAdapter.cs", 1205);
      return (GMBaseTrack) null;
    }

    /// <summary>
    /// Unlike createParameterTrack, this appends the new track to the child list and optionally
    /// names it. A missing child list is created here and assigned back.
    /// </summary>
    public GMBaseTrack addParameterTrack(Type _type, string _name = null)
    {
      GMBaseTrack man = Resource as GMBaseTrack;
      GMBaseTrack _track;
      if (SequenceExtensionManager.TryMakeTrack(_type, out _track))
      {
        ResourceList<GMBaseTrack> tracks = man.tracks ?? new ResourceList<GMBaseTrack>();
        tracks.Add(_track);
        _track.parent = (ResourceBase) man;
        _track.adapter<GMTrackAdapter>().setTrackColour(man.trackColour);
        if (_name != null)
          _track.name = _name;
        man.tracks = tracks;
        return _track;
      }
      YYDebug.BreakDebugger("addParameterTrack: Sequence parameter track type " + _type?.ToString() + " is not supported by any loaded extension.", nameof (addParameterTrack), "D:\\a\\SolbeTec\\SolbeTec\\SolbeTec\\IDE\\Plugins\\Alice\\SequenceAdapters\\Tracks\\GMTrackAdapter.cs", 1227);
      return (GMBaseTrack) null;
    }

    /// <summary>
    /// A child with the same builtinName is deleted and replaced by _paramTrack. Otherwise the
    /// track is added only if one of this track's parameters declares that builtin type. Returns
    /// false when neither applies.
    /// </summary>
    public bool tryAddParameterTrack(GMBaseTrack _paramTrack)
    {
      GMBaseTrack resource = Resource as GMBaseTrack;
      if (resource.tracks != null)
      {
        foreach (GMBaseTrack track in resource.tracks)
        {
          if (track.builtinName == _paramTrack.builtinName)
          {
            removeTrack(track);
            addTrack(_paramTrack);
            return true;
          }
        }
      }
      foreach (SequenceParameter allParametersForTrack in SequenceExtensionManager.GetAllParametersForTrack(resource))
      {
        if (allParametersForTrack.BuiltInTrackType == _paramTrack.builtinName)
        {
          addTrack(_paramTrack);
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// When no parameter track resolves, one is created from the runtime type of _value and named
    /// after the parameter, so _value must not be null. A track with an animation curve is written
    /// only when _overrideCreation is set, and then as a curve point. Otherwise the write goes to
    /// the remapped channel.
    /// </summary>
    public void setParameter(
      string _parameter,
      float _key,
      int _channel,
      object _value,
      bool _overrideCreation = false)
    {
      DestMap destMap = getParameterRemap(_parameter, _channel);
      GMBaseTrack gmBaseTrack = destMap != null ? destMap.track : (GMBaseTrack) null;
      if (gmBaseTrack == null)
      {
        gmBaseTrack = addParameterTrack(_value.GetType(), _parameter);
        if (gmBaseTrack == null)
        {
          YYDebug.BreakDebugger("setParameter: Sequence parameter track type " + _value.GetType()?.ToString() + " is not supported by any loaded extension.", nameof (setParameter), "D:\\a\\SolbeTec\\SolbeTec\\SolbeTec\\IDE\\Plugins\\Alice\\SequenceAdapters\\Tracks\\GMTrackAdapter.cs", 1283);
          return;
        }
        gmBaseTrack.name = _parameter;
      }
      GMParameterTrackAdapter gmParameterTrackAdapter = gmBaseTrack.adapter<GMParameterTrackAdapter>();
      if (gmParameterTrackAdapter.hasAnimCurve())
      {
        if (!_overrideCreation)
          return;
        gmParameterTrackAdapter.setAnimCurvePoint(_key, _channel, _value);
      }
      else
        gmParameterTrackAdapter.setKeyframe(_key, destMap != null ? destMap.channel : _channel, _value, false, 1f, false, _overrideCreation);
    }

    /// <summary>
    /// A missing parameter track, or one carrying a DisableModifier, yields _default. Otherwise the
    /// value is evaluated on the remapped channel, following links.
    /// </summary>
    public T getParameter<T>(
      string _parameter,
      int _channel,
      float _key,
      float _length,
      T _default = default)
    {
      DestMap destMap = getParameterRemap(_parameter, _channel);
      GMParameterTrack iAsset = destMap != null ? destMap.track : (GMParameterTrack) null;
      return iAsset != null && !iAsset.adapter<GMTrackAdapter>().hasModifier<DisableModifier>() ? iAsset.adapter<GMTrackAdapter>().evalValue<T>(destMap.channel, _key, _length, _default) : _default;
    }

    public T getParameterWithoutBaseValue<T>(
      string _parameter,
      int _channel,
      float _key,
      float _length,
      T _default = default)
    {
      DestMap destMap = getParameterRemap(_parameter, _channel);
      GMParameterTrack iAsset = destMap != null ? destMap.track : (GMParameterTrack) null;
      return iAsset != null && !iAsset.adapter<GMTrackAdapter>().hasModifier<DisableModifier>() ? iAsset.adapter<GMTrackAdapter>().evalValueWithoutBaseValue<T>(destMap.channel, _key, _length, (object) _default) : _default;
    }

    /// <summary>
    /// Modifiers are keyed by their exact type, so a track holds at most one modifier of each type.
    /// </summary>
    public bool hasModifier<T>() where T : IModifier => ((GMBaseTrack) Resource).modifiers.ContainsKey(typeof (T));

    public T getModifier<T>() where T : IModifier
    {
      IModifier _mod;
      return ((GMBaseTrack) Resource).modifiers.TryGetValue(typeof (T), out _mod) ? (T) _mod : default (T);
    }

    /// <summary>
    /// Refuses a second modifier of the same type and returns false. setModifier removes the old
    /// one first to replace it.
    /// </summary>
    public bool addModifier<T>(T _tag) where T : IModifier, new()
    {
      GMBaseTrack resource = (GMBaseTrack) Resource;
      if (hasModifier<T>())
        return false;
      ResourceDictionary<Type, IModifier> modifiers = resource.modifiers ?? new ResourceDictionary<Type, IModifier>();
      modifiers.Add(typeof (T), (IModifier) _tag);
      resource.modifiers = modifiers;
      return true;
    }

    public void setModifier<T>(T _tag) where T : IModifier, new()
    {
      removeModifier<T>();
      addModifier<T>(_tag);
    }

    public bool removeModifier<T>() where T : IModifier
    {
      GMBaseTrack resource = (GMBaseTrack) Resource;
      if (getModifier<T>() == null)
        return false;
      ResourceDictionary<Type, IModifier> modifiers = resource.modifiers;
      bool removed = modifiers.Remove(typeof (T));
      resource.modifiers = modifiers;
      return removed;
    }

    /// <summary>
    /// The base track has no keyed values, so it always answers with the supplied default.
    /// </summary>
    public virtual object getValue(int _channel, float _key, float _length, object _default) => _default;

    public virtual object getValueWithoutBaseValue(int _channel, float _key, float _length, object _default) => getValue(_channel, _key, _length, _default);

    /// <summary>
    /// Follows the LinkModifier chain to the final track and reads there; otherwise the boxed
    /// result of getValue is cast to T.
    /// </summary>
    public T evalValue<T>(int _channel, float _key, float _length, T _default = default)
    {
      GMBaseTrack linkedTrack = getLinkedTrack();
      return linkedTrack != null ? linkedTrack.adapter<GMTrackAdapter>().evalValue<T>(_channel, _key, _length, _default) : (T) getValue(_channel, _key, _length, (object) _default);
    }

    public T evalValueWithoutBaseValue<T>(
      int _channel,
      float _key,
      float _length,
      object _default)
    {
      GMBaseTrack linkedTrack = getLinkedTrack();
      return linkedTrack != null ? linkedTrack.adapter<GMTrackAdapter>().evalValueWithoutBaseValue<T>(_channel, _key, _length, _default) : (T) getValueWithoutBaseValue(_channel, _key, _length, _default);
    }

    public virtual void updateHeadPinDependents(int _channel, float _key, float _length, object _default)
    {
    }

    public uint getTrackColour() => (Resource as GMBaseTrack).trackColour;

    /// <summary>
    /// The colour passes down recursively to every child marked inheritsTrackColour. A missing
    /// child list means there is nothing to pass down.
    /// </summary>
    public void setTrackColour(uint _value)
    {
      GMBaseTrack gmBaseTrack = Resource as GMBaseTrack;
      gmBaseTrack.trackColour = _value;
      // Colour passes down recursively to every child marked inheritsTrackColour. A missing child
      // list means there is nothing to pass down.
      foreach (GMBaseTrack track in (IEnumerable<GMBaseTrack>) gmBaseTrack.tracks ?? Enumerable.Empty<GMBaseTrack>())
      {
        if (track.inheritsTrackColour)
          track.adapter<GMTrackAdapter>().setTrackColour(_value);
      }
    }

    /// <summary>
    /// Same propagation as the uint overload, recursing through the Colour overload.
    /// </summary>
    public void setTrackColour(Colour _value)
    {
      GMBaseTrack gmBaseTrack = Resource as GMBaseTrack;
      gmBaseTrack.trackColour = _value.Value;
      foreach (GMBaseTrack track in (IEnumerable<GMBaseTrack>) gmBaseTrack.tracks ?? Enumerable.Empty<GMBaseTrack>())
      {
        if (track.inheritsTrackColour)
          track.adapter<GMTrackAdapter>().setTrackColour(_value);
      }
    }

    /// <summary>
    /// When the first builtin parameter declares key channels, their count is used. Otherwise the
    /// count is the largest channel count among the keyframes, with a minimum of 1.
    /// </summary>
    public int getKeyChannelCount()
    {
      GMBaseTrack asset = Resource as GMBaseTrack;
      int channelCount = 1;
      List<SequenceParameter> parameters = SequenceExtensionManager.GetBuiltinParametersForTrack(asset).ToList<SequenceParameter>();
      if (parameters.Count != 0)
      {
        SequenceParameter sequenceParameter = parameters[0];
        if (sequenceParameter.KeyChannels != null)
          return sequenceParameter.KeyChannels.Length;
      }
      foreach (IKeyframe keyframe in getKeyframes())
        channelCount = Math.Max(channelCount, keyframe.GetChannels().Count);
      return channelCount;
    }

    /// <summary>
    /// The copy's keyframe ids are refreshed across its whole subtree, so its keys do not share ids
    /// with the original's.
    /// </summary>
    public GMBaseTrack duplicate()
    {
      GMBaseTrack subTrack = (GMBaseTrack) (Resource as GMBaseTrack)?.DuplicateSimple();
      subTrack.adapter<GMTrackAdapter>().refreshKeyIds(true);
      return subTrack;
    }

    private void refreshKeyIds(bool _recursive)
    {
      GMBaseTrack resource = Resource as GMBaseTrack;
      foreach (IKeyframe keyframe in getKeyframes())
        keyframe.RefreshId();
      if (!_recursive || resource.tracks == null || resource.tracks.Count == 0)
        return;
      foreach (GMBaseTrack track in resource.tracks)
        track.adapter<GMTrackAdapter>().refreshKeyIds(_recursive);
    }

    /// <summary>
    /// Reacts only to changes on this track's own resource. A rename refreshes the cached hash and
    /// builtinName and raises a displayName change. A parent change shifts the current parent into
    /// prevParent before recording the new owner.
    /// </summary>
    private void OnChange(object _sender, string _propertyName)
    {
      if (_sender != Resource)
        return;
      if (_propertyName == "name")
      {
        GMBaseTrack resource = Resource as GMBaseTrack;
        nameHashCode = Resource.name?.GetHashCode() ?? -2;
        resource.builtinName = TrackNames.GetBuiltinTrackFromName(Resource.name);
        Throw_Change("displayName", (object) null, true);
      }
      else
      {
        if (!(_propertyName == "parent"))
          return;
        prevParent = currParent;
        currParent = Resource.Owner;
      }
    }

    /// <summary>
    /// After loading, both parent fields are reset to the owner, so the first later parent change
    /// sees a consistent previous value.
    /// </summary>
    public override void PostDeserialise(GMProject _project)
    {
      base.PostDeserialise(_project);
      prevParent = currParent = Resource.Owner;
    }

    public virtual bool AllowAddParameter(SequenceParameter _sp) => true;

    /// <summary>
    /// -2 means no hash has been cached yet; compareName and OnChange fill it in.
    /// </summary>
    private int nameHashCode = -2;

    /// <summary>
    /// A null name is replaced with "variable" before watching starts. The change callback keeps
    /// the name hash and parent tracking current from then on.
    /// </summary>
    public GMTrackAdapter(ResourceBase _res) : base(_res)
    {
      if (Resource.name == null)
        Resource.name = "variable";
      Resource.StartWatchingForChange(new ChangedEventCallback(OnChange), (string) null);
      prevParent = currParent = Resource.Owner;
    }
  }
}
