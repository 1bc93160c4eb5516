/*
 * Holds a sequence: timing and playback settings, editor canvas and backdrop options, message and
 * moment keyframe stores, an int-to-string map, and the top-level list of tracks that roots the
 * track tree. A sequence either stands alone, with a "sequences" directory and a ".yy" path, or
 * sits under a sprite. Under a sprite it has no path or directory, renaming does nothing, and the
 * spriteId back-link is left out when serialised. Upgrade resets fields newer than the loaded
 * version. PostDeserialise wires track parents and backfills missing collections.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using SolbeTec.Inspector;

namespace SolbeTec.Resources
{
    [DataContract]
    public class GMSequence : ResourceBase, IResourceContainer, SolbeTec.GUI.Gadgets.Sequences.ICanvasSettings
    {
        private eSequenceTimeUnits     mTimeUnits   = eSequenceTimeUnits.Frames;
        private GMSprite               mSprite;
        private eSequencePlayback      mPlayback;
        private eAnimSpeedType         mPlaybackSpeedType;
        private float                  mPlaybackSpeed     = 60.0f;
        private float                  mHeadPosition;
        private bool                   mAutoRecord        = true;
        private float                  mVolume            = 1.0f;
        private float                  mLength            = 60.0f;
        private KeyframeStore<MessageEventKeyframe> mEvents = new KeyframeStore<MessageEventKeyframe>();
        private KeyframeStore<MomentsEventKeyframe> m_moments = new KeyframeStore<MomentsEventKeyframe>();
        private ResourceList<GMBaseTrack> mTracks = new ResourceList<GMBaseTrack>();
        private Point                  mVisibleRange;
        private bool                   mLockOrigin;
        private bool                   mShowBackdrop = true;
        private bool                   mShowBackdropImage;
        private string                 mBackdropImagePath = "";
        private float                  mBackdropImageOpacity = 0.5f;
        private int                    mBackdropWidth = 1366;
        private int                    mBackdropHeight = 768;
        private float                  mBackdropXOffset;
        private float                  mBackdropYOffset;
        private int                    mXorigin;
        private int                    mYorigin;

        /// <summary>
        /// Keyed by int with string values. Both Upgrade and PostDeserialise recreate it when a
        /// loaded file lacks it.
        /// </summary>
        private ResourceDictionary<int, string> m_eventToFunction = new ResourceDictionary<int, string>();
        private GMScript m_eventStubScript = null;

        [DataMember]
        [JsonConverter(typeof(ResourceLinkConverter))]
        public GMSprite                spriteId
        {
            get => GetValue( ref mSprite );
            set => UpdateResourceReference( value, ref mSprite );
        }

        /// <summary>
        /// Json.NET calls ShouldSerialize followed by a property's name to decide whether to write
        /// that property. Here spriteId is omitted when the sequence's parent is that same sprite.
        /// </summary>
        public bool ShouldSerializespriteId()
        {
            return parent != spriteId;
        }

        [DataMember]
        [Inspectable("Inspector_TimeUnits", Category = "Inspector_Category_Properties", Order=10, AutoExpand=true)]
        public eSequenceTimeUnits      timeUnits
        {
            get => GetValue( ref mTimeUnits );
            set => SetValueAndThrowChange( value, ref mTimeUnits );
        }

        [DataMember]
        public eSequencePlayback       playback
        {
            get => GetValue( ref mPlayback );
            set => SetValueAndThrowChange( value, ref mPlayback );
        }

        [DataMember]
        [Inspectable("Inspector_SpeedFPS", Category = "Inspector_Category_Properties", Order=20)]
        public float                   playbackSpeed
        {
            get => GetValue( ref mPlaybackSpeed );
            set => SetValueAndThrowChange( value, ref mPlaybackSpeed );
        }

        
        [DataMember]
        public eAnimSpeedType          playbackSpeedType
        {
            get => GetValue( ref mPlaybackSpeedType );
            set => SetValueAndThrowChange( value, ref mPlaybackSpeedType );
        }

        [DataMember]
        public bool                    autoRecord
        {
            get => GetValue( ref mAutoRecord );
            set => SetValueAndThrowChange( value, ref mAutoRecord );
        }

        [DataMember]
        public float                   volume
        {
            get => GetValue( ref mVolume );
            set => SetValueAndThrowChange( value, ref mVolume );
        }

        /// <summary>
        /// Playhead position. It has no DataMember, so it is never written out. Its setter is the
        /// NoDirty variant and the property is marked UndoDisable.
        /// </summary>
        [UndoDisable]
        public float                     headPosition
        {
            get => GetValue( ref mHeadPosition );
            set => SetValueAndThrowChangeNoDirty( value, ref mHeadPosition );
        }

        /// <summary>
        /// The inspector bounds length at 0, but the setter itself accepts any value.
        /// </summary>
        [DataMember, InspectableLowerBound(LocalisedName = "Inspector_LengthFrames", LowerBound = 0.0f, Category = "Inspector_Category_Properties", Order=30)]
        public float                     length
        {
            get => GetValue( ref mLength );
            set => SetValueAndThrowChange( value, ref mLength );
        }

        /// <summary>
        /// Message keyframes on the sequence timeline. They are not listed by GetResources.
        /// </summary>
        [DataMember]
        public KeyframeStore<MessageEventKeyframe>   events
        {
            get => GetValue( ref mEvents );
            set => SetValueAndThrowChange( value, ref mEvents );
        }

        [DataMember]
        public KeyframeStore<MomentsEventKeyframe> moments
        {
            get => GetValue( ref m_moments );
            set => SetValueAndThrowChange( value, ref m_moments );
        }

        [DataMember]
        public ResourceList<GMBaseTrack> tracks
        {
            get => GetValue(ref mTracks);
            // Unlike a track's tracks setter, the list is kept as given, with no reordering, and
            // null is stored as is. Parents are set only while Active; other cases are left to
            // PostDeserialise. The change is raised on every assignment.
            set
            {
                mTracks = value;
                if ( value != null && ResourceState.Active == State )
                {
                    foreach ( GMBaseTrack res in value )
                        res.parent = this;
                }
                Throw_Change( nameof( tracks ) );
            }
        }

        [DataMember]
        public Point                     visibleRange
        {
            get => GetValue( ref mVisibleRange );
            set => SetValueAndThrowChange( value, ref mVisibleRange );
        }

        [DataMember]
        public bool                      lockOrigin
        {
            get => GetValue( ref mLockOrigin );
            set => SetValueAndThrowChange( value, ref mLockOrigin );
        }

        [DataMember]
        [Inspectable("SequenceCanvas_BackdropEnabled", Category = "Inspector_Category_CanvasFrame", Order=40)]
        public bool                      showBackdrop
        {
            get => GetValue( ref mShowBackdrop );
            set => SetValueAndThrowChange( value, ref mShowBackdrop );
        }

        [DataMember] 
        [Inspectable("Inspector_BackdropImage", Category = "Inspector_Category_CanvasFrame", Order=90)]
        public bool                      showBackdropImage
        {
            get => GetValue( ref mShowBackdropImage );
            set => SetValueAndThrowChange( value, ref mShowBackdropImage );
        }

        [DataMember]
        [Inspectable( CustomLayout = "Inspector_ImageFileBrowser", Category = "Inspector_Category_CanvasFrame", Order =100 )]
        public string                    backdropImagePath
        {
            get => GetValue( ref mBackdropImagePath );
            set => SetValueAndThrowChange( value, ref mBackdropImagePath );
        }

        [DataMember]
        [InspectableRange(LocalisedName = "Inspector_Opacity", Category = "Inspector_Category_CanvasFrame", MinRange = 0f, MaxRange = 1f, StepIncrement = 0.1f, Order = 110)]
        public float backdropImageOpacity
        {
            get => GetValue(ref mBackdropImageOpacity);
            set => SetValueAndThrowChange(value, ref mBackdropImageOpacity);
        }
        
        [DataMember]
        [InspectableLowerBound(LocalisedName = "Inspector_BackdropSize", Category = "Inspector_Category_CanvasFrame", FieldName = "Inspector_Field_Width", LowerBound = 1.0f, AutoExpand = true, Order = 50)]
        public int                       backdropWidth
        {
            get => GetValue( ref mBackdropWidth );
            set => SetValueAndThrowChange( value, ref mBackdropWidth );
        }

        [DataMember]
        [InspectableLowerBound(LocalisedName = "Inspector_BackdropSize", Category = "Inspector_Category_CanvasFrame", FieldName = "Inspector_Field_Height", LowerBound = 1.0f, AutoExpand = true, Order = 60)]
        public int                       backdropHeight
        {
            get => GetValue( ref mBackdropHeight );
            set => SetValueAndThrowChange( value, ref mBackdropHeight );
        }

        [DataMember]
        [Inspectable("Inspector_Offset", FieldName = "Inspector_Field_X", Category = "Inspector_Category_CanvasFrame", Order = 120)]
        public float backdropXOffset
        {
            get => GetValue(ref mBackdropXOffset);
            set => SetValueAndThrowChange(value, ref mBackdropXOffset);
        }
        [DataMember]
        [Inspectable("Inspector_Offset", FieldName = "Inspector_Field_Y", Category = "Inspector_Category_CanvasFrame", Order = 130)]
        public float backdropYOffset
        {
            get => GetValue(ref mBackdropYOffset);
            set => SetValueAndThrowChange(value, ref mBackdropYOffset);
        }

        [DataMember]
        [Inspectable("Inspector_Origin", FieldName = "Inspector_Field_X", Category = "Inspector_Category_CanvasFrame", Order=70)]
        public int                       xorigin
        {
            get => GetValue( ref mXorigin );
            set => SetValueAndThrowChange( value, ref mXorigin );
        }

        [DataMember]
        [Inspectable("Inspector_Origin", FieldName = "Inspector_Field_Y", Category = "Inspector_Category_CanvasFrame", Order = 80)]
        public int                       yorigin
        {
            get => GetValue( ref mYorigin );
            set => SetValueAndThrowChange( value, ref mYorigin );
        }

        [DataMember]
        public ResourceDictionary<int, string> eventToFunction
        {
            get => m_eventToFunction;
            set => SetValueAndAlwaysThrowChange(value, ref m_eventToFunction);
        }

        [DataMember]
        [JsonConverter(typeof(ResourceLinkConverter))]
        public GMScript                eventStubScript
        {
            get => m_eventStubScript;
            set => SetValueAndThrowChange(value, ref m_eventStubScript);
        }

        /// <summary>The size of the sequence's area at frame 0, as the editor last measured it.</summary>
        [IgnoreDataMember] public float seqWidth { get; set; }
        [IgnoreDataMember] public float seqHeight { get; set; }

        /// <summary>
        /// New sequences start at serialisation version 1.4, the version Upgrade stamps on older
        /// files. eventToFunction is replaced through its setter even though the field already
        /// holds a dictionary.
        /// </summary>
        public GMSequence()
        {
            eventToFunction = new();
            version = new SerialiseVersion(1, 4);
        }

        /// <summary>
        /// Resets, on this object, each field newer than the loaded version, then stamps 1.4 and
        /// writes resourceVersion into the JSON. The JSON is otherwise only re-serialised with the
        /// default settings. A file at 1.1 keeps eventToFunction but gets fresh moments and a null
        /// eventStubScript; a file at 1.3 only receives the new version.
        /// </summary>
        public override string Upgrade(string _object)
        {
            JObject o = JObject.Parse(_object);
            if (loadedVersion < "1.1")
            {
                m_eventToFunction = new();
            }
            if (loadedVersion < "1.2")
            {
                m_moments = new();
            }
            if (loadedVersion < "1.3")
            {
                m_eventStubScript = null;
            }

            version = new SerialiseVersion(1, 4);
            o["resourceVersion"] = resourceVersion.ToString();
            return JsonConvert.SerializeObject(o, JSONSerialiseInfo.DefaultSettings);
        }

        /// <summary>
        /// Returns the name plus ".yy", with _name taking precedence over name and an empty name
        /// used if both are null, so "walk" gives "walk.yy". Only a parent whose exact type is
        /// GMSprite, not a subclass, yields an empty path.
        /// </summary>
        public override string GetPath( string _name = null )
        {
            if ( parent == null )
                return (_name ?? name ?? String.Empty) + ".yy";
            else 
            {
                if (parent.GetType() == typeof(GMSprite))
                {
                    return String.Empty; // no path defined if it is owned by a sprite
                }
                else return (_name ?? name ?? String.Empty) + ".yy";
            }
        }

        /// <summary>
        /// Follows the same rule as GetPath, combining "sequences" with the name through
        /// FileIO.PathCombine, e.g. "sequences" and "walk".
        /// </summary>
        public override string GetDirectory( string _name = null )
        {
            if ( parent == null )
                return FileIO.PathCombine( "sequences", _name ?? name ?? String.Empty );
            else
            {
                if (parent.GetType() == typeof(GMSprite))
                {
                    return String.Empty; // no path defined if it is owned by a sprite
                }
                else return FileIO.PathCombine("sequences", _name ?? name ?? String.Empty);
            }
        }

        /// <summary>
        /// A unique name is required only when no sprite is linked through spriteId; the field is
        /// read directly.
        /// </summary>
        public override bool NameMustBeUnique()
        {
            return ( mSprite == null );
        }

        /// <summary>
        /// Renaming reports success without effect while the resource is active in a read-only
        /// project, or when the parent is a GMSprite or a subclass of it. Otherwise base.Rename
        /// decides.
        /// </summary>
        protected override bool Rename( string _newName )
        {
            if ( IsActive && (project?.isReadOnly ?? false) )
                return true;

            if ( parent is GMSprite )
                return true;
            
            return base.Rename( _newName );
        }

        /// <summary>
        /// Reports no children even when tracks exist, while still offering sub-resources.
        /// </summary>
        public bool ContainsChildren() => false;

        public bool ContainsSubResources() => true;

        /// <summary>
        /// Lists tracks depth-first, each followed by its subtree when _recursive. A null track
        /// list gives an empty buffer, which still goes through _sort. Events and moments are not
        /// included.
        /// </summary>
        public IEnumerable<ResourceBase> GetResources( ContainerSortDelegate _sort, bool _recursive )
        {
            List<ResourceBase> buf = new List<ResourceBase>();
            if ( tracks != null )
            {
                foreach ( var t in tracks )
                {
                    buf.Add(t);

                    if ( _recursive )
                        buf.AddRange( t.GetResources(_sort, _recursive) );
                }
            }

            return _sort( buf );
        }

        /// <summary>
        /// Accepts only tracks. It rejects this sequence, anything already parented here and
        /// duplicates, and sets the parent before adding.
        /// </summary>
        public bool AddResource( ResourceBase _res )
        {
            if ( _res == this )
                return false;

            if (_res.parent == this)
                return false;

            var track = _res as GMBaseTrack;
            if (track == null)
                return false;

            if (tracks.Contains(track))
                return false;

            track.parent = this;
            tracks.Add(track);

            Throw_Change(nameof(tracks));

            return true;
        }

        /// <summary>
        /// This form removes and deletes; the removed track's Delete cascades through its child
        /// tracks and events.
        /// </summary>
        public bool RemoveResource( ResourceBase _res )
        {
            return RemoveResource(_res, true);
        }
        /// <summary>
        /// Requires the track to be parented here. Delete runs only when removal succeeded and
        /// _delete is set, and it runs before the change is raised.
        /// </summary>
        public bool RemoveResource( ResourceBase _res, bool _delete )
        {
            if ( _res == this )
                return false;

            if (_res.parent != this)
                return false;

            var track = _res as GMBaseTrack;
            if (track == null)
                return false;

            var res = tracks.Remove(track);
            if (res)
            {
                if (_delete) track.Delete();
                Throw_Change(nameof(tracks));
            }
            return res;
        }

        public bool GetResource(string _resourceName, string _resourcePath, bool _recursive, out ResourceBase _res)
        {
            // A non-blank path must equal this sequence's hosted file path or the lookup fails; a
            // blank path skips the check. After that, the sequence's own name is tried, then
            // tracks depth-first, each child's subtree before the next sibling.
            if (!String.IsNullOrWhiteSpace(_resourcePath) && _resourcePath != GetHostedFilePath())
            {
                _res = null;
                return false;
            }

            if ( _resourceName == name)
            {
                _res = this;
                return true;
            }

            foreach (var track in tracks)
            {
                if (_resourceName == track.name)
                {
                    _res = track;
                    return true;
                }

                if (_recursive && track.GetResource(_resourceName, _resourcePath, _recursive, out _res))
                    return true;
            }

            _res = null;
            return false;
        }

        /// <summary>
        /// Each track's parent is set before that track's own pass. This way, reference patches
        /// collected down the tree end up in this sequence's m_refPatchList before
        /// RemoveBadReferences runs.
        /// </summary>
        public override void PostDeserialise( GMProject _project )
        {
            base.PostDeserialise( _project );
            
            if (tracks != null)
            {
                foreach ( var t in tracks )
                {
                    t.parent = this;
                    t.PostDeserialise( _project );
                }
            }

            // Add the dictionary in if it is not there
            if (eventToFunction == null)
            {
                eventToFunction = new();
                // isDirty is set, as for moments below, so each backfilled value is treated as a
                // change to the resource.
                isDirty = true;
            }

            // Add the keyframe store in if it is not there
            if (moments == null)
            {
                moments = new();
                isDirty = true;
            }

            RemoveBadReferences();
        }


    }
}
