/*
 * Shows the saved AI assistant chats in a vertically scrolling panel, with a header title that
 * counts all chats or the selected ones, and a trash button that deletes the selection after the
 * user confirms. The constructor builds the list box and header from layouts, loads the current
 * chats, then subscribes to ChatManager's list, rename and update events, which Destroy removes
 * again. While no chats exist, an empty-state panel with a new-chat button is shown; it is
 * destroyed as soon as chats appear. SetActive gives the header to the owning window and connects
 * the window's shared search bar to the list box filter only while this page is active.
 */
using static SolbeTec.IDE;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Inspector;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins.AIAssistant;
using SolbeTec.Resources;

namespace AIAssistant.Components
{
    internal class ChatHistoryPanel : ScrollPanel, IAIAsstContentPanel
    {
        public ContextMenu HeaderMenu { get { return mHeaderContextMenu; } }

        /// <summary>
        /// Raised by OpenChat, which the list box calls when a row's open button is clicked or the
        /// row is double-clicked.
        /// </summary>
        public WeakEvent<OpenChatCallback> OnOpenChat = new();
        
        private ChatListBox mChatListBox;
        private AIAsstWindowPanel Container;
        private StackPanel mTitleGadget;
        private Label mTitleLabel;
        private Button mTrashButton;
        private GUIBase mButtonStack;
        /// <summary>
        /// Holds at most one delete confirmation; reset to null when that dialog is destroyed.
        /// </summary>
        private ConfirmDialog mConfirmDialog;
        private ContextMenu mHeaderContextMenu;
        /// <summary>
        /// Non-null only while the chat list is empty.
        /// </summary>
        private GUIBase m_emptyPanel;

        public ChatHistoryPanel(AIAsstWindowPanel _owner)
        {
            Container = _owner;
            ScrollPanelFlags = eScrollPanelFlags.VerticalScroll;
            
            mChatListBox = new ChatListBox(this);
            mChatListBox.Left = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel, true);
            mChatListBox.Right = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel, true);

            this.AddChildGadget(mChatListBox);
            
            // Chat List Header Title
            mTitleGadget = LayoutManager.CreateLayout("AIAsst_ChatHistory_Title")[0] as StackPanel;
            mTitleLabel = mTitleGadget.FindGadget<Label>("title_label", true);
            mTrashButton = mTitleGadget.FindGadget<Button>("trash_button", true);
            mButtonStack = mTitleGadget.FindGadget("button_stack", true);
            mTrashButton.OnButtonClick.DoEveryTime(() =>
            {
                DeleteSelectedChats();
            });
            
            mChatListBox.OnSelectionChanged += OnSelectionChanged;
            // Loads the list and title once before subscribing, so the panel matches the current
            // chats even if no change event ever fires.
            OnChatListChanged();
            ChatManager.OnChatListChanged.DoEveryTime(OnChatListChanged);
            ChatManager.OnChatRenamed.DoEveryTime(OnChatRenamed);
            ChatManager.OnChatUpdated.DoEveryTime(OnChatUpdated);
            
            mHeaderContextMenu = new ContextMenu();
            
            mHeaderContextMenu.AddLocalisedEntry("AIAsst_OpenHome", () => { Container.GotoPage(eAIAsst_Page.Home); });
            mHeaderContextMenu.AddSeparator();

