/*
 * Shows a popup where the user picks one or more asset types and a count, then adds that many new
 * resources of each picked type to the asset tree at its currently selected item. Init loads the
 * frame layout, adds list/grid/import buttons to the title bar, then CreatePanelLayout builds the
 * panel for the chosen view mode. SwitchLayout swaps that panel at runtime. In list view the list
 * box keeps the selection; in grid view the window tracks it in m_selected through its own mouse
 * handlers. The create button, the confirm shortcut and double-clicks all end in CreateAssets.
 * That method creates the assets, or asks first when the batch is large, and then closes the
 * window. Destroy saves the last view mode as the default if it changed.
 */
#region using

using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Resources;
using SolbeTec.Utils;

#endregion // using

namespace SolbeTec.Plugins.CorePlugins.AssetBrowser.Gadgets
{

	/// <summary>
	/// A window for creating new resource objects.
	/// </summary>
	class CreateAssetWindow : PopupWindow
	{

		#region Members

		/// <summary>
		/// Static, so it is shared by every instance: CreateAssets destroys any dialog already open
		/// before showing a new one, and the dialog's OnDestroyed handler clears this field.
		/// </summary>
		private static ConfirmDialog ms_ConfirmAssetCreation = null;

		// Members
		private StackPanel m_wrapPanel = null;
		/// <summary>
		/// Non-null only while list view is shown; CreateAssets uses this to decide where the
		/// selection comes from.
		/// </summary>
		private ListBox m_listBox = null;
		private NumericTextBox m_countBox = null;
		private AssetBrowserModule m_assetBrowser = null;
		private GUIBase m_panel = null;
		private Button m_listViewButton = null;
		private Button m_gridViewButton = null;
		/// <summary>
		/// Last mode built by CreatePanelLayout; Destroy compares it with the stored default.
		/// </summary>
		private bool m_bGridView;

		IWindowInterface WindowInterface
		{
			get { return m_assetBrowser.Ide.WindowManager; }
		}

		#endregion // Members

		#region Accessors

		/// <summary>
		/// Each call builds a new window whose starting view mode comes from the saved default list
		/// style.
		/// </summary>
		public static void ShowWindow(AssetBrowserModule _module)
		{
			CreateAssetWindow frame = new CreateAssetWindow(_module);
			frame.ActivateAtMouse(null, true);
		}

		#endregion // Accessors

		#region Overrides
		/// <summary>
		/// Grid-view selection, changed only through SelectItem and ClearSelected.
		/// </summary>
		List<GUIBase> m_selected = new List<GUIBase>();

		public CreateAssetWindow(AssetBrowserModule _module)
		{
			DestroyOnClose = true;
			bool bGridView = AssetBrowserModule.Preferences.defaultAssetListStyle == AssetBrowserSettings.eAssetListStyle.GridView;
			Init(_module, bGridView);
		}

		void Init(AssetBrowserModule _module, bool _bGridView)
		{
			m_assetBrowser = _module;

			// Set window style
			StyleName = "ab_drop_shadow";
			m_clientStyle = "ab_borderless_client_panel";
			LocaliseTitle = "AssetBrowser_CreateNew";

			// The frame layout must be added before the FindGadget and TitleButtonStack lookups
			// below, because those gadgets come from it.
			Layout layout = LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("ABBorderlessWindowFrame"));
			AddLayout(layout, null);

			// Setup the main invokable methods.
			OnLayoutCreated.Throw();

			// all this work to set the plus icon. Boo.
			GUIBase iconCell = FindGadget("icon_cell");
			if (iconCell != null)
			{
				Image iconImage = new Image();
				iconImage.StyleName = "ab_add_icon";
				iconCell.AddChildGadget(iconImage);
			}
			// add the buttons to the title bar
			StackPanel titleButtonStack = TitleButtonStack;
			if (titleButtonStack != null)
			{
				{
					Button button = new Button();
					button.StyleName = "title_button_style";
					button.StyleName = "ab_listview_icon";
					titleButtonStack.AddChildGadget(button);
					m_listViewButton = button;

					// SwitchLayout ignores a click for the mode already shown, so pressing the
					// active button does nothing.
					button.OnButtonClick += () => { SwitchLayout(false); };
				}

				{
					Button button = new Button();
					button.StyleName = "title_button_style";
					button.StyleName = "ab_gridview_icon";
					titleButtonStack.AddChildGadget(button);
					m_gridViewButton = button;

					button.OnButtonClick += () => { SwitchLayout(true); };
				}

				{
					Button button = new Button();
					button.StyleName = "title_button_style";
					button.StyleName = "ab_import_icon";
					titleButtonStack.AddChildGadget(button);

					button.OnButtonClick += () => { ResourcesHelper.OpenBrowserToImportFromYY(null); };
				}
			}

