/*
 * Shows a feather icon in the gutter beside the cursor line when the document has code actions
 * whose range covers the cursor column. Hovering the icon shows a tooltip with the title of the
 * lowest-group action, and clicking it or pressing OpenQuickFixMenu opens a context menu of the
 * matching actions. RenderGutter caches the gutter's left edge and the menu's desktop position on
 * each draw, and OnMouseMove and OpenContextMenu read those cached values, so the menu opens where
 * the icon was last drawn. Action titles are split on '/' into nested submenus, with '\' escaping
 * the next character, and groups appear in ascending key order.
 */
namespace SolbeTec.GUI.Gadgets.TextEditor2.Components;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using global::Core.CoreOS.Input;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI.Styles;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.TextEditor2;
using static SolbeTec.TextEditor2.Folding;

public sealed class CodeActionsComponent : TextEditorComponent
{
    /// <summary>
    /// Desktop coordinates of the menu's top-left corner; they are only updated on frames where the
    /// icon is drawn.
    /// </summary>
    private int menuX;
    private int menuY;
    
    public override int Priority => 51;
    public override int GutterRail => 20;
    
    private readonly TextureRef featherIcon;

    /// <summary>
    /// The gutter column is square, one line high and one line wide, matching the icon size drawn
    /// in RenderGutter.
    /// </summary>
    public override float GutterWidth => Panel.LineHeight;
    
    private bool isHovering = false;

    /// <summary>
    /// Gutter x in content coordinates, cached by RenderGutter for the hover hit test; it stays 0
    /// until the first render.
    /// </summary>
    private float left;
    /// <summary>
    /// Last menu opened by OpenContextMenu; null until the first one, and RenderGutter consults its
    /// RequestDisabled.
    /// </summary>
    private ContextMenu menu;
    
    private readonly ToolTip toolTip;
    
    public CodeActionsComponent(TextEditorPanel panel): base(panel)
    {
        var featherData = ImageManager.Load(GUIStyle.ResolveGUIPath(RalvoVel.Combine("Feather", "Feather64.png")));
        featherIcon = TextureManager.Create(featherData);
        
        toolTip = new ToolTip()
        {
            ShowAnimation = false,
        };
    }

    public override void Destroy()
    {
        toolTip.DeactivateToolTip(true);
        base.Destroy();
    }
    
    public override bool OnKeyDown(
        Key key,
        Scancode scanCode,
        KeyModifiers modifiers,
        bool repeat
    )
    {
        // The key arguments are ignored; the named hotkey state decides, and returning true
        // consumes the key.
        if (Hotkey.IsPressed("OpenQuickFixMenu"))
        {
            OpenContextMenu();
            return true;
        }

        return false;
    }

    public override void RenderGutter(TimeSpan deltaTime, rect contentArea, VirtualPage page)
    {
        // Stored before the early returns, so the hover test follows the gutter even on frames
        // with no icon.
        left = contentArea.left;
        
        var codeActions = Document.CodeActions;
        if (codeActions == null || codeActions.Count == 0)
            return;

        if (!Panel.Focused && menu != null && menu.RequestDisabled)
            return;

        // Both ends are inclusive: an action spanning characters 4 to 9 shows the icon for cursor
        // columns 4 through 9.
        if (!codeActions.Any(x => x.Line == Cursor.Line && x.CharacterStart <= Cursor.Character && x.CharacterEnd >= Cursor.Character))
            return;

        var lineY = contentArea.y + page.ToVirtualLine(Cursor.Line) * Panel.LineHeight;

        // The menu is placed just below the cursor line at the gutter's left edge, converted to
        // desktop coordinates by adding the panel's absolute content origin.
        this.menuX = (int) Panel.AbsoluteContentRect.x + (int) contentArea.x;
        this.menuY = (int) Panel.AbsoluteContentRect.y + (int) (lineY + Panel.LineHeight);
        
        Scene.DrawTexturedQuad(featherIcon, new point(contentArea.x, lineY), (int)Panel.LineHeight, (int)Panel.LineHeight);
    }

    public override void OnMouseMove(float mousex, float mousey, eMouseButtons buttons)
    {
        // While a context menu is the active window, hovering is suppressed so the tooltip doesn't
        // cover the open menu.
        if (Document.CodeActions == null || (IDE.WindowManager.ActiveWindow is ContextMenu))
        {
            isHovering = false;
            toolTip.DeactivateToolTip(true);
            return;
        }

        isHovering = false;
        
        var clipRect = Panel.Window.RelativeClipRect;
        var contentRect = Panel.Window.RelativeContentRect;
        
        // Converts the mouse position into the same content-relative space as left and the line
        // positions.
        var lineX = (int)Math.Floor(mousex - clipRect.x - contentRect.x);
        var lineY = (int)Math.Floor(mousey - clipRect.y - contentRect.y);
        
        // Only the horizontal band is tested here; the vertical match comes from comparing the
        // hovered line with the cursor line.
        if (lineX >= left && lineX <= left + Panel.LineHeight)
        {
            Panel.XyToLineColumn(lineX, lineY, out var hoverLine, out var _);
            if (hoverLine == Cursor.Line)
            {
                // The lowest group is the one listed first in the menu; MinBy yields null when
                // nothing covers the cursor, which the check below handles.
                var action = Document.CodeActions.Where(x => x.Line == Cursor.Line && x.CharacterStart <= Cursor.Character && x.CharacterEnd >= Cursor.Character)
                    .MinBy(x => x.Group);

                if (action != null)
                {
                    var openMenuHotkey = KeyboardShortcutManager.GetHotkeyByName("OpenQuickFixMenu");
                    
                    toolTip.Caption = $"{action.Title} ({openMenuHotkey.Caption})";
                    toolTip.ActivateToolTip();
                    
                    isHovering = true;
                }
            }
        }

        if (!isHovering)
        {
            toolTip.DeactivateToolTip(true);
        }
    }

