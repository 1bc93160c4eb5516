/*
 * Hosts the second-generation code editor panel: it paints a document's visible lines, the gutter
 * rails beside them and a read-only overlay, and it routes focus, keyboard, IME and mouse input to
 * a list of pluggable components. The static Initialize sets the shared options and theme and
 * loads grammars. It also registers a callback that finds every concrete TextEditorComponent
 * subclass in this assembly and in loaded plugin assemblies. Each panel creates one instance of
 * each found type, sorts them by Priority and groups them into gutter rails by rail id. Every
 * render rebuilds the folding page, draws text, components and gutter, then resizes the panel to
 * fit the widest line and the page height.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Core.CoreOS.Input;
using CorePlugins;
using Graphics.Text;
using static Graphics.Text.Text;
using Semver;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.GUI.Gadgets.TextEditor2.Components;
using SolbeTec.GUI.Styles;
using SolbeTec.Packages;
using SolbeTec.Plugins;
using SolbeTec.TextEditor2;
using static SolbeTec.TextEditor2.Folding;
using SolbeTec.TextEditor2.Text;
using SolbeTec.TextEditor2.TextMate;

namespace SolbeTec.GUI.Gadgets.TextEditor2
{
    /// <summary>
    /// Static members hold settings shared by every editor panel, and instance members belong to
    /// one document window. An instance can only be built after Initialize has loaded Theme,
    /// because LineHeight reads it in the constructor.
    /// </summary>
    [DebuggerDisplay("TEP {Document.SourceFile}")]
    public sealed class TextEditorPanel : GUIBase, IImageLoadAutoRender
    {
        /// <summary>
        /// Holds the enabled state this session started with. Initialize copies it from Options.
        /// The restart checks compare it with a freshly loaded Options.Enabled, so a toggle is
        /// detected rather than applied live.
        /// </summary>
        public static bool IsEnabled = false;

        /// <summary>
        /// List of component <see cref="Type"/>s that we will instantiate when we build a new <see
        /// cref="TextEditorPanel"/>. Each component can add new <see cref="GutterRail"/>s, listen to
        /// inputs, and receive callbacks to render parts of the text editor.
        /// </summary>
        private static readonly List<Type> ComponentTypes = new List<Type>();

        /// <summary>
        /// Zoom factor applied to gutter and text editor font. Note that foldouts use text renderer and
        /// will scale with this, but search panel does not as it uses GUI fonts.
        /// </summary>
        public static float ZoomFactor { get; set; } = 1f;

        /// <summary>
        /// Stays false until the deferred discovery callback registered in Initialize has added at
        /// least one component type.
        /// </summary>
        public static bool IsInitialized => ComponentTypes.Count > 0;

        /// <summary>
        /// Loaded once in Initialize. It is later refreshed in place by Options.Refresh after a hot
        /// reload or the periodic reload.
        /// </summary>
        public static CodeEditorSettings Options { get; private set; }

        public static TextEditorTheme Theme { get; private set; }

        private static FeatherSettings featherSettings;
        /// <summary>
        /// Loaded from preferences on first access and cached for every later call.
        /// </summary>
        public static FeatherSettings FeatherSettings => featherSettings ?? (featherSettings = FeatherSettings.LoadFromPreferences());

        /// <summary>
        /// Cached folding page for the current scroll position. The render pass clears it each
        /// frame so the next read of Page resolves it again.
        /// </summary>
        private VirtualPage page;

        private bool overwriteMode;

        private ContextMenu contextMenu;

        public DocumentWindow Window { get; }
        public Document Document { get; }
        public Folding Folding => Document.Folding;
        public Cursor Cursor { get; }
        public Selection Selection { get; }
        /// <summary>
        /// Resolves the folding map into a page that starts at TopVisibleLine and covers
        /// LinesPerPage lines. The result is reused until the next render clears the cache.
        /// </summary>
        public VirtualPage Page => page ?? (page = Folding.ResolveVirtualPage(TopVisibleLine, LinesPerPage));
        public bool Focused { get; private set; }

        /// <summary>
        /// The width of the gutter, in dpscreen. Calculated by adding up the
        /// widths of all gutter rails, scaled by DPI compensation. Populated by
        /// RenderGutterFrame(), do not use during rendering.
        /// </summary>
        public float GutterWidth { get; private set; }

        /// <summary>
        /// The space (in dpscreen) between each gutter rail. Scales along with the DPI scale.
        /// </summary>
        public static float GutterSpacing => 3f * GUILayout.DPIPixelToScreenConversion;

        /// <summary>
        /// The extra bit of space between the caret and the end of the gutter, in dpscreen. Scales along
        /// with the DPI scale.
        /// </summary>
        public static float ContentAreaMargin => 4f * GUILayout.DPIPixelToScreenConversion;

        /// <summary>
        /// Reads as true only when overwrite was requested and the user options allow overwrite
        /// mode. The stored flag keeps its value even while the option forbids it.
        /// </summary>
        public bool OverwriteMode
        {
            get => overwriteMode && Options.AllowOverwriteMode;
            set => overwriteMode = value;
        }

        /// <summary>
        /// Cached width of the line with the most characters. Negative infinity marks it as not
        /// computed yet, which forces a full scan on the first render.
        /// </summary>
        private float longestLineWidth;
        private int longestLineIdx;
        /// <summary>
        /// Handle of the I-beam mouse cursor that this panel pushed, or -1 when none is pushed.
        /// SetIBarCursor uses it so only one I-beam is pushed at a time.
        /// </summary>
        private int cursorId = -1;

        public override rect TotalScrollAreaRect => Window.ScrollPanel.TotalScrollAreaRect;

        /// <summary>
        /// The number of dpscreen pixels that the text editor is horizontally scrolled by.
        /// </summary>
        public override float HorizontalScrollValue { get => Window.ScrollPanel.HorizontalScrollValue; set => Window.ScrollPanel.HorizontalScrollValue = value; }

        /// <summary>
        /// The number of dpscreen pixels that the text editor is vertically scrolled by.
        /// </summary>
        public override float VerticalScrollValue { get => Window.ScrollPanel.VerticalScrollValue; set => Window.ScrollPanel.VerticalScrollValue = value; }

        /// <summary>
        /// The width (in dpscreen pixels) of the documents scroll panel.
        /// </summary>
        public override float HorizontalPageSize => Window.ScrollPanel.HorizontalPageSize;

        /// <summary>
        /// The height (in dpscreen pixels) of the documents scroll panel.
        /// </summary>
        public override float VerticalPageSize => Window.ScrollPanel.VerticalPageSize;

        public int TopVisibleLine => Math.Max(0,
            (int) ((Window.ScrollPanel.AbsoluteContentRect.y - AbsoluteContentRect.y) / LineHeight)
        );

        /// <summary>
        /// Same offset as TopVisibleLine, plus one page and one extra line, capped at the
        /// document's line count.
        /// </summary>
        public int BottomVisibleLine => Math.Min(Document.Lines.Count,
            (int) ((Window.ScrollPanel.AbsoluteContentRect.y - AbsoluteContentRect.y) / LineHeight) + LinesPerPage + 1
        );

        /// <summary>
        /// Page height divided by line height, rounded half up. For example, 410 divided by 20 is
        /// 20.5, and adding 0.5 gives 21 after truncation.
        /// </summary>
        public int LinesPerPage => (int) Math.Max(0, (VerticalPageSize / LineHeight) + 0.5f);

        /// <summary>
        /// The theme's line height scaled by the global zoom. Every line-to-pixel conversion in
        /// this class goes through it.
        /// </summary>
        public float LineHeight => Theme.LineHeight * ZoomFactor;

        /// <summary>
        /// List of components. See <see cref="ComponentTypes"/>.
        /// </summary>
        private readonly List<TextEditorComponent> components;

        /// <summary>
        /// List of gutter rails, sorted from left to right. Each rail shows all the <see
        /// cref="TextEditorComponent"/>s it has.
        /// </summary>
        private readonly List<GutterRail> gutterRails;

        /// <summary>
        /// A single text batch reused every frame. It is reset before the lines are drawn and ended
        /// before the components render.
        /// </summary>
        private readonly BatchState textBatch;

        /// <summary>
        /// Both arguments must be non-null. Layout starts as pixel-sized placeholders, and the
        /// first render resizes the panel to the measured content.
        /// </summary>
        public TextEditorPanel(DocumentWindow window, Document document) : base("text_editor_panel2")
        {
            Document = document ?? throw new ArgumentNullException(nameof(document));
            Window = window ?? throw new ArgumentNullException(nameof(window));
            StyleName = "text_editor_panel2";
            OverridesFlowKey = true;
            AcceptsFlow = true;
            Left = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel, false);
            Top = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel, false);
            Width = new GUIAlignmentInput(100, eGUIAlignmentMode.Pixel, false);
            // Initial height assumes every line is visible, with no folding. The render pass
            // replaces it with the folded page height.
            Height = new GUIAlignmentInput(Document.Lines.Count * LineHeight, eGUIAlignmentMode.Pixel, false);
            GUIFlags |= eGUIFlags.IgnoreViewCheck;

            // lazy init later
            longestLineWidth = float.NegativeInfinity;

            Cursor = new Cursor(this);
            Selection = new Selection(this);

            object[] ctorArgs = [this];

            // Instantiate all the components.
            components = new List<TextEditorComponent>(ComponentTypes.Count);
            foreach (Type type in ComponentTypes)
            {
                // Each component type needs a public constructor that takes only this panel. The
                // single-element argument array is shared across all of them.
                var comp = (TextEditorComponent) Activator.CreateInstance(type, ctorArgs)!;
                components.Add(comp);
            }

            // Lower Priority values sort first, so those components get the first chance to
            // consume keys and text. List.Sort is not stable, so components with equal Priority
            // have no fixed relative order.
            components.Sort((a, b) => a.Priority - b.Priority);

            // Components with rail id -1 draw no gutter. The others are grouped per id and ordered
            // left to right by ascending id. GroupBy keeps the priority order inside each rail.
            gutterRails = components.GroupBy(x => x.GutterRail)
                                    .Where(x => x.Key != -1)
                                    .Select(x => new GutterRail(x.Key, x.ToList()))
                                    .OrderBy(x => x.Id)
                                    .ToList();

            textBatch = new BatchState();

            // Panel input and render events are wired once here. Each handler then fans out to the
            // components.
            OnClientRender.DoEveryTime(TextEditorPanel_Render);
            OnFocus.DoEveryTime(TextEditorPanel_FocusEvent);
            OnKeyPressed.DoEveryTime(TextEditorPanel_KeyPressed);
            OnKeyDown.DoEveryTime(TextEditorPanel_KeyDownEvent);
            OnImeTextInput.DoEveryTime(TextEditorPanel_OnIMETextInput);
            OnMouseOver.DoEveryTime(TextEditorPanel_MouseOverEvent);
            OnLeave.DoEveryTime(TextEditorPanel_MouseLeaveEvent);
            OnMouseMove.DoEveryTime(TextEditorPanel_MouseMoveEvent);
            OnMouseDown.DoEveryTime(TextEditorPanel_MouseDownEvent);
            OnMouseUp.DoEveryTime(TextEditorPanel_MouseUpEvent);
            OnMouseLeftDoubleClick.DoEveryTime(TextEditorPanel_OnMouseLeftDoubleClick);

            // These handlers subscribe to the document, the selection, the scroll panel and the
            // theme manager, which can all outlive this panel. Destroy removes the handlers it
            // detaches before the panel is torn down.
            Document.OnDocumentChanged.DoEveryTime(TextEditorPanel_OnDocumentChanged);
            Document.OnDocumentInvalidated.DoEveryTime(TextEditorPanel_OnDocumentInvalidated);
            Selection.OnSelectionChanged.DoEveryTime(TextEditorPanel_OnSelectionChanged);
            Window.ScrollPanel.OnAdjustedForScrollBars.DoEveryTime(ScrollPanel_OnAdjustedForScrollBars);
            TextMateThemeManager.OnThemesRefreshed.DoEveryTime(TextMateThemeManager_OnThemesRefreshed);
        }

        private static readonly TextureRef readonlyOverlay;

        /// <summary>
        /// The read-only overlay texture is loaded once for the type and shared by every panel.
        /// </summary>
        static TextEditorPanel()
        {
            readonlyOverlay = TextureManager.Create(ImageManager.Load(GUIStyle.ResolveGUIPath(RalvoVel.Combine("TextEditorIcons", "ReadOnlyOverlay.png")), false));
        }

        /// <summary>
        /// Redraw everything whenever any theme on Themes is refreshed.
        /// </summary>
        private void TextMateThemeManager_OnThemesRefreshed()
        {
            // Invalidate line colours.
            for (int i = 0; i < Document.Lines.Count; i++)
                Document.Lines[i].RefreshVisual();

            RequireRender = true;
        }

        /// <summary>
        /// Accepts every batch of completed async image loads, so any finished load triggers a
        /// redraw of this panel.
        /// </summary>
        public bool ImageLoadCompletionRenderFilter(AsyncImageLoadCompletions recentCompletions)
        {
            return true;
        }

        private void ScrollPanel_OnAdjustedForScrollBars(float _f, float _f1, float _f2, float _f3)
        {
            RequireRender = true;
        }

        /// <summary>
        /// Only schedules a redraw. The invalidated line range and stage are not used here.
        /// </summary>
        private void TextEditorPanel_OnDocumentInvalidated(int startLine, int endLine, int stage)
        {
            RequireRender = true;
        }
#region Public methods

        /// <summary>
        /// Detaches the shared event subscriptions, lets each component release its own resources,
        /// and clears the list so later events reach no component.
        /// </summary>
        public override void Destroy()
        {
            TextMateThemeManager.OnThemesRefreshed.Remove(TextMateThemeManager_OnThemesRefreshed);
            Window.ScrollPanel.OnAdjustedForScrollBars.Remove(ScrollPanel_OnAdjustedForScrollBars);
            Document.OnDocumentChanged.Remove(TextEditorPanel_OnDocumentChanged);
            Selection.OnSelectionChanged.Remove(TextEditorPanel_OnSelectionChanged);

            foreach (var component in components)
            {
                component.Destroy();
            }
            components.Clear();

            // Pops the I-beam cursor if this panel still holds one. Otherwise it would stay pushed
            // on the window manager.
            SetIBarCursor(false);

            base.Destroy();
        }

        /// <summary>
        /// Maps panel-local pixel coordinates to a physical line and column. It first uses the
        /// cached page and falls back to a page over the whole document. The line is always clamped
        /// into the document, and the column is clamped only when requested.
        /// </summary>
        public void XyToLineColumn(float x, float y, out int physLine, out int column, bool clampColumn = false)
        {
            int virtLine = (int) (y / LineHeight);
            physLine = Page.ToPhysicalLine(virtLine);

            // fallback, if the requested page doesn't contain the requested line...
            if (physLine == -1)
            {
                // Used when the point lies outside the visible page, such as while dragging a
                // selection past the viewport. The fallback resolves the folding of the whole
                // document.
                VirtualPage page = Folding.ResolveVirtualPage(0, Document.Lines.Count);
                physLine = page.ToPhysicalLine(virtLine);

                if (physLine == -1)
                {
                    if (virtLine < 0)
                        physLine = -1;
                    if (physLine == -1 && virtLine >= page.PageSize)
                        physLine = page.PageSize;
                }
            }
            // The clamp assumes the document has at least one line.
            physLine = Math.Clamp(physLine, 0, Document.Lines.Count - 1);
            // Removes the gutter and margin so the x offset is measured from the start of the
            // text.
            column = Document.Lines[physLine].Visual.GetColumnFromXOffset(x - GutterWidth - ContentAreaMargin);

            if (clampColumn)
            {
                column = Math.Clamp(column, 0, Document.Lines[physLine].Length);
            }
        }

        /// <summary>
        /// Converts (line, column) to (x, y) in AbsoluteClipRect-local coordinates.
        /// </summary>
        public void LineColumnToXy(int physLine, int column, out float x, out float y)
        {
            // The inverse of XyToLineColumn. The physical line is converted through the cached
            // page, so folded lines map to their virtual row, and the gutter and margin are added
            // back to x.
            y = Page.ToVirtualLine(physLine) * LineHeight;
            x = Document.Lines[physLine].Visual.GetXOffsetFromColumn(column) + GutterWidth + ContentAreaMargin;
        }

        public T GetComponent<T>() where T : TextEditorComponent
        {
            // Matches the exact runtime type only, so a subclass of T is not returned. The result
            // is null when no such component exists.
            return (T) (object) components.FirstOrDefault(x => x.GetType() == typeof(T));
        }

        public GutterRail GetGutterRail(int id)
        {
            // Returns null when no component uses that rail id.
            return gutterRails.FirstOrDefault(x => x.Id == id);
        }

        /// <summary>
        /// Must run once before any panel is built. A second call throws once component types have
        /// been discovered. Component discovery is deferred to a Command.add callback, while
        /// options, theme and grammars are loaded right away.
        /// </summary>
        public static void Initialize()
        {
            // Guards against registering the component types twice, which would create duplicate
            // components in every new panel.
            if (ComponentTypes.Count > 0)
                throw new InvalidOperationException();

            CodeEditorSettings.Register();
            Options = CodeEditorSettings.LoadFromPreferences();
            IsEnabled = Options.Enabled;

            TextMateThemeManager.Initialize();
            TextMateGrammarManager.SearchLanguages("TextEditor2/Languages", SearchOption.TopDirectoryOnly);
            LanguageManager.Initialize();
            DocumentWorkspace.Initialize();

            TextEditorTheme.Register();
            Theme = TextEditorTheme.LoadFromPreferences();

            // Scans types only when the callback runs, so components from plugin assemblies loaded
            // by then are included in the same list.
            Command.add(() =>
            {
                // For the builtin editor, we iterate over all of the types in this assembly to find
                // ones that inherit from `TextEditorComponent`.
                foreach (TypeInfo info in typeof(TextEditorPanel).Assembly.DefinedTypes)
                {
                    // Only concrete classes deriving from TextEditorComponent are kept, since the
                    // constructor creates each one with Activator.
                    if (!info.IsClass || info.IsAbstract || !info.IsSubclassOf(typeof(TextEditorComponent)))
                        continue;
                    ComponentTypes.Add(info);
                }

                // Plugins, however, always compile into their own library, so they need to add themselves.
                foreach (TypeInfo info in PluginManager.LoadedPlugins
                                                       .SelectMany(p => p.RequiredAssemblies)
                                                       .Select(a => a.Assembly)
                                                       .SelectMany(x => x.DefinedTypes))
                {
                    if (!info.IsClass || info.IsAbstract || !info.IsSubclassOf(typeof(TextEditorComponent)))
                        continue;
                    ComponentTypes.Add(info);
                }
            }, "onPluginsLoaded", "ide_loaded", "");

            // When enabled, code saves go through this editor's document manager. Editors already
            // open in the older workspace are closed.
            if (IsEnabled)
            {
                // scripts, events and the other code files are saved from this editor's documents
                SolbeTec.Resources.SaveHelper.SaveCodeCallback = DocumentManager.SaveCodeFile;
                // ToList takes a snapshot, so closing editors does not change the sequence being
                // iterated.
                foreach (DocumentWorkspace window in DocumentWorkspaceManager.GetOpenEditors().ToList())
                {
                    DocumentWorkspaceManager.Close(window);
                }

                // Language clients start on a background task, so Initialize returns without
                // waiting for them.
                Task.Factory.StartNew(LanguageManager.InitialiseLanguageClients);
            }

            // If the new configuration wants us to toggle code-editor-2 mode, restart instead
            Options.OnChange.DoEveryTime(x =>
            {
                // A restart is requested only when the changed keys include the editor toggle, the
                // new value differs from the running state, and the code-editor feature is on. The
                // arguments pass both the desired state and the running state.
                if (x.Contains("cloud.Code Editor 2.Enabled")
                    && Options.Enabled != IsEnabled
                    && IDE.IsFeatureEnabled("code-editor"))
                {
                    Command.execute("request_restart_ide", "enable_code_editor_2_change", new string[] {
                        Options.Enabled ? "enable" : "disable",
                        IsEnabled ? "enabled" : "disabled"
                    }, null);
                }
            });
            // Refresh our own copy of the option from prefs after a new copy loads, and if it differs
            // from our current setting, restart to reconcile things.
            void RefreshOptionsAndCheckToggleTe2() // local function
            {
                // Deferring to the next post-layout, only once per trigger, delays the refresh and
                // comparison until after that layout pass.
                WindowManager.OnPostLayout.DoOnce(PostLayoutShim);
                void PostLayoutShim()
                {
                    bool prevEnabled = Options.Enabled;
                    Options.Refresh();

                    // The requirement that prevEnabled equals IsEnabled means a restart fires only
                    // when the setting was in sync with the running state before the refresh and
                    // changed during it.
                    if (prevEnabled != Options.Enabled
                        && prevEnabled == IsEnabled
                        && IDE.IsFeatureEnabled("code-editor"))
                    {
                        Command.execute("request_restart_ide", "enable_code_editor_2_change", new string[] {
                            Options.Enabled ? "enable" : "disable",
                            IsEnabled ? "enabled" : "disabled"
                        }, null);
                    }
                }
            }
            IDE.UserManager.OnHotReloadSuccess.DoEveryTime(RefreshOptionsAndCheckToggleTe2);
            IDE.UserManager.OnSixtyFourMinuteReload.DoEveryTime(RefreshOptionsAndCheckToggleTe2);

            // Each time the package manager initialises, its Languages folder and every subfolder
            // are searched for grammars.
            PackageManagerEvents.OnPackageManagerInitialised.DoEveryTime(installDir =>
            {
                TextMateGrammarManager.SearchLanguages(
                    RalvoVel.Combine(installDir, "Languages"),
                    SearchOption.AllDirectories
                );
            });

            // After an install, the package's scope subfolder is searched, or the install root
            // when no subfolder is given.
            PackageManagerEvents.OnPackageManagerInstallComplete.DoEveryTime((installDir, packageScopeSubdir) =>
            {
                TextMateGrammarManager.SearchLanguages(
                    RalvoVel.Combine(installDir, packageScopeSubdir ?? ""),
                    SearchOption.AllDirectories
                );
            });

            // Covers an install directory that is already known when Initialize runs, so its
            // grammars are searched right away.
            if (!string.IsNullOrEmpty(PackageManagerEvents.InstallDir))
            {
                TextMateGrammarManager.SearchLanguages(
                    RalvoVel.Combine(PackageManagerEvents.InstallDir, "Languages"),
                    SearchOption.AllDirectories
                );
            }
        }

        /// <summary>
        /// Returns whether the "Edit in Code Editor 2" option should be available for the given file
        /// path. Uses the same logic as <see cref="TextMateGrammarManager.GetAllViaFileExtension"/>.
        /// </summary>
        public static bool IsSourceFileEditable(string path)
        {
            // True when at least one grammar matches the path's file extension.
            return TextMateGrammarManager.GetAllViaFileExtension(path)
                                         .Any();
        }
#endregion

#region Event handlers

        /// <summary>
        /// Called whenever the panel gains or loses focus. Race conditions are possible, but harmless, due
        /// to lack of client to IDE synchronisation. At worst, the function will receive `false` twice.
        /// </summary>
        /// <param name="focus"></param>
        private void TextEditorPanel_FocusEvent(bool focus)
        {
            // The focus flag gates most input handlers below. Every component is told about the
            // change, and the panel redraws to show the focus highlight in the gutter.
            Focused = focus;

            // Distribute to components.
            for (int i = 0; i < components.Count; i++)
            {
                components[i].OnFocusChanged(focus);
            }

            RequireRender = true;
        }

        private void TextEditorPanel_KeyPressed(char ch)
        {
            // Characters go to components in priority order and stop at the first one that returns
            // true. Unconsumed characters are dropped.
            if (!Focused) return;

            // Get the first consumer of the event.
            for (int i = 0; i < components.Count; i++)
            {
                if (components[i].OnTextInput(ch))
                    return;
            }
        }

        /// <summary>
        /// Returns true when the key was handled. Components get the first chance, then the Menu
        /// key, then the owning DocumentWindow.
        /// </summary>
        private bool TextEditorPanel_KeyDownEvent(Key key, Scancode scanCode, KeyModifiers modifiers, bool repeat)
        {
            if (!Focused) return false;

            // Get the first consumer of the event. Some
            // components defer to modals, which defer to the DocumentWindow.
            for (int i = 0; i < components.Count; i++)
            {
                if (components[i].OnKeyDown(key, scanCode, modifiers, repeat))
                    return true;
            }

            // Opens the context menu one line below the caret. The local caret coordinates are
            // converted to screen space with the clip rectangle's origin.
            if (key == Key.Menu)
            {
                LineColumnToXy(Cursor.Line, Cursor.Column, out float x, out float y);
                ShowContextMenu((int) (AbsoluteClipRect.x + x), (int) (AbsoluteClipRect.y + y + LineHeight));
                return true;
            }

            // Keys no component consumed fall back to the window, such as for window-level
            // shortcuts.
            return Window.DocumentWindow_OnKeyDown(key, scanCode, modifiers, repeat);
        }

        private void TextEditorPanel_OnIMETextInput(string text, int start, int length)
        {
            if (!Focused) return;

            // IME does not intercept text.
            for (int i = 0; i < components.Count; i++)
            {
                // Unlike key input, every component receives the composition text and no return
                // value stops the loop.
                components[i].OnIMETextInput(text, start, length);
            }
        }

        private void TextEditorPanel_MouseDownEvent(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            // Mouse presses are ignored while unfocused, and all components receive them.
            if (!Focused) return;
            for (int i = 0; i < components.Count; i++)
            {
                components[i].OnMouseDown(_mousex, _mousey, _buttons);
            }
        }

        private void TextEditorPanel_MouseUpEvent(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (!Focused)
                return;

            // Releasing the left button while the caret sits inside the selection drops the I-beam
            // pointer.
            if ((SysFlags & eSystemFlags.Mouse_Left) != 0
                && Selection.IsPositionInSelection(Cursor.Column, Cursor.Line))
            {
                SetIBarCursor(false);
            }

            // Opens the context menu at the desktop mouse position when the system flags show the
            // right button but this event's buttons do not include Right. In that case the
            // components receive no mouse-up.
            if ((SysFlags & eSystemFlags.Mouse_Right) == eSystemFlags.Mouse_Right && (_buttons & eMouseButtons.Right) == 0)
            {
                ShowContextMenu(WindowManager.MouseX, WindowManager.MouseY);
            }
            else
            {
                for (int i = 0; i < components.Count; i++)
                {
                    components[i].OnMouseUp(_mousex, _mousey, _buttons);
                }
            }
        }

        private void TextEditorPanel_OnMouseLeftDoubleClick(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (!Focused)
                return;

            // Use click instead of mouseup for double clicks, which act differently in other panels
            for (int i = 0; i < components.Count; i++)
            {
                // Components receive a press with eMouseButtons.Hover to tell a double click apart
                // from a single press.
                components[i].OnMouseDown(_mousex, _mousey, eMouseButtons.Hover);
            }
        }

        private void TextEditorPanel_MouseOverEvent(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            // Hover is forwarded even when the panel is unfocused.
            for (int i = 0; i < components.Count; i++)
            {
                components[i].OnMouseOver(_mousex, _mousey, _buttons);
            }
        }

        private void TextEditorPanel_MouseLeaveEvent(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            // Leaving the panel always removes the I-beam before components are notified.
            SetIBarCursor(false);

            for (int i = 0; i < components.Count; i++)
            {
                components[i].OnMouseLeave(_mousex, _mousey, _buttons);
            }
        }

        private void TextEditorPanel_MouseMoveEvent(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            // The pointer shape is updated whenever the mouse is inside the panel, even without
            // focus. Only the component forwarding below requires focus.
            if ((SysFlags & eSystemFlags.MouseIn) != 0)
            {
                rect contentArea = Layout.GetRelativeAreaRect((int)eGUIArea.Content);
                rect position = Layout.GetRelativeAreaRect((int)eGUIArea.Margin);
                int x = (int) Math.Floor(_mousex - contentArea.x - position.x);
                int y = (int) Math.Floor(_mousey - contentArea.y - position.y);

                // Only the horizontal scroll is subtracted here. The vertical position is already
                // panel-local, because the panel itself spans all lines.
                x -= (int) HorizontalScrollValue;

                bool cursorState;

                if ((_buttons & eMouseButtons.Left) != 0)
                {
                    cursorState = true;
                }
                else if (x >= GutterWidth && x < contentArea.w
                                          && y >= 0 && y < contentArea.h)
                {
                    // Over the text area, the I-beam is shown except above selected text. Holding
                    // the left button always keeps it, and the gutter or outside area shows the
                    // normal pointer.
                    XyToLineColumn(x, y, out int line, out int column);
                    cursorState = !Selection.IsPositionInSelection(column, line);
                }
                else
                {
                    cursorState = false;
                }

                SetIBarCursor(cursorState);
            }

            // Component mouse-move callbacks only run while focused.
            if (!Focused)
                return;

            for (int i = 0; i < components.Count; i++)
            {
                components[i].OnMouseMove(_mousex, _mousey, _buttons);
            }
        }

#endregion

#region Rendering

        /// <summary>
        /// Draws one frame in a fixed order: background, text lines, component overlays, then the
        /// gutter. Next it re-measures the content and resizes the panel, which triggers another
        /// render if the size changed. The text is offset by the GutterWidth left over from the
        /// previous frame, because RenderGutterFrame recomputes it only later in this method.
        /// </summary>
        private void TextEditorPanel_Render(TimeSpan deltaTime, rect contentArea)
        {
            float gutterSpacing = GutterSpacing;
            float margin = ContentAreaMargin;

            // Background
            rect clip = TotalScrollAreaRect;
            Scene.DrawQuad(clip.x, clip.y, HorizontalPageSize, VerticalPageSize, Theme.TmTheme.Background);

            // Moves the text origin right of the gutter and the caret margin.
            contentArea.x += GutterWidth;
            contentArea.x += margin;

            float left = contentArea.x;
            textBatch.Reset();

            // Recompute each frame, to reflect newest folding/document state.
            this.page = null;
            VirtualPage page = Page;

            float longestLineXOffset = 0;
            TextBuffer lines = Document.Lines;

            for (int i = 0; i < page.Count; i++)
            {
                VirtualRegion region = page[i];
                // Each folding region starts at its own virtual line, so the lines hidden inside a
                // fold take no vertical space.
                float virtY = region.StartVirtLine * LineHeight;

                for (int j = 0; j < region.Count; j++)
                {
                    TextBufferLine lineInfo = lines[region.StartPhysLine + j];
                    VisualLine visual = lineInfo.Visual;

                    // Lines are queued into the shared batch and flushed together by End below.
                    visual.Render(left, virtY, textBatch);

                    longestLineXOffset = Math.Max(longestLineXOffset, visual.Width);
                    virtY += LineHeight;
                    // A line can request extra vertical space, which pushes every following line
                    // in the region down.
                    virtY += lineInfo.VerticalOffset;
                }
            }

            // The text is flushed before components render, so their overlays, such as carets or
            // highlights, draw above it.
            textBatch.End();

            for (int i = 0; i < components.Count; i++)
            {
                // Components receive the text-area rectangle and the same page used for the text.
                components[i].Render(deltaTime, contentArea, page);
            }

            // Adds the horizontal scroll back and removes the gutter offset, so the gutter stays
            // fixed on screen while the text scrolls horizontally.
            contentArea.x += HorizontalScrollValue;
            contentArea.x -= GutterWidth;
            contentArea.x -= margin;

            // Gutter background.
            RenderGutterFrame(contentArea, Focused);

            for (int i = 0; i < gutterRails.Count; i++)
            {
                GutterRail rail = gutterRails[i];

                for (int j = 0; j < rail.Components.Count; j++)
                {
                    rail.Components[j].RenderGutter(deltaTime, contentArea, page);
                }

                // Each rail's components draw at that rail's x position, and the origin then
                // advances by the rail width plus spacing, matching the X values set in
                // RenderGutterFrame.
                contentArea.x += rail.Width + gutterSpacing;
            }

            // Calculate page size
            if (float.IsNegativeInfinity(longestLineWidth) || longestLineIdx >= Document.Lines.Count || longestLineIdx != -1
                                                           && Document.Lines[longestLineIdx].Visual.Width <
                                                           longestLineWidth)
            {
                // Rescans when the cache is unset, when the cached index is past the end, or when
                // that line's width has shrunk below the cached width. The longest line is chosen
                // by character count, and its pixel width is read afterwards.
                longestLineWidth = 0f;
                longestLineIdx = -1;

                // Starting at -1 lets even an empty first line become the candidate.
                int length = -1;
                for (int i = 0; i < Document.Lines.Count; i++)
                {
                    TextBufferLine line = Document.Lines[i];
                    if (length < line.Length)
                    {
                        length = line.Length;
                        longestLineIdx = i;
                    }
                }

                // Character count decides the candidate line, but the cached value is that line's
                // measured pixel width.
                longestLineWidth = Document.Lines[longestLineIdx].Visual.Width;
            }

            // Combines the widest line drawn this frame with the cached width, so the content
            // width only grows until the cached line shrinks or is removed.
            longestLineXOffset = Math.Max(longestLineXOffset, longestLineWidth);
            longestLineWidth = Math.Max(longestLineWidth, longestLineXOffset);

            if (Options.AllowOverscroll)
            {
                // Overscroll adds half a page of blank space so the view can scroll past the end
                // of the longest line.
                longestLineXOffset += HorizontalPageSize * 0.5f;
            }

            // The panel never gets narrower than the window. For example, a 800-pixel line with a
            // 60-pixel gutter, 4-pixel margin, 12-pixel scrollbar adjustment and a DPI factor of 1
            // gives 853.
            float width  = Math.Max(Window.AbsoluteClipRect.w, longestLineXOffset + GutterWidth + margin - Window.ScrollPanel.ScrollBarRightAdjustment + 1f * GUILayout.DPIPixelToScreenConversion);
            // Height follows the folded page size, not the raw line count.
            float height = Page.PageSize * LineHeight;

            // The epsilon comparison skips the relayout when the size is unchanged. A real change
            // re-renders so the scroll area matches the new size.
            if (Math.Abs(Width.value - width) > float.Epsilon)
            {
                Width = new GUIAlignmentInput(width, eGUIAlignmentMode.Pixel, false);
                RequireRender = true;
            }

            if (Math.Abs(Height.value - height) > float.Epsilon)
            {
                Height = new GUIAlignmentInput(height, eGUIAlignmentMode.Pixel, false);
                RequireRender = true;
            }
        }

        /// <summary>
        /// Renders the background for the gutter, and computes <see cref="GutterRail.X"/>s and <see cref="GutterWidth"/>. This function does *not* add <see cref="GutterSpacing"/> after the gutter.
        /// </summary>
        /// <param name="contentArea">The content area in dpscreen</param>
        /// <param name="isFocused">Whether this is the focused text editor. This lightens the gutter area if true.</param>
        public void RenderGutterFrame(rect contentArea, bool isFocused)
        {
            // Each rail's width is the widest of its components' zoomed gutter widths. Its X is
            // the running total, and every rail, including the last, adds one spacing to
            // GutterWidth. For example, rails of 20 and 12 with spacing 3 get X values of 0 and 23
            // and a GutterWidth of 38.
            float gutterSpacing = GutterSpacing;
            GutterWidth = 0f;

            for (int i = 0; i < gutterRails.Count; i++)
            {
                var rail = gutterRails[i];
                float railWidth = 0f;

                for (int j = 0; j < rail.Components.Count; j++)
                {
                    TextEditorComponent comp = rail.Components[j];
                    // Components sharing a rail overlap in it, so only the widest one sets the
                    // rail width.
                    railWidth = Math.Max(railWidth, comp.GutterWidth * ZoomFactor);
                }

                rail.X = GutterWidth;
                rail.Width = railWidth;

                railWidth += gutterSpacing;
                GutterWidth += railWidth;
            }

            // The gutter background covers every rail and its spacing, over the full content
            // height.
            Scene.DrawQuad(contentArea.x, contentArea.y, GutterWidth, contentArea.h, Theme.TmTheme.GutterBackground);

            // only white out the focused text editor's gutter area
            if (isFocused)
                Scene.DrawQuad(contentArea.x, contentArea.y, GutterWidth, contentArea.h, new Colour(255, 255, 255, 8));

            // Rail id 10 gets its own background colour across its width, if any component uses
            // it.
            GutterRail toggleableRail = GetGutterRail(10); // ToggleableGutterRail
            if (toggleableRail != null)
            {
                Scene.DrawQuad(contentArea.x + toggleableRail.X, contentArea.y, toggleableRail.Width, contentArea.h, Theme.TmTheme.GutterToggleableRail);
            }

            GutterRail foldingRail = GetGutterRail(40); // FoldingGutterRail
            if (foldingRail != null)
            {
                float tmp = contentArea.x;
                contentArea.x += foldingRail.X;
                // The folding rail's frame is drawn with the origin shifted to the rail's X, and
                // the shared rectangle is restored afterwards for the caller.
                FoldingComponent.RenderGutterFrame(contentArea);
                contentArea.x = tmp;
            }
        }

        /// <summary>
        /// Renders the Read-Only overlay for this document, if it is read-only.
        /// </summary>
        /// <param name="deltaTime"></param>
        /// <param name="contentArea">The content area in dpscreen</param>
        public void RenderReadOnlyOverlay(TimeSpan deltaTime, SolbeTec.Core.Utils.rect contentArea)
        {
            // Draws nothing unless the document's text buffer is read-only and the overlay texture
            // loaded.
            if (!Document.Lines.ReadOnly)
                return;

            if (readonlyOverlay == null)
                return;

            // The tile height is the texture height minus an 8-pixel inset, converted to DPI
            // pixels. Tiles repeat at this step down the content.
            float overlayHeight = (readonlyOverlay.height - 8f * GUILayout.DPIPixelToScreenConversion) * GUILayout.ScreenToDPIPixelConversion;

            rect rectPaintSource = contentArea;
            rect rectPaintTarget = new rect(0, 0, GutterWidth * GUILayout.ScreenToDPIPixelConversion, overlayHeight, false);

            GutterRail foldingRail = GetGutterRail(40);
            // When a folding rail exists, the overlay stops at its left edge rather than covering
            // the whole gutter.
            if (foldingRail != null)
                rectPaintTarget.w = foldingRail.X;

            rect clipped = new rect(0, 0, rectPaintTarget.w, overlayHeight, false);

            // Successive tiles are stacked downward until the content height is covered. The last
            // tile may extend past the bottom edge.
            for (float y = 0; y < rectPaintSource.h; y += overlayHeight)
            {
                clipped.y = y;
                Scene.DrawTexturedQuadRegion(readonlyOverlay, clipped, rectPaintTarget, Colour.White);
            }
        }
#endregion

        // Propagate document events.
        private void TextEditorPanel_OnDocumentChanged(Document doc, int startline, int startcolumn, int endline, int endcolumn, string text)
        {
            // Document edits can change the line count and widths, so the layout is marked dirty
            // as well as redrawn.
            RequireRender = true;
            DirtyLayout();
        }

        private void TextEditorPanel_OnSelectionChanged()
        {
            RequireRender = true;
            DirtyLayout();
        }

        /// <summary>
        /// Builds an Edit context menu for the editor from the entries supplied by the components.
        /// </summary>
        /// <returns>The context menu</returns>
        public ContextMenu BuildEditMenu()
        {
            // Unlike ShowContextMenu, this returns a new menu built from OnBuildEditMenu entries
            // and keeps no reference to it. The caller owns the returned menu.
            var ret = new ContextMenu();
            var menu = new List<ContextMenuItem>(8);

            for (int i = 0; i < components.Count; i++)
            {
                components[i].OnBuildEditMenu(menu);
            }

            // Entries from all components are merged and ordered by ascending SortOrder, whichever
            // component added them.
            menu.Sort((a, b) => a.SortOrder - b.SortOrder);

            foreach (ContextMenuItem m in menu)
            {
                AddContextMenuEntry(ret, m);
            }

            return ret;
        }

        /// <summary>
        /// Collects entries through OnBuildContextMenu rather than the edit-menu hook. The menu is
        /// kept in a field so the next call can destroy it.
        /// </summary>
        private void ShowContextMenu(int x, int y)
        {
            var menu = new List<ContextMenuItem>(8);

            for (int i = 0; i < components.Count; i++)
            {
                components[i].OnBuildContextMenu(menu);
            }

            menu.Sort((a, b) => a.SortOrder - b.SortOrder);

            // Destroys the previous context menu before building a new one.
            contextMenu?.Destroy();
            contextMenu = new ContextMenu();

            foreach (ContextMenuItem m in menu)
            {
                AddContextMenuEntry(contextMenu, m);
            }

            // The coordinates are desktop positions. Both callers pass either the window manager's
            // mouse position or the caret converted to screen space.
            contextMenu.ActivateMenuAtDesktopPos(x, y, this, false);
        }

        /// <summary>
        /// Builds menu entries recursively. An item with a submenu becomes a localised submenu, an
        /// empty description becomes a separator, and any other item becomes an entry.
        /// </summary>
        private static void AddContextMenuEntry(ContextMenu menu, ContextMenuItem item)
        {
            if (item.SubMenu != null)
            {
                ContextMenu sub = menu.AddLocalisedSubMenu(item.Description);

                foreach (ContextMenuItem subitem in item.SubMenu)
                {
                    AddContextMenuEntry(sub, subitem);
                }
            }
            else
            {
                // An empty or null description marks a separator. It is skipped at the start of
                // the menu or right after another separator.
                if (string.IsNullOrEmpty(item.Description))
                {
                    // Don't allow adding a separator as the first entry in the list or
                    // directly after another separator.
                    if (menu.EntryCount > 0 && menu.ChildGadgets.LastOrDefault() is not Separator)
                    {
                        menu.AddSeparator();
                    }
                }
                else
                {
                    string icon = null;
                    if (item.IconFile != null)
                    {
                        // Icon names are resolved under the TextEditorIcons folder, and no icon is
                        // shown when IconFile is null.
                        icon = "TextEditorIcons/" + item.IconFile;
                    }

                    MenuEntry node =
                        menu.AddLocalisedEntry(item.Description, icon, item.HotkeyName, item.Action);
                    // Disabled items still appear but are inactive.
                    node.Active = !item.Disabled;
                }
            }
        }

        /// <summary>
        /// Safe to call repeatedly with the same value. It pushes the I-beam only when none is held
        /// and removes it only when one is held, keeping cursorId in step.
        /// </summary>
        private void SetIBarCursor(bool isSet)
        {
            if (isSet && cursorId == -1)
            {
                cursorId = IDE.WindowManager.PushCursor(global::Core.CoreOS.Graphics.MouseCursor.IBeam);
            }
            else if (!isSet && cursorId != -1)
            {
                IDE.WindowManager.RemoveCursor(cursorId);
                cursorId = -1;
            }
        }

        /// <summary>
        /// A vertical rail in the gutter, holding all the components that draw into it.
        /// </summary>
        public sealed record GutterRail(int Id, IReadOnlyList<TextEditorComponent> Components)
        {
            /// <summary>
            /// X and Width are written by RenderGutterFrame each frame, so they reflect the last
            /// render, not the current zoom or component widths.
            /// </summary>
            public float X { get; internal set; }
            public float Width { get; internal set; }
        }
    }
}
