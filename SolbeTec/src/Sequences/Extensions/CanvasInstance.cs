/*
 * Shows an instance-track keyframe on the sequence canvas by drawing the sprite of the object
 * resource that the keyframe refers to, not a sprite picked directly. The constructor and
 * UpdateHead take the first entry of the current keyframe and pass its resource to ChangeObject.
 * ChangeObject subscribes to that object's "spriteId" changes so the drawn sprite follows edits to
 * the object; the next ChangeObject call and Destroy unsubscribe again. Nested inspector classes
 * expose the track's default object as an asset reference and preview one frame of its sprite. The
 * render overrides draw placeholder textures when the object or sprite is missing and a frame that
 * may have a fixed screen size, and hit testing uses that same size.
 */
using System;
using System.Linq;

using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Inspector;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.GUI.Gadgets.Sequences.Traits;
using SolbeTec.GUI.Styles;
using SolbeTec.Inspector;
using SolbeTec.Resources;

namespace SolbeTec.Sequences.Extensions
{
    public class CanvasInstance : CanvasSprite
    {
        /// <summary>
        /// Inspector wrapper for a CanvasInstance, adding an object asset reference to the sprite
        /// properties it inherits.
        /// </summary>
        protected class CInstanceInspectable : CanvasSprite.CSpriteBaseInspectable
        {
            /// <summary>
            /// Casts the base's m_item back to CanvasInstance so that the outer class's protected
            /// ObjectResourceId can be reached.
            /// </summary>
            private CanvasInstance Item => m_item as CanvasInstance;

            public CInstanceInspectable( CanvasItem _item ) : base( _item ) { }

            public override string GetTypeName( bool _plural )
            {
                // Picks between two text keys depending on whether a plural name is asked for.
                return _plural ? "SeqObjectTrack_Plural" : "SeqObjectTrack_Singular";
            }
            public override string IconPath
            {
                get
                {
                    GMSprite sprite;
                    // The icon comes from the object's sprite. It is null when there is no object,
                    // the object has no sprite, or the sprite has no IDEResourceAdapter.
                    if( this.ObjectResourceId != null && ( sprite = this.ObjectResourceId.spriteId ) != null )
                    {
                        return sprite.adapter<IDEResourceAdapter>()?.iconFile;
                    }
                    return null;
                }
            }

            [InspectableAssetRef( typeof( GMObject ), "Inspector_AssetRefFW", Sticky = true, HasDefault = false, Order = 2 )]
            public GMObject ObjectResourceId
            {
                // Both accessors go through the outer item, so a write is ignored there while the
                // item is Locked.
                get => Item.ObjectResourceId;
                set => Item.ObjectResourceId = value;
            }
        }

        /// <summary>
        /// Links CInstanceInspectable to a preview that shows the object's sprite rather than a
        /// sprite of its own.
        /// </summary>
        private class CanvasInstanceInspectorExt : CanvasSprite.CanvasSpriteInspectorExt
        {
            public override Type SupportedType
            {
                get
                {
                    return typeof( CanvasInstance.CInstanceInspectable );
                }
            }

            public override IInspectorPreviewGadget GetPreviewGadget( object _item, IInspectorModule _module )
            {
                // A new gadget is made on each call and given its source at once.
                InstancePreviewGadget gadget = new InstancePreviewGadget();
                gadget.SetSource( _item );
                return gadget;
            }
        }

        private class InstancePreviewGadget : InspectorImagePreview
        {
            public override void SetSource( object _source )
            {
                CInstanceInspectable inspectable = _source as CInstanceInspectable;
                GMSprite sprite = inspectable?.ObjectResourceId?.spriteId;
                // An object whose sprite has no frames clears the preview. An ImageIndex outside
                // the frame range leaves whatever image was shown before.
                if( sprite != null && sprite.frames.Any() )
                {
                    int index = (int)inspectable.ImageIndex;
                    if( index >= 0 && index < sprite.frames.Count )
                    {
                        string path = sprite.frames[index].adapter<GMSpriteFrameAdapter>().GetCompositePath();
                        this.m_image.ImagePath = path;
                        // The content size comes from the sprite's width and height, not from the
                        // frame image file.
                        this.SetContentSize( sprite.width, sprite.height );
                    }
                }
                else
                {
                    this.m_image.ImagePath = null;
                }
            }
        }

