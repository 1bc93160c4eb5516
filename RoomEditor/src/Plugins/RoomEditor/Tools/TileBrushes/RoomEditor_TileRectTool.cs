using System;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.RoomEditor.Tools.TileBrushes
{
	/// <summary>
	/// Fills the dragged rectangle with whole copies of the brush, stepping away from the start
	/// point in the direction of the drag.
	/// </summary>
	public class RoomEditor_TileRectTool : RoomEditorTilePrimitiveTool, IRoomEditor_TileTool
	{
		/// <summary>
		/// Shortcut string for the action to use this Tool.
		/// </summary>
		/// <remarks>
		/// This is bad practise (hard coding the action string)
		/// as this means the Localisation step can't change it.
		/// </remarks>
		public string KeyboardShortcut
		{
			get { return "Select Tile Rect Tool"; }
		}

		/// <summary>
		/// Get the priority of this tool.
		/// </summary>
		public virtual eTileToolPriority Priority
		{
			get { return eTileToolPriority.High; }
		}

		/// <summary>
		/// The Tool type.
		/// </summary>
		public virtual string ToolType
		{
			get { return "Painting"; }
		}

		/// <summary>
		/// Get the Tool's Button's style colour.
		/// </summary>
		public virtual string ButtonStyle
		{
			get { return "room_tool_tile_rect"; }
		}

		/// <summary>
		/// Gets the ID for the button layout, which a Tool must have if it is to be used in the Editor toolbar.
		/// </summary>
		public virtual string ButtonLayoutID
		{
			get { return "tile_rect"; }
		}

		public RoomEditor_TileRectTool()
		{
			m_UndoActionDescription = "Tile Rectangle";
		}

		protected override void Draw(ipoint _start, ipoint _end, IRoomEditor_TileBrush _brush, GMTileSet _tileset, bool _snap,
			DrawInitAction _initAction, DrawCoordAction _drawAction)
		{
			int brushWidth = _brush.Width, brushHeight = _brush.Height;
			int width = _end.x - _start.x, height = _end.y - _start.y;
			// The sign of the drag gives the stepping direction. From here on, width and height
			// are magnitudes only.
			int xDir = (width < 0 ? -1 : 1), yDir = (height < 0 ? -1 : 1);

			width = Math.Abs(width);
			height = Math.Abs(height);

			int repCountX = 0, repCountY = 0;

			if (_snap)
			{
				// adjust to align to tile grid

				int patternWidth = _tileset.tileWidth * _brush.Width;
				// With snapping on, sizes are measured in pixels. One brush copy covers tile size
				// times brush size.
				int patternHeight = _tileset.tileHeight * _brush.Height;

				// Get the smallest width and height to fill so that the two shapes perfectly join
				int lcm = LowestCommonMultiple(patternWidth, patternHeight);
				// Each side rounds up to a multiple of the LCM, and is at least one LCM. For
				// example, patterns of 32 and 48 give an LCM of 96, so a drag of 100 px becomes
				// 192.
				width = Math.Max(1, (int)Math.Ceiling((float)(width * _tileset.tileWidth) / (float)lcm)) * lcm;
				height = Math.Max(1, (int)Math.Ceiling((float)(height * _tileset.tileHeight) / (float)lcm)) * lcm;

				// If we're using a square, lcm will be very large.
				// To compensate, make square as big as the largest dimension
				int maxDim = Math.Max(width, height);
				// Both counts come from the larger side, so the filled area is square in pixels.
				// The +1 includes the copy at the start point.
				repCountX = (maxDim / patternWidth) + 1;
				repCountY = (maxDim / patternHeight) + 1;
			}
			else
			{
				// round the dragged size to a whole number of brush repeats

				repCountX = (int)Math.Round((float)width / (float)brushWidth) + 1;
				repCountY = (int)Math.Round((float)height / (float)brushHeight) + 1;
			}

			// paint tile rect

			ipoint p = new ipoint();

			// Tell the caller how big we're going to be...
			if (_initAction != null)
				_initAction(repCountX * brushWidth, repCountY * brushHeight,
					Math.Min(_start.x, _start.x + (((repCountX - 1) * brushWidth) * xDir)),
					Math.Min(_start.y, _start.y + (((repCountY - 1) * brushHeight) * yDir)));

			for (int x = 0; x < repCountX; x++)
			{
				for (int y = 0; y < repCountY; y++)
				{
					int xOffs = (brushWidth * x) * xDir;
					int yOffs = (brushHeight * y) * yDir;
					p.x = _start.x + xOffs;
					p.y = _start.y + yOffs;

					_drawAction(p);
				}// for y
			}// for x
		}

		/// <summary>
		/// Greatest common divisor of two numbers.
		/// </summary>
		/// <param name="a">First number.</param>
		/// <param name="b">Second number.</param>
		/// <returns>The greatest common divisor.</returns>
		protected int GreatestCommonDivisor(int a, int b)
		{
			while (b != 0)
			{
				int t = b;
				b = a % t;
				a = t;
			}
			return a;
		}

		/// <summary>
		/// Lowest common multiple of two numbers.
		/// </summary>
		/// <param name="a">First number.</param>
		/// <param name="b">Second number.</param>
		/// <returns>The lowest common multiple.</returns>
		protected int LowestCommonMultiple(int a, int b)
		{
			// a * b is multiplied before dividing, so large sizes can overflow int. If both inputs
			// are 0, the divisor is 0.
			return (a * b) / GreatestCommonDivisor(a, b);
		}

		/// <summary>
		/// The mouse has been pressed down.
		/// </summary>
		/// <param name="_map">The map being edited.</param>
		/// <param name="_brush">The brush to paint with.</param>
		/// <param name="_layer">The tile layer we're editing within.</param>
		/// <param name="_tileset">The tileset.</param>
		/// <param name="_coord">The point the mouse was pressed at.</param>
		/// <param name="_buttons">Which mouse buttons have been pressed.</param>
		/// <returns>Whether the tiles should be refreshed.</returns>
		public override bool MouseDown(TileMap _map, IRoomEditor_TileBrush _brush, GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
		{
			OnBeginUse?.Invoke(this);
			return base.MouseDown(_map, _brush, _layer, _tileset, _coord, _buttons);
		}

		/// <summary>
		/// The mouse has been released.
		/// </summary>
		/// <param name="_map">The map being edited.</param>
		/// <param name="_brush">The brush.</param>
		/// <param name="_layer">The tile layer we're editing within.</param>
		/// <param name="_tileset">The tile-set being used.</param>
		/// <param name="_coord">The point the mouse was released at.</param>
		/// <param name="_buttons">Which mouse buttons have been pressed.</param>
		/// <returns>Whether the tiles should be refreshed.</returns>
		public override bool MouseUp(TileMap _map, IRoomEditor_TileBrush _brush, GMRTileLayer _layer, GMTileSet _tileset, ipoint _coord, eMouseButtons _buttons)
		{
			OnEndUse?.Invoke(this);
			return base.MouseUp(_map, _brush, _layer, _tileset, _coord, _buttons);
		}
	}// RoomEditor_TileRectTool
}
