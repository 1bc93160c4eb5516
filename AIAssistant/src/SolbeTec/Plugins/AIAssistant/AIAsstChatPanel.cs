/*
 * Shows one AI chat as a scrollable conversation, with a footer for entering prompts and a title
 * bar holding the editable chat name and a popup of other recent chats. The owning window panel
 * drives it through SetActive. Activating attaches the footer and title to the window, hooks the
 * search bar and starts listening for connection changes. Deactivating undoes most of that and
 * cancels any pending request. Assigning Chat resets the prompt and refreshes the title and
 * content. Chat-manager rename and list-change events keep the title, the recent list and the
 * current page in step, and Destroy releases the popups and every subscription.
 */
using static SolbeTec.IDE;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Core.CoreOS;
using Core.CoreOS.Input;
using SolbeTec;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;
using SolbeTec.Resources;
using SolbeTec.User;
using SolbeTec.Utils;


namespace SolbeTec.Plugins.AIAssistant
{
	class AIAsstChatPanel : ScrollPanel, IAIAsstContentPanel
	{
		/// <summary>
		/// Unscaled pixel cap for the title; the layout handler multiplies it by the DPI conversion
		/// before applying it.
		/// </summary>
		private static int kMaxTitleWidth = 300;

		/////////////////////////////////////////////////
		// Dependencies
		//
		TextBox m_promptBox;
		Button m_goButton;
		Button m_backButton;
		Label m_offlineLabel;
		ContextMenu mHeaderMenu;

		GUIBase mTitleGadget;
		Label mTitleLabel;

		GUIBase mRecentButtonStack;
		Button mRecentButton;
		Label mRecentLabel;
		PopupWindow mRecentPopup;
		ListBox mRecentListbox;

		GUIBase mFooterGadget;

		AIChatContentPanel m_contentPanel;

		AIAsstWindowPanel Container;
		public ContextMenu HeaderMenu{ get{ return this.mHeaderMenu; } }
		public IAIChatService AIService { get{ return this.Container.AIService; } }

		GMAIChat m_chat;
		public GMAIChat Chat
		{
			get => this.m_chat;
			// Re-assigning the same chat returns early, so a half-typed prompt is not wiped.
			set
			{
				if(value == this.m_chat)
				{
					return;
				}

				this.m_chat = value;
				this.m_promptBox.Text = string.Empty;
				this.m_promptBox.SetTextCursorToEnd();
				Refresh(true);
			}
		}

