/*
 * Shows a grid of selectable items that is browsed like a folder tree: group items open to show
 * their children, a reusable back item returns to the parent, and a search box replaces the view
 * with matches from every level. The items on screen live both in the wrap panel and in m_itemSet,
 * while m_root holds the top-level items; AddChildGadget adds to m_root only while m_setRoot is
 * true, so rebuilds turn it off. A mouse press marks items as selected, and the release (or a
 * focus accept) opens a group, goes back, or sets SelectedItem and raises events. Item size is
 * kept in step with a slider, and the selected item's Tag string is the gadget's input value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.KeyboardShortcuts;

namespace SolbeTec.GUI.Gadgets
{
	public class ListView : GUIBase, IGadget, IInputGadget
	{
		public delegate void ItemSetChanged(ListViewItem _parent, IList<ListViewItem> _items);

		public delegate void SelectionChanged(ListViewItem _item);

		private enum eBackType
		{
			GoBack,
			CancelSearch
		}

		/// <summary>
		/// One instance is reused for both "go back" and "cancel search"; AddBackGadget rewrites
		/// its icon, caption and Parent, and Parent is the group that pressing it navigates to.
		/// </summary>
		private readonly ListViewItem m_backGadget = new ListViewItem("ListViewExplorer/icon_go_back.png", "ListViewExplorer_GoBack");

		private readonly StackPanel m_wrapPanel;

		private readonly Slider m_thumbnailSlider;

		private readonly IList<ListViewItem> m_root = new List<ListViewItem>();

		/// <summary>
		/// While true, each ListViewItem passed to AddChildGadget is recorded as a new root item;
		/// SetItemSet and DisplaySearchResults clear it while re-adding existing items so m_root is
		/// not extended with them.
		/// </summary>
		private bool m_setRoot = true;

		public IList<ListViewItem> RootItems => m_root;

		[CSS("item_size", "the size of the items", eCSSMode.Style)]
		public uint ItemSize
		{
			get
			{
				return m_itemSize;
			}
			set
			{
				m_itemSize = value;
				// Guard for SliderChanged: if the slider raises its change event for this write,
				// the handler skips it instead of re-entering this setter.
				m_ignoreSlider = true;
				m_thumbnailSlider.SliderValue = value;
				m_ignoreSlider = false;
				if (m_itemSet != null && m_itemSet.Any())
				{
					// Only items on screen are resized here; items added later take the size in
					// AddChildGadget.
					foreach (ListViewItem item in m_itemSet)
					{
						item.Width = GUIMeasurement.DpiPixels(value);
						item.Height = GUIMeasurement.DpiPixels(value);
					}
				}
			}
		}

		[CSS("min_item_size", "the minimum size of the items", eCSSMode.Style)]
		public uint MinSize
		{
			get
			{
				return m_minSize;
			}
			set
			{
				m_minSize = value;
				m_thumbnailSlider.MinValue = value;
			}
		}

		[CSS("max_item_size", "the maximum size of the items", eCSSMode.Style)]
		public uint MaxSize
		{
			get
			{
				return m_maxSize;
			}
			set
			{
				m_maxSize = value;
				m_thumbnailSlider.MaxValue = value;
			}
		}

		[CSS("caption_as_tooltip", "mirror the caption as a tooltip", eCSSMode.Style)]
		public bool CaptionAsTooltip
		{
			get
			{
				return m_captionAsTooltip;
			}
			set
			{
				m_captionAsTooltip = value;
			}
		}

		[CSS("allow_deselect", "Whether to allow deselecting on empty click", eCSSMode.Style)]
		public bool AllowDeselectEmptyClick { get; set; }

		[CSS("disable_search", "Whether to disable search functionality (true) or not (false)", eCSSMode.Style)]
		public bool DisableSearchControls
		{
			get
			{
				return m_disableSearchControls;
			}
			set
			{
				if (m_disableSearchControls != value)
				{
					m_disableSearchControls = value;
					SetDisableSearchControls(value);
				}
			}
		}

		public string Search
		{
			get
			{
				if (m_searchTextBox != null)
				{
					return m_searchTextBox.Text;
				}
				return string.Empty;
			}
			set
			{
				if (m_searchTextBox != null)
				{
					m_searchTextBox.Text = value;
				}
			}
		}

		public TextBox SearchBox
		{
			get
			{
				return m_searchTextBox;
			}
			set
			{
				if (m_searchTextBox == value)
				{
					return;
				}
				// Moves the delayed-text subscription to the new box so only the current box
				// drives SearchUpdated.
				if (m_searchTextBox != null)
				{
					m_searchTextBox.OnDelayedTextChanged.Remove(SearchUpdated);
				}
				m_searchTextBox = value;
				if (m_searchTextBox != null)
				{
					m_searchTextBox.OnDelayedTextChanged.DoEveryTime(SearchUpdated);
				}
			}
		}

		public int ItemCount
		{
			get
			{
				return m_itemCount;
			}
			set
			{
				m_itemCount = value;
				if (m_itemCountLabel != null)
				{
					// Only a count of exactly 1 takes the singular text; 0 and larger counts use
					// the plural.
					m_itemCountLabel.LocalisationCaption = ((m_itemCount == 1) ? "ListView_SearchResultsSingular" : "ListView_SearchResultsPlural");
					m_itemCountLabel.LocalisationArguments = new string[1] { m_itemCount.ToString() };
				}
			}
		}

		public ListViewItem SelectedItem
		{
			get
			{
				return m_selectedItem;
			}
			private set
			{
				// Re-setting the same item is a no-op and raises no event; the new item's
				// IsSelected flag is left to the caller, only the previous one is cleared.
				if (value == m_selectedItem)
				{
					return;
				}
				if (m_selectedItem != null)
				{
					m_selectedItem.IsSelected = false;
				}
				m_selectedItem = value;
				if (OnValueChanged.HasListeners)
				{
					// Listeners get the item's Tag as a string, or an empty string when nothing or
					// an untagged item is selected.
					OnValueChanged.Throw(value == null || value.Tag == null ? "" : value.Tag.ToString());
				}
			}
		}

		public WeakEventStruct<InputValueChanged> ItemSizeChanged = default(WeakEventStruct<InputValueChanged>);

		public WeakEventStruct<InputValueChanged> OnSearchTextChanged = default(WeakEventStruct<InputValueChanged>);

		/// <summary>
		/// The multi-selection built by mouse presses, separate from SelectedItem, which changes
		/// only on a release, a focus accept, DeselectAll or ValueFromString; SetItemSet swaps in a
		/// new list and Destroy sets it to null.
		/// </summary>
		public IList<ListViewItem> SelectedItems = new List<ListViewItem>();

		public WeakEventStruct<SelectionChanged> OnSelectedSingle = new WeakEventStruct<SelectionChanged>();

		public WeakEventStruct<ItemSetChanged> OnItemSetChanged = new WeakEventStruct<ItemSetChanged>();

		private TextBox m_searchTextBox;

		private readonly Label m_itemCountLabel;

		private int m_itemCount;

		private uint m_itemSize;

		private bool m_ignoreSearch;

		private bool m_ignoreSlider;

		/// <summary>
		/// The group that was shown before a search started, null for the root view; used to
		/// restore the view when the search is emptied and as the target of the cancel-search item.
		/// </summary>
		private ListViewItem m_currentGroup;

		/// <summary>
		/// Item under the last press; ItemSelected uses it on release to decide between finalizing
		/// and undoing.
		/// </summary>
		private ListViewItem m_mouseDownGadget;

		/// <summary>
		/// Items currently placed in the wrap panel, including the back item while it is shown.
		/// </summary>
		private readonly IList<ListViewItem> m_itemSet;

		private bool m_captionAsTooltip;

		private uint m_maxSize;

		private uint m_minSize;

		private bool m_disableSearchControls;

		private ListViewItem m_selectedItem;

		private WeakEventStruct<InputValueChanged> m_backing_OnValueChanged = default(WeakEventStruct<InputValueChanged>);

		public ListView()
		{
			Type = "list_view";
			base.UseRenderTarget = true;
			LayoutManager.AddLayout(this, LayoutManager.RetrieveLayoutID("ListView"));
			m_wrapPanel = this.FindGadget<StackPanel>("wrap_panel");
			m_thumbnailSlider = this.FindGadget<ThumbnailSlider>("slider");
			GUIBase gridBar = FindGadget("grid_bar");
			if (gridBar != null)
			{
				gridBar.OnRender.DoEveryTime(gridBar.RenderContent);
			}
			m_itemCountLabel = this.FindGadget<Label>("item_count");
			ItemCount = 0;
			base.StyleName = "list_view";
			m_itemSet = new List<ListViewItem>();
			OnRender.DoEveryTime(RenderContent);
			// ItemSize is 0 here unless a style has already set it.
			m_thumbnailSlider.SliderValue = ItemSize;
			m_thumbnailSlider.OnValueChanged.DoEveryTime((InputValueChanged)SliderChanged);
			if (m_searchTextBox != null)
			{
				m_searchTextBox.OnDelayedTextChanged.DoEveryTime(SearchUpdated);
			}
			// A press on the list itself clears every selection when the style allows it.
			OnMouseDown.DoEveryTime(delegate
			{
				if (AllowDeselectEmptyClick)
				{
					DeselectAll();
				}
			});
		}

		private void SetDisableSearchControls(bool _disable)
		{
			GUIBase gridBar = FindGadget("grid_bar");
			if (gridBar != null)
			{
				gridBar.RequestDisabled = _disable;
			}
		}

		public void SetFocusToSearch()
		{
			if (m_searchTextBox != null)
			{
				IDE.WindowManager.SetFocus(m_searchTextBox);
			}
		}

		/// <summary>
		/// Listeners hear the new text at once, but the view is rebuilt only after input has been
		/// processed. Blank text restores the current group; otherwise matching is case-insensitive
		/// substring search over every root's hierarchy, so "tex" finds both "Texture" and
		/// "MyText".
		/// </summary>
		private void SearchUpdated(string _value)
		{
			if (m_ignoreSearch)
			{
				return;
			}
			OnSearchTextChanged.Throw(_value);
			WindowManager.OnPostInput.DoOnce(delegate
			{
				if (string.IsNullOrWhiteSpace(_value))
				{
					SetItemSet(m_currentGroup);
				}
				else
				{
					IList<ListViewItem> list = new List<ListViewItem>();
					_value = _value.ToLower();
					foreach (ListViewItem root in m_root)
					{
						SearchItemHierarchy(list, root, _value);
					}
					DisplaySearchResults(list);
				}
			});
		}

		private void ClearSearchBox()
		{
			if (m_searchTextBox != null)
			{
				// Suppresses SearchUpdated for this write so clearing does not schedule a rebuild;
				// listeners are still told through the explicit throw below.
				m_ignoreSearch = true;
				m_searchTextBox.Text = string.Empty;
				m_ignoreSearch = false;
				OnSearchTextChanged.Throw(string.Empty);
			}
		}

		private void SearchItemHierarchy(ICollection<ListViewItem> _list, ListViewItem _item, string _search)
		{
			if (SearchMatch(_item, _search))
			{
				_list.Add(_item);
			}
			foreach (ListViewItem child in _item.Children)
			{
				if (SearchMatch(child, _search))
				{
					_list.Add(child);
				}
				SearchItemHierarchy(_list, child, _search);
			}
		}

		private ListViewItem FindItem(Func<ListViewItem, bool> _predicate)
		{
			return FindItem(m_root, _predicate);
		}

		/// <summary>
		/// Depth-first, parent before its children, returning the first match or null when nothing
		/// matches.
		/// </summary>
		private static ListViewItem FindItem(IEnumerable<ListViewItem> _list, Func<ListViewItem, bool> _predicate)
		{
			foreach (ListViewItem item in _list)
			{
				if (_predicate(item))
				{
					return item;
				}
				ListViewItem listViewItem = ((item.Children.Count == 0) ? null : FindItem(item.Children, _predicate));
				if (listViewItem != null)
				{
					return listViewItem;
				}
			}
			return null;
		}

		private bool SearchMatch(ListViewItem _item, string _search)
		{
			return _item.Caption.ToLower().Contains(_search);
		}

		private void SliderChanged(string _value)
		{
			if (!m_ignoreSlider)
			{
				// The setter writes the value back to the slider under the m_ignoreSlider guard.
				ItemSize = (uint)m_thumbnailSlider.SliderValue;
				if (ItemSizeChanged.HasListeners)
				{
					ItemSizeChanged.Throw(_value);
				}
			}
		}

		/// <summary>
		/// Works from the window manager's active gadget rather than the click position, and only
		/// accepts it when it is one of the wrap panel's stacked gadgets.
		/// </summary>
		private void ItemClicked(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			if (base.Destroyed)
			{
				YYDebug.BreakDebugger();
				return;
			}
			GUIBase activeGadget = IDE.WindowManager.ActiveGadget;
			if (!m_wrapPanel.StackedGadgets.Contains(activeGadget))
			{
				YYDebug.BreakDebugger();
				return;
			}
			m_mouseDownGadget = activeGadget as ListViewItem;
			if (m_mouseDownGadget == null)
			{
				YYDebug.BreakDebugger();
			}
			else
			{
				SelectItem(m_mouseDownGadget);
			}
		}

		private void SelectItem(ListViewItem _item)
		{
			// With the range hotkey and an existing selection, every panel gadget between the last
			// selected item and the clicked one is selected, inclusive. Example: last at index 5,
			// clicked at 2 gives start 2, end 5, Skip(2).Take(4), so indices 2 to 5. The last
			// index is read before DeselectAll clears the list.
			if (Hotkey.IsPressed("Select Range") && SelectedItems.Any())
			{
				int lastIndex = m_wrapPanel.StackedGadgets.IndexOf(SelectedItems.Last());
				int itemIndex = m_wrapPanel.StackedGadgets.IndexOf(_item);
				if (!Hotkey.IsPressed("Select Multiple"))
				{
					DeselectAll();
				}
				int start = Math.Min(lastIndex, itemIndex);
				int end = Math.Max(lastIndex, itemIndex);
				foreach (GUIBase gadget in m_wrapPanel.StackedGadgets.Skip(start).Take(end - start + 1))
				{
					if (!SelectedItems.Contains(gadget) && gadget is ListViewItem listViewItem)
					{
						listViewItem.IsSelected = true;
						SelectedItems.Add(listViewItem);
					}
				}
				return;
			}
			// Without the multi hotkey a plain click replaces the selection; with it the item is
			// added.
			if (!Hotkey.IsPressed("Select Multiple"))
			{
				DeselectAll();
			}
			_item.IsSelected = true;
			SelectedItems.Add(_item);
		}

		/// <summary>
		/// Keyboard acceptance: the first item in m_itemSet that has focus is finalized like a
		/// mouse release.
		/// </summary>
		private void AcceptFlow()
		{
			ListViewItem listViewItem = null;
			foreach (ListViewItem item in m_itemSet)
			{
				if (item.HasFocus)
				{
					listViewItem = item;
					break;
				}
			}
			if (listViewItem != null)
			{
				FinalizeItemSelect(listViewItem);
			}
		}

		/// <summary>
		/// The back item navigates to its Parent (null shows the root), a group opens, and only a
		/// leaf becomes SelectedItem and raises the item's and the list's events.
		/// </summary>
		private void FinalizeItemSelect(ListViewItem _item)
		{
			if (_item == m_backGadget)
			{
				SetItemSet(m_backGadget.Parent);
			}
			else if (_item.IsGroup)
			{
				SetItemSet(_item);
			}
			else
			{
				SelectedItem = _item;
				if (_item.OnSelected.HasListeners)
				{
					_item.OnSelected.Throw();
				}
				if (OnSelectedSingle.HasListeners)
				{
					OnSelectedSingle.Throw(_item);
				}
			}
		}

		private void ItemSelected(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			// Releasing outside the pressed item undoes only that item's selection from the press
			// instead of activating it.
			if (!m_mouseDownGadget.AbsoluteMouseInputRect.Contains(new point(WindowManager.MouseX, WindowManager.MouseY)))
			{
				SelectedItems.Remove(m_mouseDownGadget);
				m_mouseDownGadget.IsSelected = false;
			}
			else
			{
				FinalizeItemSelect(m_mouseDownGadget);
			}
		}

		/// <summary>
		/// Removes the displayed items and forgets every root item, so a later SetItemSet(null)
		/// shows nothing until items are added again.
		/// </summary>
		public void ClearItems()
		{
			DeselectAll();
			foreach (ListViewItem item in m_itemSet.ToList())
			{
				RemoveGadget(item);
			}
			ItemCount = 0;
			m_root.Clear();
		}

		public void SetItemSet(ListViewItem _parent)
		{
			// Clears the search first so the box does not keep filtering the new view.
			ClearSearchBox();
			m_currentGroup = _parent;
			m_setRoot = false;
			foreach (ListViewItem item in m_itemSet.ToList())
			{
				RemoveGadget(item);
			}
			ItemCount = 0;
			// Item flags were already reset by RemoveGadget and are reset again by AddChildGadget,
			// so the fresh list matches the screen; SelectedItem itself is left unchanged.
			SelectedItems = new List<ListViewItem>();
			IList<ListViewItem> list;
			if (_parent != null)
			{
				// The back item targets the parent's parent, so it moves up one level; from a
				// top-level group it leads back to the root view. The root view gets no back item.
				AddBackGadget(eBackType.GoBack, _parent.Parent);
				foreach (ListViewItem child in _parent.Children)
				{
					AddChildGadget(child);
				}
				list = _parent.Children;
			}
			else
			{
				foreach (ListViewItem rootItem in m_root)
				{
					AddChildGadget(rootItem);
				}
				list = m_root;
			}
			m_setRoot = true;
			if (OnItemSetChanged.HasListeners)
			{
				OnItemSetChanged.Throw(_parent, list);
			}
		}

		private void DisplaySearchResults(IList<ListViewItem> _items)
		{
			m_setRoot = false;
			foreach (ListViewItem item in m_itemSet.ToList())
			{
				RemoveGadget(item);
			}
			// Pressing the cancel item returns to the group shown before the search. It has
			// IncludeInItemCount off, so ItemCount ends up as the number of results.
			AddBackGadget(eBackType.CancelSearch, m_currentGroup);
			foreach (ListViewItem _item in _items)
			{
				AddChildGadget(_item);
			}
			m_setRoot = true;
		}

		private void AddBackGadget(eBackType _type, ListViewItem _group)
		{
			switch (_type)
			{
			case eBackType.GoBack:
				m_backGadget.IconPath = "ListViewExplorer/icon_go_back.png";
				m_backGadget.LocalisedCaption = "ListViewExplorer_GoBack";
				break;
			case eBackType.CancelSearch:
				m_backGadget.IconPath = "ListViewExplorer/icon_cancel.png";
				m_backGadget.LocalisedCaption = "ListViewExplorer_CancelSearch";
				break;
			default:
				YYDebug.BreakDebugger();
				break;
			}
			m_backGadget.Parent = _group;
			m_backGadget.IncludeInItemCount = false;
			AddChildGadget(m_backGadget);
		}

		private void DeselectAll()
		{
			foreach (ListViewItem selectedItem in SelectedItems)
			{
				selectedItem.IsSelected = false;
			}
			SelectedItems.Clear();
			SelectedItem = null;
		}

		public override void AddChildGadget(GUIBase _gadget, int _index = -1)
		{
			// Adding an item already on screen does nothing, which keeps handlers from being
			// subscribed twice.
			if (m_itemSet.Contains(_gadget))
			{
				return;
			}
			m_wrapPanel.AddChildGadget(_gadget, _index);
			_gadget.Width = GUIMeasurement.DpiPixels(ItemSize);
			_gadget.Height = GUIMeasurement.DpiPixels(ItemSize);
			_gadget.OnMouseDown.DoEveryTime(ItemClicked);
			_gadget.OnMouseUp.DoEveryTime(ItemSelected);
			_gadget.OnFocusAccept.DoEveryTime(AcceptFlow);
			if (_gadget is ListViewItem listViewItem)
			{
				if (m_captionAsTooltip)
				{
					listViewItem.ToolTipCaption = listViewItem.Caption;
				}
				listViewItem.IsSelected = false;
				m_itemSet.Add(listViewItem);
				if (m_setRoot)
				{
					m_root.Add(listViewItem);
					// A new root item added while a search is active reruns the search so it can
					// appear among the results.
					if (!string.IsNullOrWhiteSpace(Search))
					{
						SearchUpdated(Search);
					}
				}
				if (listViewItem.IncludeInItemCount)
				{
					ItemCount++;
				}
			}
		}

		public override bool RemoveGadget(GUIBase _gadget)
		{
			if (_gadget == null)
			{
				return false;
			}
			_gadget.OnMouseDown.Remove(ItemClicked);
			_gadget.OnMouseUp.Remove(ItemSelected);
			_gadget.OnFocusAccept.Remove(AcceptFlow);
			// List items are unsubscribed, taken off the count and detached through
			// RemoveFromParent, returning true without the base removal; other gadgets only lose
			// the handlers and go through the base.
			if (_gadget is ListViewItem listViewItem)
			{
				listViewItem.IsSelected = false;
				m_itemSet.Remove(listViewItem);
			}
			if (_gadget is ListViewItem listViewItem2)
			{
				if (listViewItem2.IncludeInItemCount)
				{
					ItemCount--;
				}
				listViewItem2.RemoveFromParent();
				return true;
			}
			return base.RemoveGadget(_gadget);
		}

		public override void Destroy()
		{
			base.Destroy();
			// The Destroyed checks skip items that base.Destroy or an earlier step has already
			// destroyed.
			if (m_mouseDownGadget != null && !m_mouseDownGadget.Destroyed)
			{
				m_mouseDownGadget.Destroy();
			}
			if (m_backGadget != null && !m_backGadget.Destroyed)
			{
				m_backGadget.Destroy();
			}
			IList<ListViewItem> root = m_root;
			if (root != null && root.Any())
			{
				foreach (ListViewItem rootItem in m_root)
				{
					if (!rootItem.Destroyed)
					{
						rootItem.Destroy();
					}
				}
			}
			SelectedItems = null;
			OnSearchTextChanged.ClearListeners();
		}

		public void Load(XmlElement _node)
		{
			LayoutManager.BasicLoad(this, _node);
		}

		public void AddLayout(XmlElement _node, LayoutInstanceID _layout)
		{
			LayoutManager.BasicAddLayout(this, _node, _layout, true);
			// Uses the base AddChildGadget so gadgets from the layout bypass the override and are
			// not treated as list items.
			LayoutManager.AddGadgets(this, _node, _layout, delegate(GUIBase _base)
			{
				base.AddChildGadget(_base);
			});
		}

		public XmlElement Save(XmlElement _parentNode, XmlDocument _document)
		{
			XmlElement xmlElement = LayoutManager.SaveGadget(this, _parentNode, _document);
			xmlElement.SetAttribute("disable_search", DisableSearchControls.ToString());
			xmlElement.SetAttribute("item_size", ItemSize.ToString());
			xmlElement.SetAttribute("allow_deselect", AllowDeselectEmptyClick.ToString());
			LayoutManager.SaveContents(this, _parentNode, _document, ChildGadgets);
			return xmlElement;
		}

		public bool IsLengthyInputOperation => false;

		public bool BlockShiftShortcuts => false;

		public string ValueToString()
		{
			if (SelectedItem == null || SelectedItem.Tag == null)
			{
				return null;
			}
			return SelectedItem.Tag.ToString();
		}

		public void ValueFromString(string _value)
		{
			// Searches the whole hierarchy for the first item whose Tag string equals the value;
			// with no match SelectedItem becomes null through the setter.
			SelectedItem = this.FindItem((ListViewItem _item) => _item.Tag != null && _item.Tag.ToString() == _value);
			if (SelectedItem == null)
			{
				return;
			}
			if (SelectedItem.Parent != null)
			{
				// Opening the parent group replaces SelectedItems, so the item is added to the new
				// list afterwards.
				SetItemSet(SelectedItem.Parent);
			}
			if (!SelectedItems.Contains(SelectedItem))
			{
				SelectedItems.Add(SelectedItem);
			}
			SelectedItem.IsSelected = true;
		}

		/// <summary>
		/// The ref return exposes the backing field itself, so subscribing through it changes the
		/// stored event rather than a copy.
		/// </summary>
		public ref WeakEventStruct<InputValueChanged> OnValueChanged => ref m_backing_OnValueChanged;
	}
}
