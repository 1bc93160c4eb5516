/*
 * Places a particle system asset on the sequence canvas and keeps a live particle instance in step
 * with the playhead. The constructor takes the first value of its keyframe, subscribes to the
 * canvas rewind event, reads bounds and origin from the track adapter and loads an icon texture;
 * Destroy undoes each of these. UpdateHead sets the ParticleSystem property from the track's first
 * keyframe. That setter swaps change watchers and creates a new instance, which UpdateHead then
 * resets or advances based on how the head moved. Change notifications from the asset or its
 * emitters recompute the bounds and request a redraw, and a nested inspector class exposes the
 * colour and the default resource.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Styles;
using SolbeTec.Inspector;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.GUI.Gadgets.Sequences.Traits;

namespace SolbeTec.Sequences
{
    internal class CanvasParticleSystem : CanvasItem, STraitBoundingBox
    {
        public CanvasParticleSystem(SequenceCanvas _canvas, GMParticleTrack _track, Keyframe<AssetParticleSystemKeyframe> _keyframe, GMSequence _sequence)
            : base(_canvas, _track, _keyframe, _sequence)
        {
            ForceHighlighted = true;

            m_track = _track;

            m_keyframe = _keyframe;
            // m_value is null when there is no keyframe, and RenderItem draws nothing while it
            // stays null.
            m_value = (m_keyframe != null) ? m_keyframe.First() : null;

            // Destroy removes this same handler, so a destroyed item stops receiving rewinds.
            Canvas.OnRewind.DoEveryTime(RewindOrWrapAround);

            CalculateBounds();

            // The texture is owned by this item and disposed in Destroy.
            mIconTexture = TextureManager.Load(GUIStyle.ResolveGUIPath(kIconImage));
        }

        private void CalculateBounds()
        {
            float originx, originy;

            // The adapter returns the bounds rectangle and gives the origin through out
            // parameters; the width and height back the bounding box, and the origin is where
            // RenderItem centres the icon and offsets the particles.
            rect bounds = m_track.adapter<GMParticleTrackAdapter>().GetParticleSystemBounds(out originx, out originy);

            BoundingBoxWidth = bounds.w;
            BoundingBoxHeight = bounds.h;
            SourceOriginX = originx;
            SourceOriginY = originy;
        }

        public override void Destroy()
        {
            Canvas.OnRewind.Remove(RewindOrWrapAround);

            // Going through the setter stops watching the old asset and drops the particle
            // instance, rather than only clearing the field.
            ParticleSystem = null;

            if (mIconTexture != null)
            {
                mIconTexture.Dispose();
            }

            base.Destroy();
        }

        public float BoundingBoxWidth
        {
            get;
            private set;
        }
        public float BoundingBoxHeight
        {
            get;
            private set;
        }
        public polygon OrientedBoundingBox
        {
            get;
            set;
        }


        public override ResourceBase GetResourceId()
        {
            return (m_value != null) ? m_value.GetResource() : null;
        }

        protected override void RecordSequenceState(bool _autoCreateKeyframe)
        {
            SaveDeltas(_autoCreateKeyframe);
        }

        /// <summary>
        /// Resets happen only while paused; during playback, UpdateHead decides when to reset.
        /// </summary>
        private void RewindOrWrapAround()
        {
            if (!Canvas.IsSequencePlaying)
            {
                if (m_particleSystemInstance != null)
                {
                    m_particleSystemInstance.ResetParticles(false);
                }
            }
        }

        public override void UpdateHead(float _headPosition, IKeyframe _keyframe)
        {
            base.UpdateHead(_headPosition, _keyframe);

            // This is the value under the head, so it becomes null outside any keyframe and hides
            // the particles there.
            m_value = (_keyframe != null) ? _keyframe.First() as AssetParticleSystemKeyframe : null;

            AssetParticleSystemKeyframe firstkf = GetFirstKeyFrame();
            // The asset always comes from the track's first keyframe, not the one under the head;
            // the setter does nothing when the asset is unchanged.
            ParticleSystem = firstkf != null && firstkf.Id != null ? (firstkf.Id as GMParticleSystem) : null;

            if (m_particleSystemInstance != null)
            {
                if (Canvas.IsSequencePlaying)
                {
                    // Example: last head 4, new head 6 gives delta 2, a forward step.
                    float delta = _headPosition - m_lastHead;

                    if (delta != 0f)
                    {
                        if (_keyframe != null)
                        {
                            float kfstart = _keyframe.Key;
                            float kfend = _keyframe.Key + _keyframe.Length;

                            // With a keyframe at 5 of length 10, moving forward from 4 means the
                            // head has just entered the keyframe, so particles restart. Moving
                            // backward from beyond 15 means it entered from the end, which also
                            // restarts them.
                            if (delta > 0f)
                            {
                                if (m_lastHead < kfstart)
                                {
                                    m_particleSystemInstance.ResetParticles(false);
                                }
                            }
                            else
                            {
                                if (m_lastHead > kfend)
                                {
                                    m_particleSystemInstance.ResetParticles(false);
                                }
                            }
                        }
                    }


                    // Direction is -1, 0 or 1. Under ping-pong, any change of sign resets the
                    // particles, including a change to or from 0.
                    int direction = Math.Sign(delta);

                    //switch our motion around
                    if (
                        (Canvas.Sequence.playback == eSequencePlayback.PingPong && m_playDirection != direction) ||
                        (Canvas.Sequence.playback == eSequencePlayback.Reverse && delta > 0f)
                    )
                    {
                        // Reset whenever ping-pong turns around or reverse playback wraps
                        // forward.
                        m_particleSystemInstance.ResetParticles(true);
                    }
                    m_playDirection = direction;

                    m_particleSystemInstance.UpdateParticles(false);
                }
                // This is stored even while paused, so the first delta after playback resumes is
                // measured from the last scrub position.
                m_lastHead = _headPosition;
            }
        }

        protected override void RenderItem(TimeSpan _deltatime, GUILayout _canvasLayout, rect _contentarea)
        {
            if (!Visible)
            {
                return;
            }

            if (m_value == null)
            {
                return;
            }

            if (m_particleSystemInstance == null)
            {
                return;
            }

            // The 16 by 16 icon is drawn only when paused and is centred on the source origin,
            // using the whole texture as its source region.
            if (!Canvas.IsSequencePlaying && mIconTexture != null)
            {
                float w = 16f;
                float h = 16f;

                Scene.DrawTexturedQuadRegion(mIconTexture,
                    new rect(SourceOriginX - w * 0.5f, SourceOriginY - h * 0.5f, w, h, true),
                    new rect(0f, 0f, mIconTexture.width, mIconTexture.height, false)
                );
            }

            //NB: particles should be done in item scene space!!!

            float originx = SourceOriginX - mParticleSystem.xorigin;
            // Example: SourceOriginX 100 and an asset xorigin of 20 give a draw origin x of 80.
            float originy = SourceOriginY - mParticleSystem.yorigin;

            m_particleSystemInstance.DrawParticles(originx, originy, FinalBlendColor);
        }

        private void ParticleSystemChanged(object _sender, string _property)
        {
            // Only origin and emitter-list changes on the asset, or region changes on an emitter,
            // affect the bounds; any other property is ignored.
            bool invalidate = false;

            if (_sender is GMParticleSystem)
            {
                if (_property == "xorigin" || _property == "yorigin" || _property == "emitters")
                {
                    invalidate = true;
                }
            }
            else if (_sender is GMPSEmitter)
            {
                if (_property == "regionX" || _property == "regionY" || _property == "regionW" || _property == "regionH")
                {
                    invalidate = true;
                }
            }

            if (invalidate)
            {
                CalculateBounds();

                //always recalculate the matrices
                RequestRebuildMatrices();

                //flag up a render for NOW
                Canvas.RequireRenderItems = true;
            }
        }

        /// <summary>
        /// Returns null when the track or its keyframe list is missing or empty, or when the first
        /// value is not a particle system keyframe.
        /// </summary>
        private AssetParticleSystemKeyframe GetFirstKeyFrame()
        {
            IReadOnlyList<IKeyframe> keyframes = (m_track != null && m_track.keyframes != null) ? m_track.keyframes.GetKeyframes() : null;

            if (keyframes != null && keyframes.Count > 0)
            {
                return keyframes[0].First() as AssetParticleSystemKeyframe;
            }

            return null;
        }

        protected class CParticleTrackInspectable : CItemInspectable
        {
            public CanvasParticleSystem Item
            {
                get
                {
                    return m_item as CanvasParticleSystem;
                }
            }

            public CParticleTrackInspectable(CanvasItem _item) : base(_item)
            {

            }

            public override string GetTypeName(bool _plural)
            {
                // These are localisation keys, not display text.
                return _plural == false ? "SeqParticleTrack_Singular" : "SeqParticleTrack_Plural";
            }

            [InspectableAttribute("Track_Color", null, 294, Category = "Inspector_Category_Transform", Order = 80)]
            [InspectorModifiesTrack("blend_multiply")]
            public Colour ColourMultiply
            {
                get
                {
                    return Item.ColourMultiply;
                }
                set
                {
                    Item.ColourMultiply = value;
                }
            }

            [InspectableAssetRefAttribute(typeof(GMParticleSystem), "Inspector_AssetRefFW", Sticky = true, HasDefault = false, Order = 2)]
            public GMParticleSystem ParticleResourceId
            {
                get
                {
                    return Item.ParticleSysResourceId;
                }
                set
                {
                    Item.ParticleSysResourceId = value;
                }
            }
        }

        protected readonly GMParticleTrack m_track;
        
        
        
        /// <summary>
        /// Reads and writes the adapter's default resource. Writes are ignored while the item is
        /// Locked or when there is no adapter.
        /// </summary>
        protected GMParticleSystem ParticleSysResourceId
        {
            get
            {
                var adapter = m_track?.adapter<GMParticleTrackAdapter>();
                return adapter?.getDefaultResource() as GMParticleSystem;
            }
            set
            {
                if (Locked)
                {
                    return;
                }

                var adapter = m_track?.adapter<GMParticleTrackAdapter>();
                if (adapter == null)
                {
                    return;
                }

                adapter.ChangeResource(value);
            }
        }
        public override IInspectable InspectableObject
        {
            get
            {
                if (m_inspectableItem == null)
                {
                    // Created once on first access and reused afterwards.
                    m_inspectableItem = new CParticleTrackInspectable(this);
                }

                return m_inspectableItem;
            }
        }

        //-----------------------------------------------------------------------------------------------------

        protected Keyframe<AssetParticleSystemKeyframe> m_keyframe;
        protected AssetParticleSystemKeyframe m_value;

        private IParticleSystemInstance m_particleSystemInstance;
        private float m_lastHead;
        private int m_playDirection;

        //-----------------------------------------------------------------------------------------------

        private const string kIconImage = "particle_instance_icon.png";
        private TextureRef mIconTexture;

        private GMParticleSystem mParticleSystem;

        private GMParticleSystem ParticleSystem
        {
            get
            {
                return mParticleSystem;
            }
            set
            {
                // The equality check stops every UpdateHead call from rebuilding the instance.
                if (value != mParticleSystem)
                {
                    if (mParticleSystem != null)
                    {
                        // The old asset is unwatched before the field changes, so its
                        // notifications no longer reach this item.
                        mParticleSystem.StopWatchingForChange(ParticleSystemChanged, null);
                    }

                    if (m_particleSystemInstance != null)
                    {
                        m_particleSystemInstance = null;
                    }

                    mParticleSystem = value;

                    if (mParticleSystem != null)
                    {
                        mParticleSystem.StartWatchingForChange(ParticleSystemChanged, null);
                        // When ParticleRender is null, the instance stays null and both UpdateHead
                        // and RenderItem skip the particles.
                        m_particleSystemInstance = ParticleManager.ParticleRender?.CreatePSInstance(mParticleSystem);
                    }
                }
            }
        }
    }
}
