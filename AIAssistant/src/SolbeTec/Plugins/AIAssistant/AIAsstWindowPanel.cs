/*
 * Hosts the AI assistant window as a four-row grid: header, optional search bar, page content and
 * a footer that pages may fill. GotoPage creates each page panel on first use, swaps it into the
 * content cell and tells the outgoing and incoming panels through SetActive. Moves into the chat
 * page push the previous page onto a back stack, which NavigateBack pops. The window also tracks
 * the selected chat service and keeps its id in a static field across window instances. When
 * premium access is lost it falls back to a permitted service, remembers the user's choice and
 * restores that choice when it becomes valid again. Subscription and connection events re-run this
 * check.
 */
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Plugins.AIAssistant;

using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using SolbeTec.User;

namespace SolbeTec.Plugins.AIAssistant
{
    class AIAsstWindowPanel : Grid
    {
        /// <summary>
        /// One back-stack entry; chat is null unless the page being left was a chat page.
        /// </summary>
        class PageHistoryItem
        {
            public eAIAsst_Page page;
            public GMAIChat chat;

            public PageHistoryItem(eAIAsst_Page _page, GMAIChat _chat)
            {
                page = _page;
                chat = _chat;
            }
        }

        IWindowInterface mWindowInterface;

        Grid mHeaderGrid;
        Label mPremiumLabel;
        Button mMenuButton;
        Button mAssistantButton;

        GUIBase mTitleCell;
        
        AIAsstHomePanel mHomePanel;
        AIAsstHelpPanel mHelpPanel;

        global::AIAssistant.Components.ChatHistoryPanel mChatHistoryPanel;
        AIAsstChatPanel mChatPanel;

        IAIChatService mAIChatService;
        /// <summary>
        /// Static so a new window reopens with the service last chosen in any window; only the
        /// AIService setter writes it.
        /// </summary>
        static string mLastAIServiceId = null;
        public IWindowInterface WM { get { return mWindowInterface; } }

        /// <summary>
        /// The service the user had before ValidateCurrentAssistant replaced it; it is cleared once
        /// restored or when the user picks a service from the menu.
        /// </summary>
        IAIChatService mDesiredAIService;

        /// <summary>
        /// The second index selects one of the four rows defined in the constructor.
        /// </summary>
        GUIBase HeaderCell { get { return this[0, 0]; } }
        GUIBase SearchCell { get { return this[0, 1]; } }
        GUIBase ContentCell { get { return this[0, 2]; } }
        public GUIBase FooterCell { get { return this[0, 3]; } }

        public IAIChatService AIService { 
            get
            {
                return mAIChatService;
            }
            // A null assignment leaves the remembered id unchanged, so losing every valid service
            // does not erase the last choice.
            private set
            {
                mAIChatService = value;
                if (mAIChatService != null)
                {
                    mLastAIServiceId = mAIChatService.Id;
                }
            }
        }

        Stack<PageHistoryItem> mPageStack = new Stack<PageHistoryItem>();

        Grid mSearchGrid;

        public SearchBar SearchBar { get; private set; }
        Button mNewChatButton;

        GUIBase mCurrentContentPanel;
        /// <summary>
        /// Null when the content panel does not implement IAIAsstContentPanel.
        /// </summary>
        IAIAsstContentPanel CurrentPanel { get { return mCurrentContentPanel as IAIAsstContentPanel; } }

        eAIAsst_Page mCurrentPage = eAIAsst_Page.Home;

        ContextMenu mAssistantCMenu;

        const int kMaxRecentChats = 5;
        /// <summary>
        /// Most recent first, capped at kMaxRecentChats by AddToRecentChats.
        /// </summary>
        List<GMAIChat> mRecentChats = new List<GMAIChat>();

        /// <summary>
        /// Walks backwards so RemoveAt does not shift entries still to be checked; callers get the
        /// live list, not a copy.
        /// </summary>
        public List<GMAIChat> GetRecentChats()
        {
            for(int i = mRecentChats.Count - 1; i >= 0; i--)
            {
                if (mRecentChats[i].State == ResourceState.Destroyed)
                {
                    mRecentChats.RemoveAt(i);
                }
            }
            return mRecentChats;
        }
        GUIBase mCurrentTitleGadget;

