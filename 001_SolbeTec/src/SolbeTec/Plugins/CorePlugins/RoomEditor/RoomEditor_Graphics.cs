/*
 * Supplies the image list for a graphics layer in the room editor. GMRGraphic items are drawn as
 * textured quads cut from their u/v region. Other items each get a SequenceCanvas whose Update
 * closure copies the item's scale, rotation, colour, origin and head position into the canvas and
 * recomputes its area. A sprite or sequence dragged in gets a canvas that follows the mouse
 * through UpdateDragged. Dropping it creates a sprite or sequence graphic at the floored mouse
 * position, and IsMatch finds that item again by the same floored position and resource id.
 * Sequence canvases are listed in RoomSequenceHelper.AllSequences until the canvas is destroyed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.RuntimeIntegration;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.CorePlugins.RoomEditor
{
    /// <summary>
    /// Starts Incomplete with an empty item list. The undo and redo closures read the AddedItems
    /// field when they run, so they see the list stored by CompleteUndoableAction rather than the
    /// one present at construction.
    /// </summary>
    public class ImageListAdd_UndoAction : UserUndoAction
    {
        List<GMRItem> AddedItems = new List<GMRItem>();

        public ImageListAdd_UndoAction(Action<List<GMRItem>> _undoAction, Action<List<GMRItem>> _redoAction)
        {
            ActionState = eUndoActionState.Incomplete;
            UndoAction = () => _undoAction(AddedItems);
            RedoAction = () => _redoAction(AddedItems);
        }

        public void CompleteUndoableAction(List<GMRItem> _addedItems)
        {
            ActionState = eUndoActionState.Complete;
            // Copies the list, so later edits to the caller's list do not change what undo and
            // redo act on.
            AddedItems = new List<GMRItem>(_addedItems);
        }

        public override void DiscardChanges()
        {
            // After this, undo and redo both receive an empty list.
            AddedItems.Clear();
        }
    }

    class RoomEditor_Graphics : RoomEditor_ImageList<GMRItem, ResourceBase>
    {
        public RoomEditor_Graphics()
            : base("room_editor_graphics")
        {}

        /// <summary>
        /// Dragged resources are never drawn from a texture; they use a canvas gadget.
        /// </summary>
        protected override bool IsTextureBased(ResourceBase _source)
        {
            return false;
        }

        protected override bool IsTextureBased(GMRItem _item)
        {
            return _item is GMRGraphic;
        }

        /// <summary>
        /// GMRGraphic items become a static quad. Every other item gets its own canvas and an
        /// Update closure, which is run once at the end with resetHead true.
        /// </summary>
        protected override ImageInfo CreateGadget(GMRItem _item)
        {
            ImageInfo imageInfo = null;
            GMRGraphic spriteGfx = _item as GMRGraphic;

            if(spriteGfx != null)
            {
                // Corners run clockwise from the top-left in room coordinates. For example, x=10,
                // y=20, w=32, h=16 gives (10,20), (42,20), (42,36), (10,36).
                imageInfo = new ImageInfo()
                {
                    Controller = _item,
                    Area = new point[]
                        {
                            new point()
                            {
                                x = _item.x,
                                y = _item.y
                            },
                            new point()
                            {
                                x = _item.x + spriteGfx.w,
                                y = _item.y
                            },
                            new point()
                            {
                                x = _item.x + spriteGfx.w,
                                y = _item.y + spriteGfx.h
                            },
                            new point()
                            {
                                x = _item.x,
                                y = _item.y + spriteGfx.h
                            }
                        },
                    TextureRegion = new rect(spriteGfx.u0, spriteGfx.v0, spriteGfx.u1, spriteGfx.v1),
                    Colour = new Colour(spriteGfx.colour),
                };
            }
            else
            {
                // Despite its name this is a local. Each call makes a new canvas, and the closures
                // below capture it, so each ImageInfo drives its own canvas.
                SequenceCanvas m_canvas = new SequenceCanvas();
                m_canvas.BindPropertyName = "tracks";
                m_canvas.GUIFlags |= eGUIFlags.ForceRender;
                m_canvas.CacheInView = false;

                imageInfo = new ImageInfo()
                {
                    Controller = _item,
                    Gadget = m_canvas,
                };

                // Only sequence graphics are registered, and the OnDestroyed handler removes the
                // entry again.
                if(_item is GMRSequenceGraphic)
                {
                    RoomSequenceHelper.AllSequences.Add(imageInfo);
                    m_canvas.OnDestroyed += (a) =>
                    {
                        RoomSequenceHelper.AllSequences.Remove(imageInfo);
                    };
                }

                // If a sprite graphic's sprite cannot be resolved, the closure returns early and
                // leaves the canvas and area as they were.
                imageInfo.Update = (ImageInfo _this, bool _playing, bool _resetHead) =>
                {
                    float headPosition = 0.0f;

                    if(_this.Controller is GMRSpriteGraphic)
                    {
                        GMRSpriteGraphic sprGfx = _this.Controller as GMRSpriteGraphic;
                        GMSprite sprite = sprGfx.spriteId != null ? sprGfx.spriteId.resource as GMSprite : null;

                        if(sprite == null)
                            return;

                        GMSequence sequence = sprite.sequence;

                        _this.Source = sprite;
                        _this.PlaybackSpeed = sequence.playbackSpeed * sprGfx.animationSpeed;
                        _this.PlaybackType = sequence.playbackSpeedType;

                        // A negative head wraps into the sequence length. C# % keeps the sign of
                        // the dividend, so with length 10, a head of -3 or -13 both give -3, and
                        // the offset is 7. A zero length, or a head of zero or more, is used as
                        // is.
                        if((sprGfx.headPosition < 0.0f) && (sequence.length > 0.0f))
                            _this.m_headOffset = sequence.length + (sprGfx.headPosition % sequence.length);
                        else
                            _this.m_headOffset = sprGfx.headPosition;

                        m_canvas.RootScaleX = sprGfx.scaleX;
                        m_canvas.RootScaleY = sprGfx.scaleY;
                        m_canvas.RootRotation = sprGfx.rotation;
                        m_canvas.RootColor = new Colour(sprGfx.colour);

                        // Rebinding only when the sequence differs avoids rebinding on every
                        // update.
                        if(m_canvas.BoundObject != sequence)
                            m_canvas.BindModelObject(sequence);

                        point spriteSize = new point(sprite.width, sprite.height);
                        headPosition = sprGfx.headPosition;

                        // Math.Abs keeps a mirrored (negatively scaled) sprite from getting a
                        // negative size. For example, a 64-pixel-wide sprite with scaleX -2 gives
                        // a width of 128.
                        float scaledWidth = spriteSize.x * Math.Abs(m_canvas.RootScaleX);
                        float scaledHeight = spriteSize.y * Math.Abs(m_canvas.RootScaleY);
                        m_canvas.Width = new GUIAlignmentInput(scaledWidth);
                        m_canvas.Height = new GUIAlignmentInput(scaledHeight);
                    }
                    else
                    {
                        GMRSequenceGraphic seqGfx = (GMRSequenceGraphic) _this.Controller;

                        GMSequence sequence = seqGfx.sequenceId.resource as GMSequence;

                        _this.PlaybackSpeed = sequence.playbackSpeed * seqGfx.animationSpeed;
                        _this.PlaybackType = sequence.playbackSpeedType;

                        if((seqGfx.headPosition < 0.0f) && (sequence.length > 0.0f))
                            _this.m_headOffset = sequence.length + (seqGfx.headPosition % sequence.length);
                        else
                            _this.m_headOffset = seqGfx.headPosition;

                        m_canvas.RootScaleX = seqGfx.scaleX;
                        m_canvas.RootScaleY = seqGfx.scaleY;
                        m_canvas.RootOriginX = sequence.xorigin;
                        m_canvas.RootOriginY = sequence.yorigin;
                        m_canvas.RootRotation = seqGfx.rotation;
                        m_canvas.RootColor = new Colour(seqGfx.colour);

                        // For sequences, Source is set only when the binding changes, whereas the
                        // sprite branch sets it on every update.
                        if(m_canvas.BoundObject != sequence)
                        {
                            m_canvas.BindModelObject(sequence);
                            _this.Source = sequence;
                        }

                        headPosition = seqGfx.headPosition;

                        // With no editor settings the factor is 0, so the canvas is muted.
                        if(ParentRoom != null)
                            m_canvas.MasterVolume = ParentRoom.BoundRoom.volume * (RoomEditorModule.RoomEditorSettings?.MasterVolume ?? 0.0f);
                        // Bounds are refreshed before the canvas is sized from them. Missing
                        // bounds give a size of 0.
                        m_canvas.UpdateGlobalBounds();
                        m_canvas.Width = new GUIAlignmentInput(m_canvas.GlobalBounds?.w ?? 0);
                        m_canvas.Height = new GUIAlignmentInput(m_canvas.GlobalBounds?.h ?? 0);
                    }

                    // Shifting by the scaled origin puts the item's x,y on the canvas origin,
                    // measured relative to the content rect.
                    m_canvas.Left = new GUIAlignmentInput(_this.Controller.x - RelativeContentRect.x - m_canvas.RootScaledOriginX);
                    m_canvas.Top = new GUIAlignmentInput(_this.Controller.y - RelativeContentRect.y - m_canvas.RootScaledOriginY);
                    if(_resetHead)
                        _this.SequenceHead = headPosition;
                    // The area is computed after the canvas is positioned and sized.
                    _this.Area = CalculateItemArea(m_canvas, _this.Controller);
                    EarlyUpdateGadget(m_canvas, update_others: false);
                    m_canvas.IsSequencePlaying = _playing;
                };
            }
            // For GMRGraphic items no Update is set, so this call is skipped.
            imageInfo.Update?.Invoke(imageInfo, false, true);

            return imageInfo;
        }

        protected override ImageInfo CreateGadget(ResourceBase _controller, float _mouseX, float _mouseY)
        {
            ImageInfo imageInfo = null;

            // Only sequences and sprites get a drag gadget; any other resource returns null.
            if(_controller is GMSequence || _controller is GMSprite)
            {
                SequenceCanvas m_canvas = new SequenceCanvas();
                m_canvas.BindPropertyName = "tracks";
                m_canvas.GUIFlags |= eGUIFlags.ForceRender;
                m_canvas.CacheInView = false;

                imageInfo = new ImageInfo()
                {
                    Source = _controller,
                    Gadget = m_canvas,
                };

                if(_controller is GMSequence)
                {
                    RoomSequenceHelper.AllSequences.Add(imageInfo);
                    m_canvas.OnDestroyed += (a) =>
                    {
                        RoomSequenceHelper.AllSequences.Remove(imageInfo);
                    };
                    GMSequence sequence = (GMSequence) _controller;
                    imageInfo.PlaybackSpeed = sequence.playbackSpeed;
                    // Dragged sequences always use FPS, whereas sprites take their sequence's
                    // speed type.
                    imageInfo.PlaybackType = eAnimSpeedType.FPS;
                }
                else
                {
                    GMSprite sprite = (GMSprite) _controller;
                    imageInfo.PlaybackSpeed = sprite.sequence.playbackSpeed;
                    imageInfo.PlaybackType = sprite.sequence.playbackSpeedType;
                }

                // Like Update, but it follows the mouse and applies no scale, rotation or colour;
                // a sprite canvas keeps the sprite's unscaled size.
                imageInfo.UpdateDragged = (ImageInfo _this, bool _playing, float _x, float _y) =>
                {
                    GMSequence sequence;

                    if(_this.Source is GMSprite)
                    {
                        GMSprite sprite = (GMSprite) _this.Source;
                        sequence = sprite.sequence;
                        m_canvas.Width = new GUIAlignmentInput(sprite.width);
                        m_canvas.Height = new GUIAlignmentInput(sprite.height);
                    }
                    else
                    {
                        sequence = (GMSequence) _this.Source;
                        m_canvas.RootOriginX = sequence.xorigin;
                        m_canvas.RootOriginY = sequence.yorigin;
                        m_canvas.UpdateGlobalBounds();
                        m_canvas.Width = new GUIAlignmentInput(m_canvas.GlobalBounds?.w ?? 0);
                        m_canvas.Height = new GUIAlignmentInput(m_canvas.GlobalBounds?.h ?? 0);
                    }

                    if(m_canvas.BoundObject != sequence)
                        m_canvas.BindModelObject(sequence);

                    m_canvas.Left = new GUIAlignmentInput(_x - RelativeContentRect.x - m_canvas.RootScaledOriginX);
                    m_canvas.Top = new GUIAlignmentInput(_y - RelativeContentRect.y - m_canvas.RootScaledOriginY);

                    _this.Area = CalculateDraggedItemArea(m_canvas, _this.Source, _x, _y);
                    // Unlike placed items, missing settings give a factor of 1 here, so only the
                    // room volume applies.
                    if(ParentRoom != null)
                        m_canvas.MasterVolume = ParentRoom.BoundRoom.volume * (RoomEditorModule.RoomEditorSettings == null ? 1.0f : RoomEditorModule.RoomEditorSettings.MasterVolume);
                    EarlyUpdateGadget(m_canvas, update_others: false);
                    m_canvas.IsSequencePlaying = _playing;
                };
            }

            // Placing the gadget at the mouse immediately means it appears in position before the
            // first drag update.
            if(imageInfo != null)
                imageInfo.UpdateDragged(imageInfo, false, _mouseX, _mouseY);

            return imageInfo;
        }

        /// <summary>
        /// Returns at most one name, and only for GMRGraphic items whose sprite yields a name. The
        /// result is never null.
        /// </summary>
        protected override List<string> GetTextureFileNames(GMRItem _image)
        {
            List<string> fileNames = null;
            GMRGraphic spriteImage = _image as GMRGraphic;

            if(spriteImage != null)
            {
                string spriteName = GetTextureFileName(spriteImage.spriteId?.resource as GMSprite);

                if(!string.IsNullOrEmpty(spriteName))
                    fileNames = new List<string>() {spriteName};
            }

            return fileNames ?? new List<string>();
        }

        protected override List<string> GetTextureFileNames(ResourceBase _controller)
        {
            return new List<string>();
        }

        protected override ImageInfo CreateImageInfo(GMRItem _image)
        {
            GMRGraphic gfxImage = _image as GMRGraphic;
            // The area is computed for every item, but only GMRGraphic items get an ImageInfo
            // here; the others return null.
            point[] area = CalculateItemArea(null, _image);
            if(gfxImage != null)
            {
                return new ImageInfo()
                {
                    Controller = _image,
                    Area = area,
                    TextureRegion = new rect(gfxImage.u0, gfxImage.v0, gfxImage.u1, gfxImage.v1),
                    Colour = new Colour(gfxImage.colour),
                };
            }
            return null;
        }

        protected override ImageInfo CreateImageInfo(ResourceBase _controller, float _mouseX, float _mouseY)
        {
            return null;
        }

        protected override GMRItem CreateItemController(ResourceBase _controller, float _mouseX, float _mouseY)
        {
            RoomEditor_Room parentRoom = ParentRoom;
            GMRLayer parentLayer = BoundObject as GMRLayer;
            // Returns null without creating anything if the room, its model, the resource or the
            // layer is missing. It also returns null for a resource that is neither a sprite nor a
            // sequence.
            if(parentRoom == null || parentRoom.BoundRoom == null || _controller == null || parentLayer == null)
            {
                return null;
            }

            GMSprite sprite = _controller as GMSprite;
            GMRSpriteGraphic sprGfx;
            if(sprite != null)
            {
                sprGfx = new GMRSpriteGraphic();
                sprGfx.name = GMRoomHelper.CreateUniqueAssetName(sprGfx);
                sprGfx.parent = parentLayer.id;
                // Math.Floor rounds negative positions down: -0.5 becomes -1, where a plain cast
                // would give 0.
                sprGfx.x = (int) Math.Floor(_mouseX); // gfx should always be created on pixel boundaries
                sprGfx.y = (int) Math.Floor(_mouseY);
                sprGfx.spriteId = sprite.id;
                sprGfx.AddToProject(parentRoom.BoundRoom.project);
                return sprGfx;
            }
            GMSequence seq = _controller as GMSequence;
            if(seq != null)
            {
                GMRSequenceGraphic seqGfx = new GMRSequenceGraphic();
                seqGfx.name = GMRoomHelper.CreateUniqueAssetName(seqGfx);
                seqGfx.parent = parentLayer.id;
                seqGfx.x = (int) Math.Floor(_mouseX); // gfx should always be created on pixel boundaries
                seqGfx.y = (int) Math.Floor(_mouseY);
                seqGfx.sequenceId = seq.id;
                seqGfx.AddToProject(parentRoom.BoundRoom.project);
                return seqGfx;
            }
            return null;
        }

        /// <summary>
        /// All dragged resources are snapped as sprites.
        /// </summary>
        protected override void CalculateControllerSnap(List<ResourceBase> _controllers, ref int _width, ref int _height, ref int _offX, ref int _offY)
        {
            CalculateSpriteSnap(_controllers, ref _width, ref _height, ref _offX, ref _offY);
        }

        /// <summary>
        /// The floored drop position must equal the item's position. The resource id is then
        /// compared by item type: sprite and sequence graphics are tested before the general
        /// GMRGraphic. For example, an item at (12,7) matches a drop at (12.8,7.3).
        /// </summary>
        protected override bool IsMatch(GMRItem _item, ResourceBase _source, float _x, float _y)
        {
            if(_item != null)
                if(_item.x == Math.Floor(_x) && _item.y == Math.Floor(_y)) // gfx is always recreated on an exact pixel boundary
                {
                    GMRSpriteGraphic sprGfx = _item as GMRSpriteGraphic;

                    if(sprGfx != null)
                        return sprGfx.spriteId == _source.id;

                    GMRSequenceGraphic seqGfx = _item as GMRSequenceGraphic;

                    if(seqGfx != null)
                        return seqGfx.sequenceId == _source.id;

                    GMRGraphic gfx = _item as GMRGraphic;

                    if(gfx != null)
                        return gfx.spriteId == _source.id;
                }

            return false;
        }

        protected override bool ImageList_WillAcceptDragGadget(List<GUIBase> _dragGadgets, float _mousex, float _mousey)
        {
            // The drop is accepted if any dragged gadget's tag is an IdReference of a type the
            // asset layer accepts. Tags that are not IdReference pass a null type.
            return _dragGadgets.Any(x => GMRAssetLayer.LayerAcceptsType((x.Tag as IdReference)?.type));
        }
    }
}
