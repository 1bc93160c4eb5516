/*
 * Builds the home page of the AI assistant window: a vertically scrolling stack with a new-chat
 * button, three preset topic buttons and a chat-history button, plus a title label and a header
 * context menu. Every button and menu entry calls back into the owning AIAsstWindowPanel, which
 * creates chats or switches pages. A topic button starts a new chat named after its localised
 * title and sends the topic's fixed query. When the window activates this panel, it gives the
 * window its title label and hides the search bar.
 */
using System.Collections.Generic;
using System.Text;
using Graphics;

using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI;
using SolbeTec.GUI.Styles;
using SolbeTec.User;

namespace SolbeTec.Plugins.AIAssistant
{
    class AIAsstHomePanel : ScrollPanel, IAIAsstContentPanel 
    {

        StackPanel mContentStack;
        AIAsstWindowPanel Container;

        Label mTitleLabel;

        ContextMenu mHeaderContextMenu;

        public ContextMenu HeaderMenu
        {
            get { return mHeaderContextMenu; }
        }

        public AIAsstHomePanel(AIAsstWindowPanel _owner)
        { 
            Container = _owner;
            ScrollPanelFlags = eScrollPanelFlags.VerticalScroll | eScrollPanelFlags.None;

            mTitleLabel = new Label();
            mTitleLabel.StyleName = "aiasst_label_title";
            mTitleLabel.LocalisationCaption = "AIAsst_HeaderTitle";

            // Stacks the buttons top to bottom with a 10 pixel inset on the left and right.
            mContentStack = new StackPanel()
            {
                StackOrder = eStackOrder.TopToBottom,
                ResizeMode = eStackPanelResizeMode.ResizeAll,

                Top = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel, false),
                Left = new GUIAlignmentInput(10, eGUIAlignmentMode.Pixel, false),
                Right = new GUIAlignmentInput(10, eGUIAlignmentMode.Pixel, false),
            };

            AddChildGadget(mContentStack);

            // A null description makes the button destroy its description label, so only the title
            // and icon show.
            HomePanelButton newchat = new HomePanelButton("AIAsst_StartNewChat", null, "icon_ai_send", () => {
                Container?.OpenNewChat();
            });
            newchat.MarginTop = new GUIAlignmentInput(20, eGUIAlignmentMode.Pixel,true);
            newchat.MarginBottom = new GUIAlignmentInput(20, eGUIAlignmentMode.Pixel, true);
            mContentStack.AddChildGadget(newchat);


            TopicInfo[] topics =
            {
                new TopicInfo("AIAsst_Home1_Title", "AIAsst_Home1_Detail", "icon_ai_quick_start", "Give me an introduction to GameMaker"),
                new TopicInfo("AIAsst_Home2_Title", "AIAsst_Home2_Detail", "icon_ai_code", "Give me an introduction to GameMaker GML programming language"),
                new TopicInfo("AIAsst_Home3_Title", "AIAsst_Home3_Detail", "icon_ai_help", "Give me an overview of best practices for GameMaker"),

            };

            foreach (TopicInfo topic in topics)
            {
                // Each click handler captures the topic from its own iteration, so every button
                // opens its own topic.
                TopicInfo _topic = topic;
                var button = new HomePanelButton(topic.Title, topic.Desc, topic.Icon, () =>
                {
                    OpenTopic(_topic);
                });
                button.Tag = topic;
                mContentStack.AddChildGadget(button);
            }

            HomePanelButton viewhistory = new HomePanelButton("AIAsst_ViewChatHistory", null, "icon_ai_send", () => {
                Container.GotoPage(eAIAsst_Page.ChatHistory);
            });
            viewhistory.MarginTop = new GUIAlignmentInput(20, eGUIAlignmentMode.Pixel, true);
            mContentStack.AddChildGadget(viewhistory);

