/*
 * Keeps the latest float value for each named debug item and draws the items as two columns, names
 * and values, starting near the top-left of the screen. Logging a name again overwrites its value,
 * so each name is drawn once.
 */
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.TextEditor;

namespace SolbeTec.GUI
{
	public static class SGDebug
	{
		private static Dictionary<string, float> m_items = new Dictionary<string, float>();

		public static void Log(string _name, float _value)
		{
			m_items[_name] = _value;
		}

		public static void Draw()
		{
			float x = 20;
			float y = 20;

			bool useAA = IDE.DefaultFontStyleAA != eRenderMode.Mono;
			FontTTFforDPI font = FontManager.GetFont(IDE.DefaultFont, 7.0f, IDE.DefaultFontStyle, useAA ? eRenderMode.Normal : eRenderMode.Mono, IDE.DefaultFontStyleName, true).FontForCurrentDPI();

			float height = font.GetHeight();

			foreach (var element in m_items)
			{
				TextRenderer.DrawText(element.Key, x, y, font, eFontAlign.Left, eFontAlign.Centre, Colour.White);
				TextRenderer.DrawText(element.Value.ToString(), x + 100.0f, y, font, eFontAlign.Left, eFontAlign.Centre, Colour.White);
				// Rows advance by the font height; values start 100 pixels right of the names.
				y += height;
			}
		}
	}
}
