/*
 * Lists chats in a multi-select data list box, with reusable row gadgets that show the title,
 * shared state, last-modified time, a select checkbox and open and options buttons.
 * CreateItemGadget wires each row's events once, and InitItemGadget rebinds the row to a chat, so
 * handlers read the row's Chat property when they fire. SortFilterItems filters by a
 * case-insensitive title match and orders by last-modified time; the header's sort button flips
 * the order and its checkbox selects all or clears the selection. A layout handler chooses one of
 * three compact levels from the content width and restyles the header and rows. Context menu
 * actions work on the row the menu was opened from, and deletion is handed to the owning panel.
 */
using static SolbeTec.IDE;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Inspector;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins.AIAssistant;
using SolbeTec.Resources;

namespace AIAssistant.Components
{
    internal class ChatListBox : DataListBox<GMAIChat>
    {
        /// <summary>
        /// One row gadget; the list box reuses it for different chats, calling Init each time it is
        /// bound.
        /// </summary>
        private class ChatItemGadget : Grid
        {
            public GMAIChat Chat { get; private set; }
            
            private Label mLastModified;
            public Label mTitle;
            private Label mShared;
            public Button mBtnOptions;
            public Button mBtnOpen;
            public CheckBox mSelectCheck;

            /// <summary>
            /// Compact level last applied to this row's style, compared with the list box level so
            /// the style is changed only when they differ.
            /// </summary>
            public int GridCompactLevel;

            private ChatListBox mParentListbox;
            
            public ChatItemGadget(ChatListBox _parent)
            {
                mParentListbox = _parent;

                StyleName = @"chat_history_item_grid";

                LayoutManager.AddLayout(this, LayoutManager.RetrieveLayoutID(@"AIAsst_ChatListItem_Content"));
                mTitle = FindGadget<Label>(@"title_label", true);
                mTitle.AllowEditInPlace = true;
                mLastModified = FindGadget<Label>(@"date_label", true);
                mShared = FindGadget<Label>(@"shared_label", true);
                mBtnOptions = FindGadget<Button>(@"item_menu_btn", true);
                mBtnOpen = FindGadget<Button>(@"open_btn", true);
                mSelectCheck = FindGadget<CheckBox>(@"select_check", true);
            }

            public void Init(GMAIChat _chat)
            {
                Chat = _chat;
                mTitle.Caption = _chat.displayName;

                if (mParentListbox.GridCompactLevel != GridCompactLevel)
                {
                    GridCompactLevel = mParentListbox.GridCompactLevel;
                    StyleName = kGridLayoutStyles[GridCompactLevel];
                }
                
                // Only the full layout (level 0) updates the shared label.
                if (GridCompactLevel == 0)
                {
                    mShared.LocalisationCaption = ChatManager.IsChatShared(_chat) ? @"AIAsst_SharedYes" : @"AIAsst_SharedNo";
                }
                // Levels 0 and 1 show the last-modified value, and level 2 clears it. A chat
                // modified today shows only the short time ("t"); any earlier day shows the long
                // date ("D"), both formatted with the list box culture.
                if (GridCompactLevel <= 1)
                {
                    string lastModifiedStr;
                    
                    var lastModLocal = _chat.lastModifiedDT.ToLocalTime();
                    // Both sides are local dates, because the stored value is converted with
                    // ToLocalTime first.
                    if (lastModLocal.Date == DateTime.Today)
                    {
                        lastModifiedStr = lastModLocal.ToString(@"t", mParentListbox.mLangCulture);
                    }
                    else
                    {
                        lastModifiedStr = lastModLocal.ToString(@"D", mParentListbox.mLangCulture);
                    }
                    mLastModified.Caption = lastModifiedStr;
                }
                else
                {
                    mLastModified.Caption = string.Empty;
                }

                // Rows are reused, so the checkbox must be reset from the list's selection on
                // every bind.
                mSelectCheck.SetChecked( mParentListbox.IsItemSelected(Chat) );
            }
        }
        
        private ChatHistoryPanel mOwner;
        private Grid mHeaderGadget;
        private Button mSortOrderButton;
        private Label mLastModHeaderLabel;
        private StackPanel mLastModStack;
        private CheckBox mSelectCheck;
        private ContextMenu mItemContextMenu;
        private ContextMenu mMultiItemContextMenu;
        /// <summary>
        /// Chosen once in the constructor from the US_Customs preference; later preference changes
        /// are not picked up here.
        /// </summary>
        private CultureInfo mLangCulture;

        /// <summary>
        /// Indexed by compact level 0 to 2; the header and the rows use the same style names so
        /// their columns line up.
        /// </summary>
        private static readonly string[] kGridLayoutStyles =
        {
            @"chat_history_grid_full",
            @"chat_history_grid_compact",
            @"chat_history_grid_compact2"
        };
        
        public string SearchText
        {
            get { return mSearchText; }
            set
            {
                // Setting the text requests a refresh, so SortFilterItems re-filters with the new
                // value.
                mSearchText = value;
                RequestRefresh();
            }
        }

