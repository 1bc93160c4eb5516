/*
 * Draws the toolbox title bar and turns a press-and-drag on it into a pop-out. Mouse down records
 * the press point. The first move to a different position calls PopOut with that original point
 * and clears it, so only one pop-out happens per press. Mouse up clears the point without popping
 * out.
 */
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Core.Utils;

namespace SolbeTec.Plugins.CorePlugins.DnD.Gadgets.Toolbox
{
    internal class ToolboxChrome : GUIBase
    {
        public DnDToolbox Toolbox
        {
            get;
            private set;
        }

        /// <summary>
        /// Null when no press is pending.
        /// </summary>
        private point m_click;

        public ToolboxChrome(DnDToolbox _toolbox)
        {
            Toolbox = _toolbox;
            StyleName = "dnd_toolbox_chrome";

            OnRender += RenderContent;

            AddChildGadget(new Label { LocalisationCaption = "GMLVisualModule_Toolbox_Title", StyleName = "dnd_toolbox_chrome_label" });

            OnMouseDown += Chrome_OnMouseDown;
            OnMouseMove += Chrome_OnMouseMove;
            OnMouseUp += Chrome_OnMouseUp;
        }

        private void Chrome_OnMouseMove(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (m_click == null)
                return;
            if (m_click.x == _mousex && m_click.y == _mousey)
                return;

            Toolbox.PopOut(m_click.x, m_click.y);
            m_click = null;
        }

        private void Chrome_OnMouseUp(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            m_click = null;
        }

        private void Chrome_OnMouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            m_click = new point(_mousex, _mousey);
        }
    }
}
