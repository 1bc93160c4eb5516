/*
 * Builds the header strip above a dope sheet's track list from a named layout and wires its
 * controls to bulk track operations and a track search. The lock, visibility and collapse buttons
 * act on every track of the SequenceDopeSheet passed in. The search field runs SearchTracks on
 * that dope sheet after a typing delay, and the class keeps the matches, a current index and the
 * last search string as shared state. UpdateSearch refills the matches, UpdateSearchResults
 * redraws the navigation counter and buttons, and SearchGoToNextResult steps through the matches
 * with wrap-around, expanding, selecting and scrolling to each one. When the dope sheet reports
 * changed tracks, the current search is forced to run again so the matches follow the new track
 * list.
 */
using System.Collections.Generic;
using System.Linq;

using Core.CoreOS.Input;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins;

namespace SolbeTec.GUI.Gadgets.Sequences;

/// <summary>
/// All child controls come from the "SequenceTrackPanelHeader" layout. A control that lookup does
/// not find stays null, and its feature is skipped wherever a null check guards it.
/// </summary>
internal class SequenceTrackPanelHeader : ScrollPanel, IGadget
{
    /// <summary>
    /// The string of the last search that actually ran; null until the first search.
    /// </summary>
    public string SearchString
    {
        get { return m_searchString; }
    }

    //========================================================================================================================
    public SequenceTrackPanelHeader(IProvideIDE _owner, SequenceDopeSheet _dopeSheet)
    {
        Owner = _owner;
        WindowInterface = _owner.Package.WindowManager;
        m_dopesheet = _dopeSheet;

        // Every later change to the dope sheet's tracks reruns the current search with _force set,
        // so the stored matches are rebuilt against the new tracks.
        m_dopesheet.OnTracksUpdated.DoEveryTime(DopeSheet_OnTracksUpdated);

        Init();
    }
    
    //========================================================================================================================
    private void Init()
    {
        // The layout must be added before any FindGadget lookup below, since those lookups search
        // the children it creates.
        LayoutID lid = LayoutManager.RetrieveLayoutID("SequenceTrackPanelHeader");
        AddLayout(LayoutManager.RetrieveLayout(lid), null);

        // SetScrollBarOffset writes to this grid without checking it, so the layout is expected to
        // contain it.
        m_parentGrid = FindGadget<Grid>("track_panel_header", true);

        //Force this gadget to always start at offset 0x0
        Left = GUIMeasurement.NativePixels(0.0f);

        // Handlers below are attached only to the controls that were found.
        m_btnCollapseAll = FindGadget<Button>("btn_track_collapse_all", true);
        m_btnIsolate = FindGadget<Button>("btn_track_isolate", true);
        m_btnLock = FindGadget<Button>("btn_track_lock", true);
        m_btnEvent = FindGadget<Button>("btn_track_event", true);
        m_btnVisible = FindGadget<Button>("btn_track_visible", true);
        m_btnSearch = FindGadget<Button>("btn_track_search", true);
        m_btnSearchNext = FindGadget<Button>("search_nav_next", true);
        m_btnSearchPrev = FindGadget<Button>("search_nav_prev", true);
        m_searchNavCounter = FindGadget<Label>("search_nav_counter", true);
        m_searchNavContainer = FindGadget<GUIBase>("search_nav_container", true);
        m_textSearch = FindGadget<TextBox>("track_search_field", true);
        m_labelHeader = FindGadget<Label>("track_panel_header_label", true);

        if(m_btnLock != null)
            m_btnLock.OnButtonClick.DoEveryTime(OnButtonLockClicked);

        if(m_btnVisible != null)
            m_btnVisible.OnButtonClick.DoEveryTime(OnButtonVisibleClicked);

        if(m_btnCollapseAll != null)
            m_btnCollapseAll.OnButtonClick.DoEveryTime(OnButtonCollapseAllClicked);

        if(m_btnSearchNext != null)
            m_btnSearchNext.OnButtonClick.DoEveryTime(OnButtonSearchNavNextClicked);
        if(m_btnSearchPrev != null)
            m_btnSearchPrev.OnButtonClick.DoEveryTime(OnButtonSearchNavPrevClicked);

        if(m_textSearch != null)
        {
            // Enter steps to the next match without rerunning the search.
            m_textSearch.OnKeyUp.DoEveryTime(OnTextSearchKeyPressed);
            // DelayTime governs OnDelayedTextChanged, whose handler runs a non-forced search, so
            // text that equals the last search does no work.
            m_textSearch.DelayTime = 250.0f;
            m_textSearch.OnDelayedTextChanged.DoEveryTime(delegate(string _value)
            {
                UpdateSearch(_value, false);
            });
        }

        // Runs before any search, so the navigation starts deactivated with the counter hidden,
        // and the collapse button gets the style for the hierarchy's current state.
        UpdateSearchResults();
        UpdateCollapseAllButton();
    }

