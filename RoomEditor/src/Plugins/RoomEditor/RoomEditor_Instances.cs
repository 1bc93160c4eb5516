/*
 * Shows the instances of an instance layer as sequence canvases that play each instance's sprite
 * animation, and builds the same kind of canvas as a preview while an object is dragged over the
 * layer. Placed instances are GMRInstance controllers created from GMObject sources. Each
 * ImageInfo holds an update delegate that re-reads its instance or object and adjusts the canvas
 * it captured, and that delegate runs once on creation. The other overrides give the base image
 * list its textures, frame lengths, snapping, matching and drag acceptance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Plugins.RoomEditor.Tools;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.RoomEditor
{
    class RoomEditor_Instances : RoomEditor_ImageList<GMRInstance, GMObject>
    {
        public RoomEditor_Instances( RoomEditor_Room _parentRoom ) : base( "room_editor_instances", _parentRoom ) { }

        /// <summary>
        /// True when the object has no sprite; GetTextureFileNames then yields the no-sprite icon
        /// for it.
        /// </summary>
        protected override bool IsTextureBased( GMObject _source )
        {
            return ( _source.spriteId == null );
        }

        protected override bool IsTextureBased( GMRInstance _item )
        {
            return ( _item.SpriteResource == null );
        }

        protected override ImageInfo CreateGadget( GMRInstance _item )
        {
            SequenceCanvas m_canvas = new SequenceCanvas( );
            m_canvas.BindPropertyName = "tracks";
            m_canvas.GUIFlags |= eGUIFlags.None;
            m_canvas.CacheInView = false;
            
            ImageInfo image = new ImageInfo( ) { Controller = _item, Gadget = m_canvas };
            // Captures m_canvas, so each ImageInfo drives the canvas built with it. The instance
            // is re-read on every call, so edits to sprite, scale, rotation, colour and position
            // show without rebuilding the gadget.
            image.Update = ( _this, _playing, _resetHead ) =>
            {
                GMRInstance inst = _this.Controller as GMRInstance;
                GMObject obj = inst?.objectId;
                GMSprite instSprite = inst?.SpriteResource;

                _this.Source = obj;

                float width;
                float height;

                if (instSprite != null)
                {
                    if (m_canvas.BoundObject != instSprite.sequence)
                        m_canvas.BindModelObject(instSprite.sequence);

                    width = (float) instSprite.width;
                    height = (float) instSprite.height;

                    // The instance's image speed multiplies the sequence speed: a sequence at
                    // speed 15 with imageSpeed 2 plays at 30.
                    _this.PlaybackSpeed = instSprite.sequence.playbackSpeed * inst.imageSpeed;
                    _this.PlaybackType = instSprite.sequence.playbackSpeedType;

                    // A negative image index counts back from the end of the sequence. With length
                    // 8, index -3 gives 8 + (-3 % 8) = 5, and -11 also gives 5, because the C#
                    // remainder keeps the sign of the dividend. With a zero-length sequence the
                    // index is used as it is.
                    if (inst.imageIndex < 0 && instSprite.sequence.length > 0)
                        _this.m_headOffset = instSprite.sequence.length + (inst.imageIndex % instSprite.sequence.length);
                    else
                        _this.m_headOffset = inst.imageIndex;
                }
                else
                {
                    // An instance without a sprite gets a 16 by 16 placeholder size.
                    width = 16.0f;
                    height = 16.0f;
                }

                // Size uses the magnitude of the scale, so a mirrored instance with scaleX -1
                // keeps a positive width; the sign is passed on through RootScaleX below.
                float scaledWidth = width * Math.Abs(inst.scaleX);
                float scaledHeight = height * Math.Abs(inst.scaleY);

                // A measurement is replaced only when its value differs, so an unchanged size or
                // position does not create a new GUIMeasurement on each update.
                if (m_canvas.Width?.value != scaledWidth)
                    m_canvas.Width = new GUIMeasurement(scaledWidth, eGUIMeasurementMode.Pixel);

                if (m_canvas.Height?.value != scaledHeight)
                    m_canvas.Height = new GUIMeasurement(scaledHeight, eGUIMeasurementMode.Pixel);

                m_canvas.RootScaleX = inst.scaleX;
                m_canvas.RootScaleY = inst.scaleY;
                m_canvas.RootRotation = inst.rotation;
                m_canvas.RootColor = new Colour(inst.colour);

                // Left is relative to the content rect and shifted back by RootScaledOriginX. An
                // instance at x 100, in a rect starting at 20, with a scaled origin of 16, gets
                // Left 64.
                float adjustedX = _this.Controller.x - RelativeContentRect.x - m_canvas.RootScaledOriginX;

                if (m_canvas.Left?.value != adjustedX)
                    m_canvas.Left = new GUIMeasurement(adjustedX, eGUIMeasurementMode.Pixel);

                float adjustedY = _this.Controller.y - RelativeContentRect.y - m_canvas.RootScaledOriginY;

                if (m_canvas.Top?.value != adjustedY)
                    m_canvas.Top = new GUIMeasurement( adjustedY, eGUIMeasurementMode.Pixel );

                // The area is computed from the canvas after its transform and position have been
                // updated.
                _this.Area = CalculateItemArea(m_canvas, _this.Controller);
                
                // Room volume scaled by the editor master volume, or by 1 when no settings exist:
                // 0.5 and 0.8 give 0.4.
                if (ParentRoom != null)
                    m_canvas.MasterVolume = ParentRoom.BoundRoom.volume * (RoomEditorModule.RoomEditorSettings == null ? 1f : RoomEditorModule.RoomEditorSettings.MasterVolume);

                m_canvas.IsSequencePlaying = _playing;
            };

            // Runs once now, with playback off, so the gadget starts sized and placed.
            image.Update( image, false, false );
            return image;
        }

        protected override ImageInfo CreateGadget( GMObject _controller, float _mouseX, float _mouseY )
        {
            SequenceCanvas m_canvas = new SequenceCanvas( );
            m_canvas.BindPropertyName = "tracks";
            m_canvas.GUIFlags |= eGUIFlags.None;
            m_canvas.CacheInView = false;

            ImageInfo image = new ImageInfo( ) { Source = _controller, Gadget = m_canvas };
            // The drag preview sits at the mouse point minus the content rect, with no origin
            // shift. Its area comes from CalculateDraggedItemArea for that same point.
            image.UpdateDragged = ( _this, _playing, _x, _y ) =>
            {
                GMObject obj = _this.Source as GMObject;

                if (obj.spriteId != null)
                {
                    GMSprite sprite = obj.spriteId;

                    if (m_canvas.BoundObject != sprite.sequence)
                        m_canvas.BindModelObject( sprite.sequence );

                    _this.PlaybackSpeed = sprite.sequence.playbackSpeed;
                    _this.PlaybackType = sprite.sequence.playbackSpeedType;

                    m_canvas.Width = new GUIMeasurement( sprite.width, eGUIMeasurementMode.Pixel );
                    m_canvas.Height = new GUIMeasurement( sprite.height, eGUIMeasurementMode.Pixel );
                }
                else
                {
                    m_canvas.Width = new GUIMeasurement( 16.0f, eGUIMeasurementMode.Pixel );
                    m_canvas.Height = new GUIMeasurement( 16.0f, eGUIMeasurementMode.Pixel );
                }

                _this.Area = CalculateDraggedItemArea(m_canvas, _this.Source, _x, _y);

                m_canvas.Left = new GUIMeasurement( _x - RelativeContentRect.x, eGUIMeasurementMode.Pixel );
                m_canvas.Top = new GUIMeasurement( _y - RelativeContentRect.y, eGUIMeasurementMode.Pixel );

                if (ParentRoom != null)
                    m_canvas.MasterVolume = ParentRoom.BoundRoom.volume * ( RoomEditorModule.RoomEditorSettings == null ? 1f : RoomEditorModule.RoomEditorSettings.MasterVolume );

                EarlyUpdateGadget( m_canvas, false, true );

                if (ParentRoom != null)
                    m_canvas.SequenceIsPlayingObserver = ParentRoom.OwnerModule.SequenceIsPlayingObserver;

                m_canvas.IsSequencePlaying = _playing;
            };

            image.UpdateDragged( image, false, _mouseX, _mouseY );
            return image;
        }

        /// <summary>
        /// Instances without a sprite resolve to the editor's no-sprite icon; the others use the
        /// base lookup for their sprite.
        /// </summary>
        protected override List<string> GetTextureFileNames( GMRInstance _image )
        {
            GMSprite sprite = _image.SpriteResource;

            if (sprite == null)
                return new List<string>( ) { GUIStyle.ResolveGUIPath( "icon_roomeditor_nosprite.png" ) };

            return base.GetTextureFileNames( sprite );
        }

        protected override List<string> GetTextureFileNames( GMObject _view )
        {
            if (_view == null || _view.spriteId == null)
                return new List<string>( ) { GUIStyle.ResolveGUIPath( "icon_roomeditor_nosprite.png" ) };

            return base.GetTextureFileNames( _view.spriteId );
        }

        /// <summary>
        /// Frame length comes from the sprite's frame count, playback speed and speed type; without
        /// a sprite it is 0.
        /// </summary>
        protected override ImageInfo CreateImageInfo( GMRInstance _image )
        {
            GMSprite sprite = _image.SpriteResource;
            point[] area = CalculateItemArea( null, _image );

            return new ImageInfo( ) {
                Controller = _image,
                Area = area,
                Colour = new Colour(_image.colour),
                FrameLength = (sprite != null) ? CalculateSpriteFrameLength( ( sprite.frames.Count > 0 ) ? sprite.frames.Count : 0, sprite.sequence.playbackSpeed, sprite.sequence.playbackSpeedType ) : 0.0
            };
        }

        /// <summary>
        /// A drag preview has no controller yet; it carries only the source object and is drawn in
        /// white.
        /// </summary>
        protected override ImageInfo CreateImageInfo( GMObject _object, float _mouseX, float _mouseY )
        {
            GMSprite sprite = ( _object != null ) ? _object.spriteId : null;
            point[] area = CalculateDraggedItemArea( null, _object, _mouseX, _mouseY );

            return new ImageInfo( ) {
                Controller = null,
                Source = _object,
                Area = area,
                Colour = Colour.White,
                FrameLength = ( sprite != null ) ? CalculateSpriteFrameLength( ( sprite.frames.Count > 0 ) ? sprite.frames.Count : 0, sprite.sequence.playbackSpeed, sprite.sequence.playbackSpeedType ) : 0.0
            };
        }

        /// <summary>
        /// Creates the instance on the layer this gadget is bound to, at the given room
        /// coordinates.
        /// </summary>
        protected override GMRInstance CreateItemController( GMObject _object, float _x, float _y )
        {
            var room = ParentRoom;
            GMRLayer layer = BoundObject as GMRLayer;
            
            return RoomHelper.CreateInstanceForAsset( _object, layer, _x, _y ) as GMRInstance;
        }

        /// <summary>
        /// Each object is replaced by its sprite, which is null for an object without one, and the
        /// sprite snap calculation fills the ref values.
        /// </summary>
        protected override void CalculateControllerSnap( List<GMObject> _controllers, ref int _width, ref int _height, ref int _offX, ref int _offY )
        {
            var imageList = _controllers.ConvertAll( _controller => _controller.spriteId );
            
            CalculateSpriteSnap( imageList, ref _width, ref _height, ref _offX, ref _offY );
        }

        /// <summary>
        /// Drop positions are floored before comparison, so a drop at (10.7, 4.2) matches an
        /// instance of the same object at (10, 4).
        /// </summary>
        protected override bool IsMatch( GMRInstance _item, GMObject _source, float _x, float _y )
        {
            return
                _item != null &&
                _item.objectId == _source &&
                _item.x == Math.Floor( _x ) &&
                _item.y == Math.Floor( _y );
        }

        protected override bool ImageList_WillAcceptDragGadget( List<GUIBase> _dragGadgets, float _mousex, float _mousey )
        {
            // Accepts the drag when at least one dragged gadget's Tag is a resource of a type that
            // instance layers accept; a non-resource Tag passes a null type.
            return _dragGadgets.Any( x => GMRInstanceLayer.LayerAcceptsType( ( x.Tag as ResourceBase )?.GetType( ) ) );
        }

        public override IEnumerable<GMObject> FilterControllers( List<ResourceBase> _controllers )
        {
            // Resources that are not objects are dropped from the list.
            return _controllers.OfType<GMObject>( );
        }
    }
}