        /// <summary>
        /// The keyframe this item currently shows; UpdateHead compares against it to spot a
        /// keyframe change.
        /// </summary>
        private Keyframe<AssetInstanceKeyframe> m_keyframe;
        /// <summary>
        /// First entry of m_keyframe; its Id holds the object resource.
        /// </summary>
        private AssetKeyframe m_value;

        private readonly GMInstanceTrack m_track;

        /// <summary>
        /// The object being drawn. Its "spriteId" property is watched for as long as it is held
        /// here.
        /// </summary>
        private GMObject m_object;

        public override IInspectable InspectableObject
        {
            get
            {
                // Built lazily on first use and cached in the base field after that.
                if( m_inspectableItem == null )
                {
                    m_inspectableItem = new CInstanceInspectable( this );
                }
                return m_inspectableItem;
            }
        }

        protected GMObject ObjectResourceId
        {
            // Reads the track's default resource, not the keyframe's value. It is null when there
            // is no track, no adapter, or the resource is not a GMObject.
            get => m_track?.adapter<GMInstanceTrackAdapter>()?.getDefaultResource() as GMObject;
            set
            {
                if( Locked ) return;
                // Writes go through the GMResourceTrackAdapter, a different adapter from the one
                // the getter reads.
                m_track?.adapter<GMResourceTrackAdapter>()?.ChangeResource( value );
            }
        }

        public CanvasInstance( SequenceCanvas _canvas, GMInstanceTrack _track, Keyframe<AssetInstanceKeyframe> _keyframe, GMSequence _sequence )
             : base( _canvas, _track, _keyframe, _sequence )
        {
            m_track = _track;
            m_keyframe = _keyframe;

            // With no keyframe, m_value stays null and the item starts with no object.
            m_value = m_keyframe?.First();
            // An Id that is not a GMObject becomes null, so the missing-resource placeholder is
            // used.
            this.ChangeObject( m_value?.Id as GMObject );
        }

        public override ResourceBase GetResourceId()
        {
            // Reports the object, not the sprite drawn from it.
            return m_object;
        }

        public override void UpdateHead( float _headPosition, IKeyframe _keyframe )
        {
            if( m_ignoreUpdate )
                return;

            // The base runs first, and only then is the object looked at again.
            base.UpdateHead( _headPosition, _keyframe );

            // Only a change of keyframe object triggers a reload. Moving the head inside the same
            // keyframe keeps the current object and its watcher.
            if( _keyframe != m_keyframe )
            {
                m_keyframe = (Keyframe<AssetInstanceKeyframe>)_keyframe;

                m_value = m_keyframe?.First();

                // if it's not an instance then try and make it null and change.
                this.ChangeObject( m_value?.Id as GMObject );
            }
        }

        protected override void RecordSequenceState( bool _autoCreateKeyframe )
        {
            // Only the deltas are saved, using the caller's flag for auto-creating a keyframe.
            SaveDeltas( _autoCreateKeyframe );
        }

        /// <summary>
        /// Left empty so the base never sets the sprite from keyframe data. Here the sprite always
        /// comes from the object's spriteId.
        /// </summary>
        protected override void SetSpriteFromKeyframe()
        {
            // Nope!
        }

