/*
 * Builds a popup for creating new assets of chosen resource types, in either a list layout or a
 * grid layout. The constructor picks the layout from the saved preference, and Init builds the
 * title bar buttons before CreatePanelLayout fills the client panel. The title buttons call
 * SwitchLayout, which rebuilds the panel and saves the new style as the preference. CreateAssets
 * reads the count box and the current selection, asks for confirmation when many assets would be
 * made, then adds them to the asset tree's selected item. Finally it closes the window.
 */
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Resources;
using Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Styles;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Core.Utils;

namespace SolbeTec.Plugins.AssetBrowser.Gadgets
{
	public class CreateAssetWindow : PopupWindow
	{
		//Use same window to avoid the user accidentally having loads of asset creation windows
		private static ConfirmDialog? ms_ConfirmAssetCreation;
		private IWindowInterface WindowInterface { get { return m_assetBrowser.Ide.WindowManager; } }
		private Shortcut ConfirmCreateAssetShortcut { set; get; }
		private StackPanel? m_wrapPanel;
		private ListBox? m_listBox;
		private NumericTextBox? m_countBox;
		private AssetBrowserModule m_assetBrowser;
		private GUIBase m_panel;
		private Button? m_listViewButton;
		private Button? m_gridViewButton;
		private bool m_bGridView;

		public static void ShowWindow(AssetBrowserModule _module)
		{
			var win = new CreateAssetWindow(_module);
			win.ActivateAtMouse();
		}
		/// <summary>
		/// Grid-view selection in click order; list view reads the list box's own selections
		/// instead, so this list is only filled in grid view.
		/// </summary>
		List<GUIBase> m_selected = new List<GUIBase>();

		public CreateAssetWindow(AssetBrowserModule _module)
		{
			DestroyOnClose = true;
			// The first layout follows the saved preference; later switches write the preference
			// back through UpdateAssetListStylePreference.
			bool bGridlView = AssetBrowserModule.Preferences.defaultAssetListStyle == AssetBrowserSettings.eAssetListStyle.Grid;
			Init(_module,bGridlView);
		}

		private void Init(AssetBrowserModule _module, bool _bGridView)
		{
			m_assetBrowser = _module;
			StyleName = "ab_drop_shadow";
			m_clientStyle = "ab_borderless_client_panel";

			LocaliseTitle="AssetBrowser_CreateNew";
			AddLayout(LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("ABBorderlessWindowFrame")));
			OnLayoutCreated.Throw();

			//Create Title bar
			{
				var icon = FindGadget("icon_cell");
				if (icon != null)
				{
					var addIcon = new Image();
					addIcon.StyleName = "ab_add_icon";
					icon.AddChildGadget(addIcon);
				}
				var titleStack = TitleButtonStack;
				if(titleStack!=null)
				{
					// The list and grid buttons only rebuild the panel through SwitchLayout;
					// pressing the button for the current layout does nothing.
					var ButtonList = new Button();
					ButtonList.StyleName = "title_button_style";
					ButtonList.StyleName = "ab_listview_icon";
					titleStack.AddChildGadget(ButtonList);
					m_listViewButton = ButtonList;
					ButtonList.OnButtonClick.DoEveryTime(() => {
						SwitchLayout(false);
					});

					var ButtonGrid = new Button();
					ButtonGrid.StyleName = "title_button_style";
					ButtonGrid.StyleName = "ab_gridview_icon";
					titleStack.AddChildGadget(ButtonGrid);
					m_gridViewButton = ButtonGrid;
					ButtonGrid.OnButtonClick.DoEveryTime(() => {
						SwitchLayout(true);
					});

					var ButtonImport = new Button();
					ButtonImport.StyleName = "title_button_style";
					ButtonImport.StyleName = "ab_import_icon";
					titleStack.AddChildGadget(ButtonImport);

					ButtonImport.OnButtonClick.DoEveryTime(() => {
						ResourcesHelper.OpenBrowserToImportFromYY(null);
					});
				}
			}

			//ADD BUTTONS AND ASSET ICONS TO THE WINDOW
			CreatePanelLayout(_bGridView);
		}

