using SolbeTec.Resources;

namespace SolbeTec.Plugins.RoomEditor.Tools.TileBrushes
{
	/// <summary>
	/// Turns tiles, and the brush itself, a quarter turn clockwise.
	/// </summary>
	public class RoomEditor_TileRotateTool : RoomEditorTileBitTool, IRoomEditor_TileTool
	{
		/// <summary>
		/// Shortcut string for the action to use this Tool.
		/// </summary>
		public string KeyboardShortcut
		{
			get { return "RoomEditor.SelectRotateImageTool"; }
		}

		/// <summary>
		/// Extra tile bits affected by this tool (none).
		/// </summary>
		protected override uint ExtraBitMask
		{
			get { return 0; }
		}

		/// <summary>
		/// Name of the undo action.
		/// </summary>
		protected override string UndoActionName
		{
			get { return "Rotate Tiles"; }
		}

		/// <summary>
		/// Get the priority of this tool.
		/// </summary>
		public eTileToolPriority Priority
		{
			get { return eTileToolPriority.High; }
		}

		/// <summary>
		/// Get the Tool's Button's style colour.
		/// </summary>
		public string ButtonStyle
		{
			get { return "room_tool_tile_rotate"; }
		}

		/// <summary>
		/// Gets the ID for the button layout, which a Tool must have if it is to be used in the Editor toolbar.
		/// </summary>
		public string ButtonLayoutID
		{
			get { return "tile_rotate"; }
		}

		/// <summary>
		/// Rotate a single tile value 90 degrees clockwise.
		/// </summary>
		/// <param name="_current">The current tile value.</param>
		/// <returns>The rotated tile value.</returns>
		protected override uint PaintTile(uint _current)
		{
			const uint mirrorBit = 0x10000000u;
			const uint flipBit = 0x20000000u;
			const uint rotateBit = 0x40000000u;
			// Three bits hold the orientation, giving 8 states. Each case below moves one state a
			// quarter turn clockwise, so four steps bring a tile back to where it started.
			const uint rotationMask = mirrorBit | flipBit | rotateBit;

			// get rotation component
			uint rotation = (_current & rotationMask);

			// rotate
			switch (rotation)
			{
				case 0: rotation = rotateBit; break;
				case rotateBit: rotation = mirrorBit | flipBit; break;
				case flipBit: rotation = rotateBit | flipBit; break;
				case mirrorBit: rotation = rotateBit | mirrorBit; break;
				case mirrorBit | flipBit: rotation = rotationMask; break;
				case rotateBit | mirrorBit: rotation = flipBit; break;
				case rotateBit | flipBit: rotation = mirrorBit; break;
				case rotationMask: rotation = 0; break;
			}

			// add that rotation component back on and set rotation
			return TileBrush.PaintTile(_current, rotation, 0x80000000u | rotationMask);
		}

		/// <summary>
		/// The bit value of a tile for this tool (none).
		/// </summary>
		/// <param name="_tileValue">The tile value.</param>
		/// <returns>Always 0.</returns>
		protected override uint BitValue(uint _tileValue)
		{
			return 0;
		}

		/// <summary>
		/// Rotate brush CW 90 degrees.
		/// </summary>
		/// <param name="_brush">The original brush.</param>
		/// <returns>Rotated brush.</returns>
		protected override TileBrush ManipulateBrush(TileBrush _brush)
		{
			int width = _brush.Width, height = _brush.Height;
			// Width and height swap. Source (x, y) goes to (height-1-y, x), so the top row becomes
			// the right column. Unused cells stay unset in the new brush.
			TileBrush ret = new TileBrush(height, width);
			int newCol = height - 1;
			for (int x = 0; x < width; x++)
				for (int y = 0; y < height; y++)
					if (_brush.IsTileUsed(x, y))
						ret[newCol - y, x] = PaintTile(_brush[x, y]);
			return ret;
		}

		/// <summary>
		/// Invoked when use of the tool begins.
		/// </summary>
		public IRoomEditor_TileTool.OnToolUseDelegate OnBeginUse { get; set; }

		/// <summary>
		/// Invoked when use of the tool ends.
		/// </summary>
		public IRoomEditor_TileTool.OnToolUseDelegate OnEndUse { get; set; }

	}// RoomEditor_TileRotateTool
}
