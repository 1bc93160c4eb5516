using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;

namespace SolbeTec.Plugins.ImageEditor.Gadgets
{
	/// <summary>
	/// Grid with a title row and a content row that the collapse button hides and restores;
	/// listeners receive the new expanded state.
	/// </summary>
	public class TitlePanel : Grid
	{
		public delegate void ExpandCollapseCallback(bool _bExpanded);

		// content for a title panel
		public ScrollPanel ContentCell;

		private Button m_collapseButton;
		private Button m_menuButton;
		private Label m_label;

		// to allow for a complex grid with more than 1 row that can be collapsed
		private GridLayout m_expandedGridLayout;
		private GUIMeasurement m_expandedMinHeight;
		private eGUIAlignmentFlags m_heightFlags;

		// listeners
		public WeakEventStruct<ExpandCollapseCallback> OnExpandCollapse = new WeakEventStruct<ExpandCollapseCallback>();

		public string LocaliseTitle
		{
			get => m_label.LocalisationCaption;
			set => m_label.LocalisationCaption = value;
		}

		private bool m_bCollapsed = false;
		private List<GUIBase> m_collapsedGadgets;

		#region Constants

		private const string kCollapsedButtonIcon = "Dock\\dock_item_arrowR.png";
		private const string kExpandedButtonIcon = "Dock\\dock_item_arrowD.png";

		#endregion

		public TitlePanel(IWindowInterface _iwin, IContextMenuProvider _menuProvider = null, string _style = "title_panel_style") : base(3, 2, _style)
		{
			StyleName = _style;

			_iwin.AddLayout(this, LayoutManager.RetrieveLayoutID("TitlePanelContents"));

			m_collapseButton = FindGadget<Button>("collapse_button");
			m_collapseButton.OnButtonClick.DoEveryTime(CollapseButtonClick);

			m_menuButton = FindGadget<Button>("menu_button");

			if (_menuProvider != null)
			{
				m_menuButton.ToolTipLocalisationCaption = _menuProvider.MenuToolTip;
				m_menuButton.OnButtonClick.DoEveryTime(
					() =>
					{
						ContextMenu contextMenu = _menuProvider.ContextMenu;
						contextMenu?.ActivateMenuAtMousePos(this, false);
					});
			}
			else
				m_menuButton.RequestDisabled = true;

			m_label = FindGadget<Label>("label_title");

			ContentCell = FindGadget<ScrollPanel>("content_cell");
			// the title row as high as its buttons, the content row the rest (in a stack, as high as the content)
			GridRowLayout = new[] { new GridLayout(0, eGridLayoutMode.Auto), new GridLayout() };
		}

		private void CollapseButtonClick()
		{
			// Row 1 is the content row; row 0 holds the title, collapse and menu buttons.
			GridLayout contentLayout = GridRowLayout[1];

			if (!m_bCollapsed)
			{
				// collapse control
				m_collapsedGadgets = new List<GUIBase>();

				// store all the current AcceptsFlow states
				// stop all AcceptsFlows for collapsed gadgets
				for (int i = 0; i < NumColumns; ++i)
				{
					// find all gadgets in the content region to not flow
					this[i, 1].FindGadgets(ref m_collapsedGadgets,
						(g) =>
						{
							if (g.AcceptsFlow)
							{
								g.AcceptsFlow = false;
								return true;
							}

							return false;
						});
				}

				// The row layout and minimum height are saved so that expanding can restore the
				// exact previous sizing.
				m_expandedGridLayout = contentLayout;
				m_expandedMinHeight = MinHeight;
				m_heightFlags = HeightFlags;

				// collapsed the row's height
				GridRowLayout[1] = new GridLayout(0, eGridLayoutMode.Pixel);
				// The minimum height is cleared, otherwise it would keep the collapsed panel from
				// shrinking.
				MinHeight = null;
				// The height flags are cleared too, so a stretching panel does not keep filling its parent.
				HeightFlags = default(eGUIAlignmentFlags);
				DirtyLayout();

				m_bCollapsed = true;

				// change the button icon
				((LabelAndIconCollection)m_collapseButton).Icon = kCollapsedButtonIcon;

				// notify listeners
				if (OnExpandCollapse.HasListeners)
					OnExpandCollapse.Throw(false);
			}
			else
			{
				GridRowLayout[1] = m_expandedGridLayout;
				MinHeight = m_expandedMinHeight;
				HeightFlags = m_heightFlags;
				DirtyLayout();

				m_bCollapsed = false;

				// change the button icon
				((LabelAndIconCollection)m_collapseButton).Icon = kExpandedButtonIcon;

				// restore AcceptsFlows
				// restart AcceptsFlow for previously collapsed gadgets
				if (m_collapsedGadgets != null)
				{
					foreach (GUIBase g in m_collapsedGadgets)
					{
						g.AcceptsFlow = true;
					}
				}

				// notify listeners
				if (OnExpandCollapse.HasListeners)
					OnExpandCollapse.Throw(true);
			}
		}
	}
}