            mHeaderContextMenu.AddLocalisedEntry("AIAsst_StartNewChat", () => { Container.OpenNewChat(); });
        }

        public override void Destroy()
        {
            base.Destroy();

            mHeaderContextMenu?.Destroy();
            mConfirmDialog?.Destroy();
            
            // Listeners are cleared and ChatManager subscriptions removed so that later chat
            // events cannot reach a destroyed panel.
            OnOpenChat.ClearListeners();
            ChatManager.OnChatListChanged.Remove(OnChatListChanged);
            ChatManager.OnChatRenamed.Remove(OnChatRenamed);
            ChatManager.OnChatUpdated.Remove(OnChatUpdated);
        }
        
        private void OnChatListChanged()
        {
            IEnumerable<GMAIChat> chats = ChatManager.GetAllChats();
            mChatListBox.SourceList = chats.ToList();
            UpdateTitle();

            if (!chats.Any())
            {
                // The empty panel is created only on the first empty notification; later empty
                // notifications reuse it.
                if (m_emptyPanel == null)
                {
                    var panelGadgets = LayoutManager.CreateLayout("AIAsst_History_Empty2");
                    m_emptyPanel = panelGadgets[0] as GUIBase;
                    
                    var btn_newchat = m_emptyPanel.FindGadget<Button>("btn_newchat", true);
                    btn_newchat.OnButtonClick.DoEveryTime(()=>
                    {
                        Container.OpenNewChat();
                    });
                    
                    this.AddGadget(m_emptyPanel);
                }
            }
            else
            {
                // Once any chat exists, the empty panel is destroyed and the field cleared, so a
                // later empty list builds a fresh one.
                if (m_emptyPanel != null)
                {
                    m_emptyPanel.Destroy();
                    m_emptyPanel = null;
                }
            }
        }

        private void OnChatRenamed(GMAIChat _chat)
        {
            // A rename only needs the rows redrawn; the source list is not rebuilt here.
            mChatListBox.RequestRefresh();
        }
        
        private void OnChatUpdated(GMAIChat _chat, GMAIChatEntry _entry, bool _scrollToEnd)
        {
            mChatListBox.RequestRefresh();
        }
        
        private void OnSelectionChanged(List<GMAIChat> _selected)
        {
            // Redraws the rows so their checkboxes follow the new selection, and updates the
            // header title.
            mChatListBox.RequestRefresh();
            UpdateTitle();
        }
        
        private void UpdateTitle()
        {
            var selectedCount = mChatListBox.SelectedItems.Count;
            // With nothing selected, for example 5 chats, the title uses AIAsst_ChatCount with
            // argument "5" and the header buttons are disabled; with 2 selected it uses
            // AIAsst_ChatSelectedCount with "2" and enables them.
            if (selectedCount == 0)
            {
                var chatCount = mChatListBox.SourceList.Count;
                mTitleLabel.LocalisationCaption = @"AIAsst_ChatCount";
                mTitleLabel.LocalisationArguments = new string[] { chatCount.ToString() };
                mButtonStack.RequestDisabled = true;
            }
            else
            {
                mTitleLabel.LocalisationCaption = @"AIAsst_ChatSelectedCount";
                mTitleLabel.LocalisationArguments = new string[] { selectedCount.ToString() };
                mButtonStack.RequestDisabled = false;
            }
        }

        internal void OpenChat(GMAIChat _chat)
        {
            OnOpenChat.Throw(_chat);
        }
        
        internal void DeleteSelectedChats()
        {
            var selChats = mChatListBox.SelectedItems;

            // Does nothing when no chats are selected, so the trash button and menu entries are
            // harmless on an empty selection.
            if (selChats.Any())
            {
                string resString;
                string[] resArgs;
                // One chat is named by its display name; several are described by their count,
                // e.g. 3 selected gives argument "3".
                if (selChats.Count == 1)
                {
                    resString = "AIAssistant_DeleteChatConfirm";
                    resArgs = new string[] { selChats.First().displayName };
                }
                else
                {
                    resString = "AIAssistant_DeleteChatConfirm_Multi";
                    resArgs = new string[] { selChats.Count.ToString() };
                }

                // Any earlier dialog is closed first, so only one delete confirmation is ever
                // open.
                mConfirmDialog?.Destroy();
                mConfirmDialog = ConfirmDialog.ShowDialog("OKCancelDialog",
                    (ConfirmDialog.eResult _result) =>
                    {
                        // Chats are deleted only when the user picks OK; Cancel or closing the
                        // dialog leaves them untouched.
                        if (_result == ConfirmDialog.eResult.OK)
                            ChatManager.DeleteChats(selChats);
                    },
                    resString,
                    "AIAssistant_DeleteChatTitle",
                    @"cloud.AIAssistant.Confirm Dialogs.deleteConversationConfirm",
                    true,
                    -1,
                    resArgs);

                if (mConfirmDialog != null)
                {
                    mConfirmDialog.OnDestroyed.DoEveryTime((GUIBase _g) =>
                    {
                        // Clears the field only if the destroyed dialog is still the current one,
                        // so closing an older dialog cannot drop the reference to a newer one.
                        if (_g == mConfirmDialog)
                        {
                            mConfirmDialog = null;
                        }
                    });
                }
            }
        }

        #region IAIAsstContentPanel

        /// <summary>
        /// The search bar belongs to the container and is shared with other pages, which is why its
        /// handler is removed on deactivation.
        /// </summary>
        private SearchBar searchBar => Container.SearchBar;

        public void SetActive(bool active)
        {
            if (active)
            {
                Container.SetTitleGadget(mTitleGadget);
                Container.ShowSearchBar(true);
                
                searchBar.FilterStyle = true;
                // DoEveryTime adds a listener on every activation, so each activation must be
                // matched by the removal in the inactive branch, or search text would be applied
                // more than once.
                searchBar.OnSearchTextUpdated.DoEveryTime(OnSearchTextChange);
                
                mChatListBox.RequestRefresh();
            }
            else
            {
                searchBar.FilterStyle = false;
                searchBar.OnSearchTextUpdated.Remove(OnSearchTextChange);
            }
        }
        
        private void OnSearchTextChange(string _searchText)
        {
            // The list box setter triggers a refresh, so the filter takes effect immediately.
            mChatListBox.SearchText = _searchText;
        }
        #endregion
    }
}
