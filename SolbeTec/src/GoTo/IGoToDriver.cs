/*
 * Disposable search source: FindResults yields GoToResult items for a query string,
 * GetSearchResultGadget builds a gadget for each result, and UserSelectedResult receives the
 * chosen one.
 */
using System;
using System.Collections.Generic;

namespace SolbeTec.GoTo
{
    public interface IGoToDriver : IDisposable
    {
        string DriverName { get; }
        string DriverDescription { get; }
        void OnNewSearch();
        IEnumerable<GoToResult> FindResults(string _query);
        GUI.GUIBase GetSearchResultGadget(GoToResult _result);
        void UserSelectedResult(GoToResult _searchResult);
    }
}