        /// <summary>
        /// 0 is the full layout, 1 compact, 2 most compact; set by the layout handler from the
        /// content width.
        /// </summary>
        public int GridCompactLevel = 0;

        private string mSearchText;
        /// <summary>
        /// Newest first by default, matching the down chevron.
        /// </summary>
        private bool mbSortDescending = true;

        [CSS("bg_colour", "points list bg colour")]
        public Colour BGColour { get; set; } = new Colour( 0xFF242424 );

        [CSS("stripe_colour", "points list stripe colour")]
        public Colour StripeColour { get; set; } = new Colour( 0xFF1B1B1B );
        
        #region Context Menu
        MenuEntry mRenameEntry;
        MenuEntry mDeleteEntry;

        #endregion
        
        public ChatListBox(ChatHistoryPanel _owner)
        {
            StyleName = @"aiasst_chatlistbox";
            mOwner = _owner;
            AllowMultiSelect = true;

            var headerGadgets = LayoutManager.CreateLayout("AIAsst_ChatListHeader");
            mHeaderGadget = headerGadgets[0] as Grid;
            mHeaderGadget.RetrieveGridCell(0, 2);
            mSortOrderButton = mHeaderGadget.FindGadget<Button>(@"btn_sortmode", true);
            mLastModHeaderLabel = mHeaderGadget.FindGadget<Label>(@"lastmod_label", true);
            mLastModStack = mHeaderGadget.FindGadget<StackPanel>(@"lastmod_stack", true);
            mSelectCheck = mHeaderGadget.FindGadget<CheckBox>(@"select_check", true);
            
            HeaderGadget = mHeaderGadget;

            mSortOrderButton.OnButtonClick.DoEveryTime(() =>
            {
                mbSortDescending = !mbSortDescending;
                // Down chevron means newest first, up means oldest first.
                mSortOrderButton.StyleName = mbSortDescending ? @"aiasst_icon_chevron_down" : @"aiasst_icon_chevron_up";
                RequestRefresh();
            });
            
            CreateItemContextMenu();

            bool customs = PreferencesManager.Get<bool>("machine.General Settings.US_Customs", false);
            mLangCulture = Language.GetLanguageCulture(customs);
            
            mSelectCheck.OnUpdated.DoEveryTime((bool _checked) =>
            {
                if (_checked)
                {
                    SelectAllUnfiltered();
                }
                else
                {
                    ClearSelection();
                }
            });

            // Refreshes rows on any selection change so their checkboxes follow it.
            OnSelectionChanged += (__selection) => {RequestRefresh();};

            OnLayoutUpdate.DoEveryTime((bool _updated, rect _contentArea, rect _clipArea) =>
            {
                if (_updated)
                {
                    int gridCompactLevel = 0;
                    float renderscale = GUILayout.DPIPixelToScreenConversion;
                    // Thresholds scale with the DPI factor; at a factor of 1.5, widths below 480
                    // give level 2, 480 to 599 give level 1, and 600 or more give level 0.
                    if (_contentArea.w < 320 * renderscale)
                    {
                        gridCompactLevel = 2;
                    }
                    else if (_contentArea.w < 400 * renderscale)
                    {
                        gridCompactLevel = 1;
                    }
                    // Restyles only when the level changes, not on every layout pass.
                    if (gridCompactLevel != this.GridCompactLevel)
                    {
                        this.GridCompactLevel = gridCompactLevel;
                        mHeaderGadget.StyleName = kGridLayoutStyles[gridCompactLevel];
                        if (gridCompactLevel == 2)
                        {
                            // remove from hierarchy so it wont be rebound in NRGs
                            mLastModHeaderLabel.RemoveFromParent();
                        }
                        else if (mLastModHeaderLabel.parent == null)
                        {
                            mLastModStack.AddChildGadget(mLastModHeaderLabel, 0);
                        }
                        // Refreshes so every row is rebound and Init applies the new row style.
                        RequestRefresh();
                    }
                }
            });
        }

        private void CreateItemContextMenu()
        {
            mItemContextMenu = new ContextMenu();
            mRenameEntry = mItemContextMenu.AddLocalisedEntry(@"AIAsst_RenameChat", Menu_RenameItem);
            MenuEntry shareEntry = mItemContextMenu.AddLocalisedEntry(@"AIAsst_ShareChat", Menu_ChangeChatSharing);
            mItemContextMenu.AddSeparator();
            mDeleteEntry = mItemContextMenu.AddLocalisedEntry(@"AIAsst_DeleteChat", Menu_DeleteItem);
            
            mItemContextMenu.OnActiveStateChange.DoEveryTime((_active) =>
            {
                // Each time the single-item menu opens, the share entry shows Share or Unshare for
                // the selected chat, and it is disabled when no user is logged in.
                if (_active)
                {
                    bool isShared = ChatManager.IsChatShared(this.SelectedItem);
                    shareEntry.LocalisedLabel = isShared ? @"AIAsst_UnshareChat" : @"AIAsst_ShareChat";
                    shareEntry.Deactivated = !CurrentUser.IsLoggedIn;
                }
            });

            mMultiItemContextMenu = new ContextMenu();
            mMultiItemContextMenu.AddLocalisedEntry(@"AIAsst_DeleteChats", Menu_DeleteItem);
        }
        