			// Runs after both view buttons are assigned, because CreatePanelLayout sets their
			// Deactivated flags.
			CreatePanelLayout(_bGridView);
		}

		public override void Destroy()
		{
			// Store list view style in preferences
			AssetBrowserSettings.eAssetListStyle eStyle = m_bGridView ? AssetBrowserSettings.eAssetListStyle.GridView : AssetBrowserSettings.eAssetListStyle.ListView;
			// Preferences are written only when the mode differs from the default; for example, a
			// window that opens in list view and is switched to grid saves GridView.
			if (eStyle != AssetBrowserModule.Preferences.defaultAssetListStyle)
			{
				PreferencesManager.UpdateBegin();
				PreferencesManager.Set("cloud.AssetBrowser.assetListStyle", eStyle);
				PreferencesManager.UpdateEnd();
				PreferencesManager.Save("${user_directory}");
			}

			// Removes the shortcut that CreatePanelLayout bound to the create button.
			KeyboardShortcutManager.UnregisterButton("global", "confirm_create_asset");
			base.Destroy();
		}

		#endregion // Overrides

		#region Controls

		void SwitchLayout(bool _bGridView)
		{
			if (m_bGridView == _bGridView)
			{
				return;
			}

			m_panel.Destroy();
			// These fields must be cleared: a stale m_listBox would make CreateAssets read a
			// destroyed list's selection instead of m_selected.
			m_listBox = null;
			m_wrapPanel = null;

			CreatePanelLayout(_bGridView);
		}

		void CreatePanelLayout(bool _bGridView)
		{
			m_bGridView = _bGridView;

			string layoutName = _bGridView ? "CreateAssetGridPanel" : "CreateAssetListPanel";
			List<IGadget> panelGadgets = WindowInterface.CreateLayout(layoutName);
			// The first gadget that the layout returns is treated as the panel root and is what
			// SwitchLayout later destroys.
			GUIBase panel = panelGadgets[0] as GUIBase;
			m_panel = panel;
			ClientPanel.AddChildGadget(panel);

			Button button = panel.FindGadget<Button>("create_button");
			m_countBox = panel.FindGadget<NumericTextBox>("create_count");

			button.OnButtonClick += CreateAssets;
			// Binds the global confirm_create_asset shortcut to this panel's create button, so the
			// shortcut runs CreateAssets.
			KeyboardShortcutManager.RegisterButton("global", "confirm_create_asset", button);

			// Create and add the IDEResourceMetaData panels
			List<IDEAssetData> ideresdata = AssetHelper.GetResourceTypes();
			if (_bGridView)
			{
				StyleName = "create_resource_window_grid";
				m_wrapPanel = panel.FindGadget<StackPanel>("wrap_panel");
				foreach (IDEAssetData res in ideresdata)
				{
					GUIBase g = AddAssetGadget(res);
					g.OnMouseLeftDoubleClick += (float _mx, float _my, eMouseButtons _buttons) =>
						{
							CreateAssets();
						};
				}

			}
			else
			{
				// list the resources
				m_listBox = panel.FindGadget<ListBox>("list_box");
				foreach (IDEAssetData res in ideresdata)
				{
					Label label = new Label();
					label.StyleName = "ab_resource_list_label";
					label.LocalisationCaption = res.localisedName;
					// The Tag holds the asset type; CreateAssets reads it back from each selected
					// gadget.
					label.Tag = res;
					m_listBox.AddListItem(label);
				}
				m_listBox.OnGadgetDoubleClicked += (GUIBase _gadget, int _listIndex) => { CreateAssets(); };
				StyleName = "create_resource_window_list";

				// We want to base the size of this panel on the number of labels it's got(some number of which we might not actually want to display)
				// We'll use some of the style data we've already got and do some ugly-ish size fiddling.
				GUIBase firstChild = m_listBox.ChildGadgets.Any() ? m_listBox.ChildGadgets[0] : null;
				if (firstChild != null)
				{
					// This will do an initial layout of the gadgets, but we will resize the window afterwards anyway
					m_listBox.EarlyUpdateChildGadget(this, true, true);
					// Replaces the list's visible height with the first child's content height;
					// for example, window 400, list clip 300 and child content 220 give a window
					// height of 320.
					float newWindowHeight = Height.value - m_listBox.RelativeClipRect.h + firstChild.RelativeContentRect.h;
					Height = new GUIAlignmentInput(newWindowHeight, eGUIAlignmentMode.AbsoluteFromParent);
				}
			}

			// Disables the button for the mode now shown.
			m_listViewButton.Deactivated = (_bGridView == false);
			m_gridViewButton.Deactivated = (_bGridView == true);
		}

