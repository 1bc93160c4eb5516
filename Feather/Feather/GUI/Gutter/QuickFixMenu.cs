/*
 * Adds a gutter column that shows an icon on the cursor line when quick fix actions apply there,
 * shows a tooltip while the mouse is over that icon, and opens a keyboard-navigable menu of those
 * actions on click or Ctrl+Q. Setup stores the view and hooks the editor's mouse events,
 * RenderLine records the screen position where the menu will open, MouseMove sets the hover flag
 * that MouseDown reads, and clicking and the shortcut both go through the same registered command.
 * Actions come from the project's resource context at the cursor, walking outward through
 * enclosing scopes. Action descriptions use '/' to nest entries into submenus, and their groups
 * become separator-divided sections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DalroMex.Feather.GUI.Gadgets;
using DalroMex.Feather.GUI.Intellisense;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.TextEditor;
using SolbeTec.Utils;
using FendaRen;
using Scene = SolbeTec.Graphics.Scene;
using TextureManager = SolbeTec.Graphics.TextureManager;
using TextureRef = SolbeTec.Graphics.TextureRef;

namespace DalroMex.Feather.GUI.Gutter
{
    /**
     * Implements the Feather quick fix ui components in the lint gutter.
     */
    public sealed class QuickFixMenu : IGutterPlugin
    {
        /// <summary>
        /// The view last passed to Setup; every mouse handler and the menu command act on this
        /// single view.
        /// </summary>
        private DocumentView currentView;

        /// <summary>
        /// Desktop position for the menu, written by RenderLine and read when the menu opens, so it
        /// stays 0,0 until an icon has been drawn.
        /// </summary>
        private int menuX;
        private int menuY;

        private float left;
        /// <summary>
        /// Written by MouseMove and consumed by MouseDown, so a click only opens the menu if the
        /// last move ended over the icon.
        /// </summary>
        private bool isHovering;

        /// <summary>
        /// Tooltip widget for Quick Fix.
        /// </summary>
        private readonly ToolTip toolTip;

        /// <summary>
        /// The Feather logo texture.
        /// </summary>
        private readonly TextureRef featherIcon;

        /// <inheritdoc />
        public int Priority => -100;

        /// <inheritdoc />
        public eGutterPluginType PluginType => eGutterPluginType.SyntaxErrors;

        /// <summary>
        /// Construct instance.
        /// </summary>
        public QuickFixMenu()
        {
            ImageRef texture = ImageManager.Load(RalvoVel.Combine("${current_skin}", "Images", "Feather", "Icon16Feather.png"));

            toolTip = new ToolTip
            {
                ShowAnimation = false
            };

            featherIcon = TextureManager.Create(texture);
            
            // Registering a named command lets the mouse click and the global Ctrl+Q shortcut
            // share one code path.
            Command.add(HandleContextMenuOpen, "feather_open_quickfix_menu", "", "open alt menu");
            
            SolbeTec.KeyboardShortcuts.KeyboardShortcutManager.AddGlobalCommand("CTRL+Q", "feather_open_quickfix_menu");
        }
        
        /// <inheritdoc />
        public int GetWidth(DocumentView file, float dpiPixelToScreenConversion) => 16;

        /// <inheritdoc />
        public void Setup(DocumentView file, ResourceBase res, float _left)
        {
            currentView = file;

            if (file.Viewer is TextEditorPanel editorView)
            {
                // Removing before adding keeps a single subscription when Setup runs again for the
                // same panel.
                editorView.OnMouseMove -= MouseMove;
                editorView.OnMouseMove += MouseMove;
                editorView.OnMouseDown -= MouseDown;
                editorView.OnMouseDown += MouseDown;
            }

            left = _left;
        }

        /// <inheritdoc />
        public bool RequiresRender(DocumentView file, ResourceBase resId) => false;

        /// <inheritdoc />
        public void RenderLine(DocumentView file, int lineNumber, rect pluginArea, rect fullLineArea, bool readOnly, int foldedLines, float dpiPixelToScreenConversion)
        {
            if (file == null || lineNumber != file.CursorPos.Line)
            {
                return;
            }

            // Only the first available action decides whether the icon is drawn on this line.
            QuickFixAction action = YieldAvailableActions(file).FirstOrDefault();

            if (action == null)
            {
                return;
            }

            if (file.CursorPos.Line == action.Line && lineNumber == action.Line)
            {
                if (file.Viewer is TextEditorPanel editorView)
                {
                    // The menu is placed 16 pixels right of the line area, where the icon sits,
                    // and 18 pixels below the line's top.
                    menuX = (int)editorView.AbsoluteContentRect.x + (int)fullLineArea.x + 16;
                    menuY = (int)editorView.AbsoluteContentRect.y + (int)fullLineArea.y + 18;
                }
                
                Scene.DrawTexturedQuad(
                    featherIcon,
                    new point(fullLineArea.x + 16, fullLineArea.y),
                    null,
                    false
                );
            }
        }

        private void MouseMove(float mouseX, float mouseY, eMouseButtons buttons)
        {
            if (currentView == null)
            {
                return;
            }

            if (FeatherModule.Instance!.Ide!.WindowManager.ActiveWindow is ContextMenu)
            {
                toolTip.DeactivateToolTip(true);
                return;
            }

            if (!(currentView.Viewer is TextEditorPanel editorView))
            {
                return;
            }

            isHovering = false;

            rect gutterRect = editorView.Layout.GetRelativeAreaRect(eGUIArea.Clip);
            rect relativeContentRect = editorView.RelativeContentRect;

            int relativeX = (int)Math.Floor(mouseX - gutterRect.x - relativeContentRect.x);
            int relativeY = (int)Math.Floor(mouseY - gutterRect.y - relativeContentRect.y);
            
            // The hit area is the 16-pixel strip starting 16 pixels right of the plugin's left
            // edge, matching where the icon is drawn.
            if (relativeX >= left + 16 && relativeX <= left + 32)
            {
                editorView.ClipPosToCursorPos(relativeX, relativeY, out _, out int cursorLine, null);

                if (cursorLine == currentView.CursorPos.Line)
                {
                    List<QuickFixAction> actions = YieldAvailableActions(currentView).ToList();

                    if (actions.Count > 0)
                    {
                        // The primary action has the smallest group key; its description replaces
                        // the generic caption only when that group begins with "10_".
                        QuickFixAction primary = actions.MinBy(x => x.Group);

                        if (primary != null && !primary.Group.StartsWith("10_"))
                        {
                            primary = null;
                        }

                        toolTip.Caption = primary is null 
                            ? "Open Quick Fix Menu (Ctrl+Q)" 
                            : $"{primary.Description} (Ctrl+Q)";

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

        private void MouseDown(float mouseX, float mouseY, eMouseButtons buttons)
        {
            // The hover flag is cleared after opening so a further click needs a fresh mouse move
            // over the icon.
            if (buttons.HasFlag(eMouseButtons.Left) && isHovering)
            {
                Command.execute("feather_open_quickfix_menu");
                isHovering = false;
            }
        }

        private void HandleContextMenuOpen()
        {
            if (currentView == null)
            {
                return;
            }

            TextEditorPanel viewer = currentView.Viewer as TextEditorPanel;
            
            KeyboardContextMenu menu = new KeyboardContextMenu(viewer);
            MenuTracking rootMenu = new MenuTracking(menu);

            StringBuilder sb = new StringBuilder(64);

            bool anyActions = false;
            GUIBase latestSeparator = null;
            
            // Groups are sorted by key, so group names control section order and each group ends
            // with a separator.
            foreach (IGrouping<string, QuickFixAction> actionGroup in YieldAvailableActions(currentView).GroupBy(x => x.Group).OrderBy(x => x.Key))
            {
                anyActions = true;

                bool addedSeparator = false;
                
                foreach (QuickFixAction action in actionGroup)
                {
                    MenuTracking currentMenu = rootMenu;
                    
                    // Recreate path
                    // ----------------
                    sb.Clear();
                    // Descriptions are split on unescaped '/', with a backslash making the next
                    // character literal and empty segments dropped; for example
                    // "Refactor/Rename\/Move" yields the path "Refactor", "Rename/Move".
                    bool escaped = false;
                    List<string> path = new List<string>(4);
                    string text = action.Description;
                    for (int i = 0; i < text.Length; i++)
                    {
                        char c = text[i];

                        if (escaped)
                        {
                            escaped = false;
                            sb.Append(c);
                        }
                        else if (c == '\\')
                        {
                            escaped = true;
                        }
                        else if (c == '/')
                        {
                            if (sb.Length > 0)
                            {
                                path.Add(sb.ToString());
                            }

                            sb.Clear();
                        }
                        else
                        {
                            sb.Append(c);
                        }
                    }

                    if (sb.Length > 0)
                    {
                        path.Add(sb.ToString());
                    }
                    // ----------------
                    
                    // Add menu entries
                    for (int i = 0; i < path.Count - 1; i++)
                    {
                        string menuDisplayName = path[i];

                        if (!currentMenu.Children.TryGetValue(menuDisplayName, out MenuTracking menuTracking))
                        {
                            menuTracking = currentMenu.AddSubMenu(menuDisplayName);
                        }

                        currentMenu = menuTracking;
                    }

                    // The last path segment is the visible entry text, carrying the action's icon
                    // and callback.
                    currentMenu.Entry.AddEntry(path[^1], action.IconPath, null, action.Action);
                    addedSeparator = true;
                }

                if (addedSeparator)
                {
                    // Only the most recent separator is remembered, which is exactly the trailing
                    // one removed after the loop.
                    latestSeparator = rootMenu.Entry.AddSeparator();
                }
            }

            // Remove trailing separator
            if (latestSeparator != null)
            {
                rootMenu.Entry.RemoveEntry(latestSeparator);
            }

            // With no actions the built menu is simply never activated.
            if (!anyActions)
            {
                return;
            }

            menu.ActivateMenuAtDesktopPos(menuX, menuY, viewer, false);
        }

        /// <summary>
        /// The body runs lazily, so the null check throws only when enumeration starts, not at the
        /// call itself.
        /// </summary>
        private static IEnumerable<QuickFixAction> YieldAvailableActions(DocumentView view)
        {
            if (view == null)
            {
                throw new ArgumentNullException(nameof(view));
            }
            
            if (FeatherModule.Instance!.Project == null)
            {
                yield break;
            }

            Document document = view.GetDocument();

            if (document == null)
            {
                yield break;
            }
            
            // A subresource takes precedence over its parent resource when looking up the context.
            ResourceContext localContext = FeatherModule.Instance.Project.Contexts[document.Subresource ?? document.Resource];

            if (localContext == null)
            {
                yield break;
            }
            
            int line = view.CursorPos.Line;
            int column = view.CursorPos.Column;

            while (true)
            {
                for (int i = 0; i < localContext.QuickFixes.Count; i++)
                {
                    QuickFixAction action = localContext.QuickFixes[i];
                    
                    // Line matches and cursor is in suggested range
                    bool match = action.Line == line;

                    // A column range applies only when both bounds are set; for range 3 to 7,
                    // column 5 and column 7 match, column 8 does not, and -1 on either bound
                    // accepts the whole line.
                    if (match && action.ColumnStart != -1 && action.ColumnEnd != -1)
                    {
                        match = column >= action.ColumnStart && column <= action.ColumnEnd;

                    }
                    
                    if (match)
                    {
                        yield return action;
                    }
                }

                // After scanning one context, the scope at the cursor gives the next context to
                // scan, so actions from the local scope come before outer ones.
                IntellisenseContext.ScopeCapture local = localContext.Meta.Intellisense.GetScopeAtCursorPos(view.CursorPos);

                if (local == null)
                {
                    break;
                }

                // The walk ends when the scope's context is the one just scanned, which also stops
                // it from repeating the same context forever.
                bool reachedTop = localContext == local.Local;
                localContext = local.Local;

                if (reachedTop)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Mirrors the menu tree so submenus can be looked up by display name while actions are
        /// inserted.
        /// </summary>
        private sealed class MenuTracking
        {
            public KeyboardContextMenu Entry { get; }
            public Dictionary<string, MenuTracking> Children { get; }

            public MenuTracking(KeyboardContextMenu entry)
            {
                Entry = entry ?? throw new ArgumentNullException(nameof(entry));
                Children = new Dictionary<string, MenuTracking>();
            }

            public MenuTracking AddSubMenu(string name)
            {
                if (name == null)
                {
                    throw new ArgumentNullException(nameof(name));
                }

                MenuTracking tracking = new MenuTracking(Entry.AddKeyboardSubMenu(name));
                // Dictionary.Add throws on a repeated name, so callers must check Children before
                // adding, as the path loop does.
                Children.Add(name, tracking);
                return tracking;
            }
        }
    }
}
