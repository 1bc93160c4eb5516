/*
 * Scroll panel whose scrollable extent is set from outside: UpdateWidth stores the content width
 * and dirties the layout, and TotalScrollAreaRect reports it.
 */
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.CorePlugins.TileSetEditor
{
	public class TileSetEditor_FramesScrollPanel : ScrollPanel
	{
		private rect m_scrollarea = new rect();

		public override rect TotalScrollAreaRect
		{
			get { return m_scrollarea; }
		}

		public void UpdateWidth(float _width)
		{
			m_scrollarea.w						= _width;
			DirtyLayout();
		}
	}
}