		public AIAsstChatPanel(AIAsstWindowPanel _owner) : base()
		{
			this.Container = _owner;

			this.m_contentPanel = new AIChatContentPanel(this);

			this.AddChildGadget(this.m_contentPanel);

			// add our buttons
			CreateFooter();
			CreateContextMenus();

			// The title gadget is only built here; SetActive hands it to the container, which
			// places it.
			this.mTitleGadget = LayoutManager.CreateLayout("AIAsst_ChatTitle")[0] as GUIBase;
			this.mTitleLabel = this.mTitleGadget.FindGadget<Label>("title_label");
			this.mTitleLabel.AllowEditInPlace = true;
			this.mTitleLabel.MaxWidth = new GUIAlignmentInput(kMaxTitleWidth, eGUIAlignmentMode.Pixel);
			this.mTitleLabel.HandleMouseEvents = true;
			// Renaming through ChatManager raises OnChatRenamed, which updates the caption and the
			// recent list.
			this.mTitleLabel.OnEditComplete.DoEveryTime((string _new, string _old) =>
			{
				ChatManager.RenameChat(this.Chat, _new);
			});

			this.mRecentButtonStack = this.mTitleGadget.FindGadget("button_stack");
			this.mRecentButton = this.mTitleGadget.FindGadget<Button>("btn_recent");
			this.mRecentLabel = this.mTitleGadget.FindGadget<Label>("recent_label");
			this.mRecentPopup = new PopupWindow();
			this.mRecentPopup.Width = new GUIAlignmentInput(200f, eGUIAlignmentMode.Pixel);
			this.mRecentListbox = new ListBox();
			this.mRecentListbox.StyleName = "aiasst_recent_listbox";
			this.mRecentPopup.AddChildGadget(this.mRecentListbox);
			this.mRecentButton.OnButtonClick.DoEveryTime(() =>
			{
				// The popup opens at the bottom-right corner of the recent button's content
				// rectangle.
				Core.Utils.point atPos = new Core.Utils.point( this.mRecentButton.AbsoluteContentRect.right, 
					this.mRecentButton.AbsoluteContentRect.bottom);
				this.mRecentPopup.ActivateAt(atPos, null);	
			});
			this.mRecentListbox.OnGadgetSelected.DoEveryTime((GUIBase _gadget, int _listIndex) =>
			{
				// List items carry their chat in Tag, set in SetupRecentChats; items without a
				// chat are ignored.
				GMAIChat chat = (_gadget?.Tag) as GMAIChat;
				if(chat != null)
				{
					this.Container.GotoPage(eAIAsst_Page.Chat, chat);
				}
			});

			// Title width is the parent's width minus the recent button stack, capped at the
			// DPI-scaled maximum. For example, parent 400, stack 120 and conversion 1 give
			// min(280, 300) = 280. The layout is dirtied only when the value changes, so this
			// handler does not keep re-triggering itself.
			this.mTitleGadget.OnLayoutUpdate.DoEveryTime((_contentChanged, _contentArea, _clipArea) =>
			{
				if(_contentChanged)
				{
					float titleSpace = this.mRecentButtonStack.RelativeContentRect.w;
					float max = Math.Min(this.mTitleGadget.parent.RelativeContentRect.w - titleSpace, kMaxTitleWidth * GUILayout.DPIPixelToScreenConversion);
					if(this.mTitleLabel.MaxWidth.value != max)
					{
						this.mTitleLabel.MaxWidth = new GUIAlignmentInput(max, eGUIAlignmentMode.Pixel, false);
						this.mTitleGadget.DirtyLayout();
					}
				}
			});

			// Register some callbacks
			ChatManager.OnChatRenamed.DoEveryTime(OnChatRenamed);
			ChatManager.OnChatListChanged.DoEveryTime(OnChatListChanged);
		}

		public override void Destroy()
		{
			base.Destroy();
			this.mConfirmDialog?.Destroy();
			this.mRecentPopup.Destroy();
			this.mHeaderMenu?.Destroy();
			// Removed here as well, because the panel can be destroyed while still active.
			HttpUtil.OnInternetConnectionChanged -= OnInternetConnectionChanged;
			ChatManager.OnChatRenamed.Remove(OnChatRenamed);
			ChatManager.OnChatListChanged.Remove(OnChatListChanged);
		}


		private void OnChatRenamed(GMAIChat _chat)
		{
			if(_chat == this.Chat)
			{
				this.mTitleLabel.Caption = Chat.displayName;
			}
			SetupRecentChats();
		}

		private void OnChatListChanged()
		{
			// While active, if the shown chat is no longer among all chats (for example after
			// deletion), the panel falls back to the home page.
			if(this.mbActive && ChatManager.GetAllChats().FirstOrDefault(_chat => _chat == this.Chat) == null)
			{
				Container.GotoPage(eAIAsst_Page.Home);
			}
		}

		void SetupRecentChats()
		{
			// Update recent overflow chats
			var recentChats = Container.GetRecentChats();
			// The first recent chat is left out and only the rest are listed. With four recent
			// chats, three items are added, the label argument is "3" and the popup is 3*24+8 = 80
			// pixels tall. With one chat or none, the button stack is disabled.
			if(recentChats.Count > 1)
			{
				this.mRecentButtonStack.RequestDisabled = false;
				this.mRecentListbox.RemoveAllListItems();
				var subList = recentChats.Skip(1).ToList();
				this.mRecentLabel.LocalisationArguments = new string[]{ subList.Count.ToString() };

				foreach(GMAIChat chat in subList)
				{
					GUIBase listItem = LayoutManager.CreateLayout("AIAsst_RecentItem")[0] as GUIBase;
					Label itemLabel = listItem.FindGadget<Label>("label");
					itemLabel.Caption = MakeRecentLabel(chat.displayName, itemLabel.Font);
					this.mRecentListbox.AddListItem(listItem);
					// Read back by the listbox selection handler to open this chat.
					listItem.Tag = chat;
				}

				this.mRecentPopup.Height = new GUIAlignmentInput(subList.Count * 24 + 8, eGUIAlignmentMode.Pixel);
			}
			else
			{
				this.mRecentButtonStack.RequestDisabled = true;
			}
		}

