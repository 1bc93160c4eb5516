/*
 * Image list for a room's instance layer: each GMRInstance is drawn by a SequenceCanvas bound to
 * its object's sprite sequence. GMObjects dragged over the list are previewed the same way, and
 * CreateItemController turns a drop into a new instance on the bound layer. Each gadget carries an
 * Update or UpdateDragged closure that recomputes size, scale, rotation, colour, position,
 * playback and volume from the model; the closure is run once at creation. Objects without a
 * sprite fall back to a 16 by 16 area and a no-sprite icon.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.CorePlugins.RoomEditor
{
    class RoomEditor_Instances : RoomEditor_ImageList<GMRInstance, GMObject>
    {
        public RoomEditor_Instances()
            : base("room_editor_instances")
        {

        }

        /// <summary>
        /// True when the object has no sprite; GetTextureFileNames gives such objects the no-sprite
        /// icon.
        /// </summary>
        protected override bool IsTextureBased(GMObject _source)
        {
            return _source.spriteId == null;
        }

        protected override bool IsTextureBased(GMRInstance _item)
        {
            // An instance whose ObjectResource is null also counts as texture based, through the
            // null-conditional chain.
            return _item.ObjectResource?.spriteId == null;
        }

        protected override ImageInfo CreateGadget(GMRInstance _item)
        {
            SequenceCanvas canvas = new SequenceCanvas();
            // The canvas shows the tracks property of whatever sequence Update binds to it.
            canvas.BindPropertyName = "tracks";
            canvas.GUIFlags |= eGUIFlags.IsInstanceGadget;
            canvas.CacheInView = false;
            var imageInfo = new ImageInfo
            {
                Controller = _item,
                Gadget = canvas
            };
            // The closure captures this canvas and reads the controller on every call, so a
            // changed object, sprite, transform or colour is picked up the next time Update runs.
            imageInfo.Update = (ImageInfo _this, bool _playing, bool _resetHead) =>
            {
                var instance = (GMRInstance)_this.Controller;

                var gmObject = instance?.objectId?.resource as GMObject;

                _this.Source = gmObject;

                float width, height;

                if (gmObject?.spriteId != null)
                {
                    var sprite = gmObject.spriteId.resource as GMSprite;

                    // Rebinding only when the sprite's sequence differs avoids rebinding the
                    // canvas on every update.
                    if (canvas.BoundObject != sprite.sequence)
                        canvas.BindModelObject(sprite.sequence);

                    width = sprite.width;
                    height = sprite.height;

                    // Effective speed is the sequence speed times the instance's image speed, for
                    // example 15 times 0.5 gives 7.5.
                    _this.PlaybackSpeed = sprite.sequence.playbackSpeed * instance.imageSpeed;
                    _this.PlaybackType = sprite.sequence.playbackSpeedType;

                    // A negative image index counts back from the end: with length 10, index -3
                    // gives 10 + (-3 % 10) = 7, and index -13 also gives 7, because C# remainder
                    // keeps the sign of the dividend.
                    if (instance.imageIndex < 0 && sprite.sequence.length > 0)
                        _this.m_headOffset = sprite.sequence.length + (instance.imageIndex % sprite.sequence.length);
                    else
                        _this.m_headOffset = instance.imageIndex;
                }
                else
                {
                    // An object without a sprite is laid out as a 16 by 16 box.
                    width = 16;
                    height = 16;
                }

                // Absolute values keep the canvas size positive under mirroring, while the signed
                // scale goes to RootScaleX and RootScaleY; a 32 pixel wide sprite at scaleX -2
                // gives a 64 pixel canvas and RootScaleX -2.
                float sw = width * Math.Abs(instance.scaleX);
                float sh = height * Math.Abs(instance.scaleY);

                canvas.Width = new GUIAlignmentInput(sw, eGUIAlignmentMode.Pixels);
                canvas.Height = new GUIAlignmentInput(sh, eGUIAlignmentMode.Pixels);

                canvas.RootScaleX = instance.scaleX;
                canvas.RootScaleY = instance.scaleY;
                canvas.RootRotation = (float)instance.rotation;
                canvas.RootColor = new Colour(instance.colour);

                // Subtracting the scaled origin places the sprite origin on the instance's x and y
                // in content space; this reads RootScaledOriginX, so the root scale must be set
                // above first.
                canvas.Left = new GUIAlignmentInput((float)(_this.Controller.x - RelativeContentRect.x - canvas.RootScaledOriginX), eGUIAlignmentMode.Pixels);
                canvas.Top = new GUIAlignmentInput((float)(_this.Controller.y - RelativeContentRect.y - canvas.RootScaledOriginY), eGUIAlignmentMode.Pixels);

                // The area is computed after the canvas has its final size and position.
                _this.Area = CalculateItemArea(canvas, _this.Controller);

                // Volume is the room's volume times the editor master volume, or times 1.0 when no
                // settings exist; for example 0.8 times 0.5 gives 0.4.
                if (ParentRoom != null)
                    canvas.MasterVolume = ParentRoom.BoundRoom.volume * (RoomEditorModule.RoomEditorSettings == null ? 1.0f : RoomEditorModule.RoomEditorSettings.MasterVolume);

                EarlyUpdateGadget(canvas, false);

                canvas.IsSequencePlaying = _playing;
            };
            // The first call runs right away, so the returned ImageInfo already has its source,
            // area and canvas layout.
            imageInfo.Update(imageInfo, false, false);
            return imageInfo;
        }

        /// <summary>
        /// Drag preview variant: driven by the dragged GMObject and the mouse position, with no
        /// instance speed, scale, rotation or colour applied, and the canvas placed at the mouse
        /// point without subtracting an origin.
        /// </summary>
        protected override ImageInfo CreateGadget(GMObject _controller, float _mouseX, float _mouseY)
        {
            SequenceCanvas canvas = new SequenceCanvas();
            canvas.BindPropertyName = "tracks";
            canvas.GUIFlags |= eGUIFlags.IsInstanceGadget;
            canvas.CacheInView = false;
            var imageInfo = new ImageInfo
            {
                Gadget = canvas,
                Source = _controller
            };
            imageInfo.UpdateDragged = (ImageInfo _this, bool _playing, float _x, float _y) =>
            {
                var gmObject = (GMObject)_this.Source;

                if (gmObject.spriteId != null)
                {
                    var sprite = gmObject.spriteId.resource as GMSprite;

                    if (canvas.BoundObject != sprite.sequence)
                        canvas.BindModelObject(sprite.sequence);

                    // No instance exists yet, so the sequence speed is used unscaled.
                    _this.PlaybackSpeed = sprite.sequence.playbackSpeed;
                    _this.PlaybackType = sprite.sequence.playbackSpeedType;

                    canvas.Width = new GUIAlignmentInput(sprite.width, eGUIAlignmentMode.Pixels);
                    canvas.Height = new GUIAlignmentInput(sprite.height, eGUIAlignmentMode.Pixels);
                }
                else
                {
                    canvas.Width = new GUIAlignmentInput(16, eGUIAlignmentMode.Pixels);
                    canvas.Height = new GUIAlignmentInput(16, eGUIAlignmentMode.Pixels);
                }

                _this.Area = CalculateDraggedItemArea(canvas, _this.Source, _x, _y);

                canvas.Left = new GUIAlignmentInput((float)(_x - RelativeContentRect.x), eGUIAlignmentMode.Pixels);
                canvas.Top = new GUIAlignmentInput((float)(_y - RelativeContentRect.y), eGUIAlignmentMode.Pixels);

                if (ParentRoom != null)
                    canvas.MasterVolume = ParentRoom.BoundRoom.volume * (RoomEditorModule.RoomEditorSettings == null ? 1.0f : RoomEditorModule.RoomEditorSettings.MasterVolume);

                EarlyUpdateGadget(canvas, false);

                canvas.IsSequencePlaying = _playing;
            };
            imageInfo.UpdateDragged(imageInfo, false, _mouseX, _mouseY);
            return imageInfo;
        }

        protected override List<string> GetTextureFileNames(GMRInstance _image)
        {
            return GetTextureFileNames(_image.ObjectResource);
        }
        protected override List<string> GetTextureFileNames(GMObject _view)
        {
            // A null object or one without a sprite yields a single no-sprite icon path.
            if (_view == null || _view.spriteId == null)
            {
                var files = new List<string>();
                files.Add(GUIStyle.ResolveGUIPath("RoomEditor/icon_roomeditor_nosprite.png"));
                return files;
            }

            return base.GetTextureFileNames(_view.spriteId.resource as GMSprite);
        }

        protected override ImageInfo CreateImageInfo(GMRInstance _image)
        {
            // Any missing link in the object and sprite chain leaves gmSprite null, which makes
            // FrameLength 0.
            var gmSprite = ((_image.objectId?.resource as GMObject)?.spriteId?.resource as GMSprite);

            var area = CalculateItemArea(null, _image);

            // FrameLength is derived by CalculateSpriteFrameLength from the sprite's frame count
            // and its sequence's playback speed and speed type.
            return new ImageInfo
            {
                Controller = _image,
                Area = area,
                Colour = new Colour(_image.colour),
                FrameLength = ((gmSprite != null) ? CalculateSpriteFrameLength((gmSprite.
                    frames.Count > 0? gmSprite.frames.Count:0), gmSprite.sequence.playbackSpeed, gmSprite.sequence.playbackSpeedType) : 0.0)
            };
        }

        /// <summary>
        /// Dragged variant: no controller exists yet, so the object is stored as Source and the
        /// colour is plain white.
        /// </summary>
        protected override ImageInfo CreateImageInfo(GMObject _object, float _mouseX, float _mouseY)
        {
            var gmSprite = (_object?.spriteId?.resource as GMSprite);

            var area = CalculateDraggedItemArea(null, _object, _mouseX, _mouseY);

            return new ImageInfo
            {
                Controller = null,
                Source = _object,
                Area = area,
                Colour = Colour.White,
                FrameLength = ((gmSprite != null) ? CalculateSpriteFrameLength((gmSprite.
                    frames.Count > 0? gmSprite.frames.Count:0), gmSprite.sequence.playbackSpeed, gmSprite.sequence.playbackSpeedType) : 0.0)
            };
        }

        /// <summary>
        /// Returns null unless the object, parent room, its bound room and a bound layer all exist;
        /// the new instance gets a unique name, the layer as parent, a position floored to whole
        /// pixels, for example 10.7 to 10 and -0.5 to -1, and the object's id, and it is then added
        /// to the room's project.
        /// </summary>
        protected override GMRInstance CreateItemController(GMObject _object, float _x, float _y)
        {
            var room = ParentRoom;

            var layer = BoundObject as GMRLayer;

            if (_object != null && room != null && room.BoundRoom != null && layer != null)
            {
                GMRInstance newInstance = new GMRInstance();
                newInstance.name = GMRoomHelper.CreateUniqueInstanceName(newInstance);
                newInstance.parent = layer.id;
                newInstance.x = (float)Math.Floor(_x);
                newInstance.y = (float)Math.Floor(_y);
                newInstance.objectId = _object.id;

                newInstance.AddToProject(room.BoundRoom.project);
                return newInstance;
            }
            return null;
        }

        protected override void CalculateControllerSnap(List<GMObject> _controllers, ref int _width, ref int _height, ref int _offX, ref int _offY)
        {
            // Objects without a sprite become null entries in the list given to
            // CalculateSpriteSnap.
            var sprites = _controllers.ConvertAll(_controller => _controller.spriteId?.resource as GMSprite);

            CalculateSpriteSnap(sprites, ref _width, ref _height, ref _offX, ref _offY);
        }

        protected override bool IsMatch(GMRInstance _item, GMObject _source, float _x, float _y)
        {
            // Uses the same flooring as CreateItemController, so an instance created from a drop
            // at (10.7, 3.2) matches that same drop point.
            return (_item != null && _item.objectId == _source.id && _item.x == Math.Floor(_x) && _item.y == Math.Floor(_y));
        }

        protected override bool ImageList_WillAcceptDragGadget(List<GUIBase> _dragGadgets, float _mousex, float _mousey)
        {
            // A drag is accepted if any dragged gadget's tag is an IdReference whose type the
            // instance layer accepts; other tags pass a null type.
            return _dragGadgets.Any(x => GMRInstanceLayer.LayerAcceptsType((x.Tag as IdReference)?.type));
        }
    }
}