        private void Menu_ChangeChatSharing()
        {
            // FocusParent is the row gadget the menu was opened on; the action is ignored if it is
            // anything else.
            if (mItemContextMenu.FocusParent is ChatItemGadget itemGadget)
            {
                ChatManager.ChangeChatSharing(itemGadget.Chat);
                RequestRefresh();
            }
        }
        
        private void Menu_RenameItem()
        {
            if (mItemContextMenu.FocusParent is ChatItemGadget itemGadget)
            {
                // The chat is read before editing starts, so the rename targets this chat even if
                // the row is later rebound.
                GMAIChat chat = itemGadget.Chat;
                itemGadget.mTitle.EditLabelInPlace();
                // DoOnce registers the handler for this edit only, so each rename request commits
                // one rename.
                itemGadget.mTitle.OnEditComplete.DoOnce((_new, _old) =>
                {
                    ChatManager.RenameChat(chat, _new);
                });
            }
        }
        
        private void Menu_DeleteItem()
        {
            // Both menus delete through the owner, which confirms and then deletes the whole
            // selection.
            mOwner.DeleteSelectedChats();
        }

        public override void Destroy()
        {
            base.Destroy();
        }

        protected override GUIBase CreateItemGadget()
        {
            var gadget = new ChatItemGadget(this);
            gadget.mBtnOptions.OnButtonClick.DoEveryTime(() =>
            {
                // Selects only this row's chat before the menu opens, so share and delete act on
                // it alone.
                SingleSelectItem(gadget.Chat);
                mItemContextMenu.ActivateMenuAtMousePos(gadget);
            });

            gadget.OnMouseUp.DoEveryTime((mousex, mousey, buttons) =>
            {
                // Opens a menu when the event's button mask lacks Right while the gadget's flags
                // still have Mouse_Right and MouseIn set. With more than one chat selected, the
                // multi-item menu, which offers only delete, is used.
                if ( (((int)buttons) & ((int)eMouseButtons.Right)) == 0
                     && (((long)gadget.SysFlags) & ((long)eSystemFlags.Mouse_Right)) != 0
                     && (((long)gadget.SysFlags) & ((long)eSystemFlags.MouseIn))!=0)
                {
                    (SelectedItemCount>1? mMultiItemContextMenu : mItemContextMenu).ActivateMenuAtMousePos(gadget);
                }
            });

            gadget.mBtnOpen.OnButtonClick.DoEveryTime(() => { mOwner.OpenChat(gadget.Chat); });

            gadget.OnMouseLeftDoubleClick.DoEveryTime((mousex, mousey, buttons) => { mOwner.OpenChat(gadget.Chat); });
            
            gadget.mSelectCheck.OnUpdated.DoEveryTime((bool _checked) =>
            {
                // The row checkbox adds its chat to the list selection or removes it, leaving
                // other selected chats unchanged.
                if (_checked)
                {
                    Selection_AddRemove(gadget.Chat, true);
                }
                else
                {
                    Selection_AddRemove(gadget.Chat, false);
                }
            });
            
            return gadget;
        }

        protected override void InitItemGadget(GUIBase _gadget, GMAIChat _item, bool _itemNewThisTime)
        {
            var entryGadget = _gadget as ChatItemGadget;
            // Rows of another type or null items are skipped and left unchanged.
            if (entryGadget == null || _item == null)
                return;

            entryGadget.Init(_item);
        }

        protected override int RowHeight()
        {
            // 40 layout pixels converted by the DPI factor, e.g. 60 at a factor of 1.5.
            return (int)(40 * GUILayout.DPIPixelToScreenConversion);
        }

        protected override Colour RowBGColour(int _index)
        {
            // Even rows use the stripe colour and odd rows the background, so row 0 is striped and
            // row 1 is plain.
            if ((_index & 1) == 0)
            {
                return StripeColour;
            }
            return BGColour;
        }
        
        protected override IEnumerable<GMAIChat> SortFilterItems(IEnumerable<GMAIChat> _in)
        {
            IEnumerable<GMAIChat> outputEnum = _in;
            // A null or empty search text keeps every chat.
            if (!string.IsNullOrEmpty(SearchText))
            {
                // Case-insensitive substring match on the display name, so "plan" matches "Project
                // Plan".
                outputEnum = _in.Where(_chat => _chat.displayName.Contains(SearchText, StringComparison.OrdinalIgnoreCase));
            }
            
            if (mbSortDescending)
            {
                return outputEnum.OrderByDescending(_item => _item.lastModifiedDT);
            }
            return outputEnum.OrderBy(_item => _item.lastModifiedDT);
        }
        
    }
}
