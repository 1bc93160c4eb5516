/*
 * Draws the toolbox's title strip and turns a press-and-drag on it into a pop-out of the toolbox.
 * A mouse-down records the press point, a later mouse-move to any other position calls PopOut with
 * that point and clears it, and mouse-up clears it without popping out.
 */
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;

namespace SolbeTec.Plugins.MiscPlugins.DnD.Gadgets.Toolbox;

internal class ToolboxChrome : GUIBase
{
    public DnDToolbox Toolbox { get; private set; }

    /// <summary>
    /// Null whenever no press is pending; it is reset after each pop-out, so one drag pops the
    /// toolbox out only once.
    /// </summary>
    private point m_click = null;

    public ToolboxChrome(DnDToolbox _toolbox) {
        Toolbox   = _toolbox;
        StyleName = "dnd_toolbox_chrome";

        OnRender.DoEveryTime(RenderContent);

        AddChildGadget(new Label { LocalisationCaption = "GMLVisualModule_Toolbox_Title", StyleName = "dnd_toolbox_chrome_label" });

        OnMouseDown.DoEveryTime(Chrome_OnMouseDown);
        OnMouseMove.DoEveryTime(Chrome_OnMouseMove);
        OnMouseUp.DoEveryTime(Chrome_OnMouseUp);
    }

    private void Chrome_OnMouseMove(float _mousex, float _mousey, eMouseButtons _buttons) {
        if (m_click == null) {
            return;
        }

        // check if the mouse has moved from the orginal click position
        if (m_click.x == _mousex && m_click.y == _mousey) {
            return;
        }

        // pull the toolbox out of it's parent
        Toolbox.PopOut(m_click.x, m_click.y);
        m_click = null;

    }

    private void Chrome_OnMouseUp(float _mousex, float _mousey, eMouseButtons _buttons) {
        m_click = null;
    }

    private void Chrome_OnMouseDown(float _mousex, float _mousey, eMouseButtons _buttons) {
        m_click = new point(_mousex, _mousey);
    }
}
