/*
 * Draws breakpoint icons in a text editor gutter rail, and turns clicks on that rail or the F9 key
 * into breakpoint toggles. RenderGutter sizes one square icon from the theme line height. It draws
 * a grey hover marker on the line under the mouse when the pointer is inside the rail, then draws
 * each of the document's breakpoints at its line with either the normal or the disabled texture.
 * OnMouseMove remembers the hovered line and dirties the panel layout when that line changes, so
 * the hover marker is redrawn. OnMouseUp and OnKeyDown both go through ToggleBreakpointAtLine,
 * which runs the toggle_breakpoint command and then dirties the layout.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.TextEditor2;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.MiscPlugins
{
    public sealed class BreakpointComponent : TextEditorComponent
    {
        /// <summary>
        /// Destination and source rectangles that RenderGutter rewrites field by field on every
        /// call instead of allocating new ones, so between calls they hold the values from the last
        /// draw.
        /// </summary>
        private readonly rect texPos;
        private readonly rect texUv;
        private static readonly TextureRef BreakpointTexture;
        private static readonly TextureRef DisabledTexture;

        /// <summary>
        /// Both textures are loaded once for the type, from the current skin, before any instance
        /// is created.
        /// </summary>
        static BreakpointComponent()
        {
            BreakpointTexture = TextureManager.Load(RalvoVel.Combine("${current_skin}", "Images/BreakPoint.png"));
            DisabledTexture = TextureManager.Load(RalvoVel.Combine("${current_skin}", "Images/BreakPoint_disabled.png"));
        }

        public BreakpointComponent(TextEditorPanel panel) : base(panel)
        {
            this.texPos = new rect();
            this.texUv = new rect();
        }

        public override int Priority => 59;

        /// <summary>
        /// Rail index passed to Panel.GetGutterRail to find this component's column for drawing and
        /// hit tests.
        /// </summary>
        public override int GutterRail => 10;

        int prevMouseLine;

        /// <summary>
        /// The rail is one icon (see RenderGutter) plus 2 px wide, breakpoints or not.
        /// </summary>
        public override float GutterWidth => (int)Math.Min(TextEditorPanel.Theme.LineHeight - 4f * GUILayout.DPIPixelToScreenConversion, 16f * GUILayout.DPIPixelToScreenConversion) + 2;

        public override void RenderGutter(TimeSpan deltaTime, rect contentArea, SolbeTec.TextEditor2.Folding.VirtualPage page)
        {
            var dpi = GUILayout.DPIPixelToScreenConversion;
            // Icon side is the line height less 4 scaled pixels, capped at 16 scaled pixels and
            // truncated; e.g. LineHeight 20 at scale 1 gives min(16, 16) = 16, while LineHeight 14
            // gives 10.
            var textureSize = (int)Math.Min(TextEditorPanel.Theme.LineHeight - 4f * dpi, 16f * dpi);
            this.texPos.x = contentArea.x + 1;
            this.texPos.w = textureSize;
            this.texPos.h = textureSize;

            this.texUv.w = DisabledTexture.ActualTexture.width;
            this.texUv.h = DisabledTexture.ActualTexture.height;

            var gutter = this.Panel.GetGutterRail(this.GutterRail);

            // Render a grey breakpoint at the mouse position if free
            this.Panel.Layout.ConvertScreenPositionToRelative(SolbeTec.IDE.WindowManager.MouseX, SolbeTec.IDE.WindowManager.MouseY, out var mouseX, out var mouseY);
            // The hover marker is drawn before the breakpoint loop, so a breakpoint on the hovered
            // line is drawn on top of it.
            if (mouseX >= gutter.X && mouseX <= gutter.X + gutter.Width && mouseY >= 0 && mouseY <= contentArea.h)
            {
                this.Panel.XyToLineColumn(mouseX, mouseY, out var ml, out var mc, false);
                this.texPos.y = contentArea.y + ml * this.Panel.LineHeight;
                Scene.DrawTexturedQuadRegion(DisabledTexture, this.texPos, this.texUv);
            }

            var bps = BreakpointManager.GetBreakpointsForDocument(this.Document.Link.Resource);
            if (bps == null)
            {
                // GutterWidth keeps the rail's width even with no breakpoints, so the gutter
                // layout stays stable.
                return;
            }
            

            for (var i = 0; i < bps.Count; i++)
            {
                var breakpoint = bps[i];
                this.texPos.y = contentArea.y + breakpoint.LineNumber * this.Panel.LineHeight;
                Scene.DrawTexturedQuadRegion(breakpoint.Disabled ? DisabledTexture : BreakpointTexture, this.texPos, this.texUv);
            }
            
            return;
        }

        public override bool OnKeyDown(global::Core.CoreOS.Input.Key key, global::Core.CoreOS.Input.Scancode scanCode, global::Core.CoreOS.Input.KeyModifiers modifiers, bool repeat)
        {
            if (key == global::Core.CoreOS.Input.Key.F9)
            {
                // Returning true marks F9 as handled; all other keys return false.
                ToggleBreakpointAtLine(this.Cursor.Line);
                return true;
            }

            return false;
        }

        public override void OnMouseUp(float mousex, float mousey, eMouseButtons buttons)
        {
            var gutter = this.Panel.GetGutterRail(this.GutterRail);
            // Acts only when the panel has focus, the button mask no longer includes the left
            // button, and x lies within this rail; y is not checked.
            if (this.Panel.HasFocus && (buttons & eMouseButtons.Left) == 0 &&
                mousex >= gutter.X && mousex <= gutter.X + gutter.Width)
            {
                this.Panel.XyToLineColumn(mousex, mousey, out var ml, out var mc, false);
                ToggleBreakpointAtLine(ml);
            }
        }

        public override void OnMouseMove(float mousex, float mousey, eMouseButtons buttons)
        {
            // -1 means the pointer is not over the rail; any change, whether between lines or to
            // or from -1, dirties the layout so the hover marker moves or disappears.
            var lineHoverNumber = -1;
            var gutter = this.Panel.GetGutterRail(this.GutterRail);
            this.Panel.Layout.ConvertScreenPositionToRelative(SolbeTec.IDE.WindowManager.MouseX, SolbeTec.IDE.WindowManager.MouseY, out var mouseX, out var mouseY);
            if (mouseX >= gutter.X && mouseX <= gutter.X + gutter.Width && mouseY >= 0 && mouseY <= this.Panel.Height.value)
            {
                this.Panel.XyToLineColumn(mouseX, mouseY, out lineHoverNumber, out var mc, false);
            }

            if (lineHoverNumber != prevMouseLine)
            {
                this.Panel.DirtyLayout();
            }
            prevMouseLine = lineHoverNumber;
        }

        private void ToggleBreakpointAtLine(int line)
        {
            Command.execute("toggle_breakpoint", this.Document.SourceFile, this.Panel.Window.Resource, this.Document.Link.Resource, line);
            // Dirties the layout so the gutter is redrawn with the toggled state.
            this.Panel.DirtyLayout();
        }
    }
}