        public AIAsstWindowPanel(IWindowInterface _wi)
        {
            mWindowInterface = _wi;

            // Rows: 50 pixel header, 32 DPI-scaled pixel search bar, the rest for content, and an
            // auto-sized footer.
            GridRowLayout = new GridLayout[]
            {
                
                new GridLayout(50, eGridLayoutMode.Pixel, true),      // title
                new GridLayout(32, eGridLayoutMode.DpiPixel, false),      // search

                new GridLayout(1, eGridLayoutMode.RemainderProportion),       // main part
                new GridLayout(1, eGridLayoutMode.Auto),  // footer, doesn't use by default (as high as the footer a page puts in it)

            };

            ContentCell.StyleName = "bordered_scrollpanel_dark";
            FooterCell.StyleName = "bordered_scrollpanel_dark";

            CreateHeaderBar();
            CreateSearchBar();

            // Must follow the two Create calls, because the home panel's SetActive uses mTitleCell
            // and mSearchGrid.
            GotoPage(eAIAsst_Page.Home);

            // Falls back to the first registered service when the remembered id no longer matches
            // any service.
            if (mLastAIServiceId != null)
            {
                AIService = ChatManager.ChatServices.FirstOrDefault(_x => _x.Id == mLastAIServiceId);
            }

            if (AIService == null)
            {
                AIService = ChatManager.ChatServices.FirstOrDefault();
            }

            SetSubscriptionLevel();

            ValidateCurrentAssistant();

            // Both handlers are removed in Destroy, so the module and HttpUtil events stop calling
            // back into a destroyed window.
            AIAssistantModule.OnAISubscriptionChange.DoEveryTime(SetSubscriptionLevel);
            HttpUtil.OnInternetConnectionChanged += OnInternetConnectionChanged;
         }

        public override void Destroy()
        {
            base.Destroy();

            AIAssistantModule.OnAISubscriptionChange.Remove(SetSubscriptionLevel);
            HttpUtil.OnInternetConnectionChanged -= OnInternetConnectionChanged;

            DestroyPanel(mHomePanel);
            DestroyPanel(mHelpPanel);
            DestroyPanel(mChatHistoryPanel);
            DestroyPanel(mSearchGrid);
            DestroyPanel(mChatPanel);
        }

        /// <summary>
        /// Skips panels that were never created or are already destroyed, so each is destroyed at
        /// most once.
        /// </summary>
        void DestroyPanel(GUIBase _g)
        {
            if (_g != null && !_g.Destroyed)
            {
                _g.Destroy();
            }
        }

        void OnInternetConnectionChanged(bool _connected)
        {
            ValidateCurrentAssistant();
        }

        void SetSubscriptionLevel()
        {
            mPremiumLabel.StyleName = AIAssistantModule.PremiumAIAllowed ? "aiasst_label_premium" : "aiasst_label_free";
            ValidateCurrentAssistant();
        }

        /// <summary>
        /// A service is rejected only when it is premium and premium use is not allowed.
        /// </summary>
        bool IsValidAssistant(IAIChatService _ai, bool _online)
        {
            return !(_ai.IsPremium && !AIAssistantModule.PremiumAIAllowed);
        }

        /// <summary>
        /// Trace: the user picks premium service P and the subscription lapses. P is invalid, so P
        /// is remembered and the first valid service F is selected. When premium returns, F is
        /// still valid and P is valid again, so P is restored and the memory cleared.
        /// </summary>
        void ValidateCurrentAssistant()
        {
            bool online = HttpUtil.CheckForInternetConnection();

            if (AIService == null || !IsValidAssistant(AIService, online))
            {
                mDesiredAIService = AIService;
                AIService = ChatManager.ChatServices.FirstOrDefault(_ai => IsValidAssistant(_ai, online));
            }
            else if (mDesiredAIService != null && IsValidAssistant(mDesiredAIService, online))
            {
                // This branch only runs when the current service is valid, so it hands control
                // back to the remembered choice once that choice is valid again.
                AIService = mDesiredAIService;
                mDesiredAIService = null;
            }
        }

