/*
 * Runs an editor for one timeline resource: a window whose list box shows each moment's step
 * number and code description, plus code editor windows chained to it for editing moment scripts.
 * Initialise looks at the first launch parameter and does one of three things: restores from saved
 * layout XML, opens a bookmark, or opens a list of timelines, focusing any that are already open.
 * Moment edits build a new moment list and assign it to the timeline; the timeline's change
 * callback then rebuilds the list box. Static state is shared by every editor instance: the copy
 * buffer and its source timeline, the preferences, and the map of open editors by timeline.
 * Keyboard shortcuts are registered at startup, and every path that ends without a window, or
 * closes one, removes them and deactivates the module.
 */
using Core.CoreOS.Input;
using CorePlugins.Attributes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.DnD;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Documents;
using DocumentWindow = SolbeTec.GUI.Gadgets.Documents2.DocumentWindow;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Resources;
using SolbeTec.User.UserPrefs;
using SolbeTec.Utils;
using TextEditorManager = SolbeTec.TextEditor.TextEditorManager;

namespace SolbeTec.Plugins.TimeLineEditor
{
    /// <summary>
    /// Each instance serves at most one timeline window. Several instances can exist at once, one
    /// per open timeline, and they coordinate through the static OpenEditors map.
    /// </summary>
    [global::CorePlugins.Attributes.Module("Timeline Editor", "Allows you to edit timelines")]
    public class TimeLineEditorModule : IProvideIDE, IDisposable, IShortcutContext, IResourceEditor
    {
        /// <summary>
        /// Returns a one-element array holding the current timeline. The element is null once the
        /// window has closed or the timeline was deleted, because both paths clear the field.
        /// </summary>
        public IReadOnlyList<ResourceBase> GetResourceIds()
        {
            return new GMTimeline[] { m_timeline };
        }

        /// <summary>
        /// Does no setup of its own; an instance only becomes usable after Initialise has run with
        /// a ModulePackage.
        /// </summary>
        public TimeLineEditorModule()
        {
        }

        /// <summary>
        /// Name of the XML element that SaveProjectLayout writes for this editor.
        /// </summary>
        private const string EDITOR_SERIALIZED = "TimeLineEditor";
        /// <summary>
        /// Attribute holding the timeline's name. LoadProjectLayout reads it back and finds the
        /// timeline by that name, so the layout is tied to the name and not to a reference.
        /// </summary>
        private const string EDITOR_SERIALIZED_ID = "TimeLineEditor_Id";
        /// <summary>
        /// Layout name passed to the window manager to build the editor window. Its first gadget
        /// must be a Window.
        /// </summary>
        private const string EDITOR_LAYOUT = "TimeLineEditorLayout";
        /// <summary>
        /// Layout built once per moment row. It must contain a label named item_editable_step, or
        /// CreateNewListItem gives up.
        /// </summary>
        private const string LISTBOXITEM_LAYOUT = "TimeLineEditor_ListBoxItem";
        /// <summary>
        /// Property names that Controller_OnChange compares against the changed property string.
        /// </summary>
        private const string NAME_PROPERTY = "name";
        private const string MOMENTS_PROPERTY = "momentList";

        /// <summary>
        /// Set through the Timeline property, not directly, so that change watching, the delete
        /// handler and window binding stay in step. Controller_OnDelete is the one place that
        /// assigns the field directly.
        /// </summary>
        private GMTimeline m_timeline;
        private ListBox m_momentsListBox;
        /// <summary>
        /// Code editor windows opened from this editor. A window is added by AddCodeWindow and
        /// removed when it begins to close. This list is what OpenCodeEditor searches and what
        /// SaveProjectLayout writes out.
        /// </summary>
        private readonly List<DocumentWindow> m_codeEditorWindows = new List<DocumentWindow>();
        /// <summary>
        /// Set only by Dispose(true). Once set, EditorWindow_OnCloseBegin does nothing.
        /// </summary>
        private bool m_disposed;
        /// <summary>
        /// Static, so moments copied in one timeline editor can be pasted into another.
        /// DuplicateMoments saves and restores it so that duplicating does not change what a later
        /// paste inserts.
        /// </summary>
        private static List<MomentCopy> CopyBuffer = new List<MomentCopy>();
        private ModulePackage m_ide;
        private Window m_window;
        private TextBox m_nameTextBox;
        /// <summary>
        /// Timeline the buffer was copied from. PasteCopiedMoments checks it to decide whether to
        /// copy the source file on disk or to write the contents already held in memory.
        /// </summary>
        private static GMTimeline CopyBufferId;
        /// <summary>
        /// Command name, also used in the PluginFunction attribute on HighlightSearchTerm;
        /// Initialise runs it against an editor that is already open.
        /// </summary>
        public const string HighlightMomentSearchResult = "highlight_timeline_moment_search_result";
        /// <summary>
        /// Static copy of the preferences, loaded in PluginInitialised and reloaded by
        /// OnPrefsChange. AddMoment reads it, so PluginInitialised must run before any moment is
        /// added.
        /// </summary>
        private static TimeLineEditorPreferences m_preferences;

        /// <summary>
        /// Kept so that copy operations can enable or disable Paste without looking up the context
        /// menu again.
        /// </summary>
        private MenuEntry m_pasteEntry;
        /// <summary>
        /// Maps each timeline to its open editor window. It is the only check that stops the same
        /// timeline opening in two editors. Entries are added in CreateEditorWindow and removed in
        /// EditorWindow_OnCloseBegin.
        /// </summary>
        private readonly static Dictionary<GMTimeline, Window> OpenEditors = new Dictionary<GMTimeline, Window>();
        /// <summary>
        /// Shortcuts registered in Initialise. It is set to null after removal so that a second
        /// removal does nothing.
        /// </summary>
        private Shortcut[] m_shortcuts;

        public string OpenCommand => "open_timeline_editor";
        public ModulePackage Package => m_ide;

        /// <summary>
        /// May be null, which is why every use goes through the null-conditional operator.
        /// </summary>
        private IBookmarkManager BookmarkManager => IDE.BookmarkManager;
        /// <summary>
        /// Swapping the timeline moves the change and delete subscriptions from the old timeline to
        /// the new one, refreshes the title bar, and rebinds the window's model object.
        /// </summary>
        public GMTimeline Timeline
        {
            get => m_timeline;
            set
            {
                // Unhooks the previous timeline first, so its changes and deletion no longer reach
                // this editor.
                if (m_timeline != null)
                {
                    m_timeline.StopWatchingForChange(Controller_OnChange);
                    m_timeline.OnDeleted -= Controller_OnDelete;
                }

                m_timeline = value;

                if (m_timeline != null)
                {
                    m_timeline.StartWatchingForChange(Controller_OnChange);
                    m_timeline.OnDeleted += Controller_OnDelete;
                    // The title is only refreshed for a non-null timeline. Setting null leaves the
                    // old caption in place.
                    UpdateWindowTitleBar();
                }

                // The window is always unbound, then rebound only when there is a new timeline.
                // Assigning null therefore leaves the window with no model object.
                if (m_window != null)
                {
                    m_window.UnbindModelObject();

                    if (m_timeline != null)
                        m_window.BindModelObject(Timeline);
                }

            }
        }

        /// <summary>
        /// Static registration, run once for the plugin. It registers the preferences type, caches
        /// its values and subscribes to preference changes.
        /// </summary>
        public static void PluginInitialised()
        {
            PreferencesManager.Register(typeof(TimeLineEditorPreferences));
            m_preferences = PreferencesManager.Get<TimeLineEditorPreferences>();
            PreferencesManager.OnChange.DoEveryTime(OnPrefsChange);
        }

        /// <summary>
        /// Undoes PluginInitialised's registration and its change subscription.
        /// </summary>
        public static void Unload()
        {
            PreferencesManager.Unregister(typeof(TimeLineEditorPreferences));
            PreferencesManager.OnChange.Remove(OnPrefsChange);
        }

        /// <summary>
        /// Reloads the cached preferences only when at least one changed setting key contains
        /// "Timelines". Any other preference change leaves the cache as it is.
        /// </summary>
        private static void OnPrefsChange(List<string> _settings)
        {
            if (_settings.Any(_s => _s.Contains("Timelines")))
            {
                m_preferences = PreferencesManager.Get<TimeLineEditorPreferences>();
            }
        }