    public override void OnFocusChanged(bool focus)
    {
        if (!focus)
        {
            isHovering = false;
            toolTip.DeactivateToolTip(true);
        }
    }

    public override void OnMouseDown(float mousex, float mousey, eMouseButtons buttons)
    {
        // Only a left click opens the menu; clearing isHovering means another click needs a fresh
        // mouse move over the icon.
        if (isHovering && buttons.HasFlag(eMouseButtons.Left))
        {
            OpenContextMenu();
            isHovering = false;
        }
    }

    private void OpenContextMenu()
    {
        toolTip.DeactivateToolTip(true);
        
        // When there are no actions at all, no menu is created and the previous menu stays in the
        // field.
        var codeActions = Panel?.Document?.CodeActions;
        if (codeActions == null || !codeActions.Any())
            return;
        
        // A fresh menu is built on every call, so it always reflects the current actions and
        // cursor.
        menu = new ContextMenu() { FocusParent = Panel };

        var entry = new MenuTracking(menu);

        var menuNameBuilder = new StringBuilder(64);
        var hasAnyCodeActions = false;

        GUIBase actionsSeparator = null;
        // Uses the same inclusive column test as RenderGutter, then groups by Group and orders
        // groups by ascending key.
        foreach (var actionGroup in codeActions.Where(x => x.Line == Panel.Cursor.Line && x.CharacterStart <= Panel.Cursor.Character && x.CharacterEnd >= Panel.Cursor.Character).GroupBy(x => x.Group).OrderBy(x => x.Key))
        {
            hasAnyCodeActions = true;
            
            var hasAnyEntry = false;
            
            foreach (var action in actionGroup)
            {
                // Each title's path is resolved starting from the root menu.
                var currentEntry = entry;
                
                menuNameBuilder.Clear();

                var isEscaping = false;
                
                // Handle sub-menus
                List<string> tokens = new(capacity: 4);
                // Example: "Refactor/Extract\/Rename" yields the tokens "Refactor" and
                // "Extract/Rename", and "a//b" yields "a" and "b".
                foreach (var c in action.Title)
                {
                    if (isEscaping)
                    {
                        isEscaping = false;
                        menuNameBuilder.Append(c);
                        continue;
                    }
                    
                    switch (c)
                    {
                        case '\\':
                            isEscaping = true;
                            break;
                        
                        case '/':
                            // Empty segments are dropped, so leading, trailing or doubled slashes
                            // create no unnamed submenus.
                            if (menuNameBuilder.Length > 0)
                                tokens.Add(menuNameBuilder.ToString());

                            menuNameBuilder.Clear();
                            break;
                        
                        default:
                            menuNameBuilder.Append(c);
                            break;
                    }
                }

                // Add final token, if any
                if (menuNameBuilder.Length > 0)
                    tokens.Add(menuNameBuilder.ToString());
                
                // Resolve/create submenus
                for (var i = 0; i < tokens.Count - 1; ++i)
                {
                    var token = tokens[i];
                    // Submenus are reused by name, so "Fix/A" and "Fix/B" share one "Fix" submenu
                    // at the same level.
                    if (!currentEntry.Children.TryGetValue(token, out var submenu))
                    {
                        submenu = currentEntry.AddSubMenu(token);
                    }
                    currentEntry = submenu;
                }
                
                // The last token is the leaf label, and clicking it awaits the action's Apply.
                currentEntry.Entry.AddEntry(tokens[^1], new ButtonClick(async () => await action.Apply()));

                hasAnyEntry = true;
            }

            if (hasAnyEntry)
            {
                // A separator follows every group that added entries; only the most recent one is
                // kept in this variable.
                actionsSeparator = entry.Entry.AddSeparator();
            }
        }

        // Remove separator if there's no actions after it
        if (actionsSeparator != null)
        {
            // Only the trailing separator is removed, so the separators left in the menu sit
            // between groups.
            entry.Entry.RemoveEntry(actionsSeparator);
        }
        
        // If no action covers the cursor, the built menu is never shown.
        if (!hasAnyCodeActions)
            return;
        
        menu.ActivateMenuAtDesktopPos(this.menuX, this.menuY, Panel, false);
    }

    /// <summary>
    /// Pairs a ContextMenu with its named submenus, so title paths can look up existing submenus
    /// before creating new ones.
    /// </summary>
    private sealed class MenuTracking
    {
        public ContextMenu Entry { get; }
        
        public Dictionary<string, MenuTracking> Children { get; }

        public MenuTracking(ContextMenu entry)
        {
            Entry = entry ?? throw new ArgumentNullException(nameof(entry));
            Children = new Dictionary<string, MenuTracking>();
        }

        public MenuTracking AddSubMenu(string name)
        {
            if (name == null)
                throw new ArgumentNullException(nameof(name));
            
            var entry = new MenuTracking(Entry.AddSubMenu(name));
            // Dictionary.Add throws on a duplicate name, so callers check Children with
            // TryGetValue first.
            Children.Add(name, entry);
            return entry;
        }
    }
}