    //========================================================================================================================
    private void OnButtonLockClicked()
    {
        // Locks every track if at least one is unlocked, otherwise unlocks every track. With
        // tracks unlocked, locked, locked, all three become locked, and a second click unlocks
        // them all. With no tracks nothing changes.
        bool lock_toggle = Enumerable.Any(m_dopesheet.Items, delegate(IDopeSheetModel i) { return i.IsLocked == false; });
        foreach(IDopeSheetModel track in m_dopesheet.Items)
            track.IsLocked = lock_toggle;
    }

    //========================================================================================================================
    private void OnButtonVisibleClicked()
    {
        // Shows every track if any is hidden, otherwise hides every track. One hidden track out of
        // three makes all three visible, and the next click hides all three.
        bool visible_toggle = Enumerable.Any(m_dopesheet.Items, delegate(IDopeSheetModel i) { return i.IsHidden == true; });
        foreach(IDopeSheetModel track in m_dopesheet.Items)
            track.IsHidden = !visible_toggle;
    }

    //========================================================================================================================
    private void OnButtonCollapseAllClicked()
    {
        // The style is refreshed right after the toggle so it matches whether any node is now
        // expanded.
        m_dopesheet.Hierarchy.ToggleExpandCollapseAll();
        UpdateCollapseAllButton();
    }

    //========================================================================================================================
    private void UpdateCollapseAllButton()
    {
        if (m_btnCollapseAll == null)
            return;

        // Any expanded node selects the collapse-all style; only a hierarchy with no expanded
        // nodes gets the expand-all style.
        if (m_dopesheet.Hierarchy.HasExpandedNodes() == true)
            m_btnCollapseAll.StyleName = "dopesheet_btn_track_collapse_all";
        else
            m_btnCollapseAll.StyleName = "dopesheet_btn_track_expand_all";
    }

    //========================================================================================================================
    public void UpdateSearch(string _searchStr, bool _force)
    {
        // A repeated string is ignored unless forced. Delayed text events with unchanged text
        // therefore cost nothing, while track updates pass _force to search the new tracks.
        if (m_searchString == _searchStr && _force == false)
            return;
        
        // The list is created by the first search that runs and reused afterwards.
        if (m_searchResults == null)
            m_searchResults = new List<IDopeSheetModel>();
        
        m_searchString = _searchStr;
        m_searchResults.Clear();
        // Resetting to 0 before filling makes the jump with increment 0 below land on the first
        // match, and the counter then reads 1 of N.
        m_searchResultIndex = 0;
        // SearchTracks fills the cleared list. UpdateSearchResults redraws the counter from it
        // before the jump selects a track.
        m_dopesheet.SearchTracks(m_searchString, ref m_searchResults);
        UpdateSearchResults();

        SearchGoToNextResult(0);
    }

    //========================================================================================================================
    private void OnButtonSearchClicked()
    {
        // Forces a search with the field's current text, even when it equals the last search
        // string.
        UpdateSearch(m_textSearch.Text, true);
    }

    //========================================================================================================================
    private void OnButtonSearchNavNextClicked()
    {
        SearchGoToNextResult(1);
    }

    //========================================================================================================================
    private void OnButtonSearchNavPrevClicked()
    {
        SearchGoToNextResult(-1);
    }

    //========================================================================================================================
    private void OnTextSearchKeyPressed(Key _key, Scancode _scancode)
    {
        if (_key == Key.Enter)
            SearchGoToNextResult(1);
    }

    //========================================================================================================================
    private void DopeSheet_OnTracksUpdated(IList<IDopeSheetModel> _items)
    {
        // The same string can match different tracks after an update, so the search is forced.
        UpdateSearch(m_searchString, true);
    }

    //========================================================================================================================
    private void SearchGoToNextResult(int _increment)
    {
        // With no search run yet or no matches there is nothing to select, and the counter keeps
        // what UpdateSearchResults set.
        if (m_searchResults == null || m_searchResults.Count == 0)
            return;

        //New track index, taking into account wrapping
        m_searchResultIndex += _increment;
        // Wraps at both ends. With 3 matches, index 2 plus 1 gives 3 and becomes 0, and index 0
        // minus 1 gives -1 and becomes 2. An increment of 0 keeps the current index.
        if (m_searchResultIndex >= m_searchResults.Count && _increment > 0)
            m_searchResultIndex = 0;
        else if (m_searchResultIndex < 0 && _increment < 0)
            m_searchResultIndex = m_searchResults.Count - 1;

        IDopeSheetModel dope = m_searchResults[m_searchResultIndex];
        m_dopesheet.Hierarchy.ExpandTrack(dope, true);
        m_dopesheet.Tracks.SelectTrack(dope, false, false);
        m_dopesheet.Hierarchy.ScrollToTrack(dope);

        // The counter is 1-based: index 0 of 5 matches is passed as the arguments "1" and "5".
        m_searchNavCounter.LocalisationArguments = new string[] { (m_searchResultIndex + 1).ToString(), m_searchResults.Count.ToString() };
    }

