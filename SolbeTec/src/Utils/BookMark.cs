/*
 * Declares contracts for bookmarks and search-replace: a manager that lists, updates and unsets
 * bookmarks per resource document and raises an event when they change, objects that can produce a
 * bookmark, and a driver that gives search-replace document lines, buffer scans and selection
 * cancelling. A callback carries a document's previous and new names.
 */
using System;
using System.Collections.Generic;
using SolbeTec.GUI;
using SolbeTec.Resources;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.Utils;

public delegate void DocumentPathUpdatedCallback(string _previousName, string _newName);

public interface IBookmarkManager
{
    void UnsetBookmark(Bookmark bookmark);
    List<DocumentBookmark> GetDocumentBookmarks(ResourceBase _doc);
    IReadOnlyList<Document2Bookmark> GetDocument2Bookmarks(ResourceBase _doc);
    void UpdateDocument2(ResourceBase doc, int startLine, int endLine, string text);
    event Action OnBookmarksChanged;
    void ApplyActiveBookmarks<T>(Window _window, Func<Bookmark, bool> _compare) where T : Bookmark;
}

public interface IBookmarkable
{
    Bookmark MakeBookmark();
}

public interface ISearchReplaceDriver
{
    string GetDocumentLines(SearchReplace.Result result);
    void SearchBuffer(SearchReplace.Result _fileResult, SearchReplace.SearchParams _p, SearchReplace.SearchResultHit _onHit);
    void CancelSelection(SearchReplace.Result result);
}
