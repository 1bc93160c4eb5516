/*
 * Scroll panel whose scrollable area is a rect held here. UpdateWidth sets only its width and then
 * marks the layout dirty.
 */
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.Plugins.TileSetEditor
{
    public class TileSetEditor_FramesScrollPanel : ScrollPanel
    {
        public override rect TotalScrollAreaRect
        {
            get { return m_scrollarea; }
        }
        public void UpdateWidth(float _width)
        {
            m_scrollarea.w = _width;
            DirtyLayout();
        }
        private rect m_scrollarea = new rect();
    }
}