        /// <summary>
        /// Removes the previous title gadget first, so the title cell holds only the active page's
        /// title.
        /// </summary>
        public void SetTitleGadget(GUIBase _g)
        { 
            mCurrentTitleGadget?.RemoveFromParent();
            mCurrentTitleGadget = _g;
            mTitleCell.AddChildGadget(_g);
        }

        public void ShowSearchBar(bool _show)
        { 
            if (_show)
            {
                // The parent check stops the grid from being added to the search cell twice.
                if (mSearchGrid.parent == null)
                {
                    SearchCell.AddChildGadget(mSearchGrid);
                }
            }
            else
            { 
                mSearchGrid.RemoveFromParent();
            }
        }


        void CreateHeaderBar()
        {
            mHeaderGrid  = LayoutManager.CreateLayout("AIAsst_Header")[0] as Grid;
            mPremiumLabel = mHeaderGrid.FindGadget<Label>("premium_label");
            mMenuButton = mHeaderGrid.FindGadget<Button>("button_menu");
            mTitleCell = mHeaderGrid.FindGadget("title_cell");
            mAssistantButton = mHeaderGrid.FindGadget<Button>("btn_assistant");

            HeaderCell.AddChildGadget(mHeaderGrid);

            // Opens the active page's own header menu; nothing happens if the page has none.
            mMenuButton.OnButtonClick.DoEveryTime(() =>
            {
                CurrentPanel?.HeaderMenu?.ActivateMenuAtGadgetPos(mMenuButton);
            });

            mAssistantCMenu = new ContextMenu();

            // One checkbox entry per service, tagged with that service so later handlers can match
            // entries to services.
            foreach (var ai in ChatManager.ChatServices)
            { 

                var _aiservice = ai;
                var menuEntry = mAssistantCMenu.AddCheckBoxEntry(ai.FriendlyName, false, (bool _checked) =>
                {
                    // Picking a service by hand clears the remembered one, so validation will not
                    // switch back to an older choice.
                    mDesiredAIService = null;
                    AIService = _aiservice;
                });
                menuEntry.Tag = _aiservice;
            }
                

            // Each time the menu changes state, greys out remote services while offline and
            // premium services without premium access.
            mAssistantCMenu.OnActiveStateChange.DoEveryTime( (bool _active) => {

                bool online = HttpUtil.CheckForInternetConnection();
                bool premiumAllowed = AIAssistantModule.PremiumAIAllowed;

                foreach(var entry in mAssistantCMenu.Entries)
                {
                    var s = entry as MenuEntry;
                    if (s == null)
                    {
                        continue;
                    }

                    var ai = s.Tag as IAIChatService;
                    if (ai == null)
                    {
                        continue;
                    }

                    entry.Deactivated = (!ai.IsLocal && !online) || (ai.IsPremium && !premiumAllowed);

                    
                }
            });

               // Ticks only the entry for the current service before showing the menu.
               mAssistantButton.OnButtonClick.DoEveryTime(() =>
            {
                foreach(var entry in mAssistantCMenu.Entries)
                { 
                    (entry as MenuEntry).CheckBox.SetChecked(entry.Tag == AIService);
                }

                mAssistantCMenu.ActivateMenuAtGadgetPos(mAssistantButton);
            });
        }

        void CreateSearchBar()
        {
            mSearchGrid = LayoutManager.CreateLayout("AIAsst_SearchGrid")[0] as Grid;
            GUIBase g = mSearchGrid.FindGadget("search_cell");
            
            SearchBar = new SearchBar();
            g.AddChildGadget(SearchBar);

            mNewChatButton = mSearchGrid.FindGadget<Button>("btn_new_chat");
            mNewChatButton.OnButtonClick.DoEveryTime(() =>
            {
                OpenNewChat();
            });
        }

