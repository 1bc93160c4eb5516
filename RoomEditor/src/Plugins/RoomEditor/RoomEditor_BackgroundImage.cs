/*
 * Shows a room's background layer as an image whose sprite frames, colour and tiling or stretch
 * flags come from the bound layer. Property changes reach it through the base class's
 * UpdateProperties. Separately, a handler on every window-manager process tick works out the
 * current animation frame and scroll offset from the module's playback clock, and shifts Origin by
 * that offset. Dragging a sprite gadget onto the image sets it as the layer's sprite.
 */
using System;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.RoomEditor
{
    class RoomEditor_BackgroundImage : RoomEditor_LayerImage<GMRBackgroundLayer>
    {
        /// <summary>
        /// Kept so Destroy can remove the process-tick handler from the window manager; the drag
        /// handlers are on this gadget's own events and are not stored.
        /// </summary>
        private SystemWeakEventRegistration<ProcessEvent> m_registration_BackgroundImage_Process;

        protected RoomEditor_Room ParentRoom
        {
            // The loop starts at the direct parent and climbs until it finds a RoomEditor_Room or
            // runs out of parents, so null means the image is not inside a room.
            get
            {
                RoomEditor_Room room = null;
                for (GUIBase item = parent; item != null && room == null; room = item as RoomEditor_Room, item = item.parent) { }
                return room;
            }
        }

        /// <summary>
        /// Scroll offset from the last process tick, added to the layer's x and y wherever Origin
        /// is set.
        /// </summary>
        protected point m_animated_offset = new point();

        public RoomEditor_BackgroundImage()
        {
            m_registration_BackgroundImage_Process = WindowManager.OnProcess.DoEveryTime(BackgroundImage_Process);

            OnGadgetDropped.DoEveryTime(BackgroundImage_GadgetDropped);
            OnWillAcceptDragGadget.DoEveryTime(BackgroundImage_WillAcceptDragGadget);

            Origin = new point();
        }

        public override void Destroy()
        {
            if (m_registration_BackgroundImage_Process != null) m_registration_BackgroundImage_Process.Remove();
            base.Destroy();
        }

        protected override void UpdateProperties()
        {
            GMRBackgroundLayer bg = BoundController;
            if (bg != null)
            {
                // Flags are rebuilt from None each time, so a flag switched off on the layer is
                // cleared here.
                RequireRender = true;

                Origin.x = bg.x + m_animated_offset.x;
                Origin.y = bg.y + m_animated_offset.y;
                ImageFlags = eImageFlags.None;
                UpdateSpeed = 0;
                if (bg.stretch == true)
                    ImageFlags |= eImageFlags.Stretch;
                if (bg.htiled == true)
                    ImageFlags |= eImageFlags.TileHorizontally;
                if (bg.vtiled == true)
                    ImageFlags |= eImageFlags.TileVertically;

                GMSprite spr = bg.spriteId;
                // With a sprite, every frame path is loaded by index and the layer colour becomes
                // ContentColour; without one, the colour goes to ImageColour and ContentColour is
                // reset to white.
                if (spr != null && 0 < spr.frames.Count)
                {
                    int numFrames = spr.frames.Count;
                    ImageColour = null;
                    ImagePath = null;

                    for (int i = 0; i < numFrames; i++)
                        SetFrame(spr.frames[i].GetFullCompositePath(), i);

                    ContentColour = new Colour(bg.colour);
                }
                else
                {
                    ImageColour = new Colour(bg.colour);
                    ContentColour = Colour.White;
                }
            }
        }
        
        void BackgroundImage_Process(TimeSpan _delta)
        {
            // These defaults are used when there is no sprite, module or frame, which sets the
            // image back to frame 0 with no offset.
            int new_frame_index = 0;
            point new_offset = new point();

            GMRBackgroundLayer bg = BoundController;
            GMSprite sprite = (bg != null) ? bg.spriteId : null;
            RoomEditor_Room parentroom = ParentRoom;
            RoomEditorModule module = parentroom != null ? parentroom.OwnerModule as RoomEditorModule : null;

            if (sprite != null && module != null && 0 < sprite.frames.Count)
            {
                int numFrames = sprite.frames.Count;
                // Falls back to 60 when the project's main options are missing.
                float gameFPS = ProjectInfo.Current.adapter<GMProjectAdapter>().GetMainOptions()?.option_game_speed ?? 60.0f;

                // In per-game-frame mode the speed is scaled by the game speed, e.g. 0.5 at 60 fps
                // gives 30 frames a second.
                float animFPS = bg.animationSpeedType == eAnimSpeedType.FramesPerGameFrame ? bg.animationFPS * gameFPS : bg.animationFPS;

                if (animFPS > 0)
                {
                    double spf = 1.0f / animFPS;
                    // The frame count since playback started wraps around the sprite: at 15 fps
                    // after 1 s that is 15 frames, and 15 % 4 frames = 3.
                    new_frame_index = ((int)(module.PlayAnimation_ElapsedTime.TotalSeconds / spf) % numFrames);
                }

                GMRoom room = parentroom.BoundRoom;
                if (room != null)
                {
                    float offset_x = 0.0f;
                    float offset_y = 0.0f;

                    if (gameFPS > 0)
                    {
                        double spf = 1.0f / gameFPS;
                        // Whole game frames elapsed, truncated; after about 2 s at 60 fps it is
                        // roughly 120, so an hspeed of 2 moves the layer about 240 pixels.
                        int framecount = (int)(module.PlayAnimation_ElapsedTime.TotalSeconds / spf);
                        offset_x = (framecount * bg.hspeed);
                        offset_y = (framecount * bg.vspeed);
                    }
                    // Tiled layers wrap the offset at the room size; untiled ones stop at the room
                    // edge, e.g. x 900 in a 1024-wide room caps the offset at 124.
                    new_offset.x = (bg.htiled) ? (offset_x % room.roomSettings.Width) : Math.Min(room.roomSettings.Width - bg.x, offset_x);
                    new_offset.y = (bg.vtiled) ? (offset_y % room.roomSettings.Height) : Math.Min(room.roomSettings.Height - bg.y, offset_y);
                }
            }

            // A redraw is requested only when the frame or the offset actually changed.
            if (FrameIndex != new_frame_index || m_animated_offset.x != new_offset.x || m_animated_offset.y != new_offset.y)
                RequireRender = true;

            FrameIndex = new_frame_index;
            m_animated_offset.x = new_offset.x;
            m_animated_offset.y = new_offset.y;

            if (bg != null)
            {
                Origin.x = bg.x + m_animated_offset.x;
                Origin.y = bg.y + m_animated_offset.y;
            }
            else
            {
                Origin.x = 0;
                Origin.y = 0;
            }
        }

		protected bool BackgroundImage_WillAcceptDragGadget(System.Collections.Generic.List<GUIBase> _dragGadgets, float _mousex, float _mousey)
		{
			// Any dragged gadget tagged with a sprite is enough for the drop to be accepted.
			return _dragGadgets.Any(x => x.Tag is GMSprite);
		}

		protected void BackgroundImage_GadgetDropped(System.Collections.Generic.List<GUIBase> _dragGadgets, float _mouseX, float _mouseY)
		{
			// Uses the first sprite-tagged gadget, matching the check in the accept handler.
			GUIBase dragged = _dragGadgets.First(x => x.Tag is GMSprite);
			GMRBackgroundLayer background = BoundController;
			if (dragged != null && background != null)
			{
				GMSprite sprite = dragged.Tag as GMSprite;

				RoomEditor_Room room = ParentRoom;
				if (room != null)
					room.WindowInterface.SetFocus(room, false, false, false);

				// The sprite assignment is made inside UndoManager.DoUndoableAction under the
				// label "Set Background Sprite".
				UndoManager.DoUndoableAction("Set Background Sprite", background, delegate()
				{
					background.spriteId = sprite;
				});
			}
		}
	}
}
