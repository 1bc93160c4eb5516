/*
 * Editor component bound to F9 that keeps two breakpoint textures in static fields, so all
 * instances share them. On F9 it sends the cursor's current line to the toggle method.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;

namespace SolbeTec.GUI.Gadgets.TextEditor2.Components;

public sealed class BreakpointComponent : TextEditorComponent
{
    private static TextureRef breakpointTexture;
    private static TextureRef disabledTexture;

    public override int Priority => 59;

    public BreakpointComponent(TextEditorPanel panel)
        : base(panel)
    {
        // The field is static and shared by every instance, so only a constructor that finds it
        // still null loads the texture.
        if (breakpointTexture == null)
        {
            breakpointTexture = TextureManager.Load(RalvoVel.Combine("${current_skin}", "Images/BreakPoint.png"));
        }

        if (disabledTexture == null)
        {
            disabledTexture = TextureManager.Load(RalvoVel.Combine("${current_skin}", "Images/BreakPoint_disabled.png"));
        }
    }
    
    public override float RenderGutter(TimeSpan deltaTime, rect contentArea)
    {
        return 0;
    }

    public override bool OnKeyDown(Key key, uint scanCode, KeyModifiers modifiers, bool repeat)
    {
        // F9 toggles the cursor's line and returns true; any other key returns false so it stays
        // unhandled here.
        if (key == Key.F9)
        {
            ToggleBreakpointAtLine(Cursor.Line);
        }
        else
        {
            return false;
        }

        return true;
    }

    public override void OnMouseUp(float mousex, float mousey, Core.Utils.eMouseButtons buttons)
    {
    }

    public override void OnPostOperation()
    {
    }

    private void ToggleBreakpointAtLine(int lineNum)
    {
    }
}