		public override void Destroy()
		{
			if (ConfirmCreateAssetShortcut != null)
			{
				KeyboardShortcutManager.UnregisterShortcut(ConfirmCreateAssetShortcut);
				ConfirmCreateAssetShortcut = null;
			}
			base.Destroy();
		}
		private void UpdateAssetListStylePreference()
		{
			var listStyle = m_bGridView ? AssetBrowserSettings.eAssetListStyle.Grid : AssetBrowserSettings.eAssetListStyle.List;

			// Writes and saves only when the style differs from the stored one, so toggling back
			// to the saved style causes no write.
			if (listStyle != AssetBrowserModule.Preferences.defaultAssetListStyle)
			{
				PreferencesManager.UpdateBegin();
				PreferencesManager.Set<AssetBrowserSettings.eAssetListStyle>("cloud.AssetBrowser.assetListStyle", listStyle);
				PreferencesManager.UpdateEnd();
				PreferencesManager.Save("${user_directory}", true);
			}
		}
		private void SwitchLayout(bool _bGridView)
		{
			// The early return prevents destroying and rebuilding an identical panel.
			if (m_bGridView == _bGridView)
				return;
			m_panel.Destroy();
			m_selected.Clear();
			// Both references are nulled because CreateAssets decides where selections come from
			// by whether m_listBox is null. A stale list box after switching to grid would hide
			// the grid selection.
			m_listBox = null;
			m_wrapPanel = null;
			CreatePanelLayout(_bGridView);
			UpdateAssetListStylePreference();
		}
		private void CreatePanelLayout(bool _bGridView)
		{
			// Rebuilds the whole client content for one layout and rewires the create button,
			// shortcut and double-click handlers. The shortcut clicks the create button.
			m_bGridView = _bGridView;
			string layoutName = _bGridView ? "CreateAssetGridPanel" : "CreateAssetListPanel";
			var layout = WindowInterface.CreateLayout(layoutName);
			var panel = layout[0] as GUIBase;
			m_panel = panel;
			ClientPanel.AddChildGadget(panel);

			var createBut = panel.FindGadget<Button>("create_button");
			m_countBox = panel.FindGadget<NumericTextBox>("create_count");

			createBut.OnButtonClick.DoEveryTime(CreateAssets);

			var shortcout = new GadgetShortcut("Create Asset", () => {
				createBut.ClickButton(false);
			}, this);
			// Unregisters the shortcut from a previous layout first, so one window holds at most
			// one registration; Destroy removes the last one.
			if (ConfirmCreateAssetShortcut != null)
				KeyboardShortcutManager.UnregisterShortcut(ConfirmCreateAssetShortcut);
			ConfirmCreateAssetShortcut = shortcout;
			KeyboardShortcutManager.RegisterShortcut(shortcout);

			List<IDEAssetData> types = AssetHelper.GetResourceTypes();

			if (_bGridView)
			{
				StyleName = "create_resource_window_grid";

				m_wrapPanel = panel.FindGadget<StackPanel>("wrap_panel");
				foreach (var type in types)
				{
					var childPanel = AddAssetGadget(type);
					childPanel.OnMouseLeftDoubleClick.DoEveryTime((_mx, _my, _buttons) =>
					{
						CreateAssets();
					});
				}
			}
			else
			{
				m_listBox = panel.FindGadget<ListBox>("list_box");

				foreach (var t in types)
				{
					var label = new Label();
					label.StyleName = "ab_resource_list_label";
					label.LocalisationCaption = t.localisedName;
					label.Tag = t;

					m_listBox.AddListItem(label);
				}
				m_listBox.OnGadgetDoubleClicked.DoEveryTime((_gadget, _listIndex) => {
					CreateAssets();
				});
				StyleName = "create_resource_window_list";
				{
					var child = m_listBox.ChildGadgets.Any() ? m_listBox.ChildGadgets[0] : null;
					if (child != null)
					{
						//We need to work out beforehand how the panel is going to render before things have been set up
						m_listBox.EarlyUpdateChildGadget(this, true);

						// Sizes the window so the list area is one row tall. For example, a 400 px
						// window, a 300 px list clip and a 20 px first row give 120 px.
						var newHeight = Height.ToPixels(this) - m_listBox.RelativeClipRect.h + child.RelativeContentRect.h;
						Height = new GUIMeasurement(newHeight, eGUIMeasurementMode.Pixel);
					}
				}
			}

			// The button for the layout already shown is deactivated.
			m_listViewButton.Deactivated = !_bGridView;
			m_gridViewButton.Deactivated = _bGridView;
		}
		private void CreateAssets()
		{
			// The count is the number of copies made of each selected type.
			int count = (int)m_countBox.Value;

			FastAssetTree AssetTree = m_assetBrowser.AssetTree;
			ViewItem targetLocation = AssetTree.SelectedViewItem;

			var selected = m_listBox != null ? m_listBox.GadgetSelections : m_selected;

			// For example, 3 copies of 4 selected types gives 12, which is over 10 and so needs
			// confirmation.
			int total = count * selected.Count;
			Action addResources = () =>
			{
				// _skip is true when no selected item is a GMScript type.
				bool skipScriptLang = ! selected.Any(_g => (_g.Tag as IDEAssetData)?.type == typeof(GMScript));
				IDE.ScriptLangSelect.ShowDialog(() =>
				{
					foreach (var g in selected)
					{
						var resource = g.Tag as IDEAssetData;
						for (int i = 0; i < count; ++i)
						{
							AssetTree.AddNewResource(resource, targetLocation, false);
						}
					}
				},_skip: skipScriptLang);
			};
			
			if ( 10 < total)
			{
				if (ms_ConfirmAssetCreation != null)
					ms_ConfirmAssetCreation.Destroy();

				ms_ConfirmAssetCreation = ConfirmDialog.ShowDialog("YesNoDialog", (ConfirmDialog.eResult _result) =>
				{
					if (_result == ConfirmDialog.eResult.Yes)
						addResources();

				}, "AssetBrowser_CreateLotsOfResourcesWarning","AssetBrowser_CreateLotsOfResourcesTitle",_locArgs: new string[]  { total.ToString() });

				ms_ConfirmAssetCreation.OnDestroyed.DoEveryTime((_) => 
				{ 
					ms_ConfirmAssetCreation = null;
				});
			}
			else
			{
				addResources();
			}
			
			// The window is destroyed right after a confirmation dialog is shown. addResources
			// keeps its own captured count, tree, target and selection, so it can still run when
			// the user answers Yes.
			WindowInterface.SetFocus(m_assetBrowser.Window, true, false, false);
			DeactivatePopup();
			Destroy();
		}
		/// <summary>
		/// Builds one grid tile from the CreateResource_Item layout, tags it with its type data for
		/// CreateAssets, and wires click selection.
		/// </summary>
		GUIBase AddAssetGadget(IDEAssetData _metaData)
		{
			var icon = _metaData.fontIcon;
			var caption = _metaData.localisedName;

			var layout = WindowInterface.CreateLayout("CreateResource_Item");
			var panel = layout[0] as GUIBase;
			var image = panel.FindGadget<Image>("resource_icon");
			var label = panel.FindGadget<Label>("resource_label");
			if (icon != null)
				image.FontIcon = new IconTTF(icon);
			label.LocalisationCaption = caption;

			m_wrapPanel.AddChildGadget(panel);
			panel.Tag = _metaData;

			panel.HandleMouseEvents = true;
			// The child image and label ignore the mouse, so clicks anywhere on the tile reach the
			// panel's handler.
			image.HandleMouseEvents = false;
			label.HandleMouseEvents = false;

			panel.OnMouseDown.DoEveryTime((_mousex, _mousey, _buttons) =>
			{
				// Without the Select Multiple hotkey a click replaces the selection. With it, the
				// click toggles the tile in or out of the selection.
				bool multiSelect = Hotkey.IsPressed("Select Multiple");
				if (!multiSelect)
					ClearSelected();
				if (multiSelect && m_selected.Contains(panel))
					SelectItem(panel, false);
				else
					SelectItem(panel, true);
			});
			return panel;
		}
		void SelectItem(GUIBase g, bool select)
		{
			if (select)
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
			// Deselects from the end through SelectItem, so every tile gets its unselected frame
			// style back before the list is empty.
			while(m_selected.Count > 0)
			{
				SelectItem(m_selected.Last(),false);
			}
		}
	}
}