		private string MakeRecentLabel(string _input, FontTTF _font)
		{
			// Names are trimmed with an ellipsis to 150 DPI-scaled pixels, then wrapped in double
			// quotes.
			float maxWidth = 150f * GUILayout.DPIPixelToScreenConversion;
			string output = Label.GetTextWithEllipsis(_input, maxWidth, _font);
			return string.Format("\"{0}\"", output);
		}

		
		//====================================================================================
		//== Footer
		void CreateFooter()
		{
			this.mFooterGadget = LayoutManager.CreateLayout("AIAsst_ChatFooter")[0] as GUIBase;

			this.m_promptBox = this.mFooterGadget.FindGadget<TextBox>("entry_text");
			this.m_goButton = this.mFooterGadget.FindGadget<Button>("btn_send");
			this.m_backButton = this.mFooterGadget.FindGadget<Button>("back_button");
			this.m_offlineLabel = this.mFooterGadget.FindGadget<Label>("offline_label");

			this.m_backButton.OnButtonClick.DoEveryTime(() =>
			{
				this.Container.NavigateBack();
			});

			// Send button
			this.m_goButton.Deactivated = true;
			this.m_goButton.OnButtonClick.DoEveryTime(() =>
			{
				SendQuery(this.m_promptBox.Text);
			});
					
			//Pressing return while focused on text box - send query
			this.m_promptBox.ConsumeEnter = false;
			this.m_promptBox.OnKeyDown.DoEveryTime((Key _key, global::Core.CoreOS.Input.Scancode _scanCode, KeyModifiers _modifiers, bool _repeat) =>
			{
				// Returning true marks Enter as handled; other keys return false and pass on.
				if(_key == Key.Enter)
				{
					SendQuery(this.m_promptBox.Text);
					return true;
				}
				return false;
			});

			this.m_promptBox.OnTextChanged.DoEveryTime((string _value)=>
			{
				if(ChatManager.IsValidQuery(_value))
				{
					this.m_goButton.Deactivated = false;
				}
				else
				{
					this.m_goButton.Deactivated = true;
				}
			});
		}

		//====================================================================================
		//== Context Menus
		void CreateContextMenus()
		{
			// Header menu only
			this.mHeaderMenu = new ContextMenu();
			this.mHeaderMenu.AddLocalisedEntry("AIAsst_OpenHome", () =>
			{
				this.Container.GotoPage(eAIAsst_Page.Home, null);
			});

			this.mHeaderMenu.AddLocalisedEntry("AIAsst_OpenChatHistory", () =>
			{
				this.Container.GotoPage(eAIAsst_Page.ChatHistory, null);
			});

			this.mHeaderMenu.AddSeparator();

			this.mHeaderMenu.AddLocalisedEntry("AIAsst_RenameChat", () =>
			{
				this.mTitleLabel.EditLabelInPlace();
			});

			var shareEntry = this.mHeaderMenu.AddLocalisedEntry("AIAsst_ShareChat", () =>
			{
				ChatManager.ChangeChatSharing(this.Chat);
				
			});

			this.mHeaderMenu.AddSeparator();

			this.mHeaderMenu.AddLocalisedEntry("AIAsst_DeleteChat", DeleteChat);

			this.mHeaderMenu.AddSeparator();

			this.mHeaderMenu.AddLocalisedEntry("AIAsst_StartNewChat", () =>
			{
				this.Container.OpenNewChat(null);
			});

			// The share entry is rebuilt on each opening, because sharing and login state can
			// change between openings. It reads "unshare" for a shared chat and is deactivated
			// while no user is logged in.
			this.mHeaderMenu.OnActiveStateChange.DoEveryTime(_active =>
			{
				if(_active)
				{
					bool isShared = ChatManager.IsChatShared(this.Chat);
					shareEntry.LocalisedLabel = isShared ? "AIAsst_UnshareChat" : "AIAsst_ShareChat";
					shareEntry.Deactivated = !IDE.CurrentUser.IsLoggedIn;
				}
			});
		}


