/*
 * Fills a scroll panel with a fixed list of help topics, one button each, stacked vertically, and
 * builds a title label showing how many topics there are. When activated, it hands that label to
 * the owning window panel as the title and shows the search bar; deactivation does nothing. It
 * offers no header menu, so HeaderMenu is always null.
 */
using System;
using System.Linq;
using Core.CoreOS;
using SolbeTec;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;
using SolbeTec.Resources;
using SolbeTec.Utils;

namespace SolbeTec.Plugins.AIAssistant
{
	class AIAsstHelpPanel : ScrollPanel, IAIAsstContentPanel
	{
		public ContextMenu HeaderMenu{ get{ return null; } }

		StackPanel mContentStack;
		AIAsstWindowPanel Container;
		Label mTitleLabel;

		public AIAsstHelpPanel(AIAsstWindowPanel _owner) : base()
		{
			this.Container = _owner;
			this.ScrollPanelFlags = eScrollPanelFlags.AdjustToScrollBars;

			this.mTitleLabel = new Label();
			this.mTitleLabel.StyleName = "aiasst_label_title";

			// The stack grows top to bottom and stretches its width, inset 10 pixels on each side.
			this.mContentStack = new StackPanel()
			{
				StackOrder = eStackOrder.TopToBottom,
				ResizeMode = eStackPanelResizeMode.ResizeWidth,
				Top = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel, false),
				Left = new GUIAlignmentInput(10, eGUIAlignmentMode.Pixel, false),
				Right = new GUIAlignmentInput(10, eGUIAlignmentMode.Pixel, false),
			};
			this.AddChildGadget(mContentStack);

			var topics = new [] {
				new TopicInfo("Getting Started with GameMaker", "All you need to know to get started", 11),
				new TopicInfo("The Latest Features in GameMaker", "Check out what's new", 1),
				new TopicInfo("Learn To Code", "A beginners guide to coding in GML", 3),
				new TopicInfo("What is GML?", "Explore GameMaker's coding language", 2),
				new TopicInfo("GameMaker Community", "Become part of our amazing GM Community", 9),
				new TopicInfo("Example topic title", "Example topic description", 1),
			};

			foreach(var topic in topics)
			{
				// Each click lambda captures this per-iteration copy, so each button opens its own
				// topic.
				var _topic = topic;
				var topicButton = new TopicButton(topic.Title, topic.Desc, topic.ArticleCount, () =>
				{
					OpenTopic(_topic);
				});

				this.mContentStack.AddChildGadget(topicButton);
			}

			// The key is chosen by count; the six topics here select the plural key with argument
			// "6".
			this.mTitleLabel.LocalisationCaption = topics.Count() == 1 ? "AIAsst_TopicCountSingular" : "AIAsst_TopicCountPlural";
			this.mTitleLabel.LocalisationArguments = new string[]{ topics.Length.ToString() };
		}


		private void OpenTopic(TopicInfo _topic)
		{
		}

		/// <summary>
		/// Each button is built from a grid layout with title, description and article-count
		/// labels. The click handler is attached only when one is supplied.
		/// </summary>
		class TopicButton : Button
		{
			public Label TitleLabel { get; private set; }
			public Label DescLabel { get; private set; }
			public Label ArticleLabel { get; private set; }
			
			public TopicButton(string title, string desc, int articleCount, ButtonClick _onClick)
			{
				this.StyleName = "aiasst_homebutton";

				var gridLayout = LayoutManager.CreateLayout("AIAsst_TopicButton_Grid")[0] as Grid;
				this.TitleLabel = gridLayout.FindGadget<Label>("title_label");
				this.DescLabel = gridLayout.FindGadget<Label>("desc_label");
				this.ArticleLabel = gridLayout.FindGadget<Label>("article_label");
				this.AddChildGadget(gridLayout);

				this.TitleLabel.Caption = title;
				this.DescLabel.Caption = desc;
				// A count of 1 picks the singular key; 11, for example, picks the plural key with
				// argument "11".
				this.ArticleLabel.LocalisationCaption = articleCount == 1 ? "AIAsst_ArticleCountSingular" : "AIAsst_ArticleCountPlural";
				this.ArticleLabel.LocalisationArguments = new string[]{ articleCount.ToString() };

				if(_onClick != null)
				{
					this.OnButtonClick.DoEveryTime(_onClick);
				}
			}
		}

		/// <summary>
		/// Plain data holder for one topic's title, description and article count, filled by the
		/// constructor.
		/// </summary>
		class TopicInfo
		{
			public string Title;
			public string Desc;
			public int ArticleCount;

			public TopicInfo(string title, string desc, int artcount)
			{
				this.Title = title;
				this.Desc = desc;
				this.ArticleCount = artcount;
			}
		}

		public void SetActive(bool active)
		{
			if(active)
			{
				this.Container.SetTitleGadget(this.mTitleLabel);
				this.Container.ShowSearchBar(true);
			}
		}
	}
}
