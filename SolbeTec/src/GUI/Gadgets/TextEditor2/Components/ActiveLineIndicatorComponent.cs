/*
 * Draws a faint full-width band behind the cursor's line while the panel has focus, the
 * cursor-line option is on and no selection is valid. The band's top is the cursor line mapped
 * through the page's virtual line numbering, times the line height. For example, if ToVirtualLine
 * returns 7 and LineHeight is 16, the band starts 112 px below contentArea.y.
 */
namespace SolbeTec.GUI.Gadgets.TextEditor2.Components;

using System;
using SolbeTec.Graphics;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Styles;
using static SolbeTec.TextEditor2.Folding;

public sealed class ActiveLineIndicatorComponent : TextEditorComponent
{

    public override int Priority => 50;
    
    private readonly GUIStyle lineIndicatorLine = new();
    private readonly GUIStyle lineIndicatorArrow = new();
    
    public ActiveLineIndicatorComponent(TextEditorPanel panel): base(panel)
    {
        lineIndicatorArrow.StyleName = "text_editor_line_indicator_arrow";
        lineIndicatorLine.StyleName = "text_editor_line_indicator";
    }
    
    public override void Render(TimeSpan deltaTime, rect contentArea, VirtualPage page)
    {
        // Line highlighting
        if (Panel.Focused && TextEditorPanel.Options.HighlightCursorLine && !Selection.IsValid())
        {
            // This writes the alpha into the theme's own highlight colour, not into a local copy,
            // so anything else drawing with LineHighlight afterwards also gets 0.08.
            TextEditorPanel.Theme.TmTheme.LineHighlight.alphaf = 0.08f;
            Scene.DrawQuad(
                contentArea.x,
                contentArea.y + page.ToVirtualLine(Cursor.Line) * Panel.LineHeight,
                contentArea.w,
                Panel.LineHeight,
                TextEditorPanel.Theme.TmTheme.LineHighlight
            );
        }
    }
}
