/*
 * Image gadgets that mirror a bound room resource. A generic base binds to one resource, refreshes
 * when it changes and destroys the gadget when it is deleted. The instance image shows the first
 * frame of the instance's object sprite, shifted by the sprite origin. The background image draws
 * a background layer with tiling and stretch flags. On each process tick it recomputes the
 * animation frame and scroll offset from the module's playback time. It also accepts a dragged
 * sprite as an undoable change of background sprite.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SolbeTec.Core.Editor.PropertyEditors;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.CorePlugins.RoomEditor
{
    /// <summary>
    /// Subclasses implement UpdateProperties to copy resource fields onto the image. The base calls
    /// it after binding and after each relevant change.
    /// </summary>
    abstract class RoomEditor_LayerImage<T> : Image where T : ResourceBase
    {
        protected abstract void UpdateProperties();

        protected T BoundController
        {
            get { return BoundObject as T; }
            // The setter moves the change and delete subscriptions from the previous object to the
            // new one. Setting the same object again does nothing.
            set
            {
                if(value!=BoundObject)
                {
                    if(BoundObject!=null)
                    {
                        (BoundObject as ResourceBase).StopWatchingForChange(LayerImage_OnChanged);
                        (BoundObject as ResourceBase).OnDeleted -= LayerImage_OnDeleted;
                    }

                    BoundObject = value;

                    if(BoundObject!=null)
                    {
                        (BoundObject as ResourceBase).StartWatchingForChange(LayerImage_OnChanged);
                        (BoundObject as ResourceBase).OnDeleted += LayerImage_OnDeleted;
                    }
                }
            }
        }

        public override void BindModelObject(IChangeable _obj)
        {
            // An object that is not of type T is ignored, and any existing binding stays in place.
            T bind = _obj as T;
            if (bind != null)
            {
                BoundController = bind;

                UpdateProperties();
            }
        }

        public override void UnbindModelObject()
        {
            // Drops the resource subscriptions before the base class clears its own binding.
            BoundController = null;

            base.UnbindModelObject();
        }

        void LayerImage_OnChanged(object _sender, string _change)
        {
            // The "isSerialising" notification does not trigger a refresh. Every other change from
            // the bound resource does.
            if (_sender == BoundController && _change != "isSerialising")
            {
                UpdateProperties();
            }
        }

        void LayerImage_OnDeleted(object _sender)
        {
            if (_sender == BoundController)
            {
                // Deleting the bound resource destroys the gadget along with it.
                Destroy();
            }
        }
    }

    /////////////////////////////////////////////////////////////////////////////////////////
    class RoomEditor_InstanceImage : RoomEditor_LayerImage<GMRInstance>
    {
        protected override void UpdateProperties()
        {
            GMRInstance bind = BoundController;

            if (bind != null)
            {
                // Position comes from the instance's x and y, and the tint from its colour.
                Left = new GUIAlignmentInput(bind.x, eGUIAlignmentMode.ePixel);
                Top = new GUIAlignmentInput(bind.y, eGUIAlignmentMode.ePixel);
                ContentColour = new Colour(bind.colour);

                // An object with a sprite that has at least one frame uses frame 0. The sprite
                // origin is then subtracted so the image sits where the game draws it. For
                // example, an instance at 100,50 with origin 16,16 places the image at 84,34.
                if (bind.objectId != null && (bind.objectId.resource as GMObject).spriteId != null && ((bind.objectId.resource as GMObject).spriteId.resource as GMSprite).frames.Count > 0)
                {
                    ImagePath = ((bind.objectId.resource as GMObject).spriteId.resource as GMSprite).frames[0].adapter<GMSpriteFrameAdapter>().GetCompositePath();
                    Left.value -= (bind.objectId.resource as GMObject).spriteId.adapter<GMSpriteAdapter>().xorigin;
                    Top.value -= (bind.objectId.resource as GMObject).spriteId.adapter<GMSpriteAdapter>().yorigin;
                }
                else
                {
                    // An instance without a usable sprite shows a placeholder icon instead.
                    ImagePath = "RoomEditor/icon_roomeditor_nosprite.png";
                }
            }
        }
    }

    /////////////////////////////////////////////////////////////////////////////////////////
    class RoomEditor_BackgroundImage : RoomEditor_LayerImage<GMRBackgroundLayer>
    {
        protected RoomEditor_Room ParentRoom
        {
            get
            {
                RoomEditor_Room room = null;
                // Walks up the parent chain, starting at the direct parent, and stops at the first
                // RoomEditor_Room. It returns null when there is none.
                for (GUIBase gadget = parent; gadget != null && room == null; room = gadget as RoomEditor_Room, gadget = gadget.parent) {}
                return room;
            }
        }

        public RoomEditor_BackgroundImage()
        {
            // Subscribes to the global process tick that drives animation. Destroy removes this
            // handler.
            WindowManager.OnProcess        += BackgroundImage_Process;
            OnGadgetDropped             += BackgroundImage_GadgetDropped;
            OnWillAcceptDragGadget      += BackgroundImage_WillAcceptDragGadget;
            Origin = new point();
        }

        public override void Destroy()
        {
            WindowManager.OnProcess -= BackgroundImage_Process;
            
            base.Destroy();
        }

        protected override void UpdateProperties()
        {
            GMRBackgroundLayer bg = BoundController;
            if (bg != null)
            {
                RequireRender = true;

                // Adds the last animated offset, so a property refresh keeps the current scroll
                // position.
                Origin.x = bg.x + m_animated_offset.x;
                Origin.y = bg.y + m_animated_offset.y;

                // Flags are rebuilt from IS_CENTRED each time, so a layer that turns off stretch
                // or tiling loses that flag.
                ImageFlags = eImageFlags.IS_CENTRED;
                UpdateSpeed = 0;

                if (bg.stretch) { ImageFlags |= eImageFlags.STRETCH; }
                if (bg.htiled) { ImageFlags |= eImageFlags.TILE_X; }
                if (bg.vtiled) { ImageFlags |= eImageFlags.TILE_Y; }

                GMSprite sprite = bg.spriteId?.resource as GMSprite;
                if(sprite!=null && sprite.frames.Count>0)
                {
                    int framecount = sprite.frames.Count;
                    // With frames available, each frame is loaded into its own frame slot. The
                    // solid colour and single path are cleared, and the layer colour tints the
                    // frames.
                    ImageColour = null;
                    ImagePath = null;

                    for(int i=0; i<framecount; ++i)
                    {
                        SetFrame(sprite.frames[i].adapter<GMSpriteFrameAdapter>().GetCompositePath(), i, null);
                    }

                    ContentColour = new Colour(bg.colour);
                }
                else
                {
                    // A layer without a sprite is drawn as a solid fill in its colour, with a
                    // white content tint.
                    ImageColour = new Colour(bg.colour);
                    ContentColour = Colour.White;
                }
            }
        }

        /// <summary>
        /// The scroll offset from the most recent process tick. UpdateProperties reads it too.
        /// </summary>
        protected point m_animated_offset = new point();
        /// <summary>
        /// Derives the frame index and scroll offset from the module's playback elapsed time. Both
        /// stay at zero when there is no sprite with frames or no owning module.
        /// </summary>
        private void BackgroundImage_Process(TimeSpan _delta)
        {
            int frame = 0;
            point compute_offset = new point();
            
            GMRBackgroundLayer bg = BoundController;
            GMSprite sprite = bg?.spriteId?.resource as GMSprite;
            RoomEditor_Room parentroom = ParentRoom;
            RoomEditorModule mod = parentroom?.OwnerModule;
            if (sprite != null && mod!=null && sprite.frames.Count>0)
            {
                int framecount = sprite.frames.Count;
                float gamespeed = ((ResourceBase)ProjectInfo.Current).adapter<GMProjectAdapter>().GetMainOptions().option_game_speed;
                // Game-speed mode multiplies the layer FPS by the project game speed. For example,
                // animationFPS 0.5 at game speed 60 gives 30 fps. After 1.1 s that is 33 frames,
                // which with 4 frames gives frame 33 % 4 = 1.
                float fps = bg.animationSpeedType == eAnimSpeedType.eAnimSpeed_Game ? bg.animationFPS * gamespeed : bg.animationFPS;

                if (fps > 0)
                {
                    double spf = 1.0f / fps;
                    // The division by spf happens only when fps is positive. A zero or negative
                    // fps leaves the frame at 0.
                    frame = (int)(mod.PlayAnimation_ElapsedTime.TotalSeconds / spf) % framecount;
                }

                GMRoom room = parentroom.BoundRoom;
                if (room != null)
                {
                    float hpos = 0;
                    float vpos = 0;
                    if (gamespeed > 0)
                    {
                        double spf = 1.0f / gamespeed;
                        // timems holds elapsed seconds times game speed, that is, the number of
                        // elapsed game steps. So hspeed and vspeed act as pixels per step.
                        int timems = (int)(mod.PlayAnimation_ElapsedTime.TotalSeconds / spf);

                        hpos = timems * bg.hspeed;
                        vpos = timems * bg.vspeed;
                    }

                    // A tiled axis wraps the offset by the room size. An untiled axis stops at the
                    // room edge. For example, with room width 640, bg.x 0 and hpos 1000, tiled
                    // gives 360 and untiled gives 640.
                    compute_offset.x = bg.htiled ? hpos % room.roomSettings.Width : Math.Min(room.roomSettings.Width - bg.x, hpos);
                    compute_offset.y = bg.vtiled ? vpos % room.roomSettings.Height : Math.Min(room.roomSettings.Height - bg.y, vpos);
                }
            }

            // A redraw is requested only when the frame or the offset actually changed.
            if (FrameIndex != frame || m_animated_offset.x != compute_offset.x || m_animated_offset.y != compute_offset.y)
            {
                RequireRender = true;
            }

            FrameIndex = frame;

            m_animated_offset.x = compute_offset.x;
            m_animated_offset.y = compute_offset.y;

            if (bg != null)
            {
                // The origin is rebuilt from the layer position plus the new offset. It resets to
                // 0,0 when nothing is bound.
                Origin.x = bg.x + m_animated_offset.x;
                Origin.y = bg.y + m_animated_offset.y;
            }
            else
            {
                Origin.x = 0;
                Origin.y = 0;
            }
        }

        protected bool BackgroundImage_WillAcceptDragGadget(List<GUIBase> _dragGadgets, float _mousex, float _mousey)
        {
            // The drop is accepted when any dragged gadget is tagged with a sprite.
            return _dragGadgets.Any((GUIBase x) => { return x.Tag is GMSprite; });
        }

        protected void BackgroundImage_GadgetDropped(List<GUIBase> _dragGadgets, float _mouseX, float _mouseY)
        {
            // Uses the first sprite-tagged gadget; any other dragged gadgets are ignored.
            GUIBase spritebase = _dragGadgets.First((GUIBase x) => { return x.Tag is GMSprite; });
            GMRBackgroundLayer background = BoundController;

            if (spritebase != null && background != null)
            {
                GMSprite sprite = spritebase.Tag as GMSprite;

                RoomEditor_Room room = ParentRoom;
                if (room != null)
                {
                    // Focuses the room window before the change is made.
                    room.WindowInterface.SetFocus(room, false, false, true);
                }

                // The sprite assignment runs inside an undo action recorded against this
                // background layer, so it can be undone as one step.
                UndoManager.DoUndoableAction("Set Background Sprite", background, delegate ()
                {
                    background.spriteId = sprite.id;
                });
            }
        }
    }
}
