/*
 * Draws items for the room editor's UI layers. FlexPanelGadget limits drawing to a rectangle by
 * pushing a clip rectangle on the scene before a flex panel renders and popping it afterwards.
 * UIItemGadget wraps a sequence canvas or text item gadget and draws it either once, shifted into
 * its content area, or repeated in a grid clipped to bounds set by SetTiling. When a sequence
 * canvas has nothing bound, it draws a stretched placeholder icon instead.
 */
using System;
using SolbeTec;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using Core.CoreOS.Graphics;

namespace SolbeTec.Plugins.RoomEditor
{
	/// <summary>
	/// This section contains helper functionality for sprite/image frame viewing and handling inside the room editor
	/// </summary>
	internal class FlexPanelGadget : GUIBase
	{
		/// <summary>
		/// The panel whose clipContent flag decides whether PreRenderEvent and PostRenderEvent
		/// clip.
		/// </summary>
		public GMRFlexPanel FlexPanel { get; set; }
		/// <summary>
		/// Clip rectangle pushed before rendering. The caller sets it; the constructor does not.
		/// </summary>
		public rect Rect { get; set; }

		public FlexPanelGadget(GMRFlexPanel _flexPanel)
		{
			FlexPanel = _flexPanel;
			HandleMouseEvents = false;
			// The pre-render push and post-render pop check the same flag, so each push is matched
			// by one pop if clipContent stays the same between the two events.
			OnPreRender.DoEveryTime(PreRenderEvent);
			OnPostRender.DoEveryTime(PostRenderEvent);
		}

		private void PreRenderEvent(TimeSpan _timespan, rect _contentRect)
		{
			if (FlexPanel.clipContent)
			{
				Scene.PushClipRect(Rect);
			}
		}

		private void PostRenderEvent(TimeSpan _timespan, rect _contentRect)
		{
			if (FlexPanel.clipContent)
			{
				Scene.PopClipRect();
			}
		}
	}

	internal class UIItemGadget : GUIBase
	{
		public ImageInfo ImageInfo { get; private set; }
		public GMRItem Resource => ImageInfo.Controller;

		private string kNoSpriteIcon = "icon_roomeditor_nosprite.png";

		public GUIBase ItemGadget { get; private set; }
		
        /// <summary>
        /// Null when the wrapped gadget is not a SequenceCanvas. Render and RenderTiled use this to
        /// choose how to draw.
        /// </summary>
        public SequenceCanvas SequenceCanvas => ItemGadget as SequenceCanvas;
        global::RoomEditor.TextItemGadget TextGadget => ItemGadget as global::RoomEditor.TextItemGadget;

        /// <summary>
        /// TileH and TileV start at 0, so the item is drawn once until SetTiling sets either count
        /// above 1.
        /// </summary>
        public int TileH { get; set; }
		public int TileV { get; set; }
		private float TileWidth { get; set; }
		private float TileHeight { get; set; }
		private float TileOffX { get; set; }
		private float TileOffY { get; set; }
		private rect Bounds { get; set; }

		public UIItemGadget(ImageInfo _info, GUIBase _itemGadget)
		{
			ImageInfo = _info;

			ItemGadget = _itemGadget;
			GUIFlags |= eGUIFlags.None;
			HandleMouseEvents = false;
			OnRender.DoEveryTime(Render);
		}

		public override void Destroy()
		{
			base.Destroy();
			((GUIStyle)ItemGadget)?.Destroy();
		}

		/// <summary>
		/// Stores the repeat counts, cell size, clip bounds and starting offset that RenderTiled
		/// uses. Render only tiles when _tileH or _tileV is greater than 1.
		/// </summary>
		public void SetTiling(int _tileH, int _tileV, float _tileWidth, float _tileHeight, rect _aabb, float tileOffX, float tileOffY)
		{
			TileH = _tileH;
			TileV = _tileV;
			TileWidth = _tileWidth;
			TileHeight = _tileHeight;
			Bounds = _aabb;
			TileOffX = tileOffX;
			TileOffY = tileOffY;
		}

		private void Render(TimeSpan _deltatime, rect _contentArea)
		{
            // Counts of 0 or 1 on both axes mean a single draw. The translation moves drawing into
            // the content area, and PopMatrix undoes it on both branches.
            if (TileH <= 1 && TileV <= 1)
            {
                Scene.PushTranslationF(_contentArea.x, _contentArea.y, 0);

                if(SequenceCanvas is not null && SequenceCanvas.BoundObject == null)
                {
                    string path = GUIStyle.ResolveGUIPath(kNoSpriteIcon);
                    rect rbounds = new rect(0, 0, _contentArea.w, _contentArea.h);
                    Scene.DrawImageFromFile(path, rbounds, Scene.eImageStretchAndAlignment.Stretch, RendererTextureFlags.Linear, RendererTextureMode.Clamp);
                }
                else
                {
                    ItemGadget.Render(_deltatime);
                }
                Scene.PopMatrix();

            }
			else
			{
                // render output tiled
                Scene.PushClipRect(Bounds);
				// Tiles are clipped to the Bounds passed to SetTiling, not to the content area.
				RenderTiled(_deltatime, _contentArea);
                Scene.PopClipRect();
            }
		}

		private void RenderTiled(TimeSpan _deltatime, rect _contentArea)
		{
			int numTimesH = TileH;
			int numTimesV = TileV;

			float positionX = 0;
			float positionY = 0;

            float xstart = _contentArea.x + TileOffX;
            float ystart = _contentArea.y + TileOffY;

            // The outer counter steps horizontally by TileWidth, TileH times, and the inner
            // counter steps vertically by TileHeight, TileV times. For example, TileH=3, TileV=2
            // and TileWidth=10 put columns at xstart+0, +10 and +20, each with two rows.
            for (int y = 0; y < numTimesH; y++)
			{
				for (int x = 0; x < numTimesV; x++)
				{
					// x/y are integers so can be used to skip items in between
					// weird -> to fix h offset when tiling_horizontal only
					positionX = xstart + (TileWidth * y);
					positionY = ystart + (TileHeight * x);

					if (SequenceCanvas is not null)
					{
						Scene.PushTranslationF(positionX, positionY, 0);

						SequenceCanvas.RenderElement(_deltatime, SequenceCanvas.Layout);
						Scene.PopMatrix();
					}
					else if (TextGadget is not null)
					{
						// Text items take a bounds rectangle at the tile position instead of a
						// scene translation, and each tile uses the full content size.
						var bounds = new rect(positionX, positionY, _contentArea.w, _contentArea.h);
						TextGadget.RenderTextItem(_deltatime, bounds);
					}

				}
			}
		}
	}
}