            // The window shows this menu from its header menu button through HeaderMenu.
            mHeaderContextMenu = new ContextMenu();
            mHeaderContextMenu.AddLocalisedEntry("AIAsst_OpenChatHistory", () =>
            {
                Container.GotoPage(eAIAsst_Page.ChatHistory);
            });

            mHeaderContextMenu.AddSeparator();
            mHeaderContextMenu.AddLocalisedEntry("AIAsst_StartNewChat", () =>
            {
                Container.OpenNewChat();
            });
        }

        /// <summary>
        /// The context menu is never added as a child gadget here, so it is destroyed explicitly.
        /// </summary>
        public override void Destroy()
        {
            base.Destroy();

            mHeaderContextMenu?.Destroy();
        }

        /// <summary>
        /// Example: the first topic starts a chat named by the localised text of
        /// "AIAsst_Home1_Title" and sends "Give me an introduction to GameMaker" with the window's
        /// current service.
        /// </summary>
        void OpenTopic(TopicInfo _topic)
        {
            Container.OpenNewChat(_topic.Query, Language.GetString(_topic.Title));
        }

        /// <summary>
        /// Deactivation needs no work here, because the window removes the panel from its content
        /// cell itself.
        /// </summary>
        public void SetActive(bool active)
        {
            if (active)
            {
                Container.SetTitleGadget(mTitleLabel);
                Container.ShowSearchBar(false);
            }
        }

        /// <summary>
        /// Holds localisation keys for the title and description, an icon id in the AI icon font,
        /// and the literal query sent to the assistant.
        /// </summary>
        class TopicInfo
        {
            public string Title;
            public string Desc;
            public string Icon;
            public string Query;

            public TopicInfo(string title, string desc, string icon, string _query)
            {
                Title = title;
                Desc = desc;
                Icon = icon;
                Query = _query;
            }
        }

        /// <summary>
        /// Button whose content comes from the "AIAsst_HomeButton_Grid" layout; that layout must
        /// contain a "title_label" label, a "desc_label" label and an "icon" image.
        /// </summary>
        class HomePanelButton : Button
        {
            Image mIcon;
            public Label TitleLabel { get; private set; }
            public Label DescLabel { get; private set; }

            public HomePanelButton(string _title, string _desc, string _iconId, ButtonClick _onClick)
            {
                StyleName = "aiasst_homebutton";

                Grid g = LayoutManager.CreateLayout("AIAsst_HomeButton_Grid")[0] as Grid;

                TitleLabel = g.FindGadget<Label>("title_label");
                DescLabel = g.FindGadget<Label>("desc_label");
                mIcon = g.FindGadget<Image>("icon");

                AddChildGadget(g);
             
                TitleLabel.LocalisationCaption = _title;
                if (_desc != null)
                {
                    DescLabel.LocalisationCaption = _desc;
                }
                else
                {
                    // DescLabel still refers to the destroyed label afterwards, so nothing should
                    // touch it when no description was given.
                    DescLabel.Destroy();
                }
                if (_iconId != null)
                {
                    mIcon.FontIcon = new IconTTF("ai_icon_font", _iconId);
                }

                if (_onClick != null)
                {
                   OnButtonClick.DoEveryTime(_onClick);
                }

                // Applies the colour once now, so the title is styled before any subscription
                // change fires.
                Refresh();

                // The handler is removed in Destroy, so the module event stops calling Refresh on
                // destroyed buttons.
                AIAssistantModule.OnAISubscriptionChange.DoEveryTime(Refresh);
            }

            public override void Destroy()
            {
                base.Destroy();
                AIAssistantModule.OnAISubscriptionChange.Remove(Refresh);
            }

            void Refresh()
            { 
                // Premium access shows the title in yellow; otherwise it shows in blue.
                TitleLabel.StyleName = AIAssistantModule.PremiumAIAllowed ? "aiasst_colour_yellow" : "aiasst_colour_blue";

            }
        }
    }
}