		void CreateAssets()
		{
			// The cast drops any fraction, so 2.7 becomes 2.
			int count = (int)m_countBox.Value;
			FastAssetTree AssetTree = m_assetBrowser.AssetTree;
			ViewItem targetLocation = AssetTree.SelectedViewItem;

			List<GUIBase> selected = m_listBox != null ? m_listBox.GadgetSelections : m_selected;

			// For example, a count of 3 with 4 types selected gives 12 resources.
			int totalToCreate = count * selected.Count;
			// Deferred so that it can run at once or from the dialog callback; it captures the
			// count, selection and target location as they are now.
			System.Action addResources = delegate()
			{
				foreach (GUIBase g in selected)
				{
					IDEAssetData res = g.Tag as IDEAssetData;
					for (int i = 0; i < count; ++i)
					{
						AssetTree.AddNewResource(res, targetLocation);
					}
				}
			};

			// More than 10 needs confirmation: 12 asks first, while 2 × 5 = 10 creates at once.
			if (10 < totalToCreate)
			{
				if (ms_ConfirmAssetCreation != null)
				{
					ms_ConfirmAssetCreation.Destroy();
				}
				// totalToCreate is passed as the single format argument of the warning text.
				ms_ConfirmAssetCreation = ConfirmDialog.ShowDialog("YesNoDialog", (ConfirmDialog.eResult _result) => { if (_result == ConfirmDialog.eResult.Yes) { addResources(); } }, "AssetBrowser_CreateLotsOfResourcesWarning", "AssetBrowser_CreateLotsOfResourcesTitle", null, true, -1, new string[] { totalToCreate.ToString() });
				ms_ConfirmAssetCreation.OnDestroyed += (GUIBase _window) => { ms_ConfirmAssetCreation = null; };
			}
			else
			{
				addResources();
			}

			// Runs even while the dialog is pending, so the window closes right away and the
			// creation happens later only if the user answers Yes.
			WindowInterface.SetFocus(m_assetBrowser.Window);
			DeactivatePopup();
			Destroy();
		}

		GUIBase AddAssetGadget(IDEAssetData _metaData)
		{
			string icon = _metaData.fontIcon;
			string label = _metaData.localisedName;

			List<IGadget> panelGadgets = WindowInterface.CreateLayout("CreateResource_Item");
			GUIBase panel = panelGadgets[0] as GUIBase;

			// image
			Image image = panel.FindGadget<Image>("resource_icon", true);
			// label
			Label rLabel = panel.FindGadget<Label>("resource_label", true);

			// Fill resource info in gadgets.
			if (icon != null)
			{
				image.FontIcon = new global::Graphics.IconTTF(icon);
			}

			rLabel.LocalisationCaption = label;

			m_wrapPanel.AddChildGadget(panel);

			// We need to deal with the resource selection ourselves
			panel.Tag = _metaData;
			panel.HandleMouseEvents = true;
			// The child image and label ignore mouse events, so clicks reach the panel's handler
			// below.
			image.HandleMouseEvents = false;
			rLabel.HandleMouseEvents = false;
			panel.OnMouseDown += delegate(float _mousex, float _mousey, eMouseButtons _buttons)
			{
				bool bCanMulitSelect = LaptopCompatibility.IsKeyDown(eModifierKey.Ctrl);

				// Without Ctrl, a click clears the selection and selects only this item. With
				// Ctrl, it toggles this item and keeps the others.
				if (bCanMulitSelect == false) { ClearSelected(); }

				if (bCanMulitSelect == true && m_selected.Contains(panel))
				{
					SelectItem(panel, false);
				}
				else
				{
					SelectItem(panel, true);
				}
			};

			return panel;
		}

		/// <summary>
		/// Changes the frame style to show the selection state and asks for a redraw.
		/// </summary>
		void SelectItem(GUIBase g, bool select)
		{
			if (select == true)
			{
				m_selected.Add(g);
				g.StyleName = "ab_asset_select_frame";
				RequireRender = true;
			}
			else
			{
				m_selected.Remove(g);
				g.StyleName = "ab_asset_frame";
				RequireRender = true;
			}
		}

		void ClearSelected()
		{
			// Removes items from the end one at a time through SelectItem, so each item's frame
			// style is reset.
			while(m_selected.Count > 0)
			{
				SelectItem(m_selected.Last(),false);
			}
		}
		#endregion Controls
	}

}