    //========================================================================================================================
    private void UpdateSearchResults()
    {
        // All four navigation gadgets are needed; if any one is missing, the navigation is never
        // updated.
        if (m_searchNavContainer == null || m_searchNavCounter == null || m_btnSearchNext == null || m_btnSearchPrev == null)
            return;

        //No results from search; deactivate the navigation
        if (m_searchResults == null || m_searchResults.Count == 0)
        {
            m_btnSearchNext.Deactivated = true;
            m_btnSearchPrev.Deactivated = true;

            // A null or empty search string hides the counter entirely. A non-empty search with no
            // matches shows the no-results caption instead.
            if (string.IsNullOrEmpty(m_searchString))
            {
                m_searchNavCounter.RequestDisabled = true;
                return;
            }

            m_searchNavCounter.RequestDisabled = false;
            m_searchNavCounter.LocalisationCaption = "SequenceDopeSheet_SearchResultsNone";
        }
        //Results found; show the counter and activate the navigation
        else
        {
            m_searchNavCounter.RequestDisabled = false;
            m_searchNavCounter.LocalisationCaption = "SequenceDopeSheet_SearchResults";
            // Uses the same 1-based form as SearchGoToNextResult, so a fresh search reads 1 of N.
            m_searchNavCounter.LocalisationArguments = new string[] { (m_searchResultIndex + 1).ToString(), m_searchResults.Count.ToString() };
            m_btnSearchNext.Deactivated = false;
            m_btnSearchNext.RequireRender = true;
            m_btnSearchPrev.Deactivated = false;
            m_btnSearchPrev.RequireRender = true;
        }
    }

    //========================================================================================================================
    //Toggles the buttons on and off
    public void SetEnabled(bool _enabled)
    {
        // Only the header's own controls follow _enabled. The search navigation buttons and the
        // counter are left to UpdateSearchResults.
        if (m_btnCollapseAll != null)
            m_btnCollapseAll.Deactivated = !_enabled;

        if (m_btnIsolate != null)
            m_btnIsolate.Deactivated = !_enabled;

        if (m_btnLock != null)
            m_btnLock.Deactivated = !_enabled;

        if (m_btnEvent != null)
            m_btnEvent.Deactivated = !_enabled;

        if (m_btnVisible != null)
            m_btnVisible.Deactivated = !_enabled;

        if (m_btnSearch != null)
            m_btnSearch.Deactivated = !_enabled;
            
        if (m_textSearch != null)
            m_textSearch.Deactivated = !_enabled;

        if (m_labelHeader != null)
            m_labelHeader.Deactivated = !_enabled;
        
    }

    //========================================================================================================================
    public void SetScrollBarOffset(float _offset)
    {
        // The grid's right edge becomes the negated offset in pixels; an offset of 12 gives a
        // Right of -12 pixels.
        GUIMeasurement m = new GUIMeasurement(-_offset, eGUIMeasurementMode.Pixel);
        m_parentGrid.Right = m;
    }

    //========================================================================================================================
    public void Load(System.Xml.XmlElement _node)
    {
        // Load, AddLayout and Save pass this gadget to LayoutManager's generic routines. It is
        // typed as SequenceTrackPanelHeader for loading and layout, and as GUIBase for saving.
        LayoutManager.BasicLoad<SequenceTrackPanelHeader>(this, _node);
    }

    public void AddLayout(System.Xml.XmlElement _node, LayoutInstanceID _layout)
    {
        LayoutManager.BasicAddLayout<SequenceTrackPanelHeader>(this, _node, _layout, true);
    }

    public System.Xml.XmlElement Save(System.Xml.XmlElement _parentNode, System.Xml.XmlDocument _document)
    {
        return LayoutManager.BasicSave((GUIBase)this, _parentNode, _document);
    }

    //========================================================================================================================
    public readonly IWindowInterface WindowInterface;

    private SequenceDopeSheet m_dopesheet;
    private Grid m_parentGrid;
    private Button m_btnCollapseAll;
    private Button m_btnIsolate;
    private Button m_btnLock;
    private Button m_btnEvent;
    private Button m_btnVisible;
    private Button m_btnSearch;
    private Button m_btnSearchNext;
    private Button m_btnSearchPrev;
    private Label m_searchNavCounter;
    private TextBox m_textSearch;
    private GUIBase m_searchNavContainer;
    private Label m_labelHeader;
    /// <summary>
    /// Matches from the last search that ran, in the order SearchTracks produced them; null until
    /// then.
    /// </summary>
    private IList<IDopeSheetModel> m_searchResults = null;
    /// <summary>
    /// 0-based position of the current match in m_searchResults; the counter shows it plus one.
    /// </summary>
    private int m_searchResultIndex = 0;
    private string m_searchString = null;
}
