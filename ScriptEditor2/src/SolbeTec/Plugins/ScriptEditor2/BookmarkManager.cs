/*
 * Keeps numbered bookmark slots, 0 to 9 through the shortcut functions, in a dictionary from slot
 * id to Bookmark, and jumps back to them. Setting a slot finds the gadget's parent window or view
 * and asks its owning module for a bookmark through the "set_bookmark" command, or else builds a
 * document or plain bookmark; it then marks the owning window with the slot id, and setting it
 * again on the same place clears it. Getting a slot focuses the stored gadget, tries to reopen the
 * document at its cursor position, or runs the restore command the owner registered with
 * register_bookmark_type. Only the first instance becomes ms_instance, which the static queries
 * read, and OnBookmarksChanged fires after most changes to the slots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Containers;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Utils;
using Function = CorePlugins.Attributes.PluginFunction;
using TextEditor2Panel = SolbeTec.GUI.Gadgets.TextEditor2.TextEditorPanel;
using DocumentWindow = SolbeTec.GUI.Gadgets.Documents2.DocumentWindow;
using TextEditorPanel = SolbeTec.GUI.Gadgets.TextEditor.TextEditorPanel;

namespace SolbeTec.Plugins.ScriptEditor2
{
    [global::CorePlugins.Attributes.Module("Bookmark Manager", "Handles all bookmarks")]
    public class BookmarkManager : IProvideIDE, IBookmarkManager, IDisposable
    {
        /// <summary>
        /// Raised through ThrowChanged after slots are set, cleared or moved; the clear on project
        /// close and ApplyActiveBookmarks do not raise it.
        /// </summary>
        public event Action OnBookmarksChanged;

        /// <summary>
        /// Set at the end of the first Initialise; later instances see it set and deactivate
        /// themselves without registering anything.
        /// </summary>
        private static BookmarkManager ms_instance;
        private ModulePackage m_ide;

        public ModulePackage Package
        {
            get { return m_ide; }
        }

        public void Initialise(ModulePackage _ide)
        {
            if (ms_instance != null)
            {
                PluginManager.ResourceEditorManager.DeactivateModule(typeof(BookmarkManager), this);
                return;
            }

            m_ide = _ide;

            if (_ide.Params.Length > 0 && _ide.Params[0] is XmlNode)
            {
                this.LoadLayout(_ide.Params[0] as XmlNode);
            }

            // Every slot is dropped when a project closes.
            IDE.OnProjectClosed.DoEveryTime(() =>
                {
                    m_bookmarks.Clear();
                });

            ms_instance = this;
        }

        /// <summary>
        /// Static, and reads the registered instance. It returns null if no instance is registered,
        /// and otherwise only the slots whose gadget is still set, since cleared bookmarks have
        /// their gadget nulled.
        /// </summary>
        public static List<Bookmark> GetBookmarks()
        {
            if (ms_instance != null)
            {
                List<Bookmark> result = new List<Bookmark>(10);
                foreach (KeyValuePair<int, Bookmark> kvp in ms_instance.m_bookmarks)
                    if (kvp.Value._gadget != null)
                        result.Add(kvp.Value);
                return result;
            }
            return null;
        }

        /// <summary>
        /// Reads ms_instance's slots, not this object's, and returns null when no instance is
        /// registered. A slot counts when GetDocumentBookmark yields a document bookmark for _docId
        /// whose gadget is set.
        /// </summary>
        public List<DocumentBookmark> GetDocumentBookmarks(ResourceBase _docId)
        {
            if (ms_instance != null)
            {
                List<DocumentBookmark> result = new List<DocumentBookmark>(10);
                foreach (KeyValuePair<int, Bookmark> kvp in ms_instance.m_bookmarks)
                {
                    DocumentBookmark dBookmark = kvp.Value.GetDocumentBookmark();
                    if (dBookmark != null && dBookmark._docId == _docId && dBookmark._gadget != null)
                        result.Add(dBookmark);
                }
                return result;
            }
            return null;
        }

        #region registration

        [Function("register_bookmark_type", "", "Register a bookmark type", "command")]
        public void RegisterBookmarkType(IModule _module, String _command)
        {
            // Keyed by the module's ToString, the same key RestoreBookmark and GetBookmark use to
            // look up the bookmark's owner. A second registration under the same key is ignored,
            // and the first command is kept.
            if (!m_types.ContainsKey(_module.ToString()))
            {
                m_types.Add(_module.ToString(), _command);
            }
        }

        #endregion

        /// <summary>
        /// Reattaches to _window the stored bookmarks of type T that _compare accepts; the window
        /// takes the slot id and becomes both gadget and owning window. If several bookmarks match,
        /// the window ends with the last matched slot.
        /// </summary>
        public void ApplyActiveBookmarks<T>(Window _window, Func<Bookmark, bool> _compare) where T : Bookmark
        {
            if (ms_instance != null)
            {
                foreach (KeyValuePair<int, Bookmark> kvp in ms_instance.m_bookmarks.Where(kvp => kvp.Value is T && kvp.Key != -1 && _compare(kvp.Value)))
                {
                    _window.Bookmark = kvp.Key;
                    kvp.Value._gadget = _window;
                    kvp.Value._owningWindow = _window;
                }
            }
        }

        private void SaveBookmarks(XmlDocument _xmlDoc)
        {
        }

        private void LoadLayout(XmlNode _node)
        {
        }

        #region getting and setting bookmarks

        /// <summary>
        /// Picks the gadget a bookmark should point at: the tab panel's first child when it is the
        /// image view, otherwise the nearest bookmarkable window, otherwise the gadget itself. It
        /// returns null when the gadget is in no workspace tab and is not a tab itself.
        /// </summary>
        private GUIBase FindParent(GUIBase _gadget)
        {
            // go to the workspace (for gadgets)
            TabItem tab = m_ide.WindowManager.FindContainingWorkspace(_gadget);

            if (tab == null)
                tab = _gadget as TabItem;

            if (tab == null)
                return null;

            // get the tabs container
            GUIBase panel = tab.TabPanel;

            // if it has an image view
            if (panel.ChildWindows.Count > 0 && panel.ChildWindows[0].HelpTag == "image_view")
            {
                return tab.TabPanel.ChildWindows[0];
            }

            // if its not a room or an image we need to get the window
            Window window = FindParentWindow(_gadget, true);

            if (window != null)
                return window;

            // if it's not a window
            return _gadget;
        }

        /// <summary>
        /// With _getChainlinkParent, this first climbs GetChainLinkParent until none is returned,
        /// so the topmost chain-linked gadget is used. If that is a window allowing bookmarks, it
        /// is returned; otherwise the search walks up to the next window and repeats. For example,
        /// a panel inside a window that refuses bookmarks, nested in one that allows them, resolves
        /// to the outer window.
        /// </summary>
        private Window FindParentWindow(GUIBase _gadget, bool _getChainlinkParent)
        {
            if (_getChainlinkParent)
            {
                GUIBase next = _gadget;

                while (next != null)
                {
                    next = m_ide.WindowManager.GetChainLinkParent(_gadget);
                    if (next != null)
                        _gadget = next;
                }
            }

            Window window = _gadget as Window;
            if (window != null && window.CanBookmark())
                return window;

            // go through our parents until we find a window
            _gadget = _gadget.FocusParent;
            // The walk starts from FocusParent, so a window that refuses bookmarks is stepped past
            // rather than found again; running out of parents gives null.
            while ((_gadget is Window) == false)
            {
                if (_gadget == null)
                    break;

                _gadget = _gadget.FocusParent;
            }

            // can't find a window
            if (_gadget == null)
                return null;

            return FindParentWindow(_gadget, _getChainlinkParent);
        }

        private void ThrowChanged()
        {
            OnBookmarksChanged?.Invoke();
        }

        /// <summary>
        /// The second code editor's bookmarks on _doc, in slot order of the dictionary.
        /// </summary>
        public IReadOnlyList<Document2Bookmark> GetDocument2Bookmarks(ResourceBase _doc)
        {
            // Only bookmarks whose link points at _doc and whose gadget is still set are included;
            // the result is a new list.
            return m_bookmarks.Values.OfType<Document2Bookmark>().Where(bm => bm.Link?.Resource == _doc && bm._gadget != null).ToList();
        }

        /// <summary>
        /// An edit of lines startLine..endLine of _doc, now holding _text: bookmarks below the
        /// edit move by the lines it added or removed.
        /// </summary>
        public void UpdateDocument2(ResourceBase _doc, int _startLine, int _endLine, string _text)
        {
            int lineDelta = _text.Count(c => c == '\n') - (_endLine - _startLine);
            if (lineDelta == 0)
                return;
            foreach (Document2Bookmark bookmark in GetDocument2Bookmarks(_doc))
                bookmark.AdjustRange(_startLine + 1, lineDelta);
            ThrowChanged();
        }

        public void UnsetBookmark(Bookmark _bookmark)
        {
            // Acts only when the slot at the bookmark's id still holds this same object, so an
            // outdated bookmark object cannot clear a newer one stored in its slot.
            if (_bookmark != null && m_bookmarks.TryGetValue(_bookmark._id, out Bookmark stored) && stored == _bookmark)
            {
                UnsetBookmark(_bookmark, _bookmark._id);
                ThrowChanged();
            }
        }

        #region bookmark setting

        /// <summary>
        /// Decides whether setting slot _bookmarkId should clear it instead. A stored document
        /// bookmark is cleared when the active document window's line and document match it; any
        /// other bookmark is cleared when its owning window is _gadget. A missing slot, or one
        /// whose gadget is null, returns false and is left to be overwritten.
        /// </summary>
        private bool TryUnsetBookmark(int _bookmarkId, Window _gadget)
        {
            Bookmark bookmark = null;
            if (!m_bookmarks.TryGetValue(_bookmarkId, out bookmark))
                return false;

            // this is a bit of a fudge to shortcut checks
            if (bookmark._gadget == null)
                return false;

            // handle document cases
            DocumentBookmark dBookmark = bookmark.GetDocumentBookmark();
            if (dBookmark != null && (m_ide.WindowManager.ActiveWindow as DocumentWindow) != null)
            {
                // Built from the active document window only to read its current line and document
                // for the comparison; it is never stored.
                DocumentBookmark currentBM = new DocumentBookmark(m_ide, m_ide.WindowManager.ActiveWindow as DocumentWindow, false);
                if (dBookmark._line == currentBM._line && dBookmark._docId == currentBM._docId)
                {
                    UnsetBookmark(bookmark, _bookmarkId);
                    // UnsetBookmark has already nulled the stored bookmark's gadget; this also
                    // clears the gadget on the object GetDocumentBookmark returned.
                    dBookmark._gadget = null;
                    return true;
                }

                return false;
            }
            else if (bookmark._owningWindow == _gadget)
            {
                UnsetBookmark(bookmark, _bookmarkId);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Removes the slot. If another slot is stored for the same window, that window's Bookmark
        /// moves to the other slot's id; otherwise it becomes -1, the value ApplyActiveBookmarks
        /// skips and UpdateBookmark ignores.
        /// </summary>
        private void UnsetBookmark(Bookmark bookmark, int _bookmarkId)
        {
            // unset the previous bookmark if there is one
            if (!SwitchToPreviousBookmark(bookmark) && bookmark._owningWindow != null)
                bookmark._owningWindow.Bookmark = -1;

            bookmark._owningWindow = null;
            bookmark._gadget = null;
            m_bookmarks.Remove(_bookmarkId);
        }

        private bool SwitchToPreviousBookmark(Bookmark _bookmark)
        {
            // Walks the slots from the dictionary's last enumerated entry back to its first and
            // takes the first other bookmark sharing _bookmark's owning window. It returns false
            // when that window is null or no other slot uses it.
            for (int i = m_bookmarks.Count - 1; i > -1; --i)
            {
                Bookmark bookmark = m_bookmarks.Values.ElementAt(i);

                if (_bookmark != bookmark
                && _bookmark._owningWindow != null
                && _bookmark._owningWindow == bookmark._owningWindow)
                {
                    _bookmark._owningWindow.Bookmark = m_bookmarks.Keys.ElementAt(i);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds a bookmark for gadget the same way SetBookmark does, but neither stores it nor
        /// sets its id. It returns null for a null gadget, a WorkspaceArea, or a gadget with no
        /// parent.
        /// </summary>
        [Function("yyStoreBookmark", "store_bookmark", "Store bookmark")]
        public Bookmark StoreBookmark(GUIBase gadget)
        {
            if (gadget == null)
                return null;

            // find the parent of the plugin or window this bookmark belongs to
            GUIBase parent = null;
            if (!(gadget is WorkspaceArea))
            {
                parent = FindParent(gadget);
            }

            if (parent == null)
                return null;

            Bookmark bookmark = null;

            // request a bookmark of the correct type
            if (parent != null && parent.Owner != null)
            {
                // The owning module answers "set_bookmark" with its own bookmark type, as
                // UndoModule.SetBookmark does; a result that is not a Bookmark becomes null.
                bookmark = Command.execute_object("set_bookmark", parent.Owner) as Bookmark;
            }
            else if (m_ide.WindowManager.ActiveWindow as DocumentWindow != null)
            {
                bookmark = new DocumentBookmark(m_ide, m_ide.WindowManager.ActiveWindow as DocumentWindow, false);
            }

            return bookmark;
        }

        [Function("yyRestorebookmark", "restore_bookmark", "Restore bookmark")]
        public void RestoreBookmark(object _bookmark)
        {
            // With an owner, this runs the command that owner registered, passing the bookmark; an
            // owner with no registered command does nothing. An ownerless document bookmark calls
            // RechainScripts(null, false), where GetBookmark passes true.
            Bookmark bookmark = _bookmark as Bookmark;
            if (bookmark == null)
                return;

            // if the bookmark has an owner, restore it through its registered type
            if (bookmark._owner != null)
            {
                string bookmarkType = "";
                if (m_types.TryGetValue(bookmark._owner.ToString(), out bookmarkType))
                {
                    Command.execute(bookmarkType, bookmark);
                    return;
                }
            }
            else if (bookmark as DocumentBookmark != null)
            {
                (bookmark as DocumentBookmark).RechainScripts(null, false);
            }
        }

        private void SetBookmark(int _bookmarkId)
        {
            // Handles a set_bookmark_n shortcut for the focused gadget, or the active window when
            // no gadget has focus.
            GUIBase gadget = m_ide.WindowManager.ActiveGadget ?? m_ide.WindowManager.ActiveWindow;
            if (gadget == null)
                return;

            // the second code editor marks the line under its cursor
            if (gadget is TextEditor2Panel codeEditor2)
            {
                SetDocument2Bookmark(codeEditor2, _bookmarkId);
                return;
            }

            // find the gadget this bookmark belongs to
            GUIBase parent = null;
            if (!( gadget is WorkspaceArea ))
            {
                parent = FindParent(gadget);
            }

            if (parent == null)
                return;

            if (IsBookmarkAllowed(parent) == false)
                return;

            // if it already succeeded we need to tell the UI that things changed
            if (TryUnsetBookmark(_bookmarkId, FindParentWindow(gadget, false)))
            {
                ThrowChanged();
                return;
            }

            Bookmark bookmark = null;

            // request a bookmark of the correct type
            if (parent != null && parent.Owner != null)
            {
                bookmark = Command.execute_object("set_bookmark", parent.Owner) as Bookmark;
            }
            else if (m_ide.WindowManager.ActiveWindow as DocumentWindow != null)
            {
                bookmark = new DocumentBookmark(m_ide, m_ide.WindowManager.ActiveWindow as DocumentWindow, false);

                // Override matching id
                bookmark._id = _bookmarkId;

                // Detect any matching bookmarks in this document window and unset them
                DocumentBookmark bm = (DocumentBookmark)bookmark;
                // One line keeps one slot, so other slots marking the same line of this document
                // are removed. GetDocumentBookmarks returns a new list, so the dictionary can
                // change inside this loop.
                foreach (DocumentBookmark docBookmark in GetDocumentBookmarks(bm._docId))
                    if (docBookmark._line == bm._line && docBookmark._id != bm._id)
                        m_bookmarks.Remove(docBookmark._id);
            }

            // Fallback for when the owner returned no Bookmark, or when there is no owner and no
            // document window is active.
            if (bookmark == null)
            {
                bookmark = new Bookmark();
                bookmark._gadget = gadget;
            }

            // set the bookmark id
            bookmark._id = _bookmarkId;

            // The id is also written to whatever GetDocumentBookmark returns, keeping it equal to
            // the slot.
            if (bookmark.GetDocumentBookmark() != null)
                bookmark.GetDocumentBookmark()._id = _bookmarkId;

            // set the bookmark
            SetWindowBookmark(bookmark, _bookmarkId);
        }

        /// <summary>
        /// Setting a slot again on the line it marks clears it, as for the first code editor.
        /// </summary>
        private void SetDocument2Bookmark(TextEditor2Panel _panel, int _bookmarkId)
        {
            var bookmark = new Document2Bookmark(_panel.Document.Link, _panel.Cursor.Line) { _id = _bookmarkId, _gadget = _panel };
            if (m_bookmarks.TryGetValue(_bookmarkId, out Bookmark old) && old is Document2Bookmark oldLine && oldLine.isSameDocument(bookmark) && oldLine.Line == bookmark.Line)
                UnsetBookmark(old, _bookmarkId);
            else
                m_bookmarks[_bookmarkId] = bookmark;
            ThrowChanged();
        }

        /// <summary>
        /// Gadgets that are not windows are always allowed; windows decide through CanBookmark.
        /// </summary>
        private bool IsBookmarkAllowed(GUIBase _gadget)
        {
            Window w = _gadget as Window;

            if (w == null)
                return true;

            return w.CanBookmark();
        }

        private void SetWindowBookmark(Bookmark _bookmark, int _bookmarkId)
        {
            // The window to mark is the bookmark's gadget if that is a window, else the active
            // window; it may be null.
            Window parent = (_bookmark._gadget as Window ?? m_ide.WindowManager.ActiveWindow) as Window;

            // remember the old bookmark if there was one and clear it from the window
            Bookmark oldBookmark = null;
            // The window marked by the slot's previous occupant is reset to -1 first, unless it
            // has been destroyed.
            if (m_bookmarks.TryGetValue(_bookmarkId, out oldBookmark) && oldBookmark != null && oldBookmark._owningWindow != null && !oldBookmark._owningWindow.Destroyed)
            {
                oldBookmark._owningWindow.Bookmark = -1;
            }

            // set the new bookmark if we can
            if (parent != null)
                parent.Bookmark = _bookmarkId;

            // set the owning gadget and store the bookmark
            _bookmark._owningWindow = parent;
            // The window is recorded as the owner even when it is null, and the slot is
            // overwritten.
            m_bookmarks[_bookmarkId] = _bookmark;

            // inform the UI things have changed
            ThrowChanged();
        }

        [Function("yy_update_bookmark", "update_bookmark", "Update the bookmark with new details")]
        public void UpdateBookmark(Bookmark _bookmark)
        {
            // Replaces the slot at the bookmark's own id; negative ids are ignored, and no
            // window's Bookmark value is changed.
            if (_bookmark._id < 0)
                return;

            // Set new bookmark immediately
            m_bookmarks[_bookmark._id] = _bookmark;

            // inform the UI things have changed
            ThrowChanged();
        }

        #endregion

        #region getting bookmarks

        /// <summary>
        /// Slot id to bookmark; the shortcut functions use ids 0 to 9, and a cleared slot is
        /// removed rather than kept empty.
        /// </summary>
        private Dictionary<int, Bookmark> m_bookmarks = new Dictionary<int, Bookmark>();
        /// <summary>
        /// Maps a module's ToString to the command that restores that module's bookmarks; it is
        /// filled by RegisterBookmarkType.
        /// </summary>
        private Dictionary<string, string> m_types = new Dictionary<string, string>();

        /// <summary>
        /// Searches each column and tab of a live document window for the bookmark's resource;
        /// shader bookmarks also need the matching fragment or vertex document type. On a match it
        /// activates the tab, focuses its text panel and moves the cursor to the stored column and
        /// line. It returns true even when the tab holds no TextEditorPanel.
        /// </summary>
        private bool TryDocumentBookmark(GUIBase _gadget, Bookmark _bookmark)
        {
            DocumentBookmark bookmark = _bookmark as DocumentBookmark;
            if (bookmark == null)
                return false;

            if (_gadget is DocumentWindow)
            {
                DocumentWindow doc = _gadget as DocumentWindow;

                if (doc.Closing == false && doc.Destroyed == false)
                {
                    for (int i = 0; i < doc.ColumnCount; ++i)
                    {
                        TabControl tabCtrl = doc.GetTabControl(i);

                        for (int j = 0; j < tabCtrl.TabCount; ++j)
                        {
                            DocumentTabItem tab = tabCtrl.GetTab(j) as DocumentTabItem;
                            if (tab == null || tab.LookupResource != bookmark._docId)
                                continue;

                            if (bookmark._isShader)
                            {
                                if (bookmark._isFragmentShader && eDocumentType.FragmentShader != tab.DocumentType)
                                    continue;
                                if (bookmark._isVertexShader && eDocumentType.VertexShader != tab.DocumentType)
                                    continue;
                            }

                            // found the doc, set the cursor
                            tabCtrl.ActivateTab(tab);

                            TextEditorPanel panel = tab.TabPanel as TextEditorPanel;
                            if (panel != null)
                            {
                                m_ide.WindowManager.SetFocus(panel, true, false, true);
                                panel.DocumentView.SetCursorToPosition(bookmark._column, bookmark._line);
                            }

                            return true;
                        }
                    }
                }
            }

            // failed to find the doc
            return false;
        }

        /// <summary>
        /// Jumps to a slot; a missing or cleared slot does nothing, and a document bookmark that
        /// ShowDocumentWindow handles ends there. Otherwise the live gadget is focused and panned
        /// to, and a successful document lookup stores the slot again. Failing that, the owner's
        /// registered command or RechainScripts(null, true) restores the view before the slot is
        /// stored again.
        /// </summary>
        private void GetBookmark(int _bookmarkId)
        {
            Bookmark bookmark = null;
            m_bookmarks.TryGetValue(_bookmarkId, out bookmark);

            if (bookmark == null || bookmark._gadget == null)
                return;

            DocumentBookmark dBookmark = bookmark.GetDocumentBookmark();
            if (dBookmark != null)
            {
                if (dBookmark.ShowDocumentWindow())
                    return;
            }

            // first try and just focus on the windows or gadget
            if (bookmark._gadget != null && !bookmark._gadget.Destroyed)
            {
                m_ide.WindowManager.SetFocus(bookmark._gadget, true, false, true);
                m_ide.WindowManager.PanToGadget(bookmark._gadget);

                // on the off chance it's a document look up the document properly
                if (TryDocumentBookmark(bookmark._gadget, bookmark))
                {
                    SetWindowBookmark(bookmark, _bookmarkId);
                    return;
                }
            }

            // if the bookmark has an owner, restore it through its registered type
            if (bookmark._owner != null)
            {
                string bookmarkType = "";
                if (m_types.TryGetValue(bookmark._owner.ToString(), out bookmarkType))
                {
                    Command.execute(bookmarkType, bookmark);
                }
            }
            else if (bookmark as DocumentBookmark != null)
            {
                (bookmark as DocumentBookmark).RechainScripts(null, true);
            }

            // Stored again so the slot's window mark follows the bookmark's gadget, or the active
            // window when the gadget is not a window.
            SetWindowBookmark(bookmark, _bookmarkId);
        }

        #endregion

        #endregion

        #region shortcut keys

        /// <summary>
        /// Each set_bookmark_n function sets slot n, the same number as its name, so set_bookmark_0
        /// uses slot 0.
        /// </summary>
        [Function("SetBookmark1", "set_bookmark_1", "Set bookmark 1")]
        public void SetBookmark1()
        {
            SetBookmark(1);
        }

        [Function("SetBookmark2", "set_bookmark_2", "Set bookmark 2")]
        public void SetBookmark2()
        {
            SetBookmark(2);
        }

        [Function("SetBookmark3", "set_bookmark_3", "Set bookmark 3")]
        public void SetBookmark3()
        {
            SetBookmark(3);
        }

        [Function("SetBookmark4", "set_bookmark_4", "Set bookmark 4")]
        public void SetBookmark4()
        {
            SetBookmark(4);
        }

        [Function("SetBookmark5", "set_bookmark_5", "Set bookmark 5")]
        public void SetBookmark5()
        {
            SetBookmark(5);
        }

        [Function("SetBookmark6", "set_bookmark_6", "Set bookmark 6")]
        public void SetBookmark6()
        {
            SetBookmark(6);
        }

        [Function("SetBookmark7", "set_bookmark_7", "Set bookmark 7")]
        public void SetBookmark7()
        {
            SetBookmark(7);
        }

        [Function("SetBookmark8", "set_bookmark_8", "Set bookmark 8")]
        public void SetBookmark8()
        {
            SetBookmark(8);
        }

        [Function("SetBookmark9", "set_bookmark_9", "Set bookmark 9")]
        public void SetBookmark9()
        {
            SetBookmark(9);
        }

        [Function("SetBookmark0", "set_bookmark_0", "Set bookmark 0")]
        public void SetBookmark0()
        {
            SetBookmark(0);
        }

        /// <summary>
        /// Each get_bookmark_n function jumps to slot n in the same way.
        /// </summary>
        [Function("GetBookmark1", "get_bookmark_1", "Get bookmark 1")]
        public void GetBookmark1()
        {
            GetBookmark(1);
        }

        [Function("GetBookmark2", "get_bookmark_2", "Get bookmark 2")]
        public void GetBookmark2()
        {
            GetBookmark(2);
        }

        [Function("GetBookmark3", "get_bookmark_3", "Get bookmark 3")]
        public void GetBookmark3()
        {
            GetBookmark(3);
        }

        [Function("GetBookmark4", "get_bookmark_4", "Get bookmark 4")]
        public void GetBookmark4()
        {
            GetBookmark(4);
        }

        [Function("GetBookmark5", "get_bookmark_5", "Get bookmark 5")]
        public void GetBookmark5()
        {
            GetBookmark(5);
        }

        [Function("GetBookmark6", "get_bookmark_6", "Get bookmark 6")]
        public void GetBookmark6()
        {
            GetBookmark(6);
        }

        [Function("GetBookmark7", "get_bookmark_7", "Get bookmark 7")]
        public void GetBookmark7()
        {
            GetBookmark(7);
        }

        [Function("GetBookmark8", "get_bookmark_8", "Get bookmark 8")]
        public void GetBookmark8()
        {
            GetBookmark(8);
        }

        [Function("GetBookmark9", "get_bookmark_9", "Get bookmark 9")]
        public void GetBookmark9()
        {
            GetBookmark(9);
        }

        [Function("GetBookmark0", "get_bookmark_0", "Get bookmark 0")]
        public void GetBookmark0()
        {
            GetBookmark(0);
        }

        #endregion

        #region dispose

        private bool disposed = false;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// This only records disposal; the instance stays in ms_instance and its slots are kept.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                disposed = true;
            }
        }

        ~BookmarkManager()
        {
            Dispose(false);
        }

        #endregion
    }
}