        /// <summary>
        /// Switch to a new Obj resource and update the canvas display.
        /// </summary>
        /// <param name="_newObject"></param>
        private void ChangeObject( GMObject _newObject )
        {
            // Unsubscribe from the old object first, so it stops calling ObjectSpriteIdChanged on
            // this item.
            if( m_object != null )
                m_object.StopWatchingForChange( this.ObjectSpriteIdChanged, "spriteId" );

            // Gizmo rendering stays off whenever an object is set. Only the null branch turns it
            // back on.
            EnableGizmoRendering = false;

            m_object = _newObject;

            // m_useOrigin becomes true only when a real sprite change happens below.
            m_useOrigin = false;

            if( m_object != null )
            {
                GMSprite sprite = m_object.spriteId;
                // If the new object uses the sprite already shown, the sprite is not reloaded.
                if( m_sprite == null || m_sprite != sprite )
                {
                    m_useOrigin = true;
                    this.ChangeSprite( sprite );
                    this.UpdateSprite();
                }

                m_object.StartWatchingForChange( this.ObjectSpriteIdChanged, "spriteId" );
            }
            else
            {
                // No object clears the sprite, and gizmos are enabled again for the placeholder.
                this.ChangeSprite( null );
                this.UpdateSprite();

                EnableGizmoRendering = true;
            }

        }

        /// <summary>
        /// Called when the watched object's spriteId changes. Unlike ChangeObject, it leaves
        /// m_useOrigin as it is.
        /// </summary>
        private void ObjectSpriteIdChanged( object _sender, string _propertyname )
        {
            GMSprite sprite = m_object.spriteId;
            if( m_sprite == null || m_sprite != sprite )
            {
                this.ChangeSprite( sprite );
                this.UpdateSprite();
            }
        }

        protected override void RenderLocalGizmos( TimeSpan _deltatime, GUILayout _canvasLayout, rect _contentarea )
        {
            // Drawn when the gizmo is forced on or the missing-resource gizmo is switched on
            // globally.
            if( ForceEnableGizmo || SequenceExtensionManager.IsGizmoEnabled( (int)eBuiltinCanvasGizmo.MissingResource ) )
            {
                if( m_object == null )
                {
                    point area_centre = _contentarea.Centre();

                    // The content centre is scaled by ClipScale into screen space. The size is the
                    // texture's pixel size times the DPI conversion.
                    rect dest = new rect( area_centre.x * _canvasLayout.ClipScale, area_centre.y * _canvasLayout.ClipScale,
                                                Canvas.MissingResourceTexture.width * GUILayout.DPIPixelToScreenConversion,
                                                Canvas.MissingResourceTexture.height * GUILayout.DPIPixelToScreenConversion )
                    { IsScreenSpaceHack = true };
                    // Shift by half the size so the quad is centred. For example, a 64-pixel
                    // texture at a conversion of 1.5 gives a width of 96 and moves x left by 48.
                    dest.x -= dest.w * 0.5f;
                    dest.y -= dest.h * 0.5f;

                    Graphics.Scene.DrawTexturedQuadRegion( Canvas.MissingResourceTexture, dest
                    , new rect( 0, 0, Canvas.MissingResourceTexture.width, Canvas.MissingResourceTexture.height ) );
                }
                else
                {
                    GMSprite spriteResource = m_object.spriteId;
                    if( spriteResource == null )
                    {
                        point area_centre = _contentarea.Centre();

                        rect dest = new rect( area_centre.x * _canvasLayout.ClipScale, area_centre.y * _canvasLayout.ClipScale,
                                                    Canvas.MissingResourceTexture.width * GUILayout.DPIPixelToScreenConversion,
                                                    Canvas.MissingResourceTexture.height * GUILayout.DPIPixelToScreenConversion )
                        { IsScreenSpaceHack = true };
                        dest.x -= dest.w * 0.5f;
                        dest.y -= dest.h * 0.5f;

                        // The object exists but has no sprite, so the missing-sprite texture is
                        // drawn.
                        Graphics.Scene.DrawTexturedQuadRegion( Canvas.MissingSpriteTexture, dest
                        , new rect( 0, 0, Canvas.MissingSpriteTexture.width, Canvas.MissingSpriteTexture.height ) );
                    }
                }
            }
        }

