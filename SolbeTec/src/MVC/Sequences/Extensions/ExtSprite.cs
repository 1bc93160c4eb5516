using System;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.MVCFormat;

namespace SolbeTec.MVC.Sequences.Extensions
{
    /// <summary>
    /// Sequence extension for sprites: adds the sprite-frames track, sprite and frame keyframes,
    /// and the built-in image parameters.
    /// </summary>
    public class ExtSprite : ISequenceExtension
    {
        private Type[] m_types = new[]
        {
            typeof(GMSprite_Controller),
            typeof(GMSprite_View),
            typeof(GMSpriteFrame_Controller),
            typeof(GMSpriteFrame_View)
        };

        private Type[] m_tracks = new[]
        {
            typeof(GMSpriteFramesTrack_Controller)
        };

        /// <summary>
        /// image_angle and image_blend are the source names TrackRemap maps onto rotation and
        /// blend_multiply by default.
        /// </summary>
        private SequenceParameter[] m_parameters = new[]
        {
            SequenceParameter.LinearInteger("image_index", eBuiltinTrack.ImageIndex),
            SequenceParameter.LinearColour( "image_blend", eBuiltinTrack.ImageBlend),
            SequenceParameter.LinearFloat(  "image_speed", eBuiltinTrack.ImageSpeed),
            SequenceParameter.LinearFloat(  "image_angle", eBuiltinTrack.ImageAngle),
            SequenceParameter.LinearFloat(  "width",       eBuiltinTrack.Width),
            SequenceParameter.LinearFloat(  "height",      eBuiltinTrack.Height),
        };

        /// <summary>
        /// Get-only with no initialiser or constructor, so this is always false.
        /// </summary>
        public bool             HasContextMenu         { get; }
        public bool             IntroducesNewTrack     => true;
        public Type[]           IntroducedTracks       => m_tracks;
        public SequenceParameter[] Parameters          => m_parameters;

        /// <summary>
        /// Determines if this extension creates the specified tyoe of rack
        /// </summary>
        public bool SupportsTypeAsTrack(Type _type)
        {
             // Accepts every type; CreateTrack ignores _type and always makes a sprite-frames
             // track.
             return true;
        }

        /// <summary>
        /// Requests creation of a track of the specified type.<br />
        /// </summary>
        public GMBaseTrack_Model CreateTrack(Type _type)
        {
            return IDE.ms_ModelManager.CreateObject<GMSpriteFramesTrack_Model>("GMSpriteFramesTrack");
        }

        public bool IntroducesNewKeyframe => true;

        /// <summary>
        /// Determines if this extension creates a keyframe of the specified type
        /// </summary>
        public bool SupportsTypeAsKeyframe(Type _type)
        {
            return true;
        }

        public IKeyframeData CreateKeyframe(object _value)
        {
            // Frame values are tested before sprite values, with controller and view handled
            // alike; anything else, null included, gives null.
            if (_value is GMSpriteFrame_Controller frameC)
            {
                return new SpriteFrameKeyframe(frameC.id);
            } 
            if (_value is GMSpriteFrame_View frameV)
            {
                return new SpriteFrameKeyframe(frameV.id);
            } 
            if (_value is GMSprite_Controller spriteC)
            {
                return new GuidSpriteKeyframe(spriteC.id);
            } 
            if (_value is GMSprite_View spriteV)
            {
                return new GuidSpriteKeyframe(spriteV.id);
            }
            return null;
        }

        /// <summary>
        /// Gets the type
        /// </summary>
        public Type GetKeyframeType(object _value)
        {
            // Any value that is not a sprite frame, null included, reports GuidSpriteKeyframe.
            return _value is GMSpriteFrame_Controller || _value is GMSpriteFrame_View ? typeof(SpriteFrameKeyframe) : typeof(GuidSpriteKeyframe);
        }

        /// <summary>
        /// Called when a context menu is requested on a track, after the menu has been populated with standard options.<br />
        /// Note that this amy be a track created by another extension, but supporting the type of track we passed to <see cref="CreateTrack"/>.<br />
        /// This will be called AFTER <see cref="CreateTrack"/>
        /// </summary>
        public void OnTrackContextMenu(GMBaseTrack_Controller track, ContextMenu _menu, IWindowInterface _interface)
        {
        }
    }
}
