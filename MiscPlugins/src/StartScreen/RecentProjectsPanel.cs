/*
 * Shows the start screen's recent-projects list and switches it between a list and a grid of
 * ProjectItemGadget entries, using gadgets looked up by name in a loaded layout. The constructor
 * reads the saved view style and builds the layout, then either builds the view or greys out the
 * controls. SetGridView rebuilds the stack panel inside the scroll panel and refills it from
 * RecentProjects.List. The panel also refills whenever RecentProjects.OnLoadRecentProjects fires,
 * until Destroy unhooks it. Selecting an item closes the current project and opens the chosen one,
 * or shows a warning when its file is missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Core.CoreOS.FileAPI;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.MiscPlugins.StartScreen
{
	class RecentProjectsPanel
	{
		/// <summary>
		/// Colours that StyleManager fills in under the "ss_recentprojpanel_style" name; the field
		/// initialisers are the defaults. The same instance is passed to every item, so item
		/// highlights use these colours.
		/// </summary>
		private class StyleInfo
		{
			[CSS("hi_colour1", "item highlight gradient colour")]
			public Colour HiColour1 = new Colour(0xff65772b);
			[CSS("hi_colour2", "item highlight gradient colour")]
			public Colour HiColour2 = new Colour(0x1a65772b);

			[CSS("bg_gradient_top", "empty bg gradient colour")]
			public Colour BGGradientColTop { get; set; } = new Colour(0x80000000);
			[CSS("bg_gradient_bottom", "empty bg gradient colour")]
			public Colour BGGradientColBottom { get; set; } = Colour.NOALPHA_Black;
		}

		public SSTourIcon TourIcon { get; private set; }
		public GUIBase RootPanel { get; private set; }
		public GUIBase SurroundPanel { get; private set; }

		private IWindowInterface WindowInterface;
		private bool m_bRenderGradient = true;
		private StyleInfo m_styleInfo = new StyleInfo();

		/// <summary>
		/// Static, so every panel instance shares one current view style.
		/// </summary>
		private static bool m_bGridView;

		private Image m_listViewButton;
		private Image m_gridViewButton;
		private ScrollPanel m_scrollPanel;
		private GUIBase m_emptyPanel;

		private StackPanel m_viewStack;

		private IList<ProjectFileInfo> m_recentProjects;

		/// <summary>
		/// While false, SetGridView does nothing, so no view stack exists and the list is never
		/// filled.
		/// </summary>
		private bool m_bEnabled;

		public RecentProjectsPanel(IWindowInterface _wi, bool _enabled = true)
		{
			// Only the value Grid selects grid view; any other saved value gives the list view.
			m_bGridView = PreferencesManager.Get<eListStyle>("cloud.Start Page.RecentProjListStyle", false) == eListStyle.Grid;
			WindowInterface = _wi;
			m_bEnabled = _enabled;

			CreateLayout();

			// Style must be set after the quads are setup, as certain styles may
			// reduce the quad size to reflect a viewport.
			StyleManager.Set(m_styleInfo, "ss_recentprojpanel_style");

			if (_enabled)
			{
				SetGridView(m_bGridView);
			}
			else
			{
				// A disabled panel has both view buttons greyed out and ignoring the mouse.
				// SetEnabled undoes this, because SetGridView turns button input back on.
				m_listViewButton.StyleName = "ss_icon_inactive";
				m_listViewButton.HandleMouseEvents = false;
				m_gridViewButton.StyleName = "ss_icon_inactive";
				m_gridViewButton.HandleMouseEvents = false;
				m_scrollPanel.HandleMouseEvents = false;
			}

			m_recentProjects = RecentProjects.List;
			if (m_bEnabled)
			{
				PopulateProjectsList();
			}
			// The handler stays subscribed for the panel's lifetime, and Destroy removes it.
			RecentProjects.OnLoadRecentProjects.DoEveryTime(OnRecentProjectsLoad);

			m_scrollPanel.OnClientRender.DoEveryTime(PanelClientRender);
		}


		private void OnRecentProjectsLoad(IList<string> _pathlist)
		{
			m_recentProjects = RecentProjects.List;

			// RootPanel is null after Destroy, so a reload arriving after that does not touch
			// destroyed gadgets.
			if (RootPanel != null && m_bEnabled)
			{
				PopulateProjectsList();
			}
		}

		/// <summary>
		/// Rebuilds the current view from scratch, and does nothing while the panel is disabled.
		/// </summary>
		public void Refresh()
		{
			SetGridView(m_bGridView);
		}

		/// <summary>
		/// Builds the view that the constructor skipped when the panel was created disabled.
		/// </summary>
		public void SetEnabled()
		{
			m_bEnabled = true;

			SetGridView(m_bGridView);
			m_scrollPanel.HandleMouseEvents = true;
		}

		public void Destroy()
		{
			RootPanel.Destroy();
			// Because RootPanel is set to null here, a second Destroy call would throw.
			RootPanel = null;

			RecentProjects.OnLoadRecentProjects.Remove(OnRecentProjectsLoad);
		}

		/// <summary>
		/// Draws the backdrop gradient behind the empty-state panel, and stops once
		/// PopulateProjectsList finds projects and clears m_bRenderGradient.
		/// </summary>
		private void PanelClientRender(TimeSpan _deltatime, rect _contentArea)
		{
			if (!m_bRenderGradient)
			{
				return;
			}

			Colour top = m_styleInfo.BGGradientColTop;
			Colour bottom = m_styleInfo.BGGradientColBottom;
			GUIAlignmentInput rightGap = new GUIAlignmentInput(40, eGUIAlignmentMode.Pixel, true);

			// The quad starts at the content origin, with the top colour on its first two corners
			// and the bottom colour on the last two. It stops short of the right edge by the
			// 40-pixel gap, which matches the right margin the list view gives its stack.
			Scene.DrawQuad(0, 0,
				_contentArea.w - rightGap.value,
				_contentArea.h,
				new Colour[] { top, top, bottom, bottom }
			);
		}

		/// <summary>
		/// The first object returned for the "SS_RecentProjects" layout is taken as the root, and
		/// each named gadget is found under it. Each view button switches the view on a left-button
		/// press.
		/// </summary>
		void CreateLayout()
		{
			GUIBase rootPanel = WindowInterface.CreateLayout("SS_RecentProjects")[0] as GUIBase;
			RootPanel = rootPanel;
			m_listViewButton = rootPanel.FindGadget<Image>("listview_button");
			m_gridViewButton = rootPanel.FindGadget<Image>("gridview_button");
			m_scrollPanel = rootPanel.FindGadget<ScrollPanel>("content_panel");
			m_emptyPanel = rootPanel.FindGadget("empty_panel");
			SurroundPanel = rootPanel.FindGadget("surround_panel");
			TourIcon = rootPanel.FindGadget<SSTourIcon>("tour_icon");
			TourIcon.RequestDisabled = true;

			m_listViewButton.OnMouseDown.DoEveryTime((float _mousex, float _mousey, eMouseButtons _buttons) =>
			{
				if ((_buttons).HasFlag(eMouseButtons.Left))
				{
					SetGridView(false);
				}
			});

			m_gridViewButton.OnMouseDown.DoEveryTime((float _mousex, float _mousey, eMouseButtons _buttons) =>
			{
				if ((_buttons).HasFlag(eMouseButtons.Left))
				{
					SetGridView(true);
				}
			});
		}

		private void SetGridView(bool _bGridView)
		{
			if (!m_bEnabled)
			{
				return;
			}

			// The preference is written and saved only when the style actually changes, so Refresh
			// and the constructor can re-apply the same view without touching the preferences
			// file.
			if (m_bGridView != _bGridView)
			{
				m_bGridView = _bGridView;

				PreferencesManager.UpdateBegin();
				PreferencesManager.Set("cloud.Start Page.RecentProjListStyle", _bGridView ? eListStyle.Grid : eListStyle.List);
				PreferencesManager.UpdateEnd();
				PreferencesManager.Save("${user_directory}", true);
			}

			// The old stack and its items are destroyed before the new one is built, so the scroll
			// panel only ever holds one stack.
			m_viewStack?.Destroy();

			StackPanel viewStack = new StackPanel();

			// Grid view leaves the arrangement to the "list_view_wrap_panel" style. List view
			// stacks items top to bottom, grows the stack's height to fit them and leaves 40
			// pixels free on the right.
			if (_bGridView)
			{
				viewStack.StyleName = "list_view_wrap_panel";
				viewStack.Left = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel, false);
				viewStack.Right = new GUIAlignmentInput(10, eGUIAlignmentMode.Pixel, true);
			}
			else
			{
				viewStack.StackOrder = eStackOrder.TopToBottom;
				viewStack.ResizeMode = eStackPanelResizeMode.ResizeHeight;
				viewStack.Top = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel, false);
				viewStack.StackFlags = eStackFlags.None;
				viewStack.Left = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel, false);
				viewStack.Right = new GUIAlignmentInput(40, eGUIAlignmentMode.Pixel, true);
			}

			m_scrollPanel.AddChildGadget(viewStack);
			m_viewStack = viewStack;

			m_listViewButton.HandleMouseEvents = true;
			m_gridViewButton.HandleMouseEvents = true;

			// The button for the active view gets the active style and the other button the
			// inactive one.
			m_listViewButton.StyleName = _bGridView ? "ss_icon_inactive" : "ss_icon_active";
			m_gridViewButton.StyleName = !_bGridView ? "ss_icon_inactive" : "ss_icon_active";

			PopulateProjectsList();
		}

		private void PopulateProjectsList()
		{
			// A null or empty list leaves the empty panel and the gradient in place. Once projects
			// appear, both are removed, and later refills do not bring them back.
			if (m_recentProjects != null && m_recentProjects.Any())
			{
				m_emptyPanel.RemoveFromParent();
				m_bRenderGradient = false;

				// The loop ends only because each Destroy call takes the child out of
				// ChildGadgets.
				while (m_viewStack.ChildGadgets.Count > 0)
				{
					m_viewStack.ChildGadgets.Last().Destroy();
				}
			
				foreach (var proj in m_recentProjects)
				{
					// Items are built as list items whenever grid view is off, and each item's
					// OnSelected is routed to Item_OnSelected.
					ProjectItemGadget item = new ProjectItemGadget(proj, !m_bGridView, m_styleInfo);
					m_viewStack.AddChildGadget(item);
					item.OnSelected += Item_OnSelected;
				}
			}
		}

		private void Item_OnSelected(ProjectFileInfo _projInfo)
		{
			string projectPath = _projInfo.Path;

			// The chosen project is opened from the close callback, so it opens only after the
			// current project has closed.
			if (FileIO.CheckFileExists(projectPath))
			{
				IDE.CloseProject(() =>
				{
					IDE.OpenProject(projectPath, true, false);
				}, true);
			}
			else
			{
				StartScreenModule.ShowDialog(delegate
				{
					return MessageDialog.ShowWarning(
						"StartPage_ProjectNotExistsTitle",
						"StartPage_ProjectNotExists");
				});
			}
		}

		/// <summary>
		/// One recent-project entry, built from either the list-item or the grid-item layout. It
		/// highlights on hover and raises OnSelected with its ProjectFileInfo.
		/// </summary>
		class ProjectItemGadget : Grid
		{
			/// <summary>
			/// Height of the grid item's highlight band in layout pixels; it is scaled by the DPI
			/// conversion at draw time.
			/// </summary>
			static float hiHeight = 77;

			private Label NameLabel;
			private Label DateLabel;
			private Label PathLabel;
			private Image Icon;
			private GUIBase m_frame;
			private StyleInfo m_style;

			private ProjectFileInfo m_projInfo;
			private bool m_bListItem;

			/// <summary>
			/// Tracks hover. A change requests a redraw and, on grid items (the only ones with a
			/// frame), swaps the frame style.
			/// </summary>
			private bool Highlighted
			{
				get => m_bMouseOver;
				set
				{
					if (value != m_bMouseOver)
					{
						m_bMouseOver = value;
						RequireRender = true;

						if (m_frame != null)
						{
							m_frame.StyleName = m_bMouseOver ? "template_frame_selected" : "template_frame_default";
						}
					}
				}
			}

			private bool m_bMouseOver;

			public event Action<ProjectFileInfo> OnSelected;

			public ProjectItemGadget(ProjectFileInfo _info, bool _listItem, StyleInfo _style)
			{
				// Setup Main Layout
				m_projInfo = _info;
				m_bListItem = _listItem;
				m_style = _style;

				IWindowInterface wi = StartScreenModule.Ide.WindowManager;

				// List items have a path label but no frame, while grid items have a frame but no
				// path label, so later code checks each one for null.
				if (_listItem)
				{
					StyleName = "ss_rproj_list_item";
					wi.AddLayout(this, LayoutManager.RetrieveLayoutID("SS_ProjectListItem"));

					PathLabel = FindGadget<Label>("path_label");
				}
				else
				{
					StyleName = "ss_rproj_grid_item";
					wi.AddLayout(this, LayoutManager.RetrieveLayoutID("SS_ProjectGridItem"));
					m_frame = FindGadget("button_frame");
				}

				NameLabel = FindGadget<Label>("name_label");
				DateLabel = FindGadget<Label>("date_label");

				Icon = FindGadget<Image>("image");
				Icon.HandleMouseEvents = false;

				// Set Data (this should happen last)
				NameLabel.Caption = _info.Name;

				// DateTime.MinValue means there is no timestamp, and the date label keeps its
				// layout text. List items use the full "f" format with a " - " prefix, grid items
				// use the shorter "g" format, and both use StartScreenModule.UICulture.
				if (_info.TimeStamp != System.DateTime.MinValue)
				{
					string timeFormat = _listItem ? "f" : "g";
					string time = _info.TimeStamp.ToString(timeFormat, StartScreenModule.UICulture);
					if (m_bListItem)
					{
						time = " - " + time;
					}
					DateLabel.Caption = time;
				}

				if (PathLabel != null)
				{
					PathLabel.Caption = _info.Path;
				}

				HandleMouseEvents = true;
				OnEnter.DoEveryTime((float a, float b, eMouseButtons c) => { Highlighted = true; });
				OnLeave.DoEveryTime((float a, float b, eMouseButtons c) => { Highlighted = false; });
				OnMouseUp.DoEveryTime(MouseClick);

				if (_listItem)
				{
					OnClientRender.DoEveryTime(ClientRenderListItem);
				}
				else
				{
					OnClientRender.DoEveryTime(ClientRenderGridItem);
				}

				// Looks for "template_icon.png" under options/main in the project's folder. The
				// check is asynchronous, so the callback skips the update if the icon was
				// destroyed in the meantime, for example by a view switch.
				string projectFolder = RalvoVel.GetDirectoryName(m_projInfo.Path);
				string iconPath = RalvoVel.Combine(projectFolder, "options", "main", "template_icon.png");

				FileAPI.FileSystem.FileExists(iconPath, (_res, _ud) =>
				{
					if ((FileError)_res == FileError.OK && !Icon.Destroyed)
					{
						Icon.StyleName = "ss_recent_proj_icon";
						Icon.ImagePath = iconPath;
						RequireRender = true;
					}
				});
			}

			/// <summary>
			/// Clearing OnSelected drops the panel's handler, so a destroyed item cannot open a
			/// project.
			/// </summary>
			public override void Destroy()
			{
				OnSelected = null;
				base.Destroy();
			}

			private void MouseClick(float _mousex, float _mousey, eMouseButtons _buttons)
			{
				if (!Deactivated)
				{
					return;
				}

				// A release selects the item only while the pointer is still over it, because
				// leaving the item clears m_bMouseOver.
				if (m_bMouseOver)
				{
					OnSelected?.Invoke(m_projInfo);
				}
			}

			private void ClientRenderListItem(TimeSpan _deltatime, rect _r)
			{
				if (Highlighted)
				{
					var hicol1 = m_style.HiColour1;
					var hicol2 = m_style.HiColour2;

					// The highlight leaves an 8-pixel, DPI-scaled strip at the bottom of the item
					// undrawn; at a conversion of 2, a 100-high item gets an 84-high quad.
					float gap = 8 * GUILayout.DPIPixelToScreenConversion;

					Scene.DrawQuad(_r.left,
						   _r.top,
						   _r.w,
						   _r.h - gap,
						   new Colour[] { hicol1, hicol2, hicol2, hicol1 });
				}
			}

			private void ClientRenderGridItem(TimeSpan _deltatime, rect _r)
			{

				if (Highlighted)
				{
					var hicol1 = m_style.HiColour1;
					var hicol2 = m_style.HiColour2;

					float multiplyer = GUILayout.DPIPixelToScreenConversion;

					// The band is anchored to the item's bottom edge with the first colour on top;
					// at a conversion of 1.5 it is 115.5 high and starts 115.5 above the bottom.
					Scene.DrawQuad(_r.x,
						 _r.bottom - (hiHeight * multiplyer),
						 _r.w,
						 hiHeight * multiplyer,
						 new Colour[] { hicol1, hicol1, hicol2, hicol2 });
				}
			}
		}
	}
}
