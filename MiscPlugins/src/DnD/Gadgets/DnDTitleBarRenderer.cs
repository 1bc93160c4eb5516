using SolbeTec.Core.Utils;
using SolbeTec.DnD;
using SolbeTec.Graphics;
using SolbeTec.TextEditor;

namespace SolbeTec.Plugins.MiscPlugins.DnD.Gadgets
{
	/// <summary>
	/// Draws a node's title bar content from the left of the area: the action's icon, square to the
	/// bar's height and tinted with the icon colour, then the node's name (its overridden name when
	/// it has one), centred on the bar.
	/// </summary>
	internal static class DnDTitleBarRenderer
	{
		public static void Render(DnDNode _node, FontTTF _font, Colour _iconColour, rect _area)
		{
			float x = _area.x;
			TextureRef icon = _node.Icon;
			if (icon != null)
			{
				Scene.DrawTexturedQuadRegion(icon, new rect(x, _area.y, _area.h, _area.h, true), new rect(0, 0, icon.width, icon.height, true), _iconColour ?? Colour.White);
				x += _area.h;
			}
			if (_font != null)
				TextRenderer.DrawText(_node.OverriddenName ?? Language.GetString(_node.Name), x, _area.y + _area.h * 0.5f, _font, eFontAlign.Left, eFontAlign.Middle);
		}
	}
}
