/*
 * Shows prefab cards in a gallery that can be filtered, searched and sorted. The constructor loads
 * the "PrefabBrowser" layout, wires its buttons, search box and zoom slider, and forwards display
 * settings to the inner PrefabListViewGadget. The full item array is kept here. Any change to the
 * data, categories, search text or sort order runs CalculateFilterAndSearchResults to build the
 * array the list view shows, then refreshes the selection count label. Grid or list mode and the
 * zoom index drive ApplyCardDimensionsFromProperties, which sizes cards from the window width. A
 * right-click opens a context menu whose filter, sort and zoom submenus feed back into the same
 * properties.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Linq;
using System.Xml;

using Core.CoreOS.FileAPI;

using Search = SolbeTec.GUI.Gadgets.Prefabs.Search;

using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using SolbeTec.GUI.Layout;

namespace SolbeTec.GUI.Gadgets.Prefabs
{
	public class PrefabBrowserGadget : GUIBase, IGadget
	{
		// This is the smallest of the lot
		private readonly static float[] m_zoomDenominators = { 25, 20, 16, 9, 6 };
		// Width:Height of the card itself
		private const float CardWidthToHeightRatio = 1.2f;
		
		/// <summary>
		/// Unfiltered items as supplied through DataSource. The list view holds only the filtered
		/// and sorted subset, but selection counts are taken from this array.
		/// </summary>
		private ImmutableArray<PrefabListItemData> m_fullDataSetDataSource;
		/// <summary>
		/// One entry per name passed to Categories. The entries are mutable, and the filter menu
		/// changes their IsSelected in place.
		/// </summary>
		private ImmutableArray<PrefabBrowserFilterCategory> m_prefabBrowserCriteria;

		private Image m_listViewButton;
		private Image m_gridViewButton;
		private PrefabListViewGadget m_prefabListView;
		private TextBox m_searchTextBox;
		private Label m_selectedLabel;
		private ThumbnailSlider m_thumbnailSlider;
		private bool m_sortAscending = true;
		/// <summary>
		/// Last search text acted on. RefreshSearch compares against it to skip needless rebuilds,
		/// and ShowingAll treats any non-empty value as an active filter.
		/// </summary>
		private string m_mostRecentSearch = "";

		public WeakEventStruct<AddContextMenuItemsDelegate> OnAddContextMenuItems = new();

		private bool m_isGrid = true;
		/// <summary>
		/// Index into m_zoomDenominators, starting at 1, and kept in step with the slider in both
		/// directions.
		/// </summary>
		private int m_gridMagnificationIndex = 1;
		
		/// <summary>
		/// Child gadgets are looked up by their names in the layout, so those names must match.
		/// Card sizes and button styles are applied before the content is attached, so the first
		/// layout already matches the default grid mode and zoom index.
		/// </summary>
		public PrefabBrowserGadget()
		{
			var content = LayoutManager.CreateLayout("PrefabBrowser")[0] as GUIBase;
			m_prefabBrowserCriteria = ImmutableArray<PrefabBrowserFilterCategory>.Empty;
			m_prefabListView = content.FindGadget<PrefabListViewGadget>("prefab_list_view");
			m_listViewButton = content.FindGadget<Image>("listview_button");
			m_gridViewButton = content.FindGadget<Image>("gridview_button");
			m_searchTextBox = content.FindGadget<TextBox>("search_text");
			m_selectedLabel = content.FindGadget<Label>("selected_count_status");
			m_thumbnailSlider = content.FindGadget<ThumbnailSlider>("zoom_slider");
			
			// Selection changes made by clicking cards happen inside the list view, so the label
			// is refreshed whenever the list view reports one.
			m_prefabListView.OnSelectionChanged.DoEveryTime(UpdateStatusBarText);
			
			m_listViewButton.OnMouseDown.DoEveryTime((_mousex, _mousey, _buttons) =>
			{
				if (_buttons.HasFlag(eMouseButtons.Left))
				{
					IsGrid = false;
				}
			});
				
			m_gridViewButton.OnMouseDown.DoEveryTime((_mousex, _mousey, _buttons) =>
			{
				if (_buttons.HasFlag(eMouseButtons.Left))
				{
					IsGrid = true;
				}
			});

			m_searchTextBox.OnTextChanged.DoEveryTime(RefreshSearch);

			// With five denominators the slider runs from 0 to 4, and its centre is 4 / 2 = 2 by
			// integer division. The knob starts at the current index, 1.
			int maxZoomLevels = m_zoomDenominators.Length - 1;
			m_thumbnailSlider.MinValue = 0;
			m_thumbnailSlider.MaxValue = maxZoomLevels;
			m_thumbnailSlider.CentreValue = maxZoomLevels / 2;
			m_thumbnailSlider.SliderValue = m_gridMagnificationIndex;
			m_thumbnailSlider.Snap = false;
			m_thumbnailSlider.MinDragIncrement = 1;
			m_thumbnailSlider.ClickIncrement = 1;
			m_thumbnailSlider.FlowIncrement = 1;
			// Slider moves go through ZoomLevelIndex, which reads the slider's numeric value
			// instead of the string argument.
			m_thumbnailSlider.OnValueChanged.DoEveryTime((_value) =>
			{
				MyThumbnailSliderChanged(_value);
			});
				
			ApplyCardDimensionsFromProperties();
			SyncButtonStylesFromIsGridProperty();
			
			UpdateStatusBarText();
			AddChildGadget(content);
			
			// The preview hook decides which gadget receives a right-click, and HandleMouseDown
			// then opens the context menu.
			OnPreviewMouseInput.DoEveryTime(HandlePreviewMouseInput);
			OnMouseDown.DoEveryTime(HandleMouseDown);
		}
		
		/// <summary>
		/// Assigning a new array at once rebuilds the displayed list and the status text.
		/// </summary>
		public ImmutableArray<PrefabListItemData> DataSource
		{
			get => m_fullDataSetDataSource;
			set
			{
				m_fullDataSetDataSource = value;
				UpdateListFromDataOrFilterOrSortChange();
			}
		}

		/// <summary>
		/// The filtered, searched and sorted array most recently pushed into the list view by
		/// UpdateListFromDataOrFilterOrSortChange.
		/// </summary>
		public ImmutableArray<PrefabListItemData> DisplayedDataSource => m_prefabListView.DataSource;
		
		public string AlternateImagePath
		{
			get => m_prefabListView.AlternateImagePath;
			set => m_prefabListView.AlternateImagePath = value;
		}

		public bool MultiSelectEnable
		{
			get => m_prefabListView.MultiSelectEnable;
			set => m_prefabListView.MultiSelectEnable = value;
		}
		
		/// <summary>
		/// Write-only. It replaces every filter category with a new object, so earlier tick states
		/// are not carried over, and then refilters the list.
		/// </summary>
		public ImmutableArray<string> Categories
		{
			set
			{
				m_prefabBrowserCriteria = value.Select(name => new PrefabBrowserFilterCategory(name)).ToImmutableArray();
				UpdateListFromDataOrFilterOrSortChange();
			}
		}

		/// <summary>
		/// True when there is no search text and every category is ticked. With no categories at
		/// all, All returns true, so only the search text matters. It picks the plain or "Filtered"
		/// wording of the selection menu items.
		/// </summary>
		public bool ShowingAll => string.IsNullOrEmpty(m_mostRecentSearch) && m_prefabBrowserCriteria.All(cat => cat.IsSelected);
		
		/// <summary>
		/// Only a real change restyles the two view buttons and recomputes card sizes.
		/// </summary>
		public bool IsGrid
		{
			get => m_isGrid;
			set
			{
				if (value != m_isGrid)
				{
					m_isGrid = value;
					SyncButtonStylesFromIsGridProperty();
					ApplyCardDimensionsFromProperties();
				}
			}
		}
		
		/// <summary>
		/// Out-of-range values wrap around instead of being rejected: with five levels, 5 becomes 0
		/// and -1 becomes 4. The slider is written only when it disagrees with the stored index,
		/// and the equality check at the top stops a slider event from re-running the work. List
		/// mode keeps a fixed line size, so card sizes are reapplied only in grid mode.
		/// </summary>
		public int ZoomLevelIndex
		{
			get => m_gridMagnificationIndex;
			set
			{
				if (m_gridMagnificationIndex != value)
				{
					m_gridMagnificationIndex = value;
					
					if (m_gridMagnificationIndex >= m_zoomDenominators.Length)
					{
						m_gridMagnificationIndex = 0;
					}
					else if (m_gridMagnificationIndex < 0)
					{
						m_gridMagnificationIndex = m_zoomDenominators.Length - 1;
					}

					if (m_thumbnailSlider.SliderValue != m_gridMagnificationIndex)
					{
						m_thumbnailSlider.SliderValue = m_gridMagnificationIndex;
					}

					if (IsGrid)
					{
						ApplyCardDimensionsFromProperties();
					}
				}
			}
		}

		/// <summary>
		/// Changing the direction re-runs the whole filter, search and sort pipeline.
		/// </summary>
		public bool SortAscending
		{
			get => m_sortAscending;
			set
			{
				if (m_sortAscending != value)
				{
					m_sortAscending = value;
					UpdateListFromDataOrFilterOrSortChange();
				}
			}
		}

		/// <summary>
		/// Acts only on right-clicks, and only while the gadget handles mouse events. It uses
		/// WindowManager's current pointer position instead of the passed coordinates, and returns
		/// the search box when the pointer is over it and this gadget otherwise.
		/// </summary>
		private GUIBase HandlePreviewMouseInput(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			if (HandleMouseEvents && _buttons.HasFlag(eMouseButtons.Right))
			{
				var x = WindowManager.MouseX;
				var y = WindowManager.MouseY;
				if (WindowManager.MouseIsOverGadget(m_searchTextBox, x, y))
				{
					return m_searchTextBox;
				}
				else
				{
					return this;
				}
			}

			return null;
		}
		
		/// <summary>
		/// The index of the card under the pointer goes through CreateContextMenu to the
		/// OnAddContextMenuItems subscribers.
		/// </summary>
		private void HandleMouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			if (_buttons.HasFlag(eMouseButtons.Right))
			{
				int intersectedIndex = m_prefabListView.FindIntersectedCardIndex(_mousex, _mousey);
				var contextMenu = CreateContextMenu(intersectedIndex);
				
				contextMenu.ActivateMenuAtMousePos(this, false);
			}
		}

		/// <summary>
		/// Subscriber entries come first, followed by the filter, selection, sort and zoom groups
		/// with separators between them. The submenus are passed as builder methods instead of
		/// being built here.
		/// </summary>
		private ContextMenu CreateContextMenu(int dataSourceIndexIfApplies)
		{
			var contextMenu = new ContextMenu();

			OnAddContextMenuItems.Throw(contextMenu, dataSourceIndexIfApplies);
			contextMenu.AddLocalisedLazySubMenuEntry("PrefabBrowser_Filter", GetFilterContextMenu);
			contextMenu.AddSeparator();
			
			var isShowingAll = ShowingAll;
			
			var selectAllString = isShowingAll? "PrefabBrowser_SelectAll" : "PrefabBrowser_SelectAllFiltered";
			var deSelectAllString = isShowingAll ? "PrefabBrowser_DeselectAll" : "PrefabBrowser_DeselectAllFiltered";
			var toggleAllString = isShowingAll ? "PrefabBrowser_ToggleAll" : "PrefabBrowser_ToggleAllFiltered";
			
			contextMenu.AddLocalisedEntry(selectAllString, SelectAll);
			contextMenu.AddLocalisedEntry(deSelectAllString, ClearSelection);
			contextMenu.AddLocalisedEntry(toggleAllString, ToggleSelection);
			contextMenu.AddSeparator();

			contextMenu.AddLocalisedLazySubMenuEntry("PrefabBrowser_Sort", GetSortContextMenu);
			contextMenu.AddSeparator();
			contextMenu.AddLocalisedLazySubMenuEntry("PrefabBrowser_Zoom", GetZoomContextMenu);
			
			return contextMenu;
		}

		/// <summary>
		/// The label is refreshed after each bulk selection change made from the menu.
		/// </summary>
		private void SelectAll()
		{
			m_prefabListView.SelectAll();
			UpdateStatusBarText();
		}

		private void ClearSelection()
		{
			m_prefabListView.ClearSelection();
			UpdateStatusBarText();
		}

		private void ToggleSelection()
		{
			m_prefabListView.ToggleSelection();
			UpdateStatusBarText();
		}

		private ContextMenu GetSortContextMenu()
		{
			var contextMenu = new ContextMenu();

			contextMenu.AddLocalisedEntry("PrefabBrowser_SortAZ", () =>
			{
				SortAscending = true;
			});	
			contextMenu.AddLocalisedEntry("PrefabBrowser_SortZA", () =>
			{
				SortAscending = false;
			});	

			return contextMenu;
		}
		
		/// <summary>
		/// A new object per loop pass holds that pass's index, so each menu lambda captures its own
		/// value. The shared for-loop variable would equal the array length by the time any entry
		/// is clicked.
		/// </summary>
		private class MenuIndex
		{
			public int index;
		}

		/// <summary>
		/// Entries are numbered from 1 for display, so index 0 shows as level 1. Choosing one sets
		/// ZoomLevelIndex, which also moves the slider.
		/// </summary>
		private ContextMenu GetZoomContextMenu()
		{
			var contextMenu = new ContextMenu();

			for (int i = 0; i < m_zoomDenominators.Length; i++)
			{
				var menuIndex = new MenuIndex {index = i};
				var zoomLevel = Language.GetString("PrefabBrowser_ZoomLevel");
				
				contextMenu.AddEntry($"{zoomLevel} {i + 1}", () =>
				{
					ZoomLevelIndex = menuIndex.index;
				});
			}

			return contextMenu;
		}

		/// <summary>
		/// A Show all checkbox comes first, then one checkbox per category, each set to its current
		/// state.
		/// </summary>
		private ContextMenu GetFilterContextMenu()
		{
			var contextMenu = new ContextMenu();
			contextMenu.RaiseEventsWhenAdding = false;

			var showingAllString = Language.GetString("PrefabBrowser_ShowAll");
			contextMenu.AddCheckBoxEntry(showingAllString, ShowingAll, OnShowAllCheckChanged);
			
			var criteria = m_prefabBrowserCriteria;
			
			for (int i = 0; i < criteria.Length; i++)
			{
				var menuIndex = new MenuIndex {index = i};
				contextMenu.AddCheckBoxEntry(criteria[i].CategoryName, criteria[i].IsSelected, (state) =>
				{
					FilterOptionCheckChanged(menuIndex, state);
				});
			}

			return contextMenu;
		}

		/// <summary>
		/// Ticking Show all selects every category and unticking clears them all. The search text
		/// is left alone, so ShowingAll can still be false afterwards.
		/// </summary>
		private void OnShowAllCheckChanged(bool newState)
		{
			foreach (var category in m_prefabBrowserCriteria)
			{
				category.IsSelected = newState;
			}

			UpdateListFromDataOrFilterOrSortChange();
		}
		
		private void FilterOptionCheckChanged(MenuIndex menuIndex, bool state)
		{
			m_prefabBrowserCriteria[menuIndex.index].IsSelected = state;
			UpdateListFromDataOrFilterOrSortChange();
		}

		private void SyncButtonStylesFromIsGridProperty()
		{
			m_listViewButton.StyleName = (IsGrid ? "ss_icon_inactive" : "ss_icon_active");
			m_gridViewButton.StyleName = (IsGrid ? "ss_icon_active" : "ss_icon_inactive");
		}

		/// <summary>
		/// Counts come from the full data set, not the filtered view, so selected items hidden by a
		/// filter still count. For example, 3 selected of 40 uses the CountSelected format with (3,
		/// 40), while none selected uses CountTotal with 40. An unset or empty array gives 0 for
		/// both counts.
		/// </summary>
		private void UpdateStatusBarText()
		{
			int totalCount = 0;
			int selectedCount = 0;
			
			if (!m_fullDataSetDataSource.IsDefaultOrEmpty)
			{
				selectedCount = m_fullDataSetDataSource.CountSelected();
				totalCount = m_fullDataSetDataSource.Length;
			}

			string message = string.Empty;

			if (selectedCount == 0)
			{
				message = string.Format(Language.GetString("PrefabBrowser_CountTotal"), totalCount);
			}
			else
			{
				message = string.Format(Language.GetString("PrefabBrowser_CountSelected"), selectedCount, totalCount);
			}
			
			m_selectedLabel.Caption = message;
		}
		
		/// <summary>
		/// In grid mode the gap grows with the zoom index, and the width is the window width over
		/// the denominator, rounded down. At index 1 on a 1920 px window: width = floor(1920 / 20)
		/// = 96, height = floor(96 * 1.2) = 115, and gap = 2 scaled pixels. List mode ignores the
		/// zoom index and uses the list view's maximum card width, a 50-pixel line and a 2-pixel
		/// gap, all scaled by DPIPixelToScreenConversion.
		/// </summary>
		private void ApplyCardDimensionsFromProperties()
		{
			float gapSize;
			float cardWidth;
			float cardHeight;
			
			if (IsGrid)
			{
				gapSize = (m_gridMagnificationIndex + 1) * DPIPixelToScreenConversion;
				cardWidth = (float)Math.Floor(WindowManager.Width / m_zoomDenominators[m_gridMagnificationIndex]);
				cardHeight = (float)Math.Floor(cardWidth * CardWidthToHeightRatio);
				m_prefabListView.SetCardDimensions(cardWidth, cardHeight, gapSize);
			}
			else
			{
				gapSize = 2 * DPIPixelToScreenConversion;
				float listViewLineHeight = 50 * DPIPixelToScreenConversion;
				m_prefabListView.SetCardDimensions(m_prefabListView.CardMaxWidthPx, listViewLineHeight, gapSize); 
			}
		}

		/// <summary>
		/// The string argument is ignored, and the slider's own value is truncated to an int.
		/// </summary>
		private void MyThumbnailSliderChanged(string _value)
		{
			ZoomLevelIndex = (int)m_thumbnailSlider.SliderValue;
		}

		/// <summary>
		/// Text equal to the last search under Search.StringComparisonMode returns early without a
		/// rebuild.
		/// </summary>
		private void RefreshSearch(string _value)
		{
			if (string.Compare(_value, m_mostRecentSearch, Search.StringComparisonMode) == 0)
			{
				return;
			}
			
			m_mostRecentSearch = _value;
			UpdateListFromDataOrFilterOrSortChange();
		}
		
		/// <summary>
		/// Reads the search text straight from the text box, so sort and filter changes keep the
		/// current search.
		/// </summary>
		private void UpdateListFromDataOrFilterOrSortChange()
		{
			m_prefabListView.DataSource = CalculateFilterAndSearchResults(m_fullDataSetDataSource, m_prefabBrowserCriteria, m_searchTextBox.Text, m_sortAscending);
			UpdateStatusBarText();
		}

		/// <summary>
		/// Static, so it can run without a gadget instance. An empty category list means no
		/// category filter. Otherwise an item survives only if at least one of its categories is
		/// ticked, so unticking every category empties the result. The survivors go through
		/// Search.RunQuery keyed on DisplayName and are then ordered by DisplayName in the
		/// requested direction.
		/// </summary>
		public static ImmutableArray<PrefabListItemData> CalculateFilterAndSearchResults(ImmutableArray<PrefabListItemData> fullDataSet, 
			ImmutableArray<PrefabBrowserFilterCategory> filterCategories, string searchBoxString, bool sortAscending)
		{
			// Default and empty arrays both give an empty result before any LINQ call touches
			// them.
			if (fullDataSet.IsDefaultOrEmpty)
			{
				return ImmutableArray<PrefabListItemData>.Empty;
			}
			
			var filterCriteria = fullDataSet;
			
			if (filterCategories.IsEmpty == false)
			{
				filterCriteria = fullDataSet.Where(x => x.IsInTheSelectedCategoriesOf(filterCategories)).ToImmutableArray();
			}
			
			var query = Search.RunQuery(searchBoxString, filterCriteria, prefab => prefab.Export.DisplayName);

			string sortkeySelector(PrefabListItemData item) => item.Export.DisplayName;
			var sort = sortAscending ? query.OrderBy(sortkeySelector) : query.OrderByDescending(sortkeySelector);
			
			return sort.ToImmutableArray();
		}
		
		public void Load(XmlElement _node)
		{
			LayoutManager.BasicLoad<PrefabBrowserGadget>(this, _node);
		}

		public void AddLayout(XmlElement _node, LayoutInstanceID _instance)
		{
			LayoutManager.BasicAddLayout<PrefabBrowserGadget>(this, _node, _instance);
		}

		public virtual XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
		{
			XmlElement node = LayoutManager.SaveGadget(this, _parentNode, _parentDocument);
			LayoutManager.SaveContents(this, node, _parentDocument);
			return node;
		}
	}
}
