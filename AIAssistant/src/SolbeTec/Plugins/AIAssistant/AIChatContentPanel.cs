/*
 * Displays one chat as a vertical list of query and response panels, and offers copy, regenerate,
 * delete and flag actions plus text search over them. ChatManager update events mark the list
 * dirty and call Refresh. Refresh fetches the sorted, filtered entries through the owner panel and
 * hands them to Populate, which rebuilds the stack and reuses existing panels by entry. When a
 * context menu opens it records which entry panel it belongs to, and the menu actions and the
 * highlight drawing read that shared state. Search fills a list of matches from label captions,
 * and the search bar's index selects which match is current, scrolled to and expanded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Resources;
using SolbeTec.GUI.Gadgets.Radio;
using SolbeTec.GUI.Styles;
using SolbeTec.User;

namespace SolbeTec.Plugins.AIAssistant
{
	/// <summary>
	/// Scroll panel that owns the chat stack, the context menus, the flag popup and the search
	/// state for the chat exposed by its owner panel.
	/// </summary>
	class AIChatContentPanel : ScrollPanel
	{
        #region Member vars

		/// <summary>
		/// Holds the entry panels in display order, with each query directly followed by its
		/// response when there is one.
		/// </summary>
		private StackPanel      m_stack;
		/// <summary>
		/// Supplies the chat, the AI service and the sort and filter modes used when entries are
		/// fetched.
		/// </summary>
		private AIAsstChatPanel m_ownerPanel;

		/// <summary>
		/// Attached to each response's markdown panel and opened by its menu button.
		/// </summary>
		private ContextMenu 	m_responseMenu;
		private ContextMenu 	m_queryMenu;

		/// <summary>
		/// Set whenever a context menu becomes active, and read afterwards by the menu actions
		/// through MenuSelectedEntry.
		/// </summary>
		private ChatEntryPanel	mActiveContextEntry = null;
        /// <summary>
        /// Entry that ContentPanel_Render draws a background quad behind; null means nothing is
        /// drawn.
        /// </summary>
        private ChatEntryPanel	mHilightEntry       = null;
        /// <summary>
        /// Open flag popup, or null; its destroy handler resets this and the highlight.
        /// </summary>
        private Window          m_flagWindow        = null;
        /// <summary>
        /// Culture used by ChatEntryPanel.GetTimeString to format entry times.
        /// </summary>
        private System.Globalization.CultureInfo    mLangCulture = null;

        private ContextMenu     mCodeContextMenu = null;
        private ConfirmDialog   mConfirmDialog;

        /// <summary>
        /// Loaded in the constructor and disposed in Destroy.
        /// </summary>
        private TextureRef      mFrameTex = null;
        
        #endregion
        
        /// <summary>
        /// Default colour for the highlight quad; the CSS attribute lets the style named below
        /// override it.
        /// </summary>
        [CSS("entry_hilight_colour", "chat entry highlight colour")] public Colour EntryHilightColour { get; set; } = new Colour(0xFF36302D);

        /// <summary>
        /// Null while there is no owner panel, and then Refresh does nothing.
        /// </summary>
        public GMAIChat                             Chat                    => m_ownerPanel?.Chat;
        private IAIChatService                      AIService               => m_ownerPanel?.AIService;
        public bool                                 HasDisplayed            { get; internal set; }

        #region Startup / shutdown
        
		/// <summary>
		/// Order matters here: the menus must exist before any entry panel is built, because entry
		/// panels attach them in their constructors.
		/// </summary>
		public AIChatContentPanel(AIAsstChatPanel _ownerPanel)
		{
			m_ownerPanel = _ownerPanel;

			LayoutID = new LayoutID("AIChatContentPanel");

			ScrollPanelFlags = eScrollPanelFlags.VerticalScroll | eScrollPanelFlags.None;

            // Handler stays registered until Destroy removes it.
            ChatManager.OnChatUpdated.DoEveryTime(OnChatUpdated);
            
            CreateContextMenus();
            CreateStack();

            // The machine preference chooses between cultures, which changes how entry times and
            // dates are written.
            var useUSCustoms = Core.Utils.Preferences.PreferencesManager.Get<bool>("machine.General Settings.US_Customs");
            mLangCulture =  Language.GetLanguageCulture(useUSCustoms);

            mFrameTex = TextureManager.Load(GUIStyle.ResolveGUIPath("chat_entry_frame.png"));
            
            // Runs on each layout pass so query panels can be repositioned when the width changes.
            OnLayoutUpdate.DoEveryTime(LayoutUpdateEvent);

            //Set this last.
            StyleManager.Set(this, "aiasst_chatcontent_style");
        }

        /// <summary>
        /// Last content width seen by LayoutUpdateEvent; Populate resets it to 0 so fresh query
        /// panels get positioned on the next layout.
        /// </summary>
        private float m_layoutWidth = 0f;
        /// <summary>
        /// Right-aligns query bubbles by setting each QueryPanel's Left to leave room for its
        /// minimum width. With a scale of 1, a 400 px width and mMinWidth 150, left = max(400 - 40
        /// - 150, 20) = 210. With a 150 px width the result is -40, which is raised to the 20 px
        /// margin.
        /// </summary>
        void LayoutUpdateEvent(bool _updated, rect _contentArea, rect _clipArea)
        {
            if (_contentArea.w != m_layoutWidth)
            {
                m_layoutWidth = _contentArea.w;
                foreach (var g in m_stack.StackedGadgets)
                {
                    var query = g as QueryPanel;
                    if (query != null)
                    {
                        // Margin of 20 pixels scaled for DPI; it is used on both sides and as the
                        // smallest allowed Left.
                        var marginX = GUILayout.DPIPixelToScreenConversion * 20f;
                        var left = Math.Max(_contentArea.w - marginX * 2f - query.mMinWidth, marginX);
                        if (left != query.Left.value)
                            query.Left = new GUIAlignmentInput(left, eGUIAlignmentMode.Pixel);
                    }
                }
            }
        }

        /// <summary>
        /// Set by chat updates and cleared by Populate; Refresh rebuilds only when this is set or a
        /// rebuild is forced.
        /// </summary>
        private bool m_bNeedsUpdate = true;
        /// <summary>
        /// Releases what the constructor and the menu actions created, and stops listening to chat
        /// updates so a destroyed panel is not repopulated.
        /// </summary>
        public override void Destroy()
        {
	        base.Destroy();
	        
	        mFrameTex?.Dispose();
	        mConfirmDialog?.Destroy();
	        mCodeContextMenu?.Destroy();
	        // Response menu is created in the constructor, so it needs no null check.
	        m_responseMenu.Destroy();
	        m_flagWindow?.Destroy();
	        ChatManager.OnChatUpdated.Remove(OnChatUpdated);
        }

        #endregion
        #region Context menu handling

        /// <summary>
        /// Builds the response, query and code-box menus. Each menu's activation handler works out
        /// which entry panel it was opened for and highlights that entry until the menu closes.
        /// </summary>
        void CreateContextMenus()
        {
	        var iconFont = "ai_icon_font";
	        
			//Right-click on a response.
			m_responseMenu = new ContextMenu();
			
			m_responseMenu.AddLocalisedEntry("AIAssistant_CopyContent", global::Graphics.IconTTF.ToString(iconFont, "icon_ai_copy"),   null, Menu_CopyResponseContent);
			m_responseMenu.AddLocalisedEntry("AIAssistant_Regenerate",  global::Graphics.IconTTF.ToString(iconFont, "icon-ai_regen"),  null, Menu_RegenResponse);
			m_responseMenu.AddLocalisedEntry("AIAssistant_DeleteResponse",  global::Graphics.IconTTF.ToString(iconFont, "icon_ai_delete"), null, Menu_DeleteResponse);
			// Kept in a local so the activation handler below can disable it for flagged entries.
			MenuEntry menuFlag = m_responseMenu.AddLocalisedEntry("AIAssistant_FlagResponse", global::Graphics.IconTTF.ToString(iconFont, "icon-ai_flag_menu"), null, () => ShowFlagResponseDialog(m_responseMenu));

			m_responseMenu.OnActiveStateChange.DoEveryTime((_active) =>
			{
				if (_active)
				{
					// The menu may be opened on the entry panel itself, or on a child such as the
					// markdown panel or menu button whose Tag points back to the panel.
					var g = m_responseMenu.FocusParent;
					mActiveContextEntry = 
						(g is ChatEntryPanel entry) ? entry : g?.Tag as ChatEntryPanel;
					
					var e = mActiveContextEntry?.Entry;
					
					//Don't flag an already-flagged entry.
					menuFlag.Deactivated = e == null || e.IsFlagged;

					mHilightEntry = mActiveContextEntry;
				}
				else
				{	mHilightEntry = null;
				}
			});
			
			// Render hook that draws the highlight set by the menus and the flag popup.
			OnRender.DoEveryTime(ContentPanel_Render);

			m_queryMenu = new ContextMenu();
			m_queryMenu.AddLocalisedEntry("AIAssistant_CopyContent", Menu_CopyQueryContent);
			
			m_queryMenu.OnActiveStateChange.DoEveryTime((_active) =>
			{
				if (_active)
				{
					var g = m_queryMenu.FocusParent;
					mActiveContextEntry =
						(g is ChatEntryPanel entry) ? entry : g?.Tag as ChatEntryPanel;

					mHilightEntry = mActiveContextEntry;
				}
				else
				{	mHilightEntry = null;
				}
			});

			mCodeContextMenu = new ContextMenu();

			// Code-box menu is attached to each CodeBox, so FocusParent is the box whose labels
			// get copied.
			mCodeContextMenu.AddLocalisedEntry("AIAsst_CopyCode", () => Menu_CopyCode(mCodeContextMenu.FocusParent));
		}
        
        /// <summary>
        /// The render event used to highlight a chat entry in the scroll panel.
        /// </summary>
        /// <param name="_deltatime"></param>
        /// <param name="_contentArea"></param>
        private void ContentPanel_Render(TimeSpan _deltatime, rect _contentArea)
        {
	        if (mHilightEntry != null)
	        {
		        // Pads the highlight by 7 DPI-scaled pixels above and below. For an entry at y 300
		        // with height 80 and a clip offset of 100, the quad starts at 193, is 94 high and
		        // spans the panel's full width.
		        float padding = 7.0f * GUILayout.DPIPixelToScreenConversion;
	        
		        Scene.DrawQuad(0.0f, mHilightEntry.RelativeContentRect.y - padding - Layout.ClipOffsetY,
							   RelativeContentRect.w, mHilightEntry.RelativeContentRect.h + padding * 2.0f, 
							   EntryHilightColour, null);
	        }
        }

        /// <summary>
        /// Entry of the panel the last opened menu belonged to, or null.
        /// </summary>
        private GMAIChatEntry MenuSelectedEntry => mActiveContextEntry?.Entry;
        
        /// <summary>
        /// Opens the flag popup near the mouse for the selected response and wires its radio group,
        /// send button and delete check box. Sending stores the chosen flag, refreshes the panel
        /// and can delete the response.
        /// </summary>
        private void ShowFlagResponseDialog(ContextMenu _menu)
        {
	        var chatEntry = MenuSelectedEntry;

	        var windowManager = FindOwnerModule()?.Package?.WindowManager;
			if (chatEntry != null && windowManager != null)
			{
				if (chatEntry.IsFlagged)
					return;
				
				// Expects the first element of the named layout to be a PopupWindow.
				PopupWindow popup = LayoutManager.CreateLayout("AIAss_Flag")[0] as PopupWindow;
				
				popup.CloseOnFocusLost = true;
				popup.DestroyOnClose = true;

				var margin = 10.0f*GUILayout.DPIPixelToScreenConversion;
				// Centres the popup horizontally on the mouse and puts the mouse a quarter of the
				// way down it. With a 1000 px window, a 300 px popup, a 10 px margin and the mouse
				// at x 950, x is 800 and is clamped to 690. Only the bottom edge limits y.
				var x = WindowManager.MouseX - popup.Width.value*0.5f;
				var y = WindowManager.MouseY - popup.Height.value*0.25f;
				
				x = MathHelper.Clamp(x, margin, WindowManager.Width - popup.Width.value - margin);
				y = Math.Min(y, WindowManager.Height - popup.Height.value - margin);
				
				popup.Left = new GUIAlignmentInput(x, eGUIAlignmentMode.Pixel);
				popup.Top = new GUIAlignmentInput(y, eGUIAlignmentMode.Pixel);
				popup.StyleName = "ab_drop_shadow";
				
				popup.ActivatePopup(true);

				m_flagWindow = popup;

				var radio = popup.FindGadget<RadioGroupStack>("radio");
				var sendButton = popup.FindGadget<Button>("btn_send");
				var text = popup.FindGadget<TextBox>("textbox");
				var deleteCheck = popup.FindGadget<CheckBox>("delete_check");
				
				// Send stays disabled until an option is picked in the radio group.
				radio.SelectNone();
				sendButton.Deactivated = true;

				radio.OnValueChanged.DoEveryTime(_strVal =>
												 {	
													 if (radio.SelectedIndex >= 0)
													 {	sendButton.Deactivated = false;
													 }
												 });

				// Marks the flagged entry while the popup is open; the destroy handler below
				// clears it.
				mHilightEntry = mActiveContextEntry;

				popup.OnDestroyed.DoEveryTime(_g =>
											  {
												  // Compares with the stored window so only the
												  // current popup resets the shared state.
												  if (_g == m_flagWindow)
												  {	m_flagWindow = null;
													mHilightEntry = null;
												  }
											  });
				sendButton.OnButtonClick.DoEveryTime(() =>
													 {
														 // Radio index 0 maps to flag value 1, index 2 to
														 // value 3, and so on.
														 chatEntry.responseFlag = (GMAIChatEntry.eResponseFlag)(radio.SelectedIndex + 1);

														 // Looks up the response panel so Update recomputes
														 // its frame style and flag icon.
														 var g = FindChatEntryGadget(chatEntry, true) as ResponsePanel;
														 
														 g?.Update();

														 // This delete skips the confirmation dialog used by
														 // the menu's delete entry.
														 if (deleteCheck.Checked)
														 {	ChatManager.DeleteChatResponse(Chat, chatEntry);
														 }

														 m_flagWindow.Close(eWindowCloseReason.ButtonPressed);

														 IDE.LogUsageCountAnalytic("aiasst_flagged");
													 });
			}
        }

		/// <summary>
		/// Copies the response's markdown as plain text from the panel, and leaves the clipboard
		/// unchanged when that text is empty.
		/// </summary>
		private void Menu_CopyResponseContent()
        {
	        if (mActiveContextEntry is ResponsePanel panel)
	        {
		        var str = panel.MarkdownPanel.GetCleanText();
	        
		        if (!string.IsNullOrEmpty(str))
			        Utils.SystemClipboard.SetText(str);
	        }
        }

        /// <summary>
        /// Copies the stored query string of the selected entry.
        /// </summary>
        private void Menu_CopyQueryContent()
        {
	        var chatEntry = MenuSelectedEntry;

	        if (chatEntry == null)
		        return;
	        
			Utils.SystemClipboard.SetText(chatEntry.query);
        }

        /// <summary>
        /// Joins the captions of every Label inside the code box's content, one per line, in the
        /// order FindGadgets returns them.
        /// </summary>
        private void Menu_CopyCode(GUIBase _focusParent)
        {
	        if (!(_focusParent is CodeBox panel))
		        return;

            var labelList = new List<GUIBase>();
            panel.ContentPanel.FindGadgets(typeof(Label), labelList, true, true, false);
            var sb = new StringBuilder();
            foreach (Label l in labelList)
            {
                sb.AppendLine(l.Caption);
            }

            Utils.SystemClipboard.SetText(sb.ToString());
        }

        private void Menu_RegenResponse()
        {
	        var chatEntry = MenuSelectedEntry;

	        if (chatEntry == null)
		        return;
	        
			ChatManager.RegenerateResponse(Chat, chatEntry, AIService);
        }

        /// <summary>
        /// Used by the regenerate label on each response panel, which passes its own entry instead
        /// of the menu selection.
        /// </summary>
        private void RegenerateResponse(GMAIChatEntry _entry)
        {
	        ChatManager.RegenerateResponse(Chat, _entry, AIService);
        }

        private void Menu_DeleteResponse()
        {
	        var chatEntry = MenuSelectedEntry;

	        if (chatEntry == null)
		        return;
	        
			ConfirmDeleteResponse(Chat, chatEntry);
        }
        
        /// <summary>
        /// Asks for confirmation before deleting, and destroys any earlier dialog first so at most
        /// one stays tracked. The chat and entry are captured now, so a later menu selection does
        /// not change what is deleted.
        /// </summary>
        private void ConfirmDeleteResponse(GMAIChat _chat, GMAIChatEntry _chatEntry)
		 {
			 mConfirmDialog?.Destroy();
			 mConfirmDialog = ConfirmDialog.ShowDialog("OKCancelDialog", 
													   (_result) =>
													   {
														   if (_result == ConfirmDialog.eResult.OK)
															   ChatManager.DeleteChatResponse(_chat, _chatEntry);
													   },

													   "AIAsst_DeleteChatResponse_Msg", "AIAsst_DeleteChatResponse_Title",
													   "cloud.AIAssistant.Confirm Dialogs.deleteResponseConfirm", true);

			 mConfirmDialog?.OnDestroyed.DoEveryTime((_g) =>
													{
														// An older dialog's destroy event must not clear a
														// newer dialog's reference.
														if (_g == mConfirmDialog)
															mConfirmDialog = null;
													});
		 }

        #endregion
		#region Content stack handling

        /// <summary>
        /// The stack grows in height as panels are added, and the scroll panel scrolls it
        /// vertically.
        /// </summary>
        private void CreateStack()
		{
			m_stack = new StackPanel();
			m_stack.StackFlags = eStackFlags.None;
			m_stack.StackOrder = eStackOrder.TopToBottom;
			m_stack.ResizeMode = eStackPanelResizeMode.ResizeHeight;
			m_stack.Top = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel);
			m_stack.LayoutID = new LayoutID("Chat_Content_Stack");
			AddChildGadget(m_stack);
        }

        #endregion
        #region Data handling

        /// <summary>
        /// Ignores updates for other chats.
        /// </summary>
        private void OnChatUpdated(GMAIChat chat, GMAIChatEntry entry, bool _scrollToEnd)
		{
			if (chat != Chat)
				return;

			m_bNeedsUpdate = true;
			Refresh(false, _scrollToEnd);
        }

        /// <summary>
        /// Loads the chat's content if that is still needed; otherwise rebuilds the panels when
        /// dirty or forced. The load branch populates nothing itself, so panels appear only on a
        /// later Refresh.
        /// </summary>
        public void Refresh(bool _forceUpdate = false, bool _scrollToEnd = false)
        {
	        if (Chat != null)
	        {
				if (Chat.NeedsLoad)
				{
					ChatManager.LoadChatContent(Chat);
				}
				else if ((m_bNeedsUpdate) || (_forceUpdate))
				{
					var entries = ChatManager.GetChatEntries(Chat, m_ownerPanel.SortMode, m_ownerPanel.FilterMode);
					Populate(entries);
					
					// A forced refresh also jumps to the bottom.
					if ((_scrollToEnd) || (_forceUpdate))
					{
						//Delay the scroll-down until after the layout is completed.
						WindowManager.OnPostLayout.DoOnce(()  =>
														  {
															  // Largest scroll offset: with a total height of 1200
															  // and a visible height of 500 it is 700; content
															  // shorter than the view gives 0.
															  var scrollY = Math.Max(TotalScrollAreaRect.h-AbsoluteClipRect.h, 0.0f);
															  Scroll(eGUIDirection.Vertical, scrollY);
														  });
					}
				}
	        }
        }

        /// <summary>
        /// Scrolls so the first panel for the entry, its query, comes into view together with the
        /// response that follows it. It does not scroll when both are already visible.
        /// </summary>
        private void ScrollToEntry(GMAIChatEntry _entry)
        {
	        var entries = new List<ChatEntryPanel>(m_stack.StackedGadgets.Where(_g => _g is ChatEntryPanel)
														   .Select(_g => (ChatEntryPanel)_g));
	        
	        for (var i=0; i<entries.Count; i++)
	        {
		        var chatEntry = entries[i];
		        var e = chatEntry.Entry;

		        if (e == _entry)
		        {
			        float scrollTop = VerticalScrollValue;
			        // Worked case: scrollTop 600 and a 500 px view give scrollBottom 1100. An
			        // entry spanning 900 to 1300 is scrolled to 900, and one starting at 300 is
			        // also scrolled to its top.
			        float scrollBottom = scrollTop+AbsoluteClipRect.h;

			        float scrollY = Math.Max(TotalScrollAreaRect.h-AbsoluteClipRect.h, 0.0f);
						
			        float top = chatEntry.RelativeContentRect.top;

			        float bottom = chatEntry.RelativeContentRect.bottom;
			        //Anchor the response to its query.
			        if (i < entries.Count - 1 && entries[i + 1].Entry == _entry)
			        {	bottom = entries[i + 1].RelativeContentRect.bottom;
			        }
		                        
			        //No need to scroll if the entry is already visible.
			        if (top >= scrollTop)
			        {
			        	if (bottom <= scrollBottom)
					        break;

				        MathHelper.Clamp(scrollBottom - AbsoluteClipRect.h, 0.0f, scrollY);
				        
				        Scroll(eGUIDirection.Vertical, top);
			        }
			        else
			        {	Scroll(eGUIDirection.Vertical, top);
			        }

			        break;
		        }
	        }
        }
        
		/// <summary>
		/// Rebuilds the stack in the order of the given entries. Existing query and response panels
		/// are detached and kept by entry for reuse after Update; other gadgets are destroyed. Each
		/// entry adds a query panel, and a response panel only when it has a response. Panels not
		/// reused are destroyed at the end.
		/// </summary>
		private void Populate(IEnumerable<GMAIChatEntry> _entries)
		{
            // Forces LayoutUpdateEvent to reposition every query panel on the next layout,
            // including reused ones.
            m_layoutWidth = 0.0f;

            m_bNeedsUpdate = false;

            // Keyed by chat entry, so a later panel for the same entry replaces an earlier one in
            // the map.
            var reusableQueries = new Dictionary<GMAIChatEntry, QueryPanel>();
            var reusableResponses = new Dictionary<GMAIChatEntry, ResponsePanel>();
            foreach (var g in m_stack.StackedGadgets)
            {
				var query = g as QueryPanel;
				var response = g as ResponsePanel;
				g.RemoveFromParent();

				//Keep query and response panels for reuse.
				if (query != null)
				{	reusableQueries[query.Entry] = query;
				}
				else if (response != null)
				{	reusableResponses[response.Entry] = response;
				}
				else
				{	//Dispose the gadget if we can't reuse it.
					g.Destroy();
				}
            }
            
			foreach (var chatEntry in _entries)
            {
				QueryPanel queryPanel;
				
				//Try to reuse old panels a little.
				if (reusableQueries.TryGetValue(chatEntry, out queryPanel))
				{	
					queryPanel.Update();
						
					reusableQueries.Remove(chatEntry);
                                                
				}
				else
				{
					queryPanel = new QueryPanel(chatEntry, this);
				}

                m_stack.AddChildGadget(queryPanel);

                if (chatEntry.response != null)
                {
	                ResponsePanel respPanel;
	                
	                if (reusableResponses.TryGetValue(chatEntry, out respPanel))
	                {
		                respPanel.Update();
		                
		                reusableResponses.Remove(chatEntry);
	                }
	                else
	                {	respPanel = new ResponsePanel(chatEntry, this);
	                }

                    m_stack.AddChildGadget(respPanel);
                }
            }

			//Destroy all remaining resuable gadgets.
			foreach (var g in reusableQueries.Values)
			{	g.Destroy();
			}

			foreach (var g in reusableResponses.Values)
			{	g.Destroy();
			}

			// Existing matches point at labels that may just have been replaced or destroyed, so
			// the search is cleared.
			if (m_searchMatches.Any())
				mSearchBar.ClearSearch();
		}

		/// <summary>
		/// Finds the query panel (_response false) or the response panel for an entry, or null if
		/// the stack has none.
		/// </summary>
		private ChatEntryPanel FindChatEntryGadget(GMAIChatEntry _chatEntry, bool _response)
		{
			return m_stack.StackedGadgets.Where(_g => _g is ChatEntryPanel)
										 .Select(_g => (ChatEntryPanel)_g)
										 .FirstOrDefault(_panel => _panel.Entry == _chatEntry && 
																   _panel.isResponse == _response);
		}
        #endregion
        #region Search Management

        /// <summary>
        /// One search hit. It is either a single range in one label or a phrase split across
        /// consecutive labels, with one Match per label.
        /// </summary>
        private class SearchMatch
        {
            public class Match
            {
                /// <summary>
                /// Character position and length inside the label's caption; labelIx is the label's
                /// index in the response panel's label list.
                /// </summary>
                public int pos;
                public int len;
                public Label label;
                public int labelIx = 0;

                public Match(int _pos, int _len, Label _label)
                {
                    pos = _pos;
                    len = _len;
                    label = _label;
                }
            }

            public Match[] matches { get; private set; }
            public GMAIChatEntry chatEntry;
            public bool isResponse;

            public SearchMatch(int _pos, int _len, Label label, GMAIChatEntry chatEntry, bool isResponse)
            {
                matches = new Match[] { new Match(_pos, _len, label) };
                this.chatEntry = chatEntry;
                this.isResponse = isResponse;
            }

            public SearchMatch(Match[] matches, GMAIChatEntry chatEntry, bool isResponse)
            {
                this.matches = matches;
                this.chatEntry = chatEntry;
                this.isResponse = isResponse;
            }
        }

        /// <summary>
        /// Search state: the bound bar, the trimmed text, all matches in display order, the minimum
        /// text length and the match currently marked.
        /// </summary>
        private SearchBar mSearchBar = null;
        private string mSearchText = null;
        private List<SearchMatch> m_searchMatches = new List<SearchMatch>();
        private const int kMinSearchTextLen = 2;
        SearchMatch mCurrMatch = null;

        /// <summary>
        /// Keeps the bar in both cases; detaching only removes the two handlers.
        /// </summary>
        public void HookSearchBar(SearchBar searchBar, bool _attach)
        {
            mSearchBar = searchBar;

            if (_attach)
            {
                searchBar.OnSearchTextUpdated.DoEveryTime(SearchTextChanged);
                searchBar.OnSearchIndexUpdated.DoEveryTime(SearchIndexChanged);
            }
            else
            {
                searchBar.OnSearchTextUpdated.Remove(SearchTextChanged);
                searchBar.OnSearchIndexUpdated.Remove(SearchIndexChanged);
            }
        }

        /// <summary>
        /// Clears old highlights, gathers new matches across all entry panels, then reports the
        /// count and resets the index to 0. The first UpdateMatchHighlight call sees an empty match
        /// list, so it resets the previous current highlight. The second marks and scrolls to the
        /// first new match. Matching uses the untrimmed argument.
        /// </summary>
        private void SearchTextChanged(string _searchText)
        {
            mSearchText = _searchText.Trim();
            
            ClearSearchMatches();
            UpdateMatchHighlight();

            var terms = _searchText.Split(' ');
            if (_searchText.Length >= kMinSearchTextLen)
            {
                // Matches are collected in stack order, so the search index follows the on-screen
                // order of entries.
                var entries = m_stack.StackedGadgets.Select(_g => _g as ChatEntryPanel);
                foreach (var _entry in entries)
                {
                    var queryEntry = _entry as QueryPanel;
                    var responseEntry = _entry as ResponsePanel;
                    if (queryEntry != null)
                    {
                        FindQueryPanelMatches(queryEntry, _searchText);
                    }
                    else if (responseEntry != null)
                    {
                        FindResponsePanelMatches(responseEntry, _searchText);
                    }
                }
            }

            mSearchBar.SearchCount = m_searchMatches.Count;
            mSearchBar.SearchIndex = 0;
            UpdateMatchHighlight();
        }

        /// <summary>
        /// Finds every case-insensitive, non-overlapping occurrence in the query label. "aa" in
        /// "aaaa" matches at 0 and 2.
        /// </summary>
        private void FindQueryPanelMatches ( QueryPanel _panel, string _searchText )
        {
            int pos = 0;
            var queryLen = _searchText.Length;
            var labelText = _panel.ContentLabel;
            string c = labelText.Caption;
            while (true)
            {
                pos = c.IndexOf(_searchText, pos, StringComparison.OrdinalIgnoreCase);
                if (pos < 0)
                    break;
                var sm = new SearchMatch(pos, queryLen, labelText, _panel.Entry, false);
                pos += queryLen;
                AddSearchMatch(sm);
            }
        }

        /// <summary>
        /// Drops every label's highlight list before the match list is emptied.
        /// </summary>
        private void ClearSearchMatches()
        {
            foreach (var sm in m_searchMatches)
            {
                foreach ( var m in sm.matches )
                {
                    m.label.Highlights = null;
                }
            }

            m_searchMatches.Clear();
        }

        /// <summary>
        /// Add the given SearchMatch.
        /// Sets up the match highlight in the affected Labels.
        /// </summary>
        /// <param name="sm"></param>
        private void AddSearchMatch(SearchMatch sm)
        {
            // Highlights is a flat list of position and length pairs. A hit at 4 of length 3
            // followed by one at 12 of length 3 gives [4, 3, 12, 3].
            foreach (var m in sm.matches)
            {
                if (m.label.Highlights == null)
                {
                    m.label.Highlights = new List<int>();
                }
                m.label.Highlights.Add(m.pos);
                m.label.Highlights.Add(m.len);
            }
            m_searchMatches.Add(sm);
        }
 
        /// <summary>
        /// Search the ResponsePanel for the given search term.
        /// </summary>
        /// <param name="panel"></param>
        /// <param name="_searchText"></param>
        private void FindResponsePanelMatches ( ResponsePanel panel, string _searchText )
        {
            List<GUIBase> labelList = new List<GUIBase>();
            panel.MarkdownPanel.FindGadgets(typeof(Label), labelList, true, true, false);
            var labelListCast = labelList.Select(_g => (Label)_g).ToList();
            var searchTextLen = _searchText.Length;
            var terms = _searchText.Split(' ', StringSplitOptions.RemoveEmptyEntries );
            var multiWord = terms.Length > 1;
            var matches = new SearchMatch.Match[terms.Length];
            for (int i=0; i < labelListCast.Count; i++)
            {
                var labelText = labelListCast[i];
                string c = labelText.Caption;
                int pos = 0;
                while (pos >= 0)
                {
                    pos = c.IndexOf(_searchText, pos, StringComparison.OrdinalIgnoreCase);
                    if (pos >= 0)
                    {
                        var sm = new SearchMatch(pos, searchTextLen, labelText, panel.Entry, true);
                        AddSearchMatch(sm);
                        pos += searchTextLen;
                    }
                    else if  (multiWord )
                    {
                        // For "foo bar" with labels "call foo " and "bar()", this yields (5, 4) in
                        // the first label and (0, 3) in the second. Every word except the last
                        // also covers its trailing space.
                        var matchString = terms[0] + " ";
                        var matchPos = labelText.Caption.IndexOf(matchString, StringComparison.OrdinalIgnoreCase);
                        if (matchPos >= 0)
                        {
                            matches[0] = new SearchMatch.Match(matchPos, matchString.Length, labelText);
                            matches[0].labelIx = i;
                            for (var t=1; t < terms.Length; t++)
                            {
                                if (i + t < labelList.Count)
                                {
                                    labelText = labelListCast[i + t];
                                    matchString = terms[t];
                                    if (!labelText.Caption.StartsWith(matchString, StringComparison.OrdinalIgnoreCase))
                                        break;
                                    int matchLen = matchString.Length;
                                    if ( t < terms.Length - 1)
                                    {
                                        ++matchLen;
                                    }
                                    matches[t] = new SearchMatch.Match(0, matchLen, labelText);
                                    matches[t].labelIx = i + t;
                                    if (t >= terms.Length - 1)
                                    {
                                        // The scratch array is reused for each label, so a copy is
                                        // stored with the match.
                                        var sm = new SearchMatch(matches.ToArray(), panel.Entry, true);
                                        AddSearchMatch(sm);
                                    }
                                }
                            }
                        }
                    }

                }
            }
        }

        /// <summary>
        /// React to the search index changing.
        /// </summary>
        /// <param name="_searchIndex"></param>
        private void SearchIndexChanged(int _searchIndex)
        {
            UpdateMatchHighlight();
        }

        /// <summary>
        /// If the current match has changed, clear the old & setup the new.
        /// </summary>
        private void UpdateMatchHighlight()
        {
            SearchMatch currMatch = null;
            // When the index is out of range or there are no matches, the current match becomes
            // null and only the old marks are cleared.
            if (mSearchBar.SearchCount > 0 && mSearchBar.SearchIndex < m_searchMatches.Count)
            {
                currMatch = m_searchMatches[mSearchBar.SearchIndex];
            }
            if (currMatch != mCurrMatch)
            {
                if ( mCurrMatch != null)
                {   // Reset the highlights in the previous current match.
                    foreach ( var m in mCurrMatch.matches)
                    {
                        ( m.label ).CurrentHighlight = -1;
                    }
                }

                mCurrMatch = currMatch;
                if ( mCurrMatch != null && mCurrMatch.matches.Length > 0)
                {   // Setup the new current highlight.
                    ScrollToEntry(mCurrMatch.chatEntry);
                    var cm = mCurrMatch.matches[0];
                    if (mCurrMatch.matches.Length > 1)
                    {   // Multi-label: all labels have the same current highlight index (0).
                        foreach ( var m in mCurrMatch.matches)
                        {
                            (m.label).CurrentHighlight = 0;
                        }
                    }
                    else
                    {   // Single-Label: find the pos value.
                        // Converts the flat pair list into a pair index: with Highlights [3, 2,
                        // 10, 2] and pos 10, i is 2 and CurrentHighlight becomes 1.
                        for (int i=0; i < cm.label.Highlights.Count; i += 2) 
                        {
                            if (cm.label.Highlights[i] == cm.pos)
                            {
                                ( cm.label ).CurrentHighlight = i / 2;
                            }
                        }
                    }
                    var label = cm.label;
                    if (label != null)
                    {   // Check for a code box parent: expand it & scroll it horizontally if not visible.
                        // Walks up the parents until reaching this panel, and stops at the first
                        // CodeBox found.
                        for (var p=label.parent; p != null && p != this; p = (GUIBase)p.parent)
                        {
                            if (p is CodeBox codeBox)
                            {
                                codeBox.Expand();
                                // Width of the caption up to the end of the match gives the
                                // horizontal pixel offset the code box must reveal.
                                string sub = label.Caption.Substring(0, cm.pos + cm.len);
                                label.Font.MeasureString(sub, out var w, out var h);
                                codeBox.HScroll(w + 32f);
                                break;
                            }
                        }
                    }

                }
            }
        }

        #endregion
        #region Subpanels

        /// <summary>
        /// Shared base for query and response panels: it holds the entry, the owning panel and the
        /// time label, and stacks its children vertically with an 8 pixel top margin.
        /// </summary>
        class ChatEntryPanel : StackPanel
		{
			protected AIChatContentPanel	OwnerPanel;
			protected Button				mMenuButton;
			protected Label					mTimeLabel;
			
			public		GMAIChatEntry		Entry { get; protected set; }
			public		bool				isResponse { get; protected set; }
			
			public	ChatEntryPanel(GMAIChatEntry _entry, AIChatContentPanel _owner)
			{
				Entry = _entry;
				OwnerPanel = _owner;
				
				StackOrder = eStackOrder.TopToBottom;
				ResizeMode = eStackPanelResizeMode.ResizeHeight;
				StackFlags = eStackFlags.None;

				MarginTop  = new GUIAlignmentInput( 8.0f, eGUIAlignmentMode.Pixel, true);
			}
			
			/// <summary>
			/// Entries from today show only a short time; older ones show the long date, both in
			/// the owner's culture.
			/// </summary>
			protected string GetTimeString(DateTime dt)
			{
				string s;
				if (dt.Date == DateTime.Today)
				{	s = dt.ToString("t", OwnerPanel.mLangCulture);
				}
				else
				{	s = dt.ToString("D", OwnerPanel.mLangCulture);
				}

				return s;
			}
			
			/// <summary>
			/// Overridden to copy the entry's current data into the widgets; Populate calls it when
			/// reusing a panel.
			/// </summary>
			public virtual void Update()
			{
			}
		}

		/// <summary>
		/// Query bubble whose minimum width is used by LayoutUpdateEvent to right-align it.
		/// </summary>
		class QueryPanel : ChatEntryPanel
		{
			private Label mContentLabel;

			public Label ContentLabel => mContentLabel;
			/// <summary>
			/// Text width plus 44 scaled pixels, at least 120 scaled pixels. At a scale of 1, a 60
			/// px query gives 120 and a 200 px query gives 244.
			/// </summary>
			public float mMinWidth = 0f;
			
			public QueryPanel(GMAIChatEntry _entry, AIChatContentPanel _owner)
				: base(_entry, _owner)
			{
				isResponse = false;
				
				Left  = new GUIAlignmentInput(20.0f, eGUIAlignmentMode.Pixel, true);
				Right = new GUIAlignmentInput(20.0f, eGUIAlignmentMode.Pixel, true);
				
				// Layout must be added before the FindGadget calls below, which look up its named
				// children.
				LayoutManager.AddLayout(this, LayoutManager.RetrieveLayoutID("AIAsst_QueryPanel_Content"));

				mMenuButton = FindGadget<Button>("menu_button");
				mContentLabel = FindGadget<Label>("text");
				mTimeLabel = FindGadget<Label>("time_label");

				mMenuButton.OnButtonClick.DoEveryTime(() =>
					   {
						   // Opened with this panel as focus parent, so the query menu's handler
						   // resolves the entry directly.
						   OwnerPanel.m_queryMenu?.ActivateMenuAtMousePos(this);
					   });
				
				HandleMouseEvents = true;

				OwnerPanel.m_queryMenu?.AttachToGadget(this);
				
				Update();

				mContentLabel.Font.MeasureString(_entry.query, out var strWidth, out var strHeight);
				mMinWidth = Math.Max(strWidth + 44.0f * GUILayout.DPIPixelToScreenConversion, 120.0f * GUILayout.DPIPixelToScreenConversion);
			}
			
			public override void Update()
			{
				mContentLabel.Caption = Entry.query;
				
				mTimeLabel.Caption = GetTimeString(Entry.dateTime.ToLocalTime());
			}
		}
        
        /// <summary>
        /// Response card that renders the entry's markdown, colours its frame by flag and AI level,
        /// and offers a menu button and a regenerate label.
        /// </summary>
        class ResponsePanel : ChatEntryPanel
		{
			private StackPanel			mContentStack;
			private GUIBase             mContentFrame;
			private MarkdownPanel		mMarkdownPanel;
			private ClickableLabel		mRegenLabel;
			private Image				mFlagIcon;
			
			public MarkdownPanel MarkdownPanel => mMarkdownPanel;

			public ResponsePanel(GMAIChatEntry _entry, AIChatContentPanel _owner)
				: base(_entry, _owner)
			{
				isResponse = true;
				
				Left  = new GUIAlignmentInput( 0.0f, eGUIAlignmentMode.Pixel, false);
				Right = new GUIAlignmentInput(15.0f, eGUIAlignmentMode.Pixel, false);

				LayoutManager.AddLayout(this, LayoutManager.RetrieveLayoutID("AIAsst_ResponsePanel_Content"));
				
				mMenuButton = FindGadget<Button>("menu_button");
				mRegenLabel = FindGadget<ClickableLabel>("regen_label");
				mFlagIcon = FindGadget<Image>("flag_icon");
				var hiddenIcon = FindGadget( "regen_label" );
				mContentStack = FindGadget<StackPanel>("content_stack");
				mContentFrame = FindGadget("content_frame");

				mMarkdownPanel = new MarkdownPanel();
				mMarkdownPanel.Left = new GUIAlignmentInput( 0.0f, eGUIAlignmentMode.Pixel, false);
				mMarkdownPanel.Settings.CodeBoxCreate = CreateCodeBox;
				mMarkdownPanel.Settings.CodeDefaultStyle = "markdown_code_default";

				mMarkdownPanel.ContextMenu = OwnerPanel.m_responseMenu;
				// Tag links the markdown panel and menu button back to this panel for the response
				// menu's activation handler.
				mMarkdownPanel.Tag = this;
				
				mContentStack.AddChildGadget(mMarkdownPanel);

				mTimeLabel = FindGadget<Label>("time_label");
				mMenuButton.Tag = this;
				
				mMenuButton.OnButtonClick.DoEveryTime(() =>
					   {
						   OwnerPanel.m_responseMenu.ActivateMenuAtGadgetPos(mMenuButton);
					   });
				
				mRegenLabel.ClickAction = () =>
				{	OwnerPanel.RegenerateResponse(Entry);
				};

				Update();
			}

			/// <summary>
			/// Called by the markdown panel for each code block; each box gets the copy-code menu.
			/// </summary>
			private IMarkdownCodeBox CreateCodeBox()
			{
				var p = new CodeBox();
				OwnerPanel.mCodeContextMenu.AttachToGadget(p);
				return p;
			}

			public override void Update()
			{
				mTimeLabel.Caption = GetTimeString(Entry.dateTime.ToLocalTime());
				
				mMarkdownPanel.MarkdownContent = Entry.response;

				// A positive AI level picks the yellow style; a flagged entry overrides both
				// colours with red.
				var aiFixed = Entry.aiLevel > 0;

				mContentFrame.StyleName =  (Entry.IsFlagged ? "aiasst_colour_red" :
																 (aiFixed ? "aiasst_colour_yellow" : "aiasst_colour_blue"));

				mRegenLabel.StyleName = aiFixed ? "aiasst_regen_label" : "aiasst_regen_label_blue";

				// Flag icon is optional in the layout; it is shown only for flagged entries.
				if (mFlagIcon != null)
					mFlagIcon.RequestDisabled = !Entry.IsFlagged;
			}
		}

        /// <summary>
        /// Code block holding its lines in grid cell (0, 0), a scroll panel that scrolls sideways,
        /// with an expand button in cell (0, 1). Row 0 is either a fixed collapsed height or the
        /// remaining space.
        /// </summary>
        private class CodeBox : Grid, IMarkdownCodeBox
        {
            public GUIBase ContentPanel => mContentStack;
            public bool WrapLines => false; // scrolled sideways (HScroll)
            private Button mExpandButton;
            private StackPanel mContentStack;
            private readonly GUIAlignmentInput
                mCollapsedHeight = new GUIAlignmentInput(59f, eGUIAlignmentMode.Pixel, true);
            private bool mbExpanded = false;

            /// <summary>
            /// Does nothing when already expanded, so repeated search hits do not collapse the box.
            /// </summary>
            public void Expand()
            {
                if (!mbExpanded)
                {
                    ToggleExpand();
                }
            }

            /// <summary>
            /// Scrolls so the given x lands at the view's right edge, clamped to the scroll range.
            /// With x 532, a 300 px page and an 800 px content width, it scrolls to 232.
            /// </summary>
            public void HScroll(float _hscroll)
            {
                var hs = RetrieveGridCell(0, 0) as ScrollPanel;
                var w = (float)System.Math.Clamp(_hscroll - hs.HorizontalPageSize, 0, 
                                                 System.Math.Max(0f, hs.TotalScrollAreaRect.w - hs.HorizontalPageSize));
                hs.Scroll(eGUIDirection.Horizontal, w);
            }
            
            public CodeBox()
            {
                //Make the code box stand out a bit from the rest of the response message.
                StyleName = "aiasst_codebox_grid";

                HandleMouseEvents = true;

                mExpandButton = new Button();
                mExpandButton.StyleName = "aiasst_codebox_expandbutton";
                mContentStack = new StackPanel();
                mContentStack.StyleName = "aiasst_codebox_stack";
                (RetrieveGridCell(0, 0) as ScrollPanel).ScrollPanelFlags = eScrollPanelFlags.HorizontalScroll;
                mContentStack.MarginBottom = new GUIAlignmentInput(12f, eGUIAlignmentMode.Pixel, true);
                
                AddChildGadget(mContentStack, 0, 0);
                AddChildGadget(mExpandButton, 0, 1);
                GridRowLayout[0] = new GridLayout(mCollapsedHeight.value, eGridLayoutMode.Pixel); // starts collapsed, as mbExpanded says

                mExpandButton.OnButtonClick.DoEveryTime(() => { ToggleExpand(); });
            }

            /// <summary>
            /// Flips between the remaining-proportion and fixed-pixel row heights, swaps the
            /// chevron style to match, and dirties the layout so the new height is applied.
            /// </summary>
            void ToggleExpand()
            {
                if (!mbExpanded)
                {
                    GridRowLayout[0] = new GridLayout(1, eGridLayoutMode.RemainderProportion);
                    StyleManager.Set(mExpandButton, "aiasst_icon_chevron_up");
                }
                else
                {
                    GridRowLayout[0] = new GridLayout(mCollapsedHeight.value, eGridLayoutMode.Pixel);
                    StyleManager.Set(mExpandButton, "aiasst_icon_chevron_down");
                }

                mbExpanded = !mbExpanded;

                DirtyLayout();
            }
        }

        #endregion
	}
}