        /// <summary>
        /// Override this to render the frame around the canvas item.
        /// </summary>
        /// <param name="_frame"></param>
        protected override void RenderBoundingBox( rect _bbox, GUIStyle _frame, GUILayout _canvasLayout, Colour _col = null )
        {
            // size is not correct if the frame hasn't loaded. Just request new render until the frame is loaded and ready to go....
            if( !_frame.Frame.FrameTexture.IsLoaded )
                WindowManager.OnProcess.DoOnce( ( _delteTime ) => Canvas.RequireRenderEditor = true );

            // With no colour passed in, the style's content colour is used.
            Colour framecolour = _col ?? _frame.ContentColour;

            if( !this.HasFixedScreenSize )
            {
                // Half the frame's border size, in canvas units, so the scaled corners can be
                // pulled back by it.
                float centrex = _frame.Frame.Sizes[0].w / _canvasLayout.ClipScale * 0.5f;
                float centrey = _frame.Frame.Sizes[0].h / _canvasLayout.ClipScale * 0.5f;

                point tl = new point( _bbox.x - centrex, _bbox.y - centrey ) * _canvasLayout.ClipScale;
                point br = new point( _bbox.right - centrex, _bbox.bottom - centrey ) * _canvasLayout.ClipScale;

                // Adding the full border size makes the frame extend half a border past each side.
                // For example, with bbox x from 10 to 30, ClipScale 2 and a border of 8: centrex
                // is 2, tl.x is 16, br.x is 56 and w is 48. The frame runs from 16 to 64 around a
                // box at 20 to 60.
                float w = br.x - tl.x + _frame.Frame.Sizes[0].w;
                float h = br.y - tl.y + _frame.Frame.Sizes[0].h;

                _frame.Frame.RenderFrame( tl.x, tl.y, w, h, framecolour );
            }
            else
            {
                // The fixed size is in pixels. It is DPI-converted below and centred on the bbox
                // centre, whatever the zoom.
                float width = FixedScreenSize.x;
                float height = FixedScreenSize.y;

                // and make the rectangle we want to render into.
                rect rendererea = new rect( _bbox.Centre().x * _canvasLayout.ClipScale, _bbox.Centre().y * _canvasLayout.ClipScale, width * GUILayout.DPIPixelToScreenConversion, height * GUILayout.DPIPixelToScreenConversion )
                {
                    IsScreenSpaceHack = true
                };
                rendererea.x -= rendererea.w * 0.5f;
                rendererea.y -= rendererea.h * 0.5f;

                _frame.Frame.RenderFrame( rendererea.x, rendererea.y, rendererea.w, rendererea.h, framecolour );
            }
        }

        /// <summary>
        /// Returns true if the point is within the bounding box of this item
        /// </summary>
        /// <param name="_x">X global coordinate</param>
        /// <param name="_y">Y global coordinate</param>
        /// <returns></returns>
        public override bool PointWithinThis( float _x, float _y )
        {
            if( this.HasFixedScreenSize )
            {
                point objectcentre = GlobalBounds.Centre();

                // Screen pixels are turned back into canvas units so the hit area matches the
                // fixed-size frame. For example, a width of 40 at ClipScale 2 and conversion 1
                // gives a half width of 10.
                float screenscale = 1.0f / Canvas.Layout.ClipScale;

                float width_half = FixedScreenSize.x * screenscale * 0.5f * GUILayout.DPIPixelToScreenConversion;
                float height_half = FixedScreenSize.y * screenscale * 0.5f * GUILayout.DPIPixelToScreenConversion;

                float dx = Math.Abs( _x - objectcentre.x );
                float dy = Math.Abs( _y - objectcentre.y );

                return dx <= width_half && dy <= height_half;
            }
            else
            {
                // Items with no children that carry STraitBoundingBox are tested against their
                // oriented box. All other items use the axis-aligned global bounds.
                if( ( ChildElements?.Count ?? 0 ) == 0 && this is STraitBoundingBox sbbox )
                {
                    return sbbox.OrientedBoundingBox.Hits( _x, _y );
                }

                return GlobalBounds.Contains( _x, _y );
            }

        }

        public override void Destroy()
        {
            base.Destroy();

            // Stops watching the object so it no longer calls back into a destroyed item.
            if( m_object != null )
                m_object.StopWatchingForChange( this.ObjectSpriteIdChanged, "spriteId" );
        }
    }
}
