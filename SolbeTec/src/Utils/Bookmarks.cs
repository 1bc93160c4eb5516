/*
 * Defines editor navigation bookmarks: a base Bookmark holding the gadget, window and owner, plus
 * kinds that point at a resource, at a line in a linked document, or at a cursor position inside a
 * chain of document windows. A resource assigned through Preprocess gets an OnDeleted handler that
 * unsets the bookmark through the static bookmarkManager, so that manager has to be set by the
 * time such a resource is deleted. DocumentBookmark captures the active tab, the cursor and the
 * parent document windows when it is constructed. RechainScripts later replays that chain from the
 * farthest ancestor inward, reusing or creating windows through MakeScriptWindow. It relinks those
 * windows, then opens the bookmarked tab and restores the cursor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.GUI.Gadgets.TextEditor;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.TextEditor;
using DocumentWindow = SolbeTec.GUI.Gadgets.Documents2.DocumentWindow;
using TextEditorPanel = SolbeTec.GUI.Gadgets.TextEditor.TextEditorPanel;

namespace SolbeTec.Utils;

public class Bookmark
{
    private GUIBase m_gadget;

    private Window m_owningWindow;

    private object m_owner;

    /// <summary>
    /// Supplies the WindowManager used for chain links, focus and panning; the DocumentBookmark
    /// constructors copy it in.
    /// </summary>
    public ModulePackage _ide;

    public Bookmark m_subBookmark;

    /// <summary>
    /// Shared by every bookmark; the delete handlers added in Preprocess call UnsetBookmark on it.
    /// </summary>
    public static IBookmarkManager bookmarkManager { get; set; }

    public int _id { get => m_id; set => m_id = value; }

    /// <summary>
    /// Starts at -1 and is carried over by the DocumentBookmark(Bookmark) constructor.
    /// </summary>
    private int m_id = -1;

    public GUIBase _gadget { get => m_gadget; set => m_gadget = value; }

    public Window _owningWindow { get => m_owningWindow; set => m_owningWindow = value; }

    public object _owner { get => m_owner; set => m_owner = value; }

    /// <summary>
    /// The base returns null and DocumentBookmark returns itself, so callers can pick out document
    /// bookmarks without a cast.
    /// </summary>
    public virtual DocumentBookmark GetDocumentBookmark()
    {
        return null;
    }

    public ResourceBase m_chainParentId;

    /// <summary>
    /// Subscribes to the resource's OnDeleted so the bookmark removes itself from bookmarkManager
    /// when the resource is deleted. Null is returned unchanged with no subscription.
    /// </summary>
    protected ResourceBase Preprocess(ResourceBase res)
    {
        if (res == null)
        {
            return res;
        }

        res.OnDeleted += delegate
        {
            bookmarkManager.UnsetBookmark(this);
        };
        return res;
    }

    // Return an icon or a type name which represents this bookmark
    public virtual string DisplayIcon
    {
        get
        {
            return null;
        }
    }

    // Return a modified version of the object's name to distinguish it in a modal window
    public virtual string GetDisplayTitle(string _title)
    {
        return null;
    }

    // Return the resource to show in the RHS object inspector
    public virtual ResourceBase InspectableResource
    {
        get
        {
            return null;
        }
    }
}

/// <summary>
/// A bookmark identified only by its resource: two instances are equal when their _resourceId
/// values compare equal with ==.
/// </summary>
public class ResourceBookmark : Bookmark, IEquatable<ResourceBookmark>
{
    private ResourceBase m_resourceId;

    public ResourceBase _resourceId
    {
        get
        {
            return m_resourceId;
        }
        set
        {
            // Routed through Preprocess, so deleting the resource unsets this bookmark.
            m_resourceId = Preprocess(value);
        }
    }

    public override ResourceBase InspectableResource => m_resourceId;

    public override bool Equals(object obj)
    {
        ResourceBookmark rhs;
        if ((rhs = obj as ResourceBookmark) == null)
        {
            return false;
        }
        return Equals(rhs);
    }

    public override int GetHashCode()
    {
        // The hash depends only on the resource, consistent with Equals, and expects _resourceId
        // to be set.
        return _resourceId.GetHashCode().GetHashCode();
    }

    public bool Equals(ResourceBookmark _rhs)
    {
        if (_rhs == null)
        {
            return false;
        }
        if (this == _rhs)
        {
            return true;
        }
        if (_resourceId == _rhs._resourceId)
        {
            return true;
        }
        return false;
    }
}

/// <summary>
/// Marks a line in a document reached through a DocumentLink. AdjustRange keeps the line in step
/// with edits at or above it.
/// </summary>
public sealed class Document2Bookmark : Bookmark
{
    public DocumentLink Link { get; }

    public int Line { get; private set; }

    public Document2Bookmark(DocumentLink documentLink, int line)
    {
        Link = documentLink;
        Line = line;
    }

    public override string GetDisplayTitle(string _title)
    {
        // Only event code and shader-owned documents get a suffix, e.g. title "obj_player" becomes
        // "obj_player - " plus the localised link name. Every other document returns null, as the
        // base does.
        if (Link.Resource is GMEvent || Link.Resource.Owner is GMShader)
        {
            string itemName = Language.GetString(Link.Name, Link.NameArguments);
            return string.Join(" - ", _title, itemName);
        }

        return null;
    }

    public void Display()
    {
        // Opens through the named command at the stored line, column 0.
        Command.execute("ce_open_document", Link.Resource, Line, 0);
    }

    public void AdjustRange(int startLine, int lineDelta)
    {
        if (startLine <= Line)
        {
            Line += lineDelta;
        }
    }

    public bool isSameDocument(Document2Bookmark other)
    {
        // Compares link paths only, so two bookmarks on different lines of one document match.
        return Link.Path == other.Link.Path;
    }
}

/// <summary>
/// Captures where a document was open: resource ids, shader stage, cursor, fullscreen state and the
/// parent document windows it was chained from.
/// </summary>
public class DocumentBookmark : Bookmark, IEquatable<DocumentBookmark>
{
    private ResourceBase m_docId;

    public bool _isShader;

    public bool _isVertexShader;

    public bool _isFragmentShader;

    public bool _isFullscreen;

    /// <summary>
    /// -1 means no cursor was captured; HasCursorPos checks both _line and _column.
    /// </summary>
    public int _line = -1;

    public int _column = -1;

    public ResourceBase m_resourceId;

    public ResourceBase m_subResourceId;

    /// <summary>
    /// Filled at construction with the nearest parent first, so the last entry is the farthest
    /// ancestor. RechainScripts replays the list in reverse.
    /// </summary>
    public List<DocumentBookmark> _chainedScripts = new List<DocumentBookmark>();

    public DocumentBookmark()
    {
    }

    public override DocumentBookmark GetDocumentBookmark()
    {
        return this;
    }

    /// <summary>
    /// Snapshots the window's active tab. A text editor panel supplies the cursor, a document tab
    /// supplies the resource ids, and the tab's document type gives the shader stage.
    /// </summary>
    public DocumentBookmark(ModulePackage _mide, DocumentWindow _docWin, bool _chained = false)
    {
        _ide = _mide;
        _gadget = _docWin;
        _owner = _docWin.Owner;
        TabItem activeTab = _docWin.GetActiveTabControl().ActiveTab;
        // A non-text tab leaves _line and _column at -1.
        if (activeTab?.TabPanel is TextEditorPanel textEditorPanel)
        {
            _line = textEditorPanel.DocumentView.CursorPos.Line;
            _column = textEditorPanel.DocumentView.CursorPos.Column;
        }

        if (activeTab is DocumentTabItem documentTabItem)
        {
            // These assignments go through the Preprocess setters, so each captured resource is
            // watched for deletion.
            _docId = documentTabItem.LookupResource;
            _resourceId = documentTabItem.AssociatedResource;
            _subResourceId = documentTabItem.SubResource;
            if (_docId is GMShader)
            {
                _isShader = true;
                _isVertexShader = ((documentTabItem != null) ? (documentTabItem.DocumentType == eDocumentType.VertexShader) : false);
                _isFragmentShader = ((documentTabItem != null) ? (documentTabItem.DocumentType == eDocumentType.FragmentShader) : false);
            }
        }

        // Chained bookmarks don't collect ancestors of their own, so only the outer bookmark holds
        // a chain and the recursion goes one level deep.
        if (!_chained)
        {
            GUIBase _chainFrom = _docWin;
            while (_chainFrom != null)
            {
                // Walks parent links until none is left. Parents that aren't document windows are
                // stepped over without being recorded.
                _chainFrom = _ide.WindowManager.GetChainLinkParent(_chainFrom);
                if (_chainFrom is DocumentWindow)
                {
                    _chainedScripts.Add(new DocumentBookmark(_ide, _chainFrom as DocumentWindow, _chained: true));
                }
            }
        }

        // Recorded so RechainScripts reopens the bookmark in a fullscreen editor.
        _isFullscreen = DocumentWindow.GetFullScreenEditors().Contains(_docWin);
    }

    /// <summary>
    /// Reveals the bookmark only in an editor view that is already open. It never creates a window,
    /// and returns false when no live view with a tab exists.
    /// </summary>
    public bool ShowDocumentWindow()
    {
        eDocumentType eDocumentType = eDocumentType.None;
        if (_isShader)
        {
            // A shader bookmark that isn't marked vertex is looked up as fragment.
            eDocumentType = ((!_isVertexShader) ? eDocumentType.FragmentShader : eDocumentType.VertexShader);
        }

        // GetDocument also looks through the hidden document windows
        var documentViews = TextEditorManager.GetDocumentViews(_docId, eDocumentType);
        TextEditorPanel textEditorPanel = null;
        if (documentViews != null)
        {
            foreach (var documentView in documentViews)
            {
                if (documentView.Viewer is TextEditorPanel textEditorPanel2)
                {
                    Window parentWindow = textEditorPanel2.GetParentWindow();
                    // The first view whose window is still live is kept, unless a later one sits
                    // in the active window; that one replaces it.
                    if (textEditorPanel == null || parentWindow == _ide.WindowManager.ActiveWindow) // favour this view if its the active window
                    {
                        if (parentWindow != null && !parentWindow.Closing && !parentWindow.Destroyed)
                        {
                            textEditorPanel = textEditorPanel2;
                        }
                    }
                }
            }

            if (textEditorPanel != null)
            {
                DocumentTabItem associatedTab = textEditorPanel.AssociatedTab;
                if (associatedTab != null)
                {
                    associatedTab.ActivateTab();
                    _ide.WindowManager.SetFocus(textEditorPanel);
                    // Pans to the panel's parent window when there is one, otherwise to the panel
                    // itself.
                    GUIBase panX = (GUIBase)textEditorPanel.GetParentWindow() ?? textEditorPanel;
                    _ide.WindowManager.PanToGadget(panX);
                    // The argument order is column, then line.
                    textEditorPanel.DocumentView.SetCursorToPosition(_column, _line);
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Climbs FocusParent links to the nearest DocumentWindow. At the top of the chain it returns
    /// the gadget itself if it is one, otherwise null.
    /// </summary>
    private DocumentWindow FindDocumentWindow(GUIBase _view)
    {
        if (_view.FocusParent == null)
        {
            return _view as DocumentWindow;
        }
        if (_view is DocumentWindow)
        {
            return _view as DocumentWindow;
        }
        return FindDocumentWindow(_view.FocusParent);
    }

    /// <summary>
    /// With no chain start it searches open views of the resource for a live window, allowed to be
    /// fullscreen only when permitted, and may create a fullscreen editor as a last resort. With a
    /// chain start it searches depth-first through windows linked from it, matching the active
    /// tab's resource. Nested calls never allow fullscreen windows and never create one.
    /// </summary>
    private DocumentWindow FindWindow(GUIBase _chainFrom, ResourceBase _res, bool _bAllowFullscreenWindow)
    {
        if (_chainFrom == null)
        {
            eDocumentType eDocumentType = eDocumentType.None;
            if (_isShader)
            {
                eDocumentType = ((!_isVertexShader) ? eDocumentType.FragmentShader : eDocumentType.VertexShader);
            }

            // GetDocument also looks through the hidden document windows
            var documentViews = TextEditorManager.GetDocumentViews(_res, eDocumentType);
            if (documentViews != null)
            {
                foreach (var documentView in documentViews)
                {
                    DocumentWindow documentWindow = FindDocumentWindow(documentView.Viewer as GUIBase);
                    if (documentWindow != null && !documentWindow.Closing && !documentWindow.Destroyed && (_bAllowFullscreenWindow || !documentWindow.IsFullscreen()))
                    {
                        return documentWindow;
                    }
                }
            }

            if (_bAllowFullscreenWindow)
            {
                return DocumentWindow.FindOrCreateEditorWindow(out var _, _ide.WindowManager.CurrentWorkspace, _isShader, _bIsFullscreen: true);
            }

            return null;
        }

        foreach (GUIBase chainLink in _ide.WindowManager.GetChainLinksFrom(_chainFrom))
        {
            if (chainLink is DocumentWindow documentWindow2)
            {
                DocumentTabItem documentTabItem = documentWindow2.GetActiveTabControl().ActiveTab as DocumentTabItem;
                if (documentTabItem != null && _res == documentTabItem.LookupResource)
                {
                    return documentWindow2;
                }

                DocumentWindow documentWindow3 = FindWindow(documentWindow2, _res, _bAllowFullscreenWindow: false);
                if (documentWindow3 != null)
                {
                    return documentWindow3;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Picks a window for one bookmark in this order: the window already holding its tab, a window
    /// from FindWindow, or a new DocumentWindow sized to the workspace tab panel. It then finds or
    /// opens a tab for the resource type, links the window after _chainFrom, activates and focuses
    /// the tab, and restores the cursor. It returns null when no tab is found or opened, and then
    /// adds no chain link.
    /// </summary>
    private DocumentWindow MakeScriptWindow(GUIBase _chainFrom, DocumentBookmark _bookmark, bool _bAllowFullscreenWindow)
    {
        DocumentWindow documentWindow = null;
        // A global tab lookup comes first, so an already-open document is reused wherever it is.
        TabItem documentTabItem = DocumentTabItem.FindDocumentTab(_bookmark._docId, eDocumentType.None, false);
        if (documentTabItem != null)
        {
            documentWindow = documentTabItem.GetParentWindow() as DocumentWindow;
        }

        if (documentWindow == null)
        {
            documentWindow = FindWindow(_chainFrom, _bookmark._docId, _bAllowFullscreenWindow);
        }

        if (documentWindow == null)
        {
            GUIBase focus = _ide.WindowManager.CurrentWorkspace.TabPanel;
            rect windowActiveArea = focus?.AbsoluteContentRect;
            // A window created with no chain start becomes a new chain root; otherwise it is
            // linked below _chainFrom once a tab exists.
            documentWindow = new DocumentWindow(eWindowFlags.Default, windowActiveArea, _chainFrom == null);
            if (_chainFrom == null)
            {
                _ide.WindowManager.AddChainRoot(documentWindow);
            }
        }

        if (documentTabItem == null)
        {
            // Branches on the exact runtime type, so a resource of any other type gets no tab and
            // the method returns null.
            if (_bookmark._resourceId.GetType() == typeof(GMScript))
            {
                documentTabItem = documentWindow.FindDocumentTab(_bookmark._docId, eDocumentType.None, -1);
                if (documentTabItem == null)
                {
                    documentTabItem = documentWindow.AddScriptTab((GMScript)_bookmark._resourceId);
                }
            }
            else if (_bookmark._resourceId.GetType() == typeof(GMShader))
            {
                // A shader bookmark with neither stage flag opens the shader tabs but selects
                // none, so the method returns null.
                if (_isVertexShader)
                {
                    documentTabItem = documentWindow.FindDocumentTab(_bookmark._docId, eDocumentType.VertexShader);
                }
                else if (_isFragmentShader)
                {
                    documentTabItem = documentWindow.FindDocumentTab(_bookmark._docId, eDocumentType.FragmentShader);
                }

                if (documentTabItem == null)
                {
                    var array = documentWindow.AddShaderTabs((GMShader)_bookmark._resourceId, -1, _isVertexShader, _isFragmentShader);
                    if (_isVertexShader)
                    {
                        // As used here, the AddShaderTabs result holds the vertex tab at index 0
                        // and the fragment tab at index 1.
                        documentTabItem = array[0];
                    }
                    else if (_isFragmentShader)
                    {
                        documentTabItem = array[1];
                    }
                }
            }
            else if (_bookmark._resourceId.GetType() == typeof(GMObject))
            {
                documentTabItem = documentWindow.FindDocumentTab(_bookmark._docId, eDocumentType.None, -1);
                if (documentTabItem == null)
                {
                    // Looks up the event matching the stored sub-resource; its code path must be
                    // non-empty for a tab to open.
                    GMEvent gMEvent = ((GMObject)_bookmark._resourceId).eventList.Find((GMEvent _event) => _event == _bookmark._subResourceId);
                    if (gMEvent != null)
                    {
                        string fullCodePath = gMEvent.GetFullCodePath();
                        if (!string.IsNullOrEmpty(fullCodePath))
                        {
                            documentTabItem = documentWindow.OpenDocumentTab(_bookmark._resourceId, _bookmark._subResourceId, fullCodePath);
                        }
                    }
                }
            }
            else if (_bookmark._resourceId.GetType() == typeof(GMTimeline))
            {
                documentTabItem = documentWindow.FindDocumentTab(_bookmark._docId, eDocumentType.None, -1);
                if (documentTabItem == null)
                {
                    // For timelines the sub-resource is a moment, and the tab opens on that
                    // moment's event code.
                    GMMoment gMMoment = (GMMoment)_bookmark._subResourceId;
                    string fullCodePath2 = gMMoment.evnt.GetFullCodePath();
                    if (!string.IsNullOrEmpty(fullCodePath2))
                    {
                        documentTabItem = documentWindow.OpenDocumentTab(_bookmark._resourceId, gMMoment.evnt, fullCodePath2);
                    }
                }
            }
            else if (_bookmark._resourceId.GetType() == typeof(GMRoom))
            {
                documentTabItem = documentWindow.FindDocumentTab(_bookmark._docId, eDocumentType.None, -1);
                if (documentTabItem == null)
                {
                    string text = null;
                    // An instance sub-resource opens that instance's creation code, otherwise the
                    // room's own; both are resolved under ${project_dir}.
                    text = ((_bookmark._subResourceId != null) ? ((GMRInstance)_bookmark._subResourceId)?.GetFullCreationCodePath("${project_dir}") : ((GMRoom)_bookmark._resourceId)?.GetFullCreationCodePath("${project_dir}"));
                    if (!string.IsNullOrEmpty(text))
                    {
                        documentTabItem = documentWindow.OpenDocumentTab(_bookmark._resourceId, _bookmark._subResourceId, text);
                    }
                }
            }
            else if (_bookmark._resourceId.GetType() == typeof(GMNotes))
            {
                documentTabItem = documentWindow.FindDocumentTab(_bookmark._docId, eDocumentType.Note);
                if (documentTabItem == null)
                {
                    documentTabItem = documentWindow.AddNotesTab((GMNotes)_bookmark._resourceId);
                }
            }
        }

        if (documentTabItem == null)
        {
            return null;
        }

        // Linking happens only after a tab exists, so a failed lookup adds no chain link.
        if (_chainFrom != null)
        {
            _ide.WindowManager.AddChainLink(_chainFrom, documentWindow);
        }

        // Activates the tab in whichever column's tab control holds it. The break ends only the
        // inner loop, so the remaining columns are still scanned.
        for (int i = 0; i < documentWindow.ColumnCount; i++)
        {
            TabControl tabControl = documentWindow.GetTabControl(i);
            for (int j = 0; j < tabControl.TabCount; j++)
            {
                if (documentTabItem == tabControl.GetTab(j))
                {
                    tabControl.ActivateTab(documentTabItem);
                    break;
                }
            }
        }

        _ide.WindowManager.SetFocus(documentTabItem.TabPanel);
        _ide.WindowManager.PanToGadget(documentWindow);
        TextEditorPanel textEditorPanel = documentTabItem.TabPanel as TextEditorPanel;
        if (textEditorPanel == null)
        {
            return documentWindow;
        }

        textEditorPanel.DocumentView.GetDocument();
        // The cursor is set only if one was captured; non-text tabs return the window earlier,
        // after focus and panning.
        if (HasCursorPos)
        {
            textEditorPanel.DocumentView.SetCursorToPosition(_column, _line);
        }

        return documentWindow;
    }

    /// <summary>
    /// Rebuilds the captured chain from the farthest ancestor toward this bookmark, each call
    /// returning the window the next one links from, and opens this bookmark last. Example: with
    /// three chained entries and no _chainFrom, indexes 2, 1 and 0 are rebuilt; with a _chainFrom,
    /// only 1 and 0 are, and the farthest ancestor is skipped. A null result partway through makes
    /// the next window a new chain root.
    /// </summary>
    public GUIBase RechainScripts(GUIBase _chainFrom, bool _bAllowFullscreen = true)
    {
        int lastChainIndex = 2;
        if (_chainFrom == null)
        {
            lastChainIndex = 1;
        }

        // Fullscreen is used if the bookmark was captured that way, or for a lone bookmark with no
        // chain and no start when allowed. The same flag goes to every window in the chain.
        bool useFullscreen = _isFullscreen || (_chainFrom == null && _chainedScripts.Count == 0 && _bAllowFullscreen);
        for (int chainIndex = _chainedScripts.Count - lastChainIndex; chainIndex >= 0; chainIndex--)
        {
            _chainFrom = MakeScriptWindow(_chainFrom, _chainedScripts[chainIndex], useFullscreen);
        }

        DocumentWindow documentWindow = MakeScriptWindow(_chainFrom, this, useFullscreen);
        if (documentWindow == null)
        {
            return null;
        }

        return documentWindow;
    }

    /// <summary>
    /// Copies identity and context from a plain bookmark. The document fields keep their defaults,
    /// so there is no resource and no cursor.
    /// </summary>
    public DocumentBookmark(Bookmark _bookmark)
    {
        _id = _bookmark._id;
        _gadget = _bookmark._gadget;
        _owner = _bookmark._owner;
        _ide = _bookmark._ide;
    }

    /// <summary>
    /// All three resource properties go through Preprocess, so deleting any of them unsets the
    /// bookmark.
    /// </summary>
    public ResourceBase _docId
    {
        get => m_docId;
        set
        {
            m_docId = Preprocess(value);
        }
    }

    public ResourceBase _resourceId
    {
        get
        {
            return m_resourceId;
        }
        set
        {
            m_resourceId = Preprocess(value);
        }
    }

    public ResourceBase _subResourceId
    {
        get
        {
            return m_subResourceId;
        }
        set
        {
            m_subResourceId = Preprocess(value);
        }
    }

    public override ResourceBase InspectableResource => m_resourceId;

    public bool HasCursorPos
    {
        get
        {
            if (_line >= 0)
            {
                return _column >= 0;
            }

            return false;
        }
    }

    public override bool Equals(object obj)
    {
        DocumentBookmark rhs;
        if ((rhs = obj as DocumentBookmark) == null)
        {
            return false;
        }
        return Equals(rhs);
    }

    /// <summary>
    /// XOR of the fields compared by isSameWindow and Equals, with null resources contributing 0.
    /// Chained entries count only by their number.
    /// </summary>
    public override int GetHashCode()
    {
        return (_line.GetHashCode() ^ _column.GetHashCode() ^ (_docId?.GetHashCode() ?? 0) ^ _isShader.GetHashCode() ^ _isVertexShader.GetHashCode() ^ _isFragmentShader.GetHashCode() ^ _isFullscreen.GetHashCode() ^ _chainedScripts.Count.GetHashCode() ^ (_resourceId?.GetHashCode() ?? 0) ^ (_subResourceId?.GetHashCode() ?? 0)).GetHashCode();
    }

    /// <summary>
    /// Equal when the window identity, the cursor and each chained bookmark match pairwise.
    /// isSameWindow has already checked that the chain lengths agree, so indexing _rhs's list stays
    /// in range, and a null _rhs fails there.
    /// </summary>
    public bool Equals(DocumentBookmark _rhs)
    {
        if (!isSameWindow(_rhs))
        {
            return false;
        }
        if (_line != _rhs._line || _column != _rhs._column)
        {
            return false;
        }
        int chainIndex = _chainedScripts.Count - 1;
        while (chainIndex >= 0)
        {
            if (!_chainedScripts[chainIndex].Equals(_rhs._chainedScripts[chainIndex]))
            {
                return false;
            }

            chainIndex--;
        }

        return true;
    }

    /// <summary>
    /// Compares where the bookmark opens: resources, shader flags, fullscreen state and chain
    /// length. Cursor position and the contents of chained entries are not compared.
    /// </summary>
    public bool isSameWindow(DocumentBookmark _rhs)
    {
        if (_rhs == null)
        {
            return false;
        }
        if (this == _rhs)
        {
            return true;
        }
        if (_docId != _rhs._docId || _isShader != _rhs._isShader || _isVertexShader != _rhs._isVertexShader || _isFragmentShader != _rhs._isFragmentShader || _isFullscreen != _rhs._isFullscreen || _resourceId != _rhs._resourceId || _subResourceId != _rhs._subResourceId || _chainedScripts.Count != _rhs._chainedScripts.Count)
        {
            return false;
        }
        return true;
    }
}
