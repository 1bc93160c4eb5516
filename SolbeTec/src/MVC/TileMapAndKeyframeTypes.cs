/*
 * Callback signatures for tile map changes and for sequence playback. Also defines the interfaces
 * for keyframe data, keyframes and the per-track stores that add, set, remove, split and look up
 * keyframes by key. It holds constants for key lengths and enums for interpolation, sound looping
 * and track traits. A keyframe carries values per channel through ChannelValueCollection, and both
 * keyframes and their data list the resource ids they embed.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using SolbeTec.Core;
using SolbeTec.MVCFormat;
using SolbeTec.MVC;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.MVC
{
    public delegate void TileMapChanged(TileMap _sender);
    public delegate void TileMapRestored(TileMap _sender, object _userData);
    public delegate void TileMapSizeDecreased(int _oldWidth, int _oldHeight, int _newWidth, int _newHeight);
    public delegate void TileMapGridAdjust(ipoint _adjustAmount);
    /// <summary>
    /// Receives the number of columns added on the left and rows added on top, plus the new size.
    /// </summary>
    public delegate void TileMapSizeIncreased(int _addedLeftColumns, int _addedTopRows, int _newWidth, int _newHeight);
    public delegate void TileAnimationChanged(TileAnimation _sender);
}

namespace SolbeTec.MVC.Sequences
{
    public delegate void SequencePlaybackDelegate(GMSequence_Controller _sequence);

    public delegate void SequenceGizmoToggled(int _key, bool _enabled);

    public interface IKeyframeData
    {

        IKeyframeData Clone();

        /// <summary>
        /// Lets callers find which resource ids a keyframe's data embeds.
        /// </summary>
        IList<Guid> GetEmbeddedResourceIds();
    }

    public interface IKeyframe
    {
        Guid id { get; }
        float Key { get; set; }
        float Length { get; set; }
        bool Stretch { get; set; }
        bool Disabled { get; set; }
        Type GetValueType();
        IList<Guid> GetEmbeddedResourceIds();
        IKeyframe Clone();
        IKeyframe ShallowClone();
        int[] GetChannels();
        ChannelValueCollection<IKeyframeData> GetChannelCollection();
        IKeyframeData First();
        bool HasChannel(int _channel);
        IKeyframeData GetValue(int _channel);
        void OverrideId(Guid _newId);

    }

    public interface IKeyframeStore
    {
        IList<IKeyframe> GetKeyframes();
        IKeyframe Add(IKeyframe _keyframe);
        /// <summary>
        /// Length defaults to 1.0 when omitted, four times KEY_MIN_LENGTH.
        /// </summary>
        IKeyframe Add(float _key, int _channel, IKeyframeData _value, bool _stretch, float _length= 1.0f);
        IKeyframe Add(float _key, ChannelValueCollection<IKeyframeData> _channels, bool _stretch, float _length = 1.0f);
        IKeyframe Set(float _key, ChannelValueCollection<IKeyframeData> _channels, bool _stretch, float _length= 1.0f);
        IKeyframe Set(float _key, int _channel, IKeyframeData _value, bool _stretch, float _length = 1.0f);
        IKeyframe Remove(float _key, bool _shift);
        IKeyframe Split(float _key);
        IKeyframe GetThisOrPrevious(float _key);
        float GetLastKey();
        IKeyframeStore CopyIntoTrack(GMBaseTrack_Controller _track);
        /// <summary>
        /// Duplicates the store for a given owner track for undo use.
        /// </summary>
        IKeyframeStore CloneForUndoable(GMBaseTrack_Controller _owner);
    }
    
    public static class SequenceConsts
    {
        /// <summary>
        /// Both KEY_MIN_LENGTH and TRACK_OFFSET_IN_KEYS equal 0.25 keys.
        /// </summary>
        public const float KEY_MIN_LENGTH = .25f;
        public const float TRACK_OFFSET_IN_KEYS = KEY_MIN_LENGTH;

        /// <summary>
        /// Negative tolerance of -0.0001 used in key-length comparisons.
        /// </summary>
        public const float KEY_LENGTH_EPSILON = -0.0001f;
    }

    public enum eInterpolationMode
    {
        None,
        Linear
    }

    public enum eSoundMode
    {
        Single,
        Loop
    }

    /// <summary>
    /// Values combine bitwise; ChildrenShouldIgnoreOrigin is bit 0, value 1.
    /// </summary>
    [Flags]
    public enum eTrackTraits
    {
        None = 0,
        ChildrenShouldIgnoreOrigin = 1 << 0
    }
}