        /// <summary>
        /// _pushHistory is false only when NavigateBack restores an entry, so returning does not
        /// push that move again.
        /// </summary>
        internal void GotoPage(eAIAsst_Page _page, GMAIChat _chat = null, bool _pushHistory = true)
        {
            GUIBase newpanel = null;
            switch (_page)
            {
                case eAIAsst_Page.Home:

                    if (mHomePanel == null)
                    {
                        mHomePanel = new AIAsstHomePanel(this);
                    }
                    newpanel = mHomePanel;

                    break;

                case eAIAsst_Page.ChatHistory:

                    if (mChatHistoryPanel == null)
                    {
                        mChatHistoryPanel = new global::AIAssistant.Components.ChatHistoryPanel(this);
                        mChatHistoryPanel.OnOpenChat.DoEveryTime(OpenChat);
                    }
                    newpanel = mChatHistoryPanel;

                    break;

                case eAIAsst_Page.Help:

                    if (mHelpPanel == null)
                    {
                        mHelpPanel = new AIAsstHelpPanel(this);
                    }
                    newpanel = mHelpPanel;

                    break;

                case eAIAsst_Page.Chat:

                    if (mChatPanel == null)
                    {
                        mChatPanel = new AIAsstChatPanel(this);
                    }
                    newpanel = mChatPanel;

                    break;

                default: break;
            }

            if (newpanel != null)
            {
                // The old panel is detached but stays cached in its field for reuse.
                if (mCurrentContentPanel != null)
                {
                    (mCurrentContentPanel as IAIAsstContentPanel).SetActive(false);
                    mCurrentContentPanel.RemoveFromParent();
                }

                ContentCell.AddChildGadget(newpanel);

                IAIAsstContentPanel panel = newpanel as IAIAsstContentPanel;

                // Runs before mCurrentContentPanel is updated, so the pushed chat is the one being
                // left. Example: opening chat B from chat A pushes (Chat, A); opening it from Home
                // pushes (Home, null).
                if (_page == eAIAsst_Page.Chat && _pushHistory)
                { 
                    // can we go back?
                    GMAIChat chat = (mCurrentContentPanel as AIAsstChatPanel)?.Chat;
                    mPageStack.Push(new PageHistoryItem(mCurrentPage, chat));
                }

                mCurrentContentPanel = newpanel;
                mCurrentPage = _page;

                // Any non-chat page clears the back stack, so history only covers a run of chat
                // pages.
                if (_page == eAIAsst_Page.Chat)
                {
                    mChatPanel.Chat = _chat;
                    AddToRecentChats(_chat);
                }
                else
                {
                    mPageStack.Clear();
                }

                panel.SetActive(true);
            }
        }

        /// <summary>
        /// Moves the chat to the front without duplicates. Example: with five chats, adding a sixth
        /// drops the oldest; reopening a listed chat only reorders the list.
        /// </summary>
        void AddToRecentChats(GMAIChat _chat)
        {
            mRecentChats.Remove(_chat);
            mRecentChats.Insert(0, _chat);
            if (mRecentChats.Count > kMaxRecentChats)
            { 
                mRecentChats.RemoveAt(mRecentChats.Count-1);
            }
        }

        /// <summary>
        /// Navigates before sending, so the chat panel already holds the new chat when the query
        /// goes to the current service.
        /// </summary>
        public void OpenNewChat(string _initialQuery = null, string _initialName = null)
        {
            var chat = ChatManager.CreateNewChat(_initialName);

            GotoPage(eAIAsst_Page.Chat, chat);

            if (!string.IsNullOrEmpty(_initialQuery))
            {
                ChatManager.SendQuery(_initialQuery, chat, AIService);
            }

            IDE.LogUsageCountAnalytic("aiasst_chats_created");
        }

        void OpenChat(GMAIChat _chat)
        {
            GotoPage(eAIAsst_Page.Chat, _chat);
        }

        /// <summary>
        /// With an empty stack it goes Home, and the Home page clears the stack again.
        /// </summary>
        public void NavigateBack()
        {
            if (mPageStack.Count > 0)
            {
                PageHistoryItem item = mPageStack.Pop();
                GotoPage(item.page, item.chat, false);
            }
            else
            {
                GotoPage(eAIAsst_Page.Home);
            }
        }
    }
}