        /// <summary>
        /// Entry point for every launch of the module. Params[0] selects the mode. Any path that
        /// does not end with a window falls through to the cleanup at the bottom.
        /// </summary>
        public void Initialise(ModulePackage _ide)
        {
            // Stored before the null check, so Package returns whatever was passed in, even when
            // initialisation stops early.
            m_ide = _ide;

            if (_ide == null || _ide.Params == null)
                return;

            // With code editor 2 enabled, the work goes to TimelineEditorModule2, and this
            // instance returns before registering shortcuts or creating a window.
            if (IDE.IsCodeEditor2Enabled)
            {
                TimelineEditorModule2 module2 = new TimelineEditorModule2();
                module2.Initialise(_ide);
                return;
            }

            // Registered before the mode is chosen. Each branch that cannot produce a window has
            // to remove them again.
            m_shortcuts = AddShortcuts();

            // Restoring from a saved project layout. LoadProjectLayout creates the window later,
            // or deactivates this instance.
            if (_ide.Params[0] is XmlNode layoutXml)
            {
                LoadProjectLayout(layoutXml);
                return;
            }

            // Opening a bookmark. GetBookmark either uses this instance or hands the bookmark to
            // the editor that already shows that timeline.
            if (_ide.Params[0] is TimelineBookmark)
            {
                TimelineBookmark bookmark = (TimelineBookmark)_ide.Params[0];
                GetBookmark(bookmark);
                return;
            }

            // Opening resources. Params[1] may carry a search result to highlight and Params[2] a
            // target workspace; both are optional and checked by length and type.
            if (_ide.Params[0] is IReadOnlyList<ResourceBase>)
            {
                IReadOnlyList<ResourceBase> resources = (IReadOnlyList<ResourceBase>)_ide.Params[0];
                List<GMTimeline> toCreate = new List<GMTimeline>();
                SearchReplace.Result searchResult = _ide.Params.Length > 1 ? _ide.Params[1] as SearchReplace.Result : null;

                foreach (GMTimeline tl in resources)
                {
                    // A timeline that already has an editor is focused and panned to. The
                    // highlight command is run against that window's owner, not against this
                    // instance.
                    if (OpenEditors.TryGetValue(tl, out Window existing))
                    {
                        _ide.WindowManager.SetFocus(existing);
                        _ide.WindowManager.PanToGadget(existing);

                        if (searchResult != null)
                            Command.execute_object(HighlightMomentSearchResult, existing.Owner, new object[] { searchResult });

                        continue;
                    }

                    toCreate.Add(tl);
                }

                // Only the first new timeline is opened by this instance. Each further one is
                // opened by running the open command again, which starts a fresh module instance.
                // For example, with A already open and B and C new, A is focused, B opens here and
                // C opens through the command without the search result.
                if (toCreate.Count > 0)
                {
                    // Without a workspace in Params[2], the current workspace is used.
                    TabItem workspace = _ide.Params.Length > 2 ? _ide.Params[2] as TabItem : null;

                    if (workspace == null)
                        workspace = _ide.WindowManager.CurrentWorkspace;

                    CreateEditorWindow(toCreate[0], workspace);

                    if (searchResult != null)
                        Command.execute_object(HighlightMomentSearchResult, this, new object[] { searchResult });

                    foreach (GMTimeline newTimeline in toCreate.Skip(1))
                        Command.execute(OpenCommand, new List<GMTimeline>() { newTimeline }, null, workspace);

                    return;
                }
            }

            // Reached when Params[0] has no recognised type or every requested timeline was
            // already open. The shortcuts are removed and this instance is deactivated, because it
            // owns no window.
            RemoveShortcuts(m_shortcuts);
            m_shortcuts = null;
            PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
        }


        /// <summary>
        /// Creates the timeline editor window.
        /// </summary>
        /// <returns></returns>
        private Window CreateEditorWindow(GMTimeline _timeline, TabItem _workspace, WorkspaceChainInfo _chainInfo = null, XmlNode _layoutXml = null)
        {
            // Builds the window from the EDITOR_LAYOUT layout and returns null if the layout is
            // empty or its first gadget is not a Window. In those cases nothing is registered.
            List<IGadget> layout = m_ide.WindowManager.CreateLayout(EDITOR_LAYOUT);

            if (layout == null || layout.Count == 0)
                return null;

            Window window = layout[0] as Window;

            if (window == null)
                return null;

            // m_window must be set before the Timeline assignment, because the setter uses it to
            // bind the model and write the title.
            m_window = window;
            Timeline = _timeline;

            // Finds the list box and name box and wires the context menu. This must happen before
            // UpdateMomentsListBox, which returns early while m_momentsListBox is null.
            SubscribeToGadgets(window);
            // The close-begin and destroyed events both go to the same handler, which can
            // therefore run twice. The second run finds no map entry and no shortcuts to remove.
            window.OnCloseBegin.DoEveryTime(EditorWindow_OnCloseBegin);
            window.OnDestroyed.DoEveryTime((_reason) => { EditorWindow_OnCloseBegin(); });
            // Makes the editor the root of a new chain in the workspace. Code windows are later
            // added as links to it by AddCodeWindow.
            m_ide.WindowManager.AddChainRoot(window, _workspace);
            m_ide.WindowManager.SetFocus(window);
            m_ide.WindowManager.PanToGadget(window);

            // Restores the docking or tabbing state that SaveProjectLayout stored for this chain.
            if (_chainInfo != null)
                m_ide.WindowManager.FindParentChain(window).RestoreWorkspaceChainInfo(_chainInfo);

            // Registers SaveProjectLayout to write this window into the project layout. The
            // command name stored with it leads back to Initialise with the layout XML.
            ProjectLayout.RegisterForSave(window, this, SaveProjectLayout, "open_timeline_editor");
            Command.execute("register_bookmark_type", this, "open_timeline_editor");

            // Applies only bookmarks for this timeline that name no moment. Moment bookmarks are
            // applied when OpenCodeEditor opens that moment.
            BookmarkManager?.ApplyActiveBookmarks<TimelineBookmark>(window, (Bookmark bm) => { TimelineBookmark _bm = (TimelineBookmark)bm; return _bm._timelineId == _timeline && _bm._eventId == null; });

            // Dictionary.Add throws if the timeline already has an entry. Initialise and
            // GetBookmark check the map before they get here.
            OpenEditors.Add(_timeline, window);
            UpdateMomentsListBox();

            // Document windows are restored last, because AddCodeWindow chains them to m_window,
            // which exists by this point.
            if (_layoutXml != null)
                RestoreDocumentWindows(_layoutXml);

            return window;
        }

