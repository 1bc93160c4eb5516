/*
 * Builds the header strip above a dope sheet's track list from the "SequenceTrackPanelHeader"
 * layout. Its buttons and search box act on the dope sheet's items as a whole. The lock and
 * visibility buttons flip every item at once, and the collapse button toggles the hierarchy and
 * then restyles itself to match. Search text goes to SequenceDopeSheet.SearchTracks, and the
 * results are kept as a list plus a current index. The next and previous buttons and the Enter key
 * step through that list, wrapping at either end, and each step expands, selects and scrolls to
 * the matched track. Whenever the dope sheet reports updated tracks, the last search is rerun
 * against the new track list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Core.CoreOS.Input;
using SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet;
using SolbeTec.GUI.Layout;
using SolbeTec.Plugins;

namespace SolbeTec.GUI.Gadgets.Sequences
{
	internal class SequenceTrackPanelHeader : ScrollPanel, IGadget
	{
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
		/// Filled by SearchTracks through a ref argument, so the dope sheet may hand back a
		/// different list. It stays null until the first search creates it.
		/// </summary>
		private IList<IDopeSheetModel> m_searchResults;
		/// <summary>
		/// Zero-based position in m_searchResults; the nav counter shows this value plus one.
		/// </summary>
		private int m_searchResultIndex;
		/// <summary>
		/// The last string searched, null before the first search. UpdateSearch compares against it
		/// to skip repeat searches.
		/// </summary>
		private string m_searchString;
		public string SearchString => m_searchString;

		public SequenceTrackPanelHeader(IProvideIDE _owner, SequenceDopeSheet _dopeSheet)
		{
			Owner = _owner;
			WindowInterface = _owner.Package.WindowManager;
			m_dopesheet = _dopeSheet;

			// Keeps the search results in step with the tracks by rerunning the current search
			// whenever the tracks change.
			m_dopesheet.OnTracksUpdated.DoEveryTime(DopeSheet_OnTracksUpdated);

			Init();
		}

		private void Init()
		{
			LayoutID layout_id = LayoutManager.RetrieveLayoutID("SequenceTrackPanelHeader");
			AddLayout(LayoutManager.RetrieveLayout(layout_id), null);
			
			// Any lookup may return null when the layout lacks that name, which is why the wiring
			// below checks each gadget before subscribing.
			m_parentGrid = this.FindGadget<Grid>("track_panel_header", true);
			Left = new GUIAlignmentInput(0f, eGUIAlignmentMode.Pixel, false);

			m_btnCollapseAll = this.FindGadget<Button>("btn_track_collapse_all", true);
			m_btnIsolate = this.FindGadget<Button>("btn_track_isolate", true);
			m_btnLock = this.FindGadget<Button>("btn_track_lock", true);
			m_btnEvent = this.FindGadget<Button>("btn_track_event", true);
			m_btnVisible = this.FindGadget<Button>("btn_track_visible", true);
			m_btnSearch = this.FindGadget<Button>("btn_track_search", true);
			m_btnSearchNext = this.FindGadget<Button>("search_nav_next", true);
			m_btnSearchPrev = this.FindGadget<Button>("search_nav_prev", true);
			m_searchNavCounter = this.FindGadget<Label>("search_nav_counter", true);
			m_searchNavContainer = this.FindGadget<GUIBase>("search_nav_container", true);
			
			m_textSearch = this.FindGadget<TextBox>("track_search_field", true);
			m_labelHeader = this.FindGadget<Label>("track_panel_header_label", true);
			
			if (m_btnLock != null) 
				m_btnLock.OnButtonClick.DoEveryTime(OnButtonLockClicked);

			if (m_btnVisible != null) 
				m_btnVisible.OnButtonClick.DoEveryTime(OnButtonVisibleClicked);

			if (m_btnCollapseAll != null) 
				m_btnCollapseAll.OnButtonClick.DoEveryTime(OnButtonCollapseAllClicked);

			if (m_btnSearchNext != null) 
				m_btnSearchNext.OnButtonClick.DoEveryTime(OnButtonSearchNavNextClicked);
			if (m_btnSearchPrev != null) 
				m_btnSearchPrev.OnButtonClick.DoEveryTime(OnButtonSearchNavPrevClicked);

			if (m_textSearch != null)
			{
				// Enter steps to the next result rather than starting a new search.
				m_textSearch.OnKeyUp.DoEveryTime(OnTextSearchKeyPressed);

				// A search runs only after the text has stopped changing for the DelayTime of 250.
				// It passes _force false, so an unchanged string is not searched again.
				m_textSearch.DelayTime = 250f;
				m_textSearch.OnDelayedTextChanged.DoEveryTime((string _value) =>
				{
					UpdateSearch(_value, false);
				});
			}

			// Puts the nav controls into their empty state, because there is no search string yet,
			// and styles the collapse button from the hierarchy's current expansion.
			UpdateSearchResults();
			UpdateCollapseAllButton();
		}

		private void OnButtonLockClicked()
		{
			// If any item is unlocked, every item gets locked; only when all are already locked
			// does the click unlock them. E.g. three items with one unlocked become all locked,
			// and a second click unlocks all three.
			bool show_index = m_dopesheet.Items.Any(i => !i.IsLocked);
			foreach (IDopeSheetModel item in m_dopesheet.Items)
			{
				item.IsLocked = show_index;
			}
		}

		private void OnButtonVisibleClicked()
		{
			// Mirrors the lock logic: if any item is hidden the click shows everything, otherwise
			// it hides everything.
			bool all_hidden = m_dopesheet.Items.Any(i => i.IsHidden);
			foreach (IDopeSheetModel item in m_dopesheet.Items)
			{
				item.IsHidden = !all_hidden;
			}
		}

		private void OnButtonCollapseAllClicked()
		{
			m_dopesheet.Hierarchy.ToggleExpandCollapseAll();

			UpdateCollapseAllButton();
		}

		private void UpdateCollapseAllButton()
		{
			if (m_btnCollapseAll == null)
				return;
			
			// The icon offers the opposite action: collapse while any node is expanded, expand
			// otherwise.
			if (m_dopesheet.Hierarchy.HasExpandedNodes())
				m_btnCollapseAll.StyleName = "dopesheet_btn_track_collapse_all";
			else
				m_btnCollapseAll.StyleName = "dopesheet_btn_track_expand_all";
		}
		
		/// <summary>
		/// Reruns the search unless the string is unchanged and _force is false. The results are
		/// rebuilt from scratch, the index is reset to 0, and the nav UI is refreshed.
		/// SearchGoToNextResult(0) then jumps to the first hit without advancing.
		/// </summary>
		public void UpdateSearch(string _searchStr, bool _force)
		{
			if (m_searchString == _searchStr && !_force)
				return;
			
			if (m_searchResults == null)
				m_searchResults = new List<IDopeSheetModel>();

			m_searchString = _searchStr;
			m_searchResults.Clear();
			m_searchResultIndex = 0;
			
			m_dopesheet.SearchTracks(m_searchString, ref m_searchResults);
			
			UpdateSearchResults();
			SearchGoToNextResult(0);
		}

		private void OnButtonSearchClicked()
		{
			UpdateSearch(m_textSearch.Text, true);
		}

		private void OnButtonSearchNavNextClicked()
		{
			SearchGoToNextResult(1);
		}

		private void OnButtonSearchNavPrevClicked()
		{
			SearchGoToNextResult(-1);
		}

		private void OnTextSearchKeyPressed(Key _key, Scancode _scancode)
		{
			if (_key == Key.Enter)
			{
				SearchGoToNextResult(1);
			}
		}

		/// <summary>
		/// Forces a rerun even though the string is unchanged, since the same string may now match
		/// different tracks.
		/// </summary>
		private void DopeSheet_OnTracksUpdated(IList<IDopeSheetModel> _items)
		{
			UpdateSearch(m_searchString, true);
		}

		/// <summary>
		/// Moves by _increment, which the callers pass as -1, 0 or +1, and wraps at the ends. With
		/// 3 results, index 2 plus 1 becomes 0, and index 0 minus 1 becomes 2. Does nothing when
		/// there are no results.
		/// </summary>
		private void SearchGoToNextResult(int _increment)
		{
			if (m_searchResults == null || m_searchResults.Count == 0)
				return;

			m_searchResultIndex += _increment;
			// The direction checks keep an increment of 0 from wrapping, so it just revisits the
			// current index.
			if (m_searchResultIndex >= m_searchResults.Count && _increment > 0)
				m_searchResultIndex = 0;
			else if (m_searchResultIndex < 0 && _increment < 0)
				m_searchResultIndex = m_searchResults.Count - 1;

			IDopeSheetModel track = m_searchResults[m_searchResultIndex];
			m_dopesheet.Hierarchy.ExpandTrack(track, true);
			m_dopesheet.Tracks.SelectTrack(track, false, false);
			
			m_dopesheet.Hierarchy.ScrollToTrack(track);

			// Only the counter's arguments are refreshed here; its caption is set by
			// UpdateSearchResults.
			m_searchNavCounter.LocalisationArguments = [(m_searchResultIndex + 1).ToString(), m_searchResults.Count.ToString()];
		}

		/// <summary>
		/// Shows one of three states. The counter is hidden when there is no search string, shows a
		/// 'none' caption when a search found nothing, and otherwise shows index-of-count with both
		/// nav buttons active. Returns early if any of the four nav gadgets is missing.
		/// </summary>
		private void UpdateSearchResults()
		{
			if (m_searchNavContainer == null || m_searchNavCounter == null || m_btnSearchNext == null || m_btnSearchPrev == null)
				return;
			
			if (m_searchResults == null || m_searchResults.Count == 0)
			{
				m_btnSearchNext.Deactivated = true;
				m_btnSearchPrev.Deactivated = true;
				
				if (string.IsNullOrEmpty(m_searchString))
				{
					m_searchNavCounter.RequestDisabled = true;
					return;
				}
				
				m_searchNavCounter.RequestDisabled = false;
				m_searchNavCounter.LocalisationCaption = "SequenceDopeSheet_SearchResultsNone";
				return;
			}

			m_searchNavCounter.RequestDisabled = false;
			m_searchNavCounter.LocalisationCaption = "SequenceDopeSheet_SearchResults";
			// E.g. index 0 of 5 results gives the arguments "1" and "5".
			m_searchNavCounter.LocalisationArguments = [(m_searchResultIndex + 1).ToString(), m_searchResults.Count.ToString()];

			m_btnSearchNext.Deactivated = false;
			m_btnSearchNext.RequireRender = true;

			m_btnSearchPrev.Deactivated = false;
			m_btnSearchPrev.RequireRender = true;
		}

		/// <summary>
		/// Activates or deactivates the header's buttons, search box and label together. The search
		/// nav buttons are left to UpdateSearchResults.
		/// </summary>
		public void SetEnabled(bool _enabled)
		{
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

		public void SetScrollBarOffset(float _offset)
		{
			// Moves the header grid's right edge by the negated amount in pixels, e.g. an offset
			// of 12 gives a Right of -12 px.
			GUIAlignmentInput offset = new GUIAlignmentInput(-_offset, eGUIAlignmentMode.Pixel, false);

			m_parentGrid.Right = offset;
		}

		/// <summary>
		/// The three IGadget members hand layout loading and saving to LayoutManager's Basic
		/// helpers.
		/// </summary>
		public void Load(XmlElement _node)
		{
			LayoutManager.BasicLoad(this, _node);
		}

		public void AddLayout(XmlElement _node, LayoutInstanceID _layout)
		{
			LayoutManager.BasicAddLayout(this, _node, _layout);
		}

		public XmlElement Save(XmlElement _parentNode, XmlDocument _document)
		{
			return LayoutManager.BasicSave(this, _parentNode, _document);
		}
	}
}