		ConfirmDialog mConfirmDialog;
		/// <summary>
		/// Only one confirmation dialog exists at a time; any open one is destroyed before a new
		/// one is shown.
		/// </summary>
		void DeleteChat()
		{
			if(this.Chat == null)
			{
				return;
			}

			this.mConfirmDialog?.Destroy();
			this.mConfirmDialog = ConfirmDialog.ShowDialog("OKCancelDialog",(_result)=>
				{
					if(_result == ConfirmDialog.eResult.OK)
					{
						// Deleting also raises OnChatListChanged, which may itself switch the page
						// to home.
						ChatManager.DeleteChat(this.Chat);
						this.Container.NavigateBack();
					}
				},
				"AIAssistant_DeleteThisChatConfirm",
				"AIAssistant_DeleteChatTitle", "cloud.AIAssistant.Confirm Dialogs.deleteConversationConfirm");

			// ShowDialog may return null, so the destroy hook is attached only to a real dialog.
			if(this.mConfirmDialog != null)
			{
				this.mConfirmDialog.OnDestroyed.DoEveryTime((_g) =>
				{
					// The field is cleared only if it still holds this dialog, so closing an older
					// dialog cannot drop the reference to a newer one.
					if(_g == this.mConfirmDialog)
					{
						this.mConfirmDialog = null;
					}
				});
			}
		}

		//====================================================================================
		//== Logic
		private SearchBar searchBar => this.Container.SearchBar;

		bool mbActive = false;

		/// <summary>
		/// Activation focuses the prompt last, after the footer is attached and the offline state
		/// applied. Deactivation leaves the title gadget with the container.
		/// </summary>
		public void SetActive(bool active)
		{
			if(active)
			{
				this.mbActive = true;
				HttpUtil.OnInternetConnectionChanged += OnInternetConnectionChanged;
				this.Container.FooterCell.AddChildGadget(this.mFooterGadget);
				this.Container.SetTitleGadget(this.mTitleGadget);
				SetupRecentChats();
				this.Container.ShowSearchBar(true);
				searchBar.FilterStyle = false;
				this.m_contentPanel.HookSearchBar(searchBar, true);
				UpdateOfflineUI();
				this.Container.WM.SetFocus(this.m_promptBox, true, false, false);
			}
			else
			{
				this.mbActive = false;
				HttpUtil.OnInternetConnectionChanged -= OnInternetConnectionChanged;
				ChatManager.CancelCurrentRequest();
				this.m_contentPanel.HookSearchBar(searchBar, false);
				this.mFooterGadget.RemoveFromParent();
			}
		}

		private void OnInternetConnectionChanged(bool _connected)
		{
			UpdateOfflineUI();
		}

		private void UpdateOfflineUI()
		{
			// Connection state is queried afresh instead of using the event argument. Offline
			// disables the prompt and enables the offline label; online does the reverse.
			bool connected = HttpUtil.CheckForInternetConnection();
			this.m_promptBox.RequestDisabled = !connected;
			this.m_offlineLabel.RequestDisabled = connected;
		}

		/// <summary>
		/// Filter and sort setters are private, and they force a refresh only on a real change.
		/// </summary>
		eChatFilter mFilterMode = eChatFilter.AllUsers;
		public eChatFilter FilterMode
		{
			get{ return mFilterMode; }
			private set
			{
				if(value != mFilterMode)
				{
					mFilterMode = value;
					Refresh(true);
				}
			}
		}

		eChatSort mSortMode = eChatSort.NewLast;
		public eChatSort SortMode
		{
			get{ return mSortMode; }
			private set
			{
				if(value != mSortMode)
				{
					mSortMode = value;
					Refresh(true);
				}
			}
		}

		void Refresh(bool _forceRefresh = false)
		{
			// Without a chat, the title keeps its old caption, but the content panel is still
			// refreshed.
			if(this.Chat != null)
			{
				this.mTitleLabel.Caption = this.Chat.displayName;
			}
			this.m_contentPanel.Refresh(_forceUpdate:_forceRefresh);
		}

		void SendQuery(string _query)
		{
			// Validated again here because the Enter key path bypasses the send button's
			// deactivated state.
			if(!ChatManager.IsValidQuery(_query))
				return;

			this.m_promptBox.Text = string.Empty;
			this.m_promptBox.SetTextCursorToEnd();

			//is new chat?
			if(Chat.displayName == Language.GetString("AIAsst_DefaultNewChatName"))
			{
				string chatName = ChatManager.MakeInitialChatName(_query);
				ChatManager.RenameChat(this.Chat, chatName);
			}

			ChatManager.SendQuery(_query, this.Chat, this.AIService);
		}
	}
}