        [PluginFunction("highlight_timeline_moment_search_result", "", "Highlight timeline moment code search result", "function")]
        public void HighlightSearchTerm(SearchReplace.Result _result)
        {
            if (_result != null)
            {
                if (m_window.Minimized || m_window.Minimizing) //Workspace Drag Drop - Unfullscreen workspace, window may still be minimised
                    m_window.Minimize(false);

                for (int i = 0; i < m_momentsListBox.Items.Count; i++)
                {
                    if (_result.subresource == m_momentsListBox.Items[i].Tag as GMEvent)
                    {
                        GUIBase guiBase = m_momentsListBox.Items[i];

                        GMEvent moment = guiBase.Tag as GMEvent;
                        bool isNewMomentDoc;

                        // OpenCodeEditor returns the containing window. The highlight continues
                        // only when that is a DocumentWindow.
                        if (OpenCodeEditor(guiBase, moment, out isNewMomentDoc) is DocumentWindow documentWindow)
                        {
                            if (!string.IsNullOrEmpty(_result.DnDHash)) //DnD Conversion, need gadget to be ready before handling
                            {
                                // A newly created, non-fullscreen document window is not yet laid
                                // out, so the DnD highlight waits for its restore event. In every
                                // other case it waits for the next post-layout pass.
                                if (!isNewMomentDoc || documentWindow.IsFullscreen()) //Already-open doc, no need to chase DOC dispatch
                                    WindowManager.OnPostLayout.DoOnce(() => Command.execute("highlight_dnd_search_result", _result));
                                else
                                    documentWindow.OnRestoreWindow.DoOnce(() => Command.execute("highlight_dnd_search_result", _result));

                                return;
                            }

                            //Standard string highlighting
                            TextDocumentTabItem tab = documentWindow.FindDocumentTab(moment, eDocumentType.TimelineMoment, -1) as TextDocumentTabItem;

                            // Nothing is highlighted when the tab for this moment is not a text
                            // document tab.
                            if (tab != null)
                            {
                                // Moves the editor to the match, using the matched text together
                                // with its line and character numbers, and then gives the text
                                // panel focus.
                                tab.GetDocument().GotoPositionInEditor(_result.matched, _result.lineNum, _result.charNum);
                                SolbeTec.GUI.Gadgets.TextEditor.TextEditorPanel editor = tab.TabPanel as SolbeTec.GUI.Gadgets.TextEditor.TextEditorPanel;
                                m_ide.WindowManager.SetFocus(editor);
                            }
                        }
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Finds the moments list box and connects each context menu entry that the layout
        /// provides. An entry missing from the layout is skipped. Nothing is wired without the list
        /// box or its context menu, and the name text box is then never found either.
        /// </summary>
        private void SubscribeToGadgets(GUIBase _window)
        {
            m_momentsListBox = _window.FindGadget<ListBox>("list_box_moments");

            if (m_momentsListBox == null)
                return;

            ContextMenu context = m_momentsListBox.ContextMenu;

            if (context == null)
                return;

            // Entries in the first list are active when at least one row is selected. Entries in
            // the second are active only with two or more, so merging needs at least two moments.
            IList<MenuEntry> toggleSingleSelection = new List<MenuEntry>();
            IList<MenuEntry> toggleMultiSelection = new List<MenuEntry>();

            MenuEntry addEntry = context.RetrieveEntry("entry_add");

            if (addEntry != null)
                addEntry.OnButtonClick.DoEveryTime(KeyBinding_AddMoment);

            MenuEntry dupeEntry = context.RetrieveEntry("entry_duplicate");

            if (dupeEntry != null)
            {
                dupeEntry.OnButtonClick.DoEveryTime(DuplicateMoments);
                toggleSingleSelection.Add(dupeEntry);
            }

            MenuEntry mergeEntry = context.RetrieveEntry("entry_merge");

            if (mergeEntry != null)
            {
                mergeEntry.OnButtonClick.DoEveryTime(MergeMoments);
                toggleMultiSelection.Add(mergeEntry);
            }

            MenuEntry cutEntry = context.RetrieveEntry("entry_cut");

            if (cutEntry != null)
            {
                cutEntry.OnButtonClick.DoEveryTime(CutSelectedMoments);
                toggleSingleSelection.Add(cutEntry);
            }

            MenuEntry copyEntry = context.RetrieveEntry("entry_copy");

            if (copyEntry != null)
            {
                copyEntry.OnButtonClick.DoEveryTime(() => CopySelectedMoments(null));
                toggleSingleSelection.Add(copyEntry);
            }

            MenuEntry editEntry = context.RetrieveEntry("entry_edit");

            if (editEntry != null)
            {
                editEntry.OnButtonClick.DoEveryTime(EditSelectedMoments);
                toggleSingleSelection.Add(editEntry);
            }

            m_pasteEntry = context.RetrieveEntry("entry_paste");

            if (m_pasteEntry != null)
            {
                // Paste starts enabled only if the shared buffer already holds copies, for example
                // ones made in another timeline editor. Copy operations update it afterwards.
                m_pasteEntry.OnButtonClick.DoEveryTime(() => PasteCopiedMoments());
                m_pasteEntry.Active = CopyBuffer != null && CopyBuffer.Any();
            }

            MenuEntry removeEntry = context.RetrieveEntry("entry_remove");

            if (removeEntry != null)
            {
                removeEntry.OnButtonClick.DoEveryTime(DeleteSelectedMoments);
                toggleSingleSelection.Add(removeEntry);
            }

            MenuEntry selectAllEntry = context.RetrieveEntry("entry_selectall");

            if (selectAllEntry != null)
                selectAllEntry.OnButtonClick.DoEveryTime(SelectAllMoments);

            MenuEntry unselectAllEntry = context.RetrieveEntry("entry_unselectall");

            if (unselectAllEntry != null)
            {
                unselectAllEntry.OnButtonClick.DoEveryTime(UnselectAllMoments);
                toggleSingleSelection.Add(unselectAllEntry);
            }

            MenuEntry changeEntry = context.RetrieveEntry("entry_change_moment");

            if (changeEntry != null)
            {
                changeEntry.OnButtonClick.DoEveryTime(KeyBinding_ChangeMoment);
                toggleSingleSelection.Add(changeEntry);
            }

            MenuEntry convertEntry = context.RetrieveEntry("entry_converttype");

            if (convertEntry != null)
            {
                convertEntry.OnButtonClick.DoEveryTime(ConvertMoment);
                toggleSingleSelection.Add(convertEntry);
            }

            // Recomputed each time the context menu becomes active. For example, with one row
            // selected, Merge is disabled while Duplicate, Cut, Copy and Remove are enabled.
            context.OnActiveStateChange.DoEveryTime((bool _active) =>
            {
                if (!_active || m_momentsListBox == null)
                    return;

                int selectionCount = m_momentsListBox.GadgetSelections == null ? 0 : m_momentsListBox.GadgetSelections.Count;

                foreach (MenuEntry entry in toggleMultiSelection)
                    entry.Active = selectionCount > 1;

                foreach (MenuEntry entry in toggleSingleSelection)
                    entry.Active = selectionCount > 0;

                // The Convert entry's label is rebuilt from the current selection by
                // GetLabelForConversion.
                if (convertEntry != null)
                    convertEntry.LocalisationArguments = new string[] { GetLabelForConversion() };

                // Select All is enabled whenever there are rows, even if all are already selected.
                if (selectAllEntry != null)
                    selectAllEntry.Active = m_momentsListBox.ItemCount > 0;
            });

            // Used only by Rename. It stays null when the list box or context menu is missing,
            // because of the early returns above.
            m_nameTextBox = _window.FindGadget<TextBox>("name_textbox");
        }


        /// <summary>
        /// Updates the moments list box.
        /// </summary>
        private void UpdateMomentsListBox()
        {
            // Brings the list box into line with momentList. Rows are matched to moments by the
            // GMEvent stored in each row's Tag. Existing rows get their step caption updated, new
            // moments get new rows, rows whose event is gone are removed, and everything is then
            // reordered to match the list.
            if (m_momentsListBox == null || m_timeline == null)
                return;

            // With no moment list, only the selection is cleared. The rows themselves stay.
            if (m_timeline.momentList == null)
            {
                UnselectAllMoments();
                return;
            }

            List<GUIBase> allItems = new List<GUIBase>();

            // First, add/update all of the items
            for (int i = 0; i < m_timeline.momentList.Count; i++)
            {
                GMEvent eve = m_timeline.momentList[i].evnt;
                // Matching is by event reference. A moment whose event object has been replaced
                // therefore gets a new row, and its old row is removed below.
                GUIBase existing = m_momentsListBox.Items.FirstOrDefault(_i => _i.Tag == eve);

                if (existing == null)
                {
                    existing = CreateNewListItem(eve);
                    m_momentsListBox.AddListItem(existing);
                }
                else
                {
                    existing.FindGadget<Label>("item_editable_step").Caption = m_timeline.momentList[i].moment.ToString();
                }

                allItems.Add(existing);
            }

            // Delete removed items
            if (allItems.Count < m_momentsListBox.ItemCount)
            {
                foreach(GUIBase toRemove in m_momentsListBox.Items.Where(_i => !allItems.Contains(_i)).ToList())
                {
                    m_momentsListBox.RemoveListItem(toRemove);
                    GMEvent evt = (GMEvent)toRemove.Tag;
                    // Any script tabs still open for a removed moment are closed together with its
                    // row.
                    CloseMomentScriptTab(evt);
                }
            }

            // Reorder items into correct order
            m_momentsListBox.ReorderItems(allItems);
        }

        /// <summary>
        /// Creates a new moment list item
        /// </summary>
        /// <returns>The new list item.</returns>
        /// <param name="_event">Event.</param>
        private GUIBase CreateNewListItem(GMEvent _event)
        {
            // Builds one row from LISTBOXITEM_LAYOUT for the given event and returns null when the
            // layout does not yield a row with a step label.
            List<IGadget> layout = m_ide.WindowManager.CreateLayout(LISTBOXITEM_LAYOUT);

            GUIBase newItem = layout[0] as GUIBase;

            if (newItem == null)
                return null;

            // The Tag is how every other method maps a row back to its moment's event.
            newItem.Tag = _event;

            Label stepLabel = newItem.FindGadget<Label>("item_editable_step");

            if (stepLabel == null)
                return null;

            newItem.AcceptsFlow = true;
            // Accepting focus on the row, for example with the keyboard, opens the moment's code
            // editor.
            newItem.OnFocusAccept.DoEveryTime(() => OpenCodeEditor(newItem, _event));

            Label descriptionLabel = newItem.FindGadget<Label>("item_description");

            if (descriptionLabel != null)
            {
                HookCodeDescription(descriptionLabel, m_timeline, _event);
                // Key presses on the labels are passed to the list box, so list navigation keeps
                // working when a label has focus.
                descriptionLabel.OnKeyUp.DoEveryTime((_key, _scanCode) => m_momentsListBox.KeyUp(_key, _scanCode));
                descriptionLabel.OnMouseLeftDoubleClick.DoEveryTime((_x, _y, _b) => OpenCodeEditor(newItem, _event));
            }

            // Handle label stuff for step thing
            stepLabel.OnEditComplete.DoEveryTime((_text, captionBeforeEdit) =>
                {
                    // Ignores edits that leave the text unchanged, so merely leaving the label
                    // causes no save or rename.
                    if (_text == captionBeforeEdit)
                        return;

                    int num;

                    // Text that does not parse as an integer returns without changing the
                    // timeline.
                    if (!Int32.TryParse(_text, out num))
                        return;

                    // The moment is looked up by event at edit time, not when the row was built,
                    // so its current step is passed as the old step.
                    GMMoment moment = m_timeline.momentList.FirstOrDefault(m => m.evnt == _event);
                    UpdateMoment(moment.moment, num);
                    // Saves the timeline right after the step change, or after the merge dialog
                    // opens, since UpdateMoment can end in a confirmation dialog.
                    IDE.SaveSelectedResources(new List<ResourceBase>() { m_timeline });
                });

            // Attaching the labels' mouse events to the row lets clicks on either label select the
            // row.
            m_momentsListBox.AttachSubGadgetMouseEvents(descriptionLabel, newItem);
            m_momentsListBox.AttachSubGadgetMouseEvents(stepLabel, newItem);
            stepLabel.OnKeyUp.DoEveryTime((_key, _scanCode) => m_momentsListBox.KeyUp(_key, _scanCode));
            // A double-click opens the code editor only while the step is not being edited in
            // place, so double-clicking inside the edit box does not open a script.
            stepLabel.OnMouseLeftDoubleClick.DoEveryTime((_x, _y, _button) =>
            {
                if (!stepLabel.Editing)
                    OpenCodeEditor(newItem, _event);
            });

            // Sets the initial caption. Later step changes reach the caption through
            // UpdateMomentsListBox.
            GMMoment m = m_timeline.momentList.FirstOrDefault(moment => moment.evnt == _event);
            stepLabel.Caption = m.moment.ToString();

            return newItem;
        }

        /// <summary>
        /// Hooks a label up to update whenever code documents are parsed
        /// </summary>
        /// <param name="_labelDesc"></param>
        /// <param name="_resource"></param>
        /// <param name="_ev"></param>
        private void HookCodeDescription(SolbeTec.GUI.Gadgets.Label _labelDesc, SolbeTec.Resources.GMTimeline _resource, SolbeTec.Resources.GMEvent _ev)
        {            
            // Shows the description of the moment's code in the label and refreshes it whenever
            // the code manager finishes parsing that same file. The subscription is removed once
            // the label is destroyed, so a destroyed row's label is no longer updated.
            if (_labelDesc != null)
            {
                System.Action refreshLabelDesc = () =>
                {
                    string codeFile = _ev.GetFullCodePath();
                    string keywordDesc = TextEditorManager.CodeDef.GetCodeDescription(codeFile);
                    _labelDesc.Caption = keywordDesc;
                };

                refreshLabelDesc();

                System.Action<string> documentParsed = (_codeFile) =>
                {
                    // The path is recomputed on every parse event rather than captured once,
                    // because renumbering a moment changes its event number and with it the file
                    // path.
                    string codeFile = _ev.GetFullCodePath();
                    if (codeFile != null && codeFile == _codeFile) refreshLabelDesc();
                };

                TextEditorManager.CodeDef.OnDocumentParsed.DoEveryTime(documentParsed);

                _labelDesc.OnDestroyed.DoOnce((SolbeTec.GUI.GUIBase _g) =>
                {
                    TextEditorManager.CodeDef.OnDocumentParsed.Remove(documentParsed);
                });
            }
        }

        /// <summary>
        /// Registers one shortcut per editor action. Delete and Backspace both map to deleting
        /// moments.
        /// </summary>
        private Shortcut[] AddShortcuts()
        {
            var shortcuts = new List<Shortcut>()
            {
                AddShortcut("Insert", KeyBinding_AddMoment),
                AddShortcut("Copy", KeyBinding_CopyMoments),
                AddShortcut("Paste", KeyBinding_PasteMoments),
                AddShortcut("Cut", KeyBinding_CutMoments),
                AddShortcut("Delete", KeyBinding_DeleteMoments),
                AddShortcut("Backspace", KeyBinding_DeleteMoments),
                AddShortcut("Change Moment", KeyBinding_ChangeMoment),
                AddShortcut("TimelineEditor.Duplicate", KeyBinding_DuplicateMoments),
                AddShortcut("Merge Moment", KeyBinding_MergeMoments),
                AddShortcut("Select All", KeyBinding_SelectAllMoments),
                AddShortcut("Unselect All Moments", KeyBinding_UnselectAllMoments),
                AddShortcut("Edit Moments", KeyBinding_EditMoments),
                AddShortcut("Rename", Rename),
            };

            // AddShortcut returns null for a missing action, so those entries are dropped rather
            // than stored.
            shortcuts.RemoveAll(shortcut => shortcut == null);
            return shortcuts.ToArray();
        }

        /// <summary>
        /// Creates a shortcut whose context is this module and registers it. It logs a critical
        /// error and returns null when no action is given.
        /// </summary>
        private Shortcut AddShortcut(string hotkeyName, Action action)
        {
            if (action == null)
            {
                Log.WriteLine(eLog.Critical, $"Error registering shortcut '{hotkeyName}' in {nameof(TimeLineEditorModule)} - Action is required");
                return null;
            }

            ModuleShortcut shortcut = new ModuleShortcut(hotkeyName, action, this);
            KeyboardShortcutManager.RegisterShortcut(shortcut);
            return shortcut;
        }

        /// <summary>
        /// Safe to call with null. Each shortcut that fails to unregister is logged, and the rest
        /// are still attempted.
        /// </summary>
        private void RemoveShortcuts(Shortcut[] shortcuts)
        {
            if (shortcuts == null)
                return;

            foreach (Shortcut shortcut in shortcuts)
            {
                if (!KeyboardShortcutManager.UnregisterShortcut(shortcut))
                    Log.WriteLine(eLog.Critical, "Error removing shortcut from TimeLineEditorModule");
            }
        }

        /// <summary>
        /// Adds a new moment to the time line
        /// </summary>
        [PluginFunction("add_moment", "", "add a moment to the time line")]
        public void KeyBinding_AddMoment()
        {
            // The language-selection dialog runs first. The moment is only added in its callback,
            // using the project's DnD flag.
            IDE.ScriptLangSelect.ShowDialog(() =>
            {
                // AddMoment returns the index of the appended moment. Row indices match moment
                // indices, so the same index finds its row.
                int addIndex = AddMoment(ProjectInfo.isDnD);

                // AddMoment has completed and the list box item now exists,
                // so the step label can be edited in place
                ListBox event_listbox = m_momentsListBox;
                Label moment_step_number = event_listbox.Items[addIndex].FindGadget<Label>("item_editable_step");
                if (moment_step_number != null)
                    moment_step_number.EditLabelInPlace();
            }, null, m_window, false);
        }

        /// <summary>
        /// Cuts the selected moments from the time line
        /// </summary>
        [PluginFunction("cut_moments", "", "cut selected moments")]
        public void KeyBinding_CutMoments()
        {
            // Key binding and plugin command entry point; the real work happens in
            // CutSelectedMoments.
            CutSelectedMoments();
        }

        /// <summary>
        /// Copy the selected time line moments to the clipboard
        /// </summary>
        [PluginFunction("copy_moments", "", "copy selected moments")]
        public void KeyBinding_CopyMoments()
        {
            // Copies with no follow-up action, unlike cut and duplicate.
            CopySelectedMoments(null);
        }

        /// <summary>
        /// Paste the copied time line moments
        /// </summary>
        [PluginFunction("paste_moments", "", "paste moments")]
        public void KeyBinding_PasteMoments()
        {
            PasteCopiedMoments();
        }

        /// <summary>
        /// Removes selected moments from the time line
        /// </summary>
        [PluginFunction("remove_moments", "", "remove selected moments from the time line")]
        public void KeyBinding_DeleteMoments()
        {
            DeleteSelectedMoments();
        }

        /// <summary>
        /// Changes the step of a selected moment
        /// </summary>
        [PluginFunction("change_moment", "", "change a selected moment")]
        public void KeyBinding_ChangeMoment()
        {
            // Only the first selected row is edited in place, even when several are selected.
            if (m_momentsListBox == null || m_momentsListBox.GadgetSelections == null || m_momentsListBox.GadgetSelections.Count == 0)
                return;

            GUIBase firstSelected = m_momentsListBox.GadgetSelections[0];

            if (firstSelected == null)
                return;

            Label label = firstSelected.FindGadget<Label>("item_editable_step");

            if (label != null)
                label.EditLabelInPlace();
        }


        /// <summary>
        /// Duplicates a selected moment
        /// </summary>
        [PluginFunction("duplicate_moments", "", "duplicate selected moments")]
        public void KeyBinding_DuplicateMoments()
        {
            DuplicateMoments();
        }

        /// <summary>
        /// Merges a selected moment
        /// </summary>
        [PluginFunction("merge_moments", "", "merge selected moments")]
        public void KeyBinding_MergeMoments()
        {
            MergeMoments();
        }

        [PluginFunction("select_moments", "", "select all moments")]
        public void KeyBinding_SelectAllMoments()
        {
            SelectAllMoments();
        }

        [PluginFunction("unselect_moments", "", "unselect all moments")]
        public void KeyBinding_UnselectAllMoments()
        {
            UnselectAllMoments();
        }

        [PluginFunction("edit_moment", "", "edit all selected moments")]
        public void KeyBinding_EditMoments()
        {
            EditSelectedMoments();
        }

        [PluginFunction("rename_timeline", "", "Rename the timeline")]
        public void Rename()
        {
            if (m_nameTextBox != null)
            {
                m_ide.WindowManager.SetFocus(m_nameTextBox);
                // Focuses the timeline's name box and selects its text for typing.
                m_nameTextBox.SelectAll();
            }
        }

        [PluginFunction("entry_converttype", "", "convert selected moments")]
        public void ConvertMoment()
        {
            ConvertSelectedMoments();
        }

        #region Controller Event Handlers

        /// <summary>
        /// Handles the change event of the timeline object
        /// </summary>
        /// <param name="_sender"></param>
        /// <param name="_property"></param>
        private void Controller_OnChange(object _sender, string _property)
        {
            // Reacts only to changes raised by the timeline itself or by its moment list.
            if (_sender == null || _property == null)
                return;

            if ((_sender != m_timeline && _sender != m_timeline.momentList))
                return;

            // A name change refreshes the title bar, and a momentList change rebuilds the rows.
            switch (_property)
            {
                case (NAME_PROPERTY):
                    UpdateWindowTitleBar();
                    break;
                case (MOMENTS_PROPERTY):
                    UpdateMomentsListBox();
                    break;
            }

            // Any change raised by the moment list itself rebuilds the rows, whatever property
            // name it reports.
            if (_sender == m_timeline.momentList)
                UpdateMomentsListBox();
        }

        /// <summary>
        /// Handles the delete event of the timeline object
        /// </summary>
        /// <param name="_sender"></param>
        private void Controller_OnDelete(object _sender)
        {
            // Clears the field directly, then closes the window. The close handler that follows
            // runs with no timeline set.
            if (_sender == m_timeline)
            {
                m_timeline = null;
                m_window.Close(eWindowCloseReason.Cancel);
            }
        }

        #endregion Controller Event Handlers


        /// <summary>
        /// Moves a moment from one step to another. If the target step is taken, the user is asked
        /// whether to merge into the moment there.
        /// </summary>
        private void UpdateMoment(int _oldStep, int _newStep)
        {
            // Negative steps are clamped to zero; typing -3 moves the moment to step 0.
            if (_newStep < 0) _newStep = 0;

            // Works on a copy of the list, which UpdateTimeline then assigns as a whole.
            ResourceList<GMMoment> moments = new ResourceList<GMMoment>(m_timeline.momentList);
            GMMoment currentMoment = moments.FirstOrDefault(m => m.moment == _oldStep);

            // Example: with steps 0, 5 and 10, changing 5 to 10 asks to merge. Yes merges moment
            // 5's event into moment 10 and removes moment 5. No puts the step back and refreshes
            // the rows, which restores the caption.
            if (moments.FirstOrDefault(m => m.moment == _newStep) != null && _oldStep != _newStep)
            {
                GMMoment mergeWith = moments.FirstOrDefault(x => x.moment == _newStep);

                if (mergeWith != null)
                {
                    ConfirmDialog.ShowDialog("YesNoDialog",
                    result =>
                    {
                        if (result == ConfirmDialog.eResult.Yes)
                        {
                            m_ide.WindowManager.SetFocus(m_window);

                            // A zero-delta copy of the target moment does the merge, with the
                            // source moment's event as the only incoming event.
                            MomentCopy copy = new MomentCopy(mergeWith, 0, 0);
                            copy.MergeWith(
                                new List<GMEvent>() { currentMoment.evnt },
                                m_timeline,
                                m_ide.WindowManager);
                            moments.Remove(currentMoment);
                            UpdateTimeline(moments);
                        }
                        else
                        {
                            currentMoment.moment = _oldStep;
                            UpdateMomentsListBox();
                        }
                    },
                    "TimeLine_MergeWarning",
                    "TimeLine_MergeWarningTitle",
                    "machine.Timelines.Show Warning Dialog");
                }
            }
            else
            {
                // Also taken when the step is unchanged. MoveMoment then skips the rename and just
                // re-sorts and reassigns the list.
                MoveMoment(moments, currentMoment, _oldStep, _newStep);
            }
        }

        /// <summary>
        /// Sets the new step, sorts the moments by step and renames the script file to match, then
        /// assigns the sorted list to the timeline.
        /// </summary>
        private void MoveMoment(ResourceList<GMMoment> moments, GMMoment currentMoment, int _oldStep, int _newStep)
        {
            // Move
            currentMoment.moment = _newStep;
            // Sorting keeps list order the same as step order. For example, with steps 0, 5 and
            // 10, moving 0 to 7 gives the order 5, 7, 10.
            moments = moments.OrderBy(m => m.moment).ToResourceList();

            // Rename if needed
            if (_oldStep != _newStep)
            {
                // The code path depends on the event number, so it is read before and after that
                // number changes to get the old and new file names.
                string oldScriptName = currentMoment.evnt.GetFullCodePath();
                currentMoment.evnt.eventNum = _newStep;
                string newScriptName = currentMoment.evnt.GetFullCodePath();
                SourceControlAction saveAction = new SourceControlAction("Change time line script name");

                // The rename only happens when the old path is not empty. In that case the
                // in-memory text is saved first and waited on. Then any file at the new path,
                // along with its associated files, is deleted. Finally the script and its
                // associated files are moved across, and the open document is renamed.
                if (!string.IsNullOrEmpty(oldScriptName))
                {
                    DocumentHelper.SaveInMemoryDocument(oldScriptName, saveAction);
                    saveAction.WaitForPrevious();
                    saveAction.DeleteFile(newScriptName);
                    foreach (KeyValuePair<string, string> keyValuePair in DnDManager.GetAssociatedFiles(newScriptName, null))
                        saveAction.DeleteFile(keyValuePair.Key);

                    saveAction.MoveFile(oldScriptName, newScriptName);
                    foreach (KeyValuePair<string, string> keyValuePair2 in DnDManager.GetAssociatedFiles(oldScriptName, newScriptName))
                        saveAction.MoveFile(keyValuePair2.Key, keyValuePair2.Value);

                    saveAction.End(true);

                    // The document is renamed after the source-control batch ends, so editors that
                    // are open follow the file to its new path.
                    DocumentHelper.RenameDocument(oldScriptName, newScriptName);
                }
            }

            UpdateTimeline(moments);
        }

        /// <summary>
        /// Adds a new moment to the time line
        /// </summary>
        private int AddMoment(bool _isdnd, int _index = -1)
        {
            // Returns -1 when there is no timeline or moment list.
            if (m_timeline == null || m_timeline.momentList == null)
                return -1;

            // A given step is used as is. Otherwise the new step is one past the largest: steps 0,
            // 3 and 8 give 9, and an empty timeline gives 0.
            int step = _index == -1 ? (m_timeline.momentList.Any() ? m_timeline.momentList.Max(m => m.moment) + 1 : 0) : _index;
            GMMoment moment = new GMMoment();
            moment.project = Timeline.project;
            moment.parent = m_timeline;
            moment.moment = step;
            // CreateEvent links the event and the moment to each other and numbers the event with
            // the same step.
            GMEvent evnt = CreateEvent(step, moment);
            evnt.isDnD = _isdnd;

            // The moment is appended without sorting, so a pasted step lower than existing ones
            // stays at the end until something re-sorts the list.
            ResourceList<GMMoment> moments = new ResourceList<GMMoment>(m_timeline.momentList);
            moments.Add(moment);
            UpdateTimeline(moments);

            // Uses the last row as the new moment's row and then gives focus back to the editor
            // window.
            if (m_preferences.OpenNewlyCreatedMoments)
            {
                OpenCodeEditor(m_momentsListBox.Items.Last(), evnt);
                m_ide.WindowManager.SetFocus(m_window);
            }

            // The index at which the new moment was appended.
            return m_timeline.momentList.Count - 1;
        }

        /// <summary>
        /// Opens code editor for all selected moments
        /// </summary>
        private void EditSelectedMoments()
        {
            // Open a new scripting tab for each selected moment

            List<int> indices = m_momentsListBox
                .GadgetSelections.Select(_g => m_momentsListBox.Items.IndexOf(_g)).ToList();

            // Row indices are used directly as moment indices. This works because
            // UpdateMomentsListBox keeps the rows in moment order.
            foreach (int index in indices)
            {
                OpenCodeEditor(m_momentsListBox.Items[index], m_timeline.momentList[index].evnt);
            }
        }

            /// <summary>
            /// Converts all selected moments to/from DnD
            /// </summary>
        private void ConvertSelectedMoments()
        {
            // The confirmation loop's body runs at most once. At the first selected DnD moment it
            // shows a single dialog for the whole selection and returns. A selection with no DnD
            // moments converts straight away.
            List<int> indices = m_momentsListBox.GadgetSelections
                .Select(_g => m_momentsListBox.Items.IndexOf(_g)).ToList();

            //Show confirmation dialogue:
            foreach (var i in indices.Where(_i => m_timeline.momentList[_i].evnt.isDnD)) //Only moments from DnD have a warning
            {
                ConfirmDialog.ShowDialog("OKCancelDialog",
                (rescan) =>
                {
                    if (rescan == ConfirmDialog.eResult.OK)
                        ConvertSelectedMoments_Internal(indices);
                },
                "GMLVisualConvert_Warning",
                "GMLVisualConvert_WarningTitle",
                "machine.Timelines.Convert DnD Confirm");

                return;
            }

            ConvertSelectedMoments_Internal(indices);
        }

        //Handle all subsequent processing of moment conversion.
        private void ConvertSelectedMoments_Internal(List<int> _indices)
        {
            // The conversion waits for the incremental save started at the end of this method. The
            // handler is registered first so it sees that save. Nothing is converted if the save
            // fails, and on success the work runs on the next process tick.
            IDE.OnProjectSaved.DoOnce((bool success, Exception serialiseException) =>
            {
                if (success)
                {
                    WindowManager.OnProcess.DoOnce((dt) =>
            {
                foreach (int index in _indices)
                {
                    //Conversion needed.
                    GMEvent ev = m_timeline.momentList[index].evnt;
                    string doc = ev.GetFullCodePath();

                    // DnD moments are converted to script. Script moments become DnD by closing
                    // their open tabs and reopening the editor.
                    if (ev.isDnD)
                        ConvertMomentFromDnD(ev, doc);
                    else
                    {
                        //We need to close all open instances of the memory only document otherwise bad things will happen.
                        DocumentTabItem.CloseTabs(doc, (bool _res) =>
                            {
                                // The DnD flag is set before the close result is checked, so it is
                                // set even when the save was aborted and the editor is not
                                // reopened.
                                ev.isDnD = true;

                                if (!_res) //Aborted save
                                    return;

                                GUIBase gadget = m_momentsListBox.Items[index];
                                if (gadget != null)
                                {
                                    OpenCodeEditor(gadget, ev);
                                    m_ide.WindowManager.SetFocus(m_window);
                                }
                            });
                    }
                }
            });
                }
            });

            IDE.SaveProjectIncremental();
        }

        /// <summary>
        /// Converts a moment event from DnD to code.
        /// </summary>
        /// <param name="_ev"></param>
        /// <param name="_document"></param>
        private void ConvertMomentFromDnD(GMEvent _ev, string _document)
        {
            // Converts the document to clean script. In the callback it clears the DnD flag,
            // closes the document's tabs, reopens the editor on the row tagged with this event,
            // and requests a project save.
            DnDManager.ConvertDocument(_document, eDnDConversionFlags.ToCleanScript, (converted) =>
            {
                _ev.isDnD = false;
                DocumentTabItem.CloseTabs(_document, (bool _closedAny) =>
                {
                    if (!_closedAny)
                        return; //Aborted save

                    GUIBase gadget = null;
                    // The row is found by event rather than index, because the conversion callback
                    // can run after the rows have changed.
                    foreach (GUIBase g in m_momentsListBox.Items)
                    {
                        if (g.Tag == _ev)
                        {
                            gadget = g;
                            break;
                        }
                    }

                    if (gadget != null) //OpenCodeEditor opens a new code panel for this moment
                    {
                        OpenCodeEditor(gadget, _ev);
                        m_ide.WindowManager.SetFocus(m_window);
                    }
                });

                FileIO.RequestProjectSave();
            }, true, false, false);
        }

            /// <summary>
            /// Duplicates selected time line moments
            /// </summary>
        private void DuplicateMoments()
        {
            // Copies the selection and pastes it after the last step. It saves the shared buffer
            // and its source first and puts them back once pasting completes, so what the user
            // last copied is still there afterwards.
            if (m_timeline == null || m_timeline.momentList == null)
                return;

            if (m_momentsListBox == null || m_momentsListBox.GadgetSelections.Count == 0)
                return;

            // A new list is needed because CopySelectedMoments clears the shared buffer in place.
            List<MomentCopy> copyBuffer = new List<MomentCopy>(CopyBuffer);
            GMTimeline copyBufferId = CopyBufferId;

            // Pasting only starts once every copied moment has finished loading its file.
            CopySelectedMoments(() => {
                PasteCopiedMoments(() => {
                    CopyBuffer = copyBuffer;
                    CopyBufferId = copyBufferId;
                });
            });
        }

        /// <summary>
        /// Assigns a whole new list rather than editing in place. Controller_OnChange relies on the
        /// momentList property being reassigned to rebuild the rows.
        /// </summary>
        private void UpdateTimeline(ResourceList<GMMoment> _moments)
        {
            m_timeline.momentList = _moments;
        }

        /// <summary>
        /// Merges selected time line moments
        /// </summary>
        private void MergeMoments()
        {
            // Needs at least two selected moments. Nothing is merged until the user confirms.
            if (m_timeline == null || m_timeline.momentList == null || m_momentsListBox == null || m_momentsListBox.GadgetSelections.Count < 2)
                return;

            ConfirmDialog.ShowDialog("YesNoDialog",
            (result) =>
            {
                if (result == ConfirmDialog.eResult.Yes)
                {
                    m_ide.WindowManager.SetFocus(m_window);
                    DoMerge();
                }
            },
            "TimeLine_MergeWarning",
            "TimeLine_MergeWarningTitle",
            "machine.Timelines.Show Warning Dialog");
        }


        /// <summary>
        /// Merges the events of every selected moment into the first selected moment in list order,
        /// then deletes the others.
        /// </summary>
        private void DoMerge()
        {
            List<int> indices = m_momentsListBox.GadgetSelections.Select(_g => m_momentsListBox.Items.IndexOf(_g)).ToList();
            // Example: rows 4, 1 and 7 selected become 1, 4 and 7. Row 1 is the target, and the
            // events of rows 4 and 7 are merged into it.
            indices = indices.OrderBy(_i => _i).ToList();

            int mergeIntoIndex = indices[0];
            MomentCopy copy = new MomentCopy(m_timeline.momentList[mergeIntoIndex], 0, 0);

            List<GMEvent> eventList = new List<GMEvent>();

            for (int i = 1; i < indices.Count; i++)
            {
                eventList.Add(m_timeline.momentList[indices[i]].evnt);
            }

            // Runs after the merge completes. The target moment is replaced and the others are
            // deleted highest index first, 7 then 4 in the example, so earlier indices still point
            // at the right moments.
            copy.OnMergeComplete.DoEveryTime(() =>
            {
                // After merging succeeds, delete all other moments in the selection
                m_timeline.momentList[mergeIntoIndex] = copy.Moment;
                indices.RemoveAt(0);  // Remove the one on top, that's the merged one
                indices = indices.OrderByDescending(_i => _i).ToList();

                foreach (int index in indices)
                    DeleteMoment(index);
            });

            copy.MergeWith(eventList, m_timeline, m_ide.WindowManager);
        }

        /// <summary>
        /// Creates the event for a moment. Its number is the moment's step, and both directions of
        /// the parent link are set.
        /// </summary>
        private GMEvent CreateEvent(int _step, GMMoment _parent)
        {
            GMEvent evnt = new GMEvent();
            evnt.project = Timeline.project;
            evnt.parent = _parent;
            evnt.eventNum = _step;
            _parent.evnt = evnt;
            return evnt;
        }


        /// <summary>
        /// Deletes selected moments from the time line
        /// </summary>
        private void DeleteSelectedMoments()
        {
            if (m_momentsListBox == null || m_momentsListBox.GadgetSelections.Count == 0)
                return;

            // As time line changes when a moment is deleted, make sure we remove from
            // the end of the list, first
            var indices = m_momentsListBox.GadgetSelections
                .Select(_g => m_momentsListBox.Items.IndexOf(_g)).ToList().OrderByDescending(_i => _i);

            // Deleting in descending order keeps the remaining indices valid while moments are
            // removed.
            foreach (int index in indices)
                DeleteMoment(index);
        }

        /// <summary>
        /// Removes the moment from the current list in place rather than assigning a new list, then
        /// deletes the moment resource itself.
        /// </summary>
        private void DeleteMoment(int _index)
        {
            if (m_timeline == null || m_timeline.momentList == null)
                return;

            GMMoment moment = m_timeline.momentList[_index];
            m_timeline.momentList.Remove(moment);
            moment.Delete();
        }

        /// <summary>
        /// Finds every open tab showing this moment's script and closes each one. The list is
        /// copied first because closing tabs changes the set being iterated.
        /// </summary>
        private void CloseMomentScriptTab(GMEvent _event)
        {
            // Close any script windows
            foreach (DocumentTabItem tab in DocumentTabItem.FindAllDocumentTabs(_event, eDocumentType.TimelineMoment).ToList())
                tab.TabControlGadget.CloseTab(tab);
        }

        /// <summary>
        /// Selects all the time line moments
        /// </summary>
        private void SelectAllMoments()
        {
            if (m_momentsListBox == null)
                return;

            // Calls SelectListItem with -1 and true, the same call UnselectAllMoments uses, then
            // calls it for each index in turn.
            m_momentsListBox.SelectListItem(-1, true);
            int i = 0;

            while (i < m_momentsListBox.ItemCount)
                m_momentsListBox.SelectListItem(i++, false);
        }

        /// <summary>
        /// Unselects all the time line moments
        /// </summary>
        private void UnselectAllMoments()
        {
            if (m_momentsListBox == null)
                return;

            m_momentsListBox.SelectListItem(-1, true);
        }

        /// <summary>
        /// Cuts the time line moments to the clipboard
        /// </summary>
        private void CutSelectedMoments()
        {
            // Deletion waits until every copied moment has loaded its file, so the buffer holds
            // the contents before the moments disappear.
            CopySelectedMoments(() => DeleteSelectedMoments());
        }

        /// <summary>
        /// Copies the time line moments to the clipboard
        /// </summary>
        private void CopySelectedMoments(Action _onComplete)
        {
            // Without a timeline or list box, Paste is disabled and the buffer is left as it is.
            if (m_timeline == null || m_timeline.momentList == null || m_momentsListBox == null)
            {
                if (m_pasteEntry != null) m_pasteEntry.Active = false;
                return;
            }

            // An empty selection clears the shared buffer and disables Paste.
            if (!m_momentsListBox.GadgetSelections.Any())
            {
                if (m_pasteEntry != null) m_pasteEntry.Active = false;
                CopyBuffer.Clear();
                return;
            }

            // Sort indices, they may be selected in any order
            var indices = m_momentsListBox.GadgetSelections
                .Select(_g => m_momentsListBox.Items.IndexOf(_g))
                .OrderBy(_i => _i)
                .ToList();

            CopyBuffer.Clear();
            // Records the source timeline so that pasting can tell whether the copied moments
            // still exist there.
            CopyBufferId = Timeline;

            if (m_pasteEntry != null)
                m_pasteEntry.Active = true;

            // Load all the events and store em away for future pasting
            GMMoment last = m_timeline.momentList[indices[0]];

            // Counts finished loads. The completion callback fires once, when the count reaches
            // the number of selected moments.
            int loadedIndex = 0;
            for (int i = 0; i < indices.Count; i++)
            {
                GMMoment moment = m_timeline.momentList[indices[i]];
                // Each copy stores its distance from the previously selected step, and the first
                // copy stores zero. For example, steps 2, 5 and 9 give deltas 0, 3 and 4.
                int stepDelta = moment.moment - last.moment;
                MomentCopy copy = new MomentCopy(moment, stepDelta, -1);
                CopyBuffer.Add(copy);
                last = moment;

                // File loads report back through this callback, and only the callback for the last
                // load calls the completion action.
                copy.LoadFileInMemory(m_timeline,
                    () =>
                    {
                        int loaded = loadedIndex + 1;
                        loadedIndex = loaded;

                        if (loadedIndex == indices.Count && _onComplete != null)
                            _onComplete();
                    });
            }
        }

        /// <summary>
        /// Builds a moment script path in the timeline's directory under the project folder. Step
        /// 12 becomes moment_12 with .js for ECMA projects and .gml otherwise.
        /// </summary>
        private string GetMomentFilename(int _step)
        {
            string momentName = "moment_" + _step + (ProjectManager.Current.isEcma ? ".js" : ".gml");
            return FileIO.PathCombine(ProjectManager.CurrentProjectDir, m_timeline.GetDirectory(), momentName);
        }

        /// <summary>
        /// Pastes the time line moments in the clipboard
        /// </summary>
        private void PasteCopiedMoments(Action _onComplete = null)
        {
            // Queues every script file write in a single source-control batch. The moments
            // themselves are only added once the batch completes.
            if (m_timeline == null || m_timeline.momentList == null || !CopyBuffer.Any())
                return;

            SourceControlAction sca = new SourceControlAction("Copy timeline scripts");

            // Find staring point for new moments
            int currentStep = m_timeline.momentList.Any() ? m_timeline.momentList.Max(m => m.moment) + 1 : 0;

            // New steps continue from one past the current largest step and keep the copied
            // spacing. For example, with existing steps up to 4 and deltas 0, 3 and 4, the pasted
            // moments land on 5, 8 and 12.
            foreach (MomentCopy copy in CopyBuffer)
            {
                currentStep += copy.StepDelta;
                // The step is kept on the copy so that addMoments can create the moment at the
                // step whose file was just written.
                copy.TempFileIndex = currentStep;

                string newFile = GetMomentFilename(currentStep);

                // Source moment no longer exists, write the in-memory contents
                if (CopyBufferId == null || CopyBufferId.momentList == null || CopyBufferId.momentList.All(_m => _m.evnt != copy.Moment.evnt))
                {
                    sca.AddNewTextFile(newFile, copy.FileContents);
                    continue;
                }

                // Source moment still exists, copy from its file
                string from = copy.Moment.evnt.GetFullCodePath();

                // Associated files of the source script are copied to the matching new names.
                foreach (KeyValuePair<string, string> kvp in DnDManager.GetAssociatedFiles(from, newFile))
                    sca.CopyFile(kvp.Key, kvp.Value);

                // Instead of copying contents on disk, save in-memory version to new location
                if (DocumentHelper.IsDocumentInMemory(from))
                    sca.AddNewTextFile(newFile, DocumentHelper.GetDocumentText(from));
                else
                    sca.CopyFile(from, newFile);
            }

            // Runs when the batch completes. It adds each moment at its stored step and DnD flag,
            // resets the stored step, saves the timeline, runs the caller's completion and stops
            // ignoring the timeline's watcher.
            Action addMoments = delegate ()
            {
                foreach (MomentCopy copy in CopyBuffer)
                {
                    AddMoment(copy.IsDnD, copy.TempFileIndex);
                    copy.TempFileIndex = -1;
                }

                IDE.SaveSelectedResources(new List<ResourceBase>() { m_timeline });

                if (_onComplete != null)
                    _onComplete();

                ProjectInfo.Current.Watcher.UnignoreResource(m_timeline);
            };

            // Subscribed before the batch ends, so the completion event cannot be missed.
            sca.OnCompleted.DoEveryTime((_desc, _data) => { addMoments(); });

            // The watcher ignores the timeline from here until addMoments has run.
            ProjectInfo.Current.Watcher.IgnoreResource(Timeline);
            sca.End(false);
        }

        private void UpdateWindowTitleBar()
        {
            // The timeline name is passed as the title's localisation argument. Nothing happens
            // until both the timeline and the window exist.
            if (m_timeline != null && m_window != null)
                m_window.WindowTitleBar.LocalisationArguments = new string[] { m_timeline.name }; 
        }

        private void EditorWindow_OnCloseBegin()
        {
            // Does nothing after Dispose. Otherwise it removes the map entry, drops the timeline,
            // removes shortcuts and deactivates this module.
            if (m_disposed)
                return;

            // Lets see if we have a window map sitting in the dictionary
            foreach (var item in OpenEditors.ToList())
            {
                // The entry is found by window, not by timeline, because Controller_OnDelete may
                // already have cleared the timeline.
                if (item.Value == m_window)
                {
                    OpenEditors.Remove(item.Key);
                    break;
                }
            }

            // Remove the timeline object
            Timeline = null;
            RemoveShortcuts(m_shortcuts);
            m_shortcuts = null;

            // Deactivate this module if its still registered.
            PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
        }

        /// <summary>
        /// Writes this editor into the project layout: an element carrying the timeline's name, one
        /// child per code editor window with its docking layout, and the workspace chain state.
        /// Nothing is written when there is no timeline.
        /// </summary>
        private void SaveProjectLayout(XmlDocument _xmlDoc, XmlElement _layoutNode)
        {
            if (Timeline == null)
                return;

            XmlElement timelineEditorNode = _xmlDoc.CreateElement(EDITOR_SERIALIZED);
            _layoutNode.AppendChild(timelineEditorNode);
            timelineEditorNode.SetAttribute(EDITOR_SERIALIZED_ID, Timeline.name);

            foreach (DocumentWindow documentWindow in m_codeEditorWindows)
            {
                XmlElement documentWindowNode = documentWindow.CreateLayoutXml(_xmlDoc);
                timelineEditorNode.AppendChild(documentWindowNode);

                // Save any docking changes separately so they can be restored
                DocumentWindow.WriteChainLayout(documentWindow, _xmlDoc, documentWindowNode);
            }

            // Preserve tabbing state
            WorkspaceChain chain = m_ide.WindowManager.FindParentChain(m_window);

            if (chain != null)
            {
                WorkspaceChainInfo chainInfo = new WorkspaceChainInfo(chain, "WorkspaceChain");
                chainInfo.SaveLayout(_xmlDoc, timelineEditorNode);
            }
        }

        /// <summary>
        /// Reads the timeline name and chain state from saved layout XML. The window is created
        /// only after the IDE finishes restoring its layout, so the workspace and resources are in
        /// place.
        /// </summary>
        private void LoadProjectLayout(XmlNode _xmlNode)
        {
            XmlNode node = _xmlNode;
            string timelineId = null;

            if (node.Attributes == null)
                return;

            XmlAttribute editorId = node.Attributes[EDITOR_SERIALIZED_ID];

            // An element without the name attribute cannot be matched to a timeline, so this
            // instance cleans up and deactivates.
            if (editorId == null)
            {
                //We can't create this editor if it doesn't have an editor id
                RemoveShortcuts(m_shortcuts);
                m_shortcuts = null;
                PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
                return;
            }
                

            timelineId = editorId.Value;

            // Captured now, so the window opens in the workspace that was current when this
            // element was read, not the one current at creation time.
            TabItem workspace = m_ide.WindowManager.CurrentWorkspace;
            XmlNode workspaceNode = node.SelectSingleNode("WorkspaceChain");

            WorkspaceChainInfo chainInfo = null;

            if (workspaceNode != null)
            {
                chainInfo = new WorkspaceChainInfo("WorkspaceChain");
                chainInfo.LoadLayout(workspaceNode);
            }

            IDE.OnCompleteLayoutRestoreDo(() =>
            {
                // The timeline is looked up by name among the project's timelines. If it was
                // renamed or removed, nothing is found and this instance deactivates.
                GMTimeline timeline = ProjectInfo.Current?.GetResourcesByType<GMTimeline>()?.Find(x => x.name == timelineId) as GMTimeline;
                
                if(timeline != null)
                {
                    CreateEditorWindow(timeline, workspace, chainInfo, _xmlNode);
                    return;
                }

                RemoveShortcuts(m_shortcuts);
                m_shortcuts = null;
                PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
            });


        }

        /// <summary>
        /// Restores the code editor windows that were saved with the layout,
        /// after the IDE and layout have already been restored.
        /// </summary>
        /// <param name="_layoutXml"></param>
        private void RestoreDocumentWindows(XmlNode _layoutXml)
        {
            // Restore any additional code editor windows that were
            // created from the project
            XmlNodeList windows = _layoutXml.SelectNodes("DocumentWindow");

            // Recreates each code editor window saved under the layout element and chains it to
            // this editor. Windows that fail to restore are skipped.
            if (windows == null)
                return;

            foreach (object item in windows)
            {
                DocumentWindow window = DocumentWindow.RestoreFromLayoutXml((XmlNode)item);

                if (window != null)
                {
                    window.LocaliseTitle = "TimeLine_WindowTitle_CodeEditor";
                    AddCodeWindow(m_window, window);
                }
            }
        }

        /// <summary>
        /// Opens the scripting tab for the provided moment
        /// </summary>
        /// <param name="_listItem"></param>
        /// <param name="_event"></param>
        private Window OpenCodeEditor(GUIBase _listItem, GMEvent _event, out bool _created)
        {
            // An existing tab for the moment in any of this editor's code windows is activated and
            // returned, and no new tab is opened. Otherwise the tab goes into a window: a new one
            // unless tabbed event scripts are enabled and a window already exists, in which case
            // the first window is used.
            _created = false;

            foreach (DocumentWindow codeWindow in m_codeEditorWindows)
            {
                DocumentTabItem docItem = codeWindow.FindDocumentTab(_event, eDocumentType.TimelineMoment, -1);

                if (docItem != null)
                {
                    m_ide.WindowManager.SetFocus(codeWindow);
                    m_ide.WindowManager.PanToGadget(codeWindow);
                    docItem.TabControlGadget.ActivateTab(docItem);
                    return codeWindow;
                }
            }

            DocumentWindow window;

            // Example: with the preference off, each newly opened moment gets its own window. With
            // it on, the first moment creates a window and later moments open as tabs in it.
            if (!PreferencesManager.Get("cloud.Text Editors.TabEventScripts", false) || !m_codeEditorWindows.Any())
            {
                TabItem moduleContainingTab = m_ide.WindowManager.FindContainingWorkspace(m_window);
                // The new window takes the content rectangle of the workspace holding the editor.
                // The rectangle is null when no workspace or panel is found.
                rect windowRect = moduleContainingTab?.TabPanel?.AbsoluteContentRect;
                window = new DocumentWindow(eWindowFlags.CloseButton
                                                      | eWindowFlags.MaximizeButton
                                                      | eWindowFlags.ResizeButton
                                                      | eWindowFlags.ScrollBars
                                                      | eWindowFlags.ScrollBars, windowRect, false);
                AddCodeWindow(m_window, window);
                // True only when a new window was created. HighlightSearchTerm uses it to decide
                // when a DnD highlight can run.
                _created = true;
            }
            else
            {
                window = m_codeEditorWindows[0];
            }

            string momentFilename = _event.GetFullCodePath();

            GUIBase item = window.OpenDocumentTab(Timeline, _event, momentFilename, 0, false, false) as GUIBase;
            item.HelpTag = "timeline_editor";
            item.Tag = _event;

            m_ide.WindowManager.SetFocus(window);

            // Applies any active bookmarks pointing at this moment in this timeline to the window
            // just used.
            BookmarkManager?.ApplyActiveBookmarks<TimelineBookmark>(window, (Bookmark bm) => { TimelineBookmark _bm = (TimelineBookmark)bm; return _bm._timelineId == Timeline && _bm._eventId == _event; });

            return window;
        }

        /// <summary>
        /// Opens the scripting tab for the provided moment
        /// </summary>
        /// <param name="_listItem"></param>
        /// <param name="_event"></param>
        private Window OpenCodeEditor(GUIBase _listItem, GMEvent _event)
        {
            // For callers that do not need to know whether a window was created.
            bool created;
            return OpenCodeEditor(_listItem, _event, out created);
        }

        /// <summary>
        /// Registers a code window with this editor, removes it from the list once it starts
        /// closing, and links it into the window chain under the given gadget.
        /// </summary>
        private void AddCodeWindow(GUIBase _item, DocumentWindow _codeWindow)
        {
            _codeWindow.LocaliseTitle = "TimeLine_WindowTitle_CodeEditor";
            m_codeEditorWindows.Add(_codeWindow);

            // Keep track of it
            _codeWindow.OnCloseBegin.DoOnce(
                () =>
                {
                    m_codeEditorWindows.Remove(_codeWindow);
                }
            );

            // Chain to the main window
            m_ide.WindowManager.AddChainLink(_item, _codeWindow, null);
        }

        /// <summary>
        /// Chooses the Convert menu label from the selected moments' types. All DnD gives the
        /// ObjectEditor_EventTypeScript string, and all non-DnD gives
        /// ObjectEditor_EventTypeGMLVisual. A mixed or empty selection gives
        /// TimelineGMLVisual_ConvertOpposite.
        /// </summary>
        private string GetLabelForConversion()
        {
            string defaultStr = Language.GetString("TimelineGMLVisual_ConvertOpposite");
            string gameMakerLanguage = Language.GetString("ObjectEditor_EventTypeGMLVisual");
            string ecma = Language.GetString("ObjectEditor_EventTypeScript");

            string label = defaultStr;

            List<int> selectedMoments = m_momentsListBox.GadgetSelections
                .Select(_g => m_momentsListBox.Items.IndexOf(_g)).ToList();

            foreach (int index in selectedMoments)
            {
                if (m_timeline.momentList[index].evnt.isDnD)
                {
                    // Meeting a DnD moment after a non-DnD one means the selection is mixed, so
                    // the default label is used and the loop stops.
                    if (label == gameMakerLanguage)
                    {
                        label = defaultStr;
                        break;
                    }

                    label = ecma;
                }
                else
                {
                    if (label == ecma)
                    {
                        label = defaultStr;
                        break;
                    }

                    label = gameMakerLanguage;
                }
            }

            return label;
        }

        /// <summary>
        /// Builds a bookmark for what has focus. It records the active gadget, or the active window
        /// when no gadget is active, together with this timeline.
        /// </summary>
        [PluginFunction("set_bookmark", "", "Set a bookmark", "function")]
        public Bookmark SetBookmark()
        {
            TimelineBookmark bm = new TimelineBookmark();
            bm._gadget = m_ide.WindowManager.ActiveGadget == null ? m_ide.WindowManager.ActiveWindow : m_ide.WindowManager.ActiveGadget;
            bm._owner = this;

            bm._timelineId = m_timeline;

            GUIBase activeWindow = m_ide.WindowManager.ActiveWindow;
            // When the active window is a document window, the bookmark also records the document
            // position. Its event is the last chained script if there is one, otherwise the
            // document itself.
            if (activeWindow is DocumentWindow)
            {
                DocumentBookmark eventBookmark = new DocumentBookmark(m_ide, activeWindow as DocumentWindow, false);
                bm._event = eventBookmark;

                if (0 < bm._event._chainedScripts.Count)
                    bm._eventId = bm._event._chainedScripts.Last()._docId;
                else
                    bm._eventId = bm._event._docId;

                // If that event is one of this timeline's moments, the full timeline bookmark is
                // returned. Otherwise only the document bookmark is returned.
                for (int i = 0; i < m_momentsListBox.Items.Count; i++)
                {
                    if (bm._eventId == m_momentsListBox.Items[i].Tag as GMEvent)
                        return bm;
                }

                return bm._event;
            }

            // Returned when the active window is not a document window: a timeline-level bookmark
            // with no moment.
            return bm;
        }

        private void OpenBookmarkedScriptWindows(GUIBase _item, TimelineBookmark _bookmark)
        {
            // Opens the moment's code editor, then finds the tab for the bookmarked event.
            GMEvent moment = _item.Tag as GMEvent;

            if (OpenCodeEditor(_item, moment) is DocumentWindow documentWindow)
            {
                TextDocumentTabItem docItem = documentWindow.FindDocumentTab(_bookmark._eventId, eDocumentType.TimelineMoment, -1) as TextDocumentTabItem;

                if (docItem != null)
                {
                    FendaRen.DocumentView doc = docItem.GetDocument();

                    // With no chained scripts, the stored cursor position is restored if it has
                    // one, and focus moves to the tab. With chained scripts, the chain is rebuilt
                    // in the window instead.
                    if (0 == _bookmark._event._chainedScripts.Count)
                    {
                        if (_bookmark._event.HasCursorPos)
                            doc.SetCursorToPosition(_bookmark._event._column, _bookmark._event._line);
                        m_ide.WindowManager.SetFocus(docItem.TabPanel);
                        return;
                    }

                    _bookmark._event.RechainScripts(documentWindow);
                }
            }
        }

        /// <summary>
        /// Opens a bookmark in this editor or in whichever editor owns its timeline, and opens an
        /// editor here if none does.
        /// </summary>
        public void GetBookmark(Bookmark _bookmark)
        {
            TimelineBookmark bm = _bookmark as TimelineBookmark;

            if (bm == null)
                return;

            // Same timeline: the bookmarked moment is opened if there is one. This branch returns
            // before the update_bookmark command runs.
            if (m_timeline != null && m_timeline == bm._timelineId)
            {
                if (bm._eventId != null)
                {
                    for (int i = 0; i < m_momentsListBox.Items.Count; i++)
                    {
                        if (bm._eventId == m_momentsListBox.Items[i].Tag as GMEvent)
                        {
                            GUIBase item = m_momentsListBox.Items[i];

                            OpenBookmarkedScriptWindows(item, bm);
                            return;
                        }
                    }
                }

                return;
            }
            else
            {
                Window window;
                // Another editor already shows that timeline. The bookmark is passed to its owner,
                // and this instance removes its shortcuts and deactivates.
                if (OpenEditors.TryGetValue(bm._timelineId as GMTimeline, out window))
                {
                    m_ide.WindowManager.SetFocus(window);
                    m_ide.WindowManager.PanToGadget(window);

                    (window.Owner as TimeLineEditorModule).GetBookmark(bm);

                    RemoveShortcuts(m_shortcuts);
                    m_shortcuts = null;
                    PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
                }
                else
                {
                    TabItem workspace = m_ide.WindowManager.CurrentWorkspace;

                    GMTimeline newTimeline = bm._timelineId as GMTimeline;

                    if (newTimeline != null)
                    {
                        // No editor shows the timeline, so this instance opens it and calls itself
                        // again. The inner call now takes the same-timeline branch and returns,
                        // and this outer call finishes with update_bookmark.
                        window = CreateEditorWindow(newTimeline, workspace);
                        bm._owner = this;
                        GetBookmark(bm);
                    }
                    else
                    {
                        // A bookmark whose timeline is not a GMTimeline cannot be opened, so this
                        // instance deactivates.
                        RemoveShortcuts(m_shortcuts);
                        m_shortcuts = null;
                        PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
                        return;
                    }
                }
            }

            // Reached only from the branches that delegated to another editor or created a window
            // here.
            Command.execute("update_bookmark", bm);
        }

        /// <summary>
        /// Sets the disposed flag and suppresses finalisation. EditorWindow_OnCloseBegin reads the
        /// flag.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~TimeLineEditorModule()
        {
            Dispose(false);
        }

        /// <summary>
        /// Only marks this instance disposed when called from Dispose(). The finaliser path does
        /// nothing.
        /// </summary>
        private void Dispose(bool _alsoManaged)
        {
            if (m_disposed)
                return;

            // Don't remove unmanaged resource cleanup code from here.
            // If Dispose is called by the user, the managed resources will be also released.
            // If Dispose is called by the runtime (from the finaliser) then only the unmanaged
            // resources should be released.
            if (_alsoManaged)
            {
                m_disposed = true;
            }
        }


        #region Bookmark Implementation
        /// <summary>
        /// Bookmark for a timeline and, optionally, one moment's event, together with the document
        /// position held by the document bookmark in _event.
        /// </summary>
        public class TimelineBookmark : Bookmark, IEquatable<TimelineBookmark>
        {
            private ResourceBase m_timelineId;
            private ResourceBase m_eventId;
            public DocumentBookmark _event;

            public ResourceBase _timelineId
            {
                get
                {
                    return m_timelineId;
                }
                set
                {
                    // Both ids pass through the base class's Preprocess when they are set.
                    m_timelineId = Preprocess(value);
                }
            }
            public ResourceBase _eventId
            {
                get
                {
                    return m_eventId;
                }
                set
                {
                    m_eventId = Preprocess(value);
                }
            }

            public override DocumentBookmark GetDocumentBookmark() { return _event; }

            public override bool Equals(object obj)
            {
                TimelineBookmark rhs = obj as TimelineBookmark;
                if (rhs == null)
                    return false;
                else
                    return Equals(rhs);
            }
            /// <summary>
            /// Combines the two ids and the document bookmark by XOR, treating a missing part as 0.
            /// </summary>
            public override int GetHashCode()
            {
                return ((_timelineId?.GetHashCode() ?? 0) ^ (_eventId?.GetHashCode() ?? 0) ^ (_event?.GetHashCode() ?? 0)).GetHashCode();
            }
            public bool Equals(TimelineBookmark _rhs)
            {
                if (_rhs == null)
                    return false;

                if (ReferenceEquals(this, _rhs))
                    return true;

                // Equal when both ids are the same references and either both have no document
                // bookmark or the two are in the same window.
                if (_timelineId == _rhs._timelineId && _eventId == _rhs._eventId)
                {
                    if ((_event == null && _rhs._event == null)
                        || (_event != null
                        && _event.isSameWindow(_rhs._event)))
                        return true;
                }

                return false;
            }
        }
        #endregion
    }
}
