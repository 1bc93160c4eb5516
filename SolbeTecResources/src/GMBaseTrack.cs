/*
 * Models one track of a sequence as a node in a tree. Each track holds child tracks, event
 * resources and a modifier table keyed by modifier type, alongside colour, interpolation, built-in
 * kind and trait settings. As a resource container it lets callers add, remove, list and find
 * children by name, recursing through nested tracks. After loading, PostDeserialise walks the tree
 * top-down and gives each child its parent before the child runs its own pass. Because of that
 * order, the reference patches gathered at every level are handed up toward the root.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using SolbeTec.Inspector;
using SolbeTec.MVC.Sequences;

namespace SolbeTec.Resources
{
    [DataContract]
    public class GMBaseTrack : ResourceBase, IResourceContainer
    {
        private uint                                   mTrackColour;
        private bool                                   mInheritsTrackColour;
        private eInterpolationMode                     mInterpolation = eInterpolationMode.Linear;
        private eBuiltinTrack                          mBuiltinName;
        private eTrackTraits                           mTraits;
        private ResourceList<GMBaseTrack>              mTracks = new ResourceList<GMBaseTrack>();
        private ResourceList<GMEvent>                  mEvents = new ResourceList<GMEvent>();
        /// <summary>
        /// Keyed by each modifier's runtime type, so there is one entry per concrete modifier type.
        /// It is saved through _serializationModifiers as a plain list.
        /// </summary>
        private ResourceDictionary<Type, IModifier>    mModifiers = new ResourceDictionary<Type, IModifier>();
        private bool                                   mIsCreationTrack;

        [DataMember]
        public uint                                    trackColour
        {
            get => GetValue( ref mTrackColour );
            set => SetValueAndThrowChange( value, ref mTrackColour );
        }

        [DataMember]
        public bool                                    inheritsTrackColour
        {
            get => GetValue( ref mInheritsTrackColour );
            set => SetValueAndThrowChange( value, ref mInheritsTrackColour );
        }

        [DataMember, InspectableIgnore]
        public eBuiltinTrack                           builtinName
        {
            // Reads the field directly instead of going through GetValue.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => mBuiltinName;
            set => SetValueAndThrowChange( value, ref mBuiltinName );
        }

        [DataMember, InspectableIgnore]
        public eTrackTraits                            traits
        {
            get => GetValue( ref mTraits );
            set => SetValueAndThrowChange( value, ref mTraits );
        }

        [DataMember]
        public eInterpolationMode                      interpolation
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => mInterpolation; // removing acessor overhead to reduce comparison times.
            set => SetValueAndThrowChange( value, ref mInterpolation );
        }

        [DataMember, InspectableReadOnly]
        public ResourceList<GMBaseTrack>               tracks
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => mTracks; // removing acessor overhead to reduce comparison times.
            // Stores a new list, not the one passed in. Parameter tracks come first, sorted by
            // name, and every other track follows in its given order. For example [graphic "hero",
            // parameter "y", parameter "x"] is stored as [x, y, hero]. Parents are reassigned only
            // while the resource is Active; otherwise they are left for PostDeserialise to set.
            set
            {
                if ( value != null )
                {
                    mTracks = value.Where( i => i is GMParameterTrack ).OrderBy( i => i.name )
                        .Concat( value.Where( i => !(i is GMParameterTrack) ) ).ToResourceList();
                    if ( ResourceState.Active == State )
                    {
                        foreach ( GMBaseTrack res in value )
                            res.parent = this;
                    }
                }
                else
                    mTracks = null;
                
                // Raised on every assignment, including null or an unchanged list.
                Throw_Change( nameof(tracks) );
            }
        }

        [DataMember]
        public ResourceList<GMEvent>                   events
        {
            get => GetValue( ref mEvents );
            set => SetValueAndAlwaysThrowChange( value, ref mEvents );
        }

        /// <summary>
        /// Serialised under the name "modifiers" as a flat list of the dictionary's values. The
        /// setter rebuilds the dictionary, keyed by each modifier's runtime type, and assigns it
        /// through the modifiers setter rather than the field.
        /// </summary>
        [DataMember(Name ="modifiers"), InspectableReadOnly]
        private List<IModifier>                        _serializationModifiers
        {
            // Builds a new list on every read, so editing the result leaves the dictionary
            // untouched.
            get => modifiers.Values.ToList();
            set
            {
                ResourceDictionary<Type, IModifier> newModifiers = new ResourceDictionary<Type, IModifier>();
                foreach (IModifier modifier in value)
                {
                    newModifiers.Add(modifier.GetType(), modifier);
                }

                modifiers = newModifiers;
            }
        }

        [InspectableIgnore]
        public ResourceDictionary<Type, IModifier>     modifiers
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => mModifiers; // removing acessor overhead to reduce comparison times.
            set => SetValueAndAlwaysThrowChange( value,  ref mModifiers );
        }

        [DataMember]
        public bool isCreationTrack
        {
            get => GetValue(ref mIsCreationTrack);
            set => SetValueAndThrowChange(value, ref mIsCreationTrack);
        }

        /// <summary>
        /// Tracks start out inheriting their colour. The field is set directly, so no setter runs
        /// during construction.
        /// </summary>
        public GMBaseTrack()
        {
            mInheritsTrackColour = true;
        }

        /// <summary>
        /// Null when the parent is a sequence or anything other than a track.
        /// </summary>
        public GMBaseTrack parentTrack => parent as GMBaseTrack;

        /// <summary>The sequence or track a track sits under owns it (its adapter finds its sequence through its owner).</summary>
        protected override void UpdateParent(ResourceBase _oldParent) { base.UpdateParent(_oldParent); Owner = parent; }

        /// <summary>
        /// The asset the track shows: the one its earliest asset keyframe holds (a graphic track's
        /// sprite, an audio track's sound...); null for a track without asset keys.
        /// </summary>
        public virtual ResourceBase getDefaultResource()
        {
            // Reflection looks up a public "keyframes" property on the runtime type, which the
            // value-track subclasses declare. A type without one, or whose property isn't an
            // IKeyframeStore, yields null.
            var store = GetType().GetProperty( "keyframes" )?.GetValue( this ) as IKeyframeStore;
            if ( store == null )
                return null;
            // Keys are visited in ascending Key order, so with asset keys at 30 and 10 the one at
            // 10 wins. Keys whose first entry isn't an asset, or has a null Id, are passed over.
            foreach ( IKeyframe key in store.GetKeyframes().OrderBy( _k => _k.Key ) )
            {
                if ( key.First() is AssetKeyframe asset && asset.Id != null )
                    return asset.Id;
            }
            return null;
        }

        public override string GetPath( string _name = null )
        {
            return String.Empty; // tracks don't have paths
        }

        public override void PostDeserialise( GMProject _project )
        {
            base.PostDeserialise( _project );
            
            // Each child gets its parent before its own PostDeserialise runs. That pass ends by
            // copying the child's reference patches into its parent's m_refPatchList, so they land
            // in this track's list. This track then passes the combined list further up.
            if (tracks != null)
            {
                foreach ( var t in tracks )
                {
                    t.parent = this;
                    t.PostDeserialise( _project );
                }
            }

            if (events != null)
            {
                foreach ( var e in events )
                {
                    e.parent = this;
                    e.PostDeserialise( _project );
                }    
            }
            
            // Force parent to take over my reference patches.
            parent?.m_refPatchList.AddRange( m_refPatchList );
            
            RemoveBadReferences();
        }

        /// <summary>
        /// Accepts any name and skips base.Rename entirely.
        /// </summary>
        protected override bool Rename( string _newName )
        {
            return true;
        }

        /// <summary>
        /// Counts child tracks only; events alone don't make a track report children.
        /// </summary>
        public bool ContainsChildren() => tracks.Count > 0;

        public bool ContainsSubResources() => true;

        /// <summary>
        /// Builds a depth-first list in which each child track is followed, when _recursive, by
        /// everything beneath it, and this track's own events come last. Nested calls sort their
        /// part first, then the whole buffer goes through _sort once at this level.
        /// </summary>
        public IEnumerable<ResourceBase> GetResources( ContainerSortDelegate _sort, bool _recursive )
        {
            List<ResourceBase> buf = new List<ResourceBase>();
            foreach ( var t in tracks )
            {
                buf.Add(t);

                if ( _recursive )
                    buf.AddRange( t.GetResources(_sort, _recursive) );
            }

            foreach ( var e in events )
                buf.Add(e);

            return _sort( buf );
        }

        /// <summary>
        /// Refuses the track itself, anything already parented here and anything already in its
        /// list. The parent is set before the item is added. Types other than tracks and events
        /// return false.
        /// </summary>
        public bool AddResource( ResourceBase _res )
        {
            if ( _res == this )
                return false;

            if (_res.parent == this)
                return false;

            var track = _res as GMBaseTrack;
            var evt = _res as GMEvent;
            if ( track != null )
            {
                if (tracks.Contains(track))
                    return false;

                track.parent = this;
                tracks.Add(track);

                Throw_Change( nameof(this.tracks) );

                return true;
            }
            else if ( evt != null )
            {
                if (events.Contains(evt))
                    return false;

                evt.parent = this;
                events.Add(evt);

                Throw_Change( nameof( events ) );

                return true;
            }

            return false;
        }

        /// <summary>
        /// Only removes items whose parent is this track. The parent is cleared only when removal
        /// succeeded, and the removed item is not deleted.
        /// </summary>
        public bool RemoveResource( ResourceBase _res )
        {
            if ( _res == this )
                return false;

            if (_res.parent != this)
                return false;

            var track = _res as GMBaseTrack;
            var evt = _res as GMEvent;
            bool res = false;
            if ( track != null )
            {
                res = tracks.Remove(track);
                if (res) Throw_Change( nameof(this.tracks) );
            }
            else if ( evt != null )
            {
                res = events.Remove(evt);
                if (res) Throw_Change( nameof(events) );
            }

            if (res) _res.parent = null;

            return res;
        }

        public bool GetResource(string _resourceName, string _resourcePath, bool _recursive, out ResourceBase _res)
        {
            if (!String.IsNullOrWhiteSpace(_resourcePath) && _resourcePath == GetHostedFilePath())
            {
                _res = null;
                return false;
            }

            // Lookup order is this track's own name, then each child by name, followed (if
            // _recursive) by that child's subtree before the next sibling, then this track's
            // events. Names compare with exact ordinal equality, so the first match in that order
            // wins.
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

            // Only direct events are searched here. Events of nested tracks are reached through
            // the recursive call above.
            var evt = events.Find( x => x.name == _resourceName );
            if (evt != null)
            {
                _res = evt;
                return true;
            }

            _res = null;
            return false;
        }

        /// <summary>
        /// Child tracks and events are deleted before the base deletion of this track.
        /// </summary>
        public override void Delete()
        {
            if (tracks != null)
            {
                foreach ( var t in tracks )
                {
                    t.Delete();
                }    
            }

            if (events != null)
            {
                foreach ( var e in events )
                {
                    e.Delete();
                }    
            }

            base.Delete();
        }
    }
}
