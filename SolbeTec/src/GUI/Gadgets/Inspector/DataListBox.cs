/*
 * An abstract scrolling panel that shows the items of a source list as child gadgets, either in
 * rows (list view) or as a wrapping grid. Setters, layout changes and scrolling set the flags
 * m_bRebuildView and m_bUpdateGadgets. OnPreProcess reads them once per frame: it first copies the
 * sorted and filtered items into m_viewList, then builds gadgets only for the visible part of that
 * list. Gadgets are reused from the previous pass, taken from a pool, or made by the subclass.
 * Selection is a set plus an anchor item (m_lastSelectedItem), changed by mouse, keyboard and
 * public methods, and reported through OnSelectionChanged. In list view, drag and drop works out a
 * new order and hands it to OnReorder, and ClientRender draws row backgrounds, selection, hover
 * and drop markers behind the gadgets.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Core.CoreOS.Input;

using SolbeTec.KeyboardShortcuts;

using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI.Styles;

namespace SolbeTec.GUI.Gadgets.Inspector
{
  //------------------------------------------------------------------------------------------------
  public abstract class DataListBox<T> : ScrollPanel where T : class
  {
    //------------------------------------------------------------------------------------------------
    #region Constructor

    private static Hotkey MultiSelectHotkey = KeyboardShortcutManager.GetHotkeyByName("Select Multiple");

    /// <summary>
    /// Given in DPI-independent units. RowHeight scales it by DPIPixelToScreenConversion and rounds
    /// up, so a conversion of 1.5 gives 33 pixels.
    /// </summary>
    private const int DefaultRowHeight = 22;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="_gridView">true for grid view</param>
    public DataListBox(bool _gridView = false)
    {
      // Set first because the rest of the constructor reads it, both for the render hook and
      // through CanReorder.
      GridView = _gridView;
      StyleName = "ins_datalistbox_style";
      ScrollPanelFlags = eScrollPanelFlags.VerticalScroll | eScrollPanelFlags.AdjustToScrollBars;

      //Only list views have hot rows;
      if (!GridView)
      {
        // Only list view draws through ClientRender, so grid items get no backgrounds, selection
        // fill, hover or drop markers from the panel.
        OnClientRender.DoEveryTime(ClientRender);
      }

      // The registration is kept so that Destroy can remove the per-frame handler. All deferred
      // rebuild and gadget work runs in that handler.
      m_registration_OnPreProcess = WindowManager.OnPreProcess.DoEveryTime(OnPreProcess);
      // LayoutUpdate sets m_bUpdateGadgets when the content height changes, and also when the
      // width changes in grid view.
      OnLayoutUpdate.DoEveryTime(LayoutUpdate);

      //Scroll panel scrolled
      OnScroll.DoEveryTime((_scrollDirection, _scrollValue) =>
      {
        // Scrolling changes which items are visible, so gadgets are rebuilt at once instead of
        // waiting for the next OnPreProcess.
        UpdateGadgets();
        //update padding
        parent?.EarlyUpdateGadget(this, false, true);
      });

      //Click outside the selection should clear it
      OnMouseDown.DoEveryTime(OnPanelMouseDown);

      if (CanReorder())
      {
        OnWillAcceptDragGadget.DoEveryTime((List<GUIBase> _g, float _mx, float _my) =>
        {
          // A null node stands for empty panel space, which makes NodeWillAcceptDragGadget skip
          // its check against dropping onto a dragged item.
          return NodeWillAcceptDragGadget(null, _g);
        });

        OnGadgetDropped.DoEveryTime((List<GUIBase> _g, float _mx, float _my) =>
        {
          // A null node makes NodeReceiveDroppedGadgets append the dragged items at the end of the
          // order.
          NodeReceiveDroppedGadgets(null, _g);
        });

        // Clears m_draggedItems when any drag ends, whether or not it was accepted.
        WindowManager.OnEndDrag.DoEveryTime(GlobalEndDrag);
      }

    }
    #endregion




    //------------------------------------------------------------------------------------------------
    // Fields (Private)

    T DropTargetItem { get; set; }
    /// <summary>
    /// -1 can never equal a real content height, so the first LayoutUpdate always sets
    /// m_bUpdateGadgets.
    /// </summary>
    private float m_panelContentHeight = -1f;
    private float m_panelContentWidth = -1f;
    /// <summary>
    /// Index in m_viewList to select on the next OnPreProcess. DeleteNode sets it, and -1 means
    /// nothing is pending.
    /// </summary>
    private int m_selectNodeIndex = -1;
    /// <summary>
    /// The sorted and filtered copy of the source list. Navigation, scrolling, range selection and
    /// row numbers all index into this list, not the source.
    /// </summary>
    private List<T> m_viewList = new();
    /// <summary>
    /// Gadgets that are detached and free for reuse. Destroy sets it to null.
    /// </summary>
    private List<GUIBase> m_gadgetPool = new(20);
    /// <summary>
    /// Links each gadget currently shown to its item. It is cleared and filled again on every
    /// gadget update, so pooled gadgets have no entry.
    /// </summary>
    private Dictionary<GUIBase, T> m_gadgetItemMap = new();
    /// <summary>
    /// A HashSet keeps the per-row membership checks in ClientRender cheap, but it has no order.
    /// SelectedItem returns whichever member the set enumerates first, which need not be
    /// m_lastSelectedItem.
    /// </summary>
    private HashSet<T> m_selectedItems = new();
    /// <summary>
    /// -1 means no row is under the mouse.
    /// </summary>
    private int mMouseOverRow = -1;




    //------------------------------------------------------------------------------------------------
    // events

    /// <summary>
    /// Delegate for selection change
    /// </summary>
    /// <param name="_selection"></param>
    public delegate void SelectionChangeEvent(List<T> _selection);

    /// <summary>
    /// Event for when selection changes
    /// </summary>
    public event SelectionChangeEvent OnSelectionChanged;

    /// <summary>
    /// Item event delegate for when item is double clicked
    /// </summary>
    /// <param name="_item"></param>
    /// <param name="_gadget"></param>
    /// <param name="_relPos"></param>
    public delegate void ItemDoubleClicked(T _item, GUIBase _gadget, point _relPos);

    /// <summary>
    /// Event for when item is double clicked
    /// </summary>
    public event ItemDoubleClicked OnItemDoubleClicked;

    /// <summary>
    /// Item event delegate for mouse events on an item
    /// </summary>
    /// <param name="_item"></param>
    /// <param name="_buttons"></param>
    public delegate void ItemEvent(T _item, eMouseButtons _buttons);

    /// <summary>
    /// Delegate for when an item is selected by keyboard
    /// </summary>
    /// <param name="_item"></param>
    public delegate void KeySelectionEvent(T _item);


    /// <summary>
    /// Delegate for obtaining context menu
    /// </summary>
    public delegate ContextMenu GetContextMenuDel(List<T> _selectedItems);

    /// <summary>
    /// Callback for obtaining the context menu
    /// </summary>
    public GetContextMenuDel GetContextMenu;



    //------------------------------------------------------------------------------------------------
    // Properties (Public)
    [CSS("drop_target_colour", "controls the colour of the highlight behind the gadget the dragged gadget is currently over", eCSSMode.Style)]
    public Colour DropTargetColour { get; set; }

    /// <summary>
    /// Used with DropTargetColour as the two ends of the gradient on the drop-target row. Which end
    /// comes first depends on m_dropLocation.
    /// </summary>
    [CSS("drop_indicator_colour", "controls the colour of the visual drop indicator", eCSSMode.Style)]
    public Colour InverseDropTarget { get; set; }

    /// <summary>
    /// The source list of items
    /// </summary>
    public IList<T> SourceList
    {
      // Setting this does not rebuild at once; the view and gadgets are rebuilt on the next
      // OnPreProcess.
      get => m_sourceList;
      set
      {
        m_sourceList = value;
        m_bRebuildView = true;

        // The selection is cut down to items still present in the new list. OnSelectionChanged is
        // not raised here.
        if (m_selectedItems.Any())
        {
          if (m_sourceList == null)
          {
            // A null source drops the whole selection.
            m_selectedItems.Clear();
            return;
          }

          if (m_selectedItems.Any())
          {
            // Intersect uses default equality. For example, a selection {A, B} with a new list [B,
            // C] leaves {B}. The anchor is cleared, so the next shift-style range selection has no
            // start.
            var newSelection = m_selectedItems.Intersect(m_sourceList);
            m_selectedItems = new HashSet<T>(newSelection);
            m_lastSelectedItem = null;
          }
        }
      }
    }

    /// <summary>
    /// The currently selected item list. Copy of the list that is set.
    /// </summary>
    public List<T> SelectedItems => m_selectedItems.ToList();

    /// <summary>
    /// The currently selected item, if there is one
    /// </summary>
    public T SelectedItem => m_selectedItems.FirstOrDefault();

    /// <summary>
    /// The currently selected item count
    /// </summary>
    public int SelectedItemCount => m_selectedItems.Count;

    /// <summary>
    /// Checks if the item is selected
    /// </summary>
    /// <param name="_item"></param>
    /// <returns></returns>
    public bool IsItemSelected(T _item)
    {
      return m_selectedItems.Contains(_item);
    }

    /// <summary>
    /// Returns the item count
    /// </summary>
    public int ItemCount => m_viewList.Count;

    /// <summary>
    /// Gets the currently active item gadgets
    /// </summary>
    public IEnumerable<GUIBase> ItemGadgets => ChildGadgets;

    /// <summary>
    /// Notifies that an item gadget is no longer needed
    /// </summary>
    /// <param name="_gadget"></param>
    /// <param name="destroying"></param>
    protected virtual void NotifyItemInvisible(GUIBase _gadget, T _item, bool destroying)
    {

    }

    /// <summary>
    /// Whether to use grid or list view
    /// </summary>
    public bool GridView { get; private set; }

    /// <summary>
    /// Returns the height for each row, in list view mode
    /// </summary>
    /// <returns></returns>
    protected virtual int RowHeight() => (int)System.Math.Ceiling(DefaultRowHeight * DPIPixelToScreenConversion);

    /// <summary>
    /// Returns the background colour for the row
    /// </summary>
    /// <param name="_index"></param>
    /// <returns></returns>
    protected virtual Colour RowBGColour(int _index) => Colour.NOALPHA_Black;

    //the measured size of an item + the margins in pixels
    private float ColW => (ItemWidthDPI + ItemMarginW) * DPIPixelToScreenConversion;
    /// <summary>
    /// Sizes of one grid cell including its margin, in screen pixels. For example, (64 + 2) × 1.5 =
    /// 99.
    /// </summary>
    private float RowH => (ItemHeightDPI + ItemMarginH) * DPIPixelToScreenConversion;

    /// <summary>
    /// Overrideable function to sort and filter the items in the panel
    /// </summary>
    /// <param name="_in"></param>
    /// <returns></returns>
    protected virtual IEnumerable<T> SortFilterItems(IEnumerable<T> _in)
    {
      // The default keeps every item in source order. BuildViewList copies the result into
      // m_viewList, so a lazy query runs once per rebuild.
      return _in;
    }

    /// <summary>
    /// When null, ClientRender draws no separator lines.
    /// </summary>
    [CSS("separator_colour", "item separator colour", eCSSMode.Style)]
    public Colour SeparatorColour { get; set; }

    /// <summary>
    /// When null, OnPreProcess skips hover tracking and ClientRender draws no hover fill.
    /// </summary>
    [CSS("mouseover_colour", "item separator colour", eCSSMode.Style)]
    public Colour MouseOverColour { get; set; }

    /// <summary>
    /// When false, SelectItem uses the single-select path, where a click toggles one item.
    /// </summary>
    protected bool AllowMultiSelect { get; set; }
    protected bool AllowReorder { get; set; }
    /// <summary>
    /// Reordering is limited to list view, where the drop position is taken from the upper or lower
    /// half of a row.
    /// </summary>
    private bool CanReorder()
    {
      return AllowReorder && !GridView;
    }
    /// <summary>
    /// Receives the complete new order of the source list. The base does nothing, so a drop changes
    /// nothing unless a subclass applies the order.
    /// </summary>
    protected virtual void OnReorder(IList<T> _newOrder) { }

    /// <summary>
    /// Returning true makes DeleteNode queue reselection at the removed item's former view index.
    /// </summary>
    protected virtual bool OnDelete(IList<T> _deleteList) { return false; }

    /// <summary>
    /// The header stays a child gadget placed at the scroll offset, so it stays at the top of the
    /// visible area.
    /// </summary>
    protected GUIBase HeaderGadget { get; set; }

    /// <summary>
    /// Pixel height of the header. It is 0 when there is no header or its height gives no value.
    /// </summary>
    private int HeaderHeight => HeaderGadget?.Height?.ToPixels(this) is float h ? (int)h : 0;

    /// <summary>
    /// DPI-independent sizes. ColW and RowH add the margins and scale the result.
    /// </summary>
    public float ItemWidthDPI { get; set; } = 64;
    public float ItemHeightDPI { get; set; } = 64;

    public float ItemMarginW { get; set; } = 2;
    public float ItemMarginH { get; set; } = 2;

    /// <summary>
    /// Read only in AttachGadgetEvents when a gadget is created, so later changes don't affect
    /// gadgets that already exist or are pooled.
    /// </summary>
    public bool AllowSelection = true;

    [CSS("selection_colour", "item selection colour", eCSSMode.Style)]
    public Colour SelectionColour { get; set; } = new Colour(2862645360u);

    /// <summary>
    /// Like AllowSelection, read only when a gadget is created.
    /// </summary>
    public bool KeyNavigation { get; set; } = true;
    /// <summary>
    /// In single-select mode, decides whether clicking the already selected item clears the
    /// selection.
    /// </summary>
    protected bool DeselectOnClick { get; set; } = true;
    /// <summary>
    /// Decides whether delete shortcuts are registered when a gadget is created, and is checked
    /// again at drag and delete time.
    /// </summary>
    public bool Editable { get; set; } = true;


    /// <summary>
    /// Forces the item gadgets to refresh
    /// </summary>
    public void RequestRefresh()
    {
      // Rebuilding the view also sets m_bUpdateGadgets, so the gadgets follow in the same
      // OnPreProcess pass.
      m_bRebuildView = true;
    }

    /// <summary>
    /// Requests item gadgets update only
    /// </summary>
    public void RequestUpdateGadgets()
    {
      m_bUpdateGadgets = true;
    }


    //------------------------------------------------------------------------------------------------
    // Item gadgets (Protected)

    /// <summary>
    /// Creates a new gadget for displaying an item
    /// </summary>
    /// <returns></returns>
    protected abstract GUIBase CreateItemGadget();

    /// <summary>
    /// Initialises an item gadget to display the specified item
    /// </summary>
    /// <param name="_gadget"></param>
    /// <param name="_item"></param>
    /// <param name="_itemNewThisTime"></param>
    protected abstract void InitItemGadget(GUIBase _gadget, T _item, bool _itemNewThisTime);

    /// <summary>
    /// Returns the item for the specified gadget
    /// </summary>
    /// <param name="_gadget"></param>
    /// <returns></returns>
    private T GetGadgetItem(GUIBase _gadget)
    {
      // Returns null for any gadget not shown at present, such as pooled gadgets or the header.
      // Every caller checks for null.
      m_gadgetItemMap.TryGetValue(_gadget, out T item);
      return item;
    }

    private void OnPanelMouseDown(float _mousex, float _mousey, eMouseButtons _buttons)
    {
      // Any selection is cleared and the anchor reset before the context menu is asked for.
      if (m_selectedItems.Any())
      {
        m_selectedItems.Clear();
        m_lastSelectedItem = null;
        RequireRender = true;
        OnSelectionChanged?.Invoke(m_selectedItems.ToList());
      }

      if (_buttons.HasFlag(eMouseButtons.Right))
      {
        // Because the selection was just cleared, GetContextMenu receives an empty list here.
        ShowContextMenu(this);
      }
    }

    private void ShowContextMenu(GUIBase _focusParent)
    {
      // Nothing is shown when no callback is set or it returns null.
      ContextMenu menu = GetContextMenu?.Invoke(SelectedItems);
      menu?.ActivateMenuAtMousePos(_focusParent);
    }

    private void LayoutUpdate(bool _updated, rect _contentArea, rect _clipArea)
    {
      // A new height changes how many rows fit, so the visible gadgets have to be redone.
      if (_contentArea.h != m_panelContentHeight)
      {
        m_panelContentHeight = _contentArea.h;
        m_bUpdateGadgets = true;
      }

      // Width only matters in grid view, where it sets how many items fit in a row.
      if (GridView && _contentArea.w != m_panelContentWidth)
      {
        m_panelContentWidth = _contentArea.w;
        m_bUpdateGadgets = true;
      }
    }

    private SystemWeakEventRegistration<PreProcessEvent> m_registration_OnPreProcess;

    public override void Destroy()
    {
      base.Destroy();

      //explicitly clear these before destruction caused by ChildGadgets.Clear();
      OnSelectionChanged = null;
      OnItemDoubleClicked = null;
      OnSelectedByKey.ClearListeners();
      OnItemMouseUp.ClearListeners();
      OnItemMouseDown.ClearListeners();

      // Removes the weak registration so that OnPreProcess stops running for this panel.
      m_registration_OnPreProcess?.Remove();
      foreach (var kvp in m_gadgetItemMap)
      {
        // Only gadgets still shown get the destroying=true notice. Pooled gadgets were already
        // notified with false when they went into the pool.
        NotifyItemInvisible(kvp.Key, kvp.Value, true);
      }

      WindowManager.OnEndDrag.Remove(GlobalEndDrag);

      if (m_gadgetPool != null)
      {
        foreach (var gadget in m_gadgetPool)
        {
          // Pooled gadgets are not children, so they are destroyed here one by one.
          gadget.Destroy();
        }

        m_gadgetPool = null;
      }
    }

    public override rect TotalScrollAreaRect
    {
      get
      {
        // List view: rows × RowHeight plus the header, so 100 items × 22 + 30 = 2230. Grid view:
        // at least one item per row, so a 300-wide clip with ColW 66 holds 4 per row, and 10 items
        // make ceil(2.5) = 3 rows × 66 + 2 = 200.
        int itemCount = m_viewList.Count;
        if (!GridView)
        {
          int contentHeight = itemCount * RowHeight();
          contentHeight += HeaderHeight;
          return new rect(0, 0, RelativeContentRect.w, contentHeight);
        }
        else
        {
          int itemsPerRow = Math.Max((int)(RelativeClipRect.w / ColW), 1);
          float h = ((int)Math.Ceiling(itemCount / (float)itemsPerRow) * RowH) + ItemMarginH;
          return new rect(0, 0, RelativeClipRect.w, h);
        }
      }
    }

    //------------------------------------------------------------------------------------------------
    // Item view
    public void SingleSelectItem(T _item)
    {
      // Replaces the selection without checking m_viewList and without scrolling, unlike
      // SelectItem(T).
      m_selectedItems.Clear();
      m_selectedItems.Add(_item);
      OnSelectionChanged?.Invoke(m_selectedItems.ToList());
      m_lastSelectedItem = _item;
      RequireRender = true;

    }

    private void BuildViewList()
    {
      m_viewList.Clear();
      // Set even when the result is empty, so gadgets from the old view are still removed.
      m_bUpdateGadgets = true;
      // Cleared before the early return, so an empty or null source does not rebuild again every
      // frame.
      m_bRebuildView = false;

      if (m_sourceList == null || !m_sourceList.Any())
      {
        return;
      }

      IEnumerable<T> processList = SortFilterItems(SourceList);
      m_viewList.AddRange(processList);
    }

    private void UpdateGadgets()
    {
      if (!GridView)
      {
        UpdateGadgets_ListView();
        return;
      }

      UpdateGadgets_GridView();
    }

    /// <summary>
    /// Builds a dictionary of existing gadgets keyed by their items (for reuse).
    /// </summary>
    private Dictionary<T, GUIBase> BuildExistingGadgetsMapForReuse()
    {
      // An item-to-gadget map, so an item that is still visible can keep the same gadget.
      return m_gadgetItemMap.ToDictionary(x => x.Value, x => x.Key);
    }

    private void UpdateGadgets_ListView()
    {
      m_bUpdateGadgets = false;
      // The header is detached and added back after the item gadgets, so it is always the last
      // child.
      HeaderGadget?.RemoveFromParent();

      Dictionary<T, GUIBase> existingGadgetsMap = BuildExistingGadgetsMapForReuse();

      //clear dictionary and remove all children from gadget view
      m_gadgetItemMap.Clear();
      // Every child is detached here. Gadgets taken for visible items are added back below, and
      // the rest go into the pool.
      RemoveAllChildGadgets();

      if (m_viewList.Any())
      {
        //only build gadgets for the ones we're actually seeing
        int itemH = RowHeight();
        rect relCR = RelativeContentRect;
        // Two extra rows cover rows that are only partly visible at the top and bottom. For
        // example, a height of 200 with 22-pixel rows gives 9 + 2 = 11.
        int rowCount = relCR.h > 0 && itemH > 0 ? (int)(relCR.h / itemH) + 2 : 0;
        // A scroll of 50 with 22-pixel rows gives startIndex 2, so posY starts at 44 plus the
        // header height.
        int startIndex = (int)(VerticalScrollValue / itemH);
        float posY = (startIndex * itemH) + HeaderHeight;

        for (int i = 0; i < rowCount; ++i)
        {
          int viewIndex = i + startIndex;
          // Guards the end of the list when fewer items remain than rowCount.
          if (viewIndex >= 0 && viewIndex < m_viewList.Count)
          {
            T item = m_viewList[viewIndex];
            GUIBase gadget = RecycleGadgetOrCreate(existingGadgetsMap, item);

            // Only Top is set in list view; Left is left to the gadget.
            gadget.Top = new GUIMeasurement(posY, eGUIMeasurementMode.Pixel);

            ConnectItemToGadget(item, gadget);
            posY += itemH; //adding and recalculating are both probably floating point errors
          }
        }
      }

      if (HeaderGadget != null)
      {
        float scroll = VerticalScrollValue;
        // Setting the header's Top to the scroll offset keeps it at the top of the visible area.
        HeaderGadget.Top = new GUIMeasurement(scroll, eGUIMeasurementMode.Pixel);
        AddChildGadget(HeaderGadget);
      }

      // Anything still in the map belonged to an item that is no longer visible.
      ReturnUnusedGadgetsToPool(existingGadgetsMap);
    }

    private void UpdateGadgets_GridView()
    {
      m_bUpdateGadgets = false;

      Dictionary<T, GUIBase> existingGadgetsMap = BuildExistingGadgetsMapForReuse();

      m_gadgetItemMap.Clear();
      RemoveAllChildGadgets();

      int numberOfInfoPanelsInUse = 0;

      if (m_viewList.Any())
      {
        //only build gadgets for the ones we're actually seeing
        int itemCount = m_viewList.Count();
        // At least one item per row, even when the clip is narrower than one cell.
        int itemsPerRow = Math.Max((int)(RelativeClipRect.w / ColW), 1);

        // For example, a scroll of 150 with RowH 66 gives startRow 2, so with 4 items per row the
        // first index is 8.
        int startRow = (int)(VerticalScrollValue / RowH);
        int curItemIndex = startRow * itemsPerRow;


        float colW = ColW;
        float rowH = RowH;
        // The leading ItemMarginH matches the extra margin that TotalScrollAreaRect adds.
        float posY = (startRow * rowH) + ItemMarginH;
        // The bottom of the visible area in content coordinates. Rows that start below it are not
        // built.
        float gridViewBottom = RelativeClipRect.bottom + VerticalScrollValue;

        while (posY < gridViewBottom && curItemIndex < itemCount)
        {
          float posX = ItemMarginW;
          for (int j = 0; j < itemsPerRow; ++j)
          {
            if (curItemIndex >= itemCount)
            {
              break;
            }

            T item = m_viewList[curItemIndex];
            GUIBase gadget = RecycleGadgetOrCreate(existingGadgetsMap, item);
            ++numberOfInfoPanelsInUse;

            gadget.Left = new GUIMeasurement(posX, eGUIMeasurementMode.Pixel);
            gadget.Top = new GUIMeasurement(posY, eGUIMeasurementMode.Pixel);

            ConnectItemToGadget(item, gadget);
            posX += colW; //adding and recalculating are both probably floating point errors
            curItemIndex += 1;
          }

          posY += rowH; //adding and recalculating are both probably floating point errors
        }
      }

      ReturnUnusedGadgetsToPool(existingGadgetsMap);
    }

    /// <summary>
    /// Removes all children from the gadget view.
    /// </summary>
    private void RemoveAllChildGadgets()
    {
      // Each pass detaches the last child. The loop depends on RemoveFromParent making
      // ChildGadgets smaller.
      while (ChildGadgets.Count > 0)
      {
        ChildGadgets.Last().RemoveFromParent();
      }
    }

    /// <summary>
    /// Reuses an existing gadget from the map if available, or fetches one from the pool or creates a new one.
    /// </summary>
    private GUIBase RecycleGadgetOrCreate(Dictionary<T, GUIBase> existingGadgetsMap, T item)
    {
      bool newThisTime = true;
      GUIBase gadget;

      // An item that is still visible keeps its gadget. Removing it from the map keeps that gadget
      // out of the pool, and newThisTime=false tells InitItemGadget that the gadget already showed
      // this item.
      if (existingGadgetsMap.TryGetValue(item, out gadget))
      {
        existingGadgetsMap.Remove(item); //mark as consumed
        newThisTime = false;
      }
      else if (m_gadgetPool.Any())
      {
        // The pool is used last-in, first-out.
        gadget = m_gadgetPool.Last();
        m_gadgetPool.RemoveAt(m_gadgetPool.Count - 1);
      }
      else
      {
        // Events are attached only when a gadget is created, and pooled gadgets keep them. The
        // handlers look up their item through GetGadgetItem when the event fires, so they follow
        // the gadget when it is reused.
        gadget = CreateItemGadget();
        AttachGadgetEvents(gadget);
        gadget.HandleMouseEvents = true;
      }

      InitItemGadget(gadget, item, newThisTime);
      return gadget;
    }

    /// <summary>
    /// Adds the gadget to the view and maps it to the specified item.
    /// </summary>
    private void ConnectItemToGadget(T item, GUIBase gadget)
    {
      AddChildGadget(gadget);
      m_gadgetItemMap[gadget] = item;
    }

    /// <summary>
    /// Returns unused gadgets to the pool and notifies them of invisibility.
    /// </summary>
    private void ReturnUnusedGadgetsToPool(Dictionary<T, GUIBase> existingGadgetsMap)
    {
      foreach (var kvp in existingGadgetsMap)
      {
        // Gadgets are put in the pool first and then notified, each with the item it last showed.
        m_gadgetPool.Add(kvp.Value);
      }

      foreach (var kvp in existingGadgetsMap)
      {
        NotifyItemInvisible(kvp.Value, kvp.Key, false);
      }
    }

    /// <summary>
    /// Handles mouse selection and drag interactions for an item gadget.
    /// </summary>
    private void AttachGadgetEvents(GUIBase gadget)
    {

      // In multi-select mode, a mouse-down on an item that is already selected does not change the
      // selection and sets m_selectNodeOnMouseUp instead. This way a drag of several items can
      // start without the selection collapsing to one.
      if (AllowSelection)
      {
        gadget.OnMouseDown.DoEveryTime((_mx, _my, buttons) =>
        {
          T item = GetGadgetItem(gadget);
          if (item != null)
          {
            if (!AllowMultiSelect || buttons == eMouseButtons.Right || !m_selectedItems.Contains(item))
            {
              SelectItem(item, buttons);
            }
            else
            {
              m_selectNodeOnMouseUp = true;
            }

            // Raised for every mouse-down on a mapped item, whether or not the selection changed.
            OnItemMouseDown.Throw(item, buttons);
          }
        });

        gadget.OnMouseUp.DoEveryTime((_mx, _my, buttons) =>
        {
          T item = GetGadgetItem(gadget);
          if (item != null)
          {
            // m_selectNodeOnMouseUp is shared by all gadgets. OnBeginDrag and the multi-select
            // path of SelectItem clear it.
            if (m_selectNodeOnMouseUp)
            {
              SelectItem(item, buttons);
            }

            // The menu is shown when the gadget's system flags record the right button but the
            // buttons reported with this mouse-up do not include it.
            if (((int)buttons & (int)eMouseButtons.Right) == 0 && (gadget.SysFlags & eSystemFlags.Mouse_Right) != 0)
            {
              ShowContextMenu(gadget);
            }

            // ReSharper disable once BitwiseOperatorOnEnumWithoutFlags
            var missed = (eMouseButtons)((int)(gadget.SysFlags & eSystemFlags.All_Buttons) & ~(int)buttons);
            // Reports the buttons set in the gadget's SysFlags with the reported buttons masked
            // out. For example, flags holding left and right with buttons holding left report
            // right.
            OnItemMouseUp.Throw(item, missed);
          }

        });

        if (KeyNavigation)
        {
          // The lambda returns ItemKeyDown's result, so the gadget learns whether the key was
          // handled.
          gadget.OnKeyDown.DoEveryTime((_key, _scancode, _modifiers, _repeat) => ItemKeyDown(gadget, _key));
        }
      }

      // Checked when the gadget is created, so a subscriber added later gets no double-clicks from
      // gadgets that already exist.
      if (OnItemDoubleClicked != null)
      {
        gadget.OnMouseLeftDoubleClick.DoEveryTime((_mx, _my, buttons) =>
        {
          T item = GetGadgetItem(gadget);
          if (item != null)
          {
            point relPos = new point(_mx, _my);
            OnItemDoubleClicked?.Invoke(item, gadget, relPos);
          }
        });
      }

      //keyboard shortcuts
      if (Editable)
      {
        // Each gadget registers its own Delete and Backspace shortcuts bound to DeleteNode.
        // OnDestroyed unregisters them.
        RegisterToInstance("Delete");
        RegisterToInstance("Backspace");

        void RegisterToInstance(string hotkeyName)
        {
          if (hotkeyName != null)
          {
            var shortcut = new GadgetShortcut(hotkeyName, DeleteNode, gadget);
            KeyboardShortcutManager.RegisterShortcut(shortcut);
            gadget.OnDestroyed.DoOnce((_) =>
            {
              KeyboardShortcutManager.UnregisterShortcut(shortcut);
            });
          }
          else
          {
            Log.WriteLine(eLog.Critical, $"Error registering shortcut in DataListBox - hotkeyName was null");
          }
        }
      }

      if (CanReorder())
      {
        // Dragging is turned on per gadget. The drop handlers give the gadget under the pointer as
        // the target node.
        gadget.AllowDrag = true;
        gadget.OnWillAcceptDragGadget.DoEveryTime((List<GUIBase> _g, float _mx, float _my) =>
        {
          return NodeWillAcceptDragGadget(gadget, _g);
        });

        gadget.OnGadgetDropped.DoEveryTime((List<GUIBase> _g, float _mx, float _my) =>
        {
          NodeReceiveDroppedGadgets(gadget, _g);
        });

        gadget.OnDragOver.DoEveryTime((List<GUIBase> _g, float _mx, float _my) =>
        {
          NodeDragGadgetOver(gadget, _g, _mx, _my);
        });

        gadget.OnBeginDrag.DoEveryTime((List<GUIBase> _list) =>
        {
          m_selectNodeOnMouseUp = false;
          // Takes the current selection in view order as the items being dragged. The drop
          // handlers use this list, not the gadget list they are given.
          m_draggedItems = ViewSortItems(m_selectedItems);
        });
      }
    }

    private GUIBase SelectedItemGadget
    {
      // Finds the gadget showing the anchor item. It is null when that item is scrolled out of
      // view.
      get => m_lastSelectedItem == null
        ? null
        : m_gadgetItemMap.FirstOrDefault(_kvp => _kvp.Value == m_lastSelectedItem).Key;
    }

    private bool ItemKeyDown(GUIBase _itemGadget, Key _key)
    {
      int moveSelectedViewIndex = -1;
      T selected = m_lastSelectedItem;
      int selectedViewIndex = -1;
      if (selected != null)
      {
        // The anchor, not SelectedItem, is where the movement starts. With no anchor the arrow key
        // still counts as handled, but nothing moves.
        selectedViewIndex = m_viewList.IndexOf(selected);
      }

      bool handled = false;
      if (!GridView)
      {
        //Handle UP / DOWN arrow for (1d) Nav)
        if (_key == Key.Up)
        {
          handled = true;

          if (selectedViewIndex != -1)
          {
            // Clamped at the ends, so Up on index 0 selects index 0 again.
            moveSelectedViewIndex = Math.Max(selectedViewIndex - 1, 0);
          }
        }
        else if (_key == Key.Down)
        {
          handled = true;

          if (selectedViewIndex != -1)
          {
            moveSelectedViewIndex = Math.Min(selectedViewIndex + 1, m_viewList.Count - 1);
          }
        }
      }
      else
      {
        // rowCount holds the number of items per row, using the same formula as the grid layout.
        int rowCount = Math.Max((int)(RelativeClipRect.w / ColW), 1);

        //Handle LEFT / RIGHT Arrow for (1d) Nav)
        if (_key == Key.Left)
        {
          handled = true;

          if (selectedViewIndex != -1)
          {
            moveSelectedViewIndex = Math.Max(selectedViewIndex - 1, 0);
          }
        }
        else if (_key == Key.Right)
        {
          handled = true;

          if (selectedViewIndex != -1)
          {
            moveSelectedViewIndex = Math.Min(selectedViewIndex + 1, m_viewList.Count - 1);
          }
        }
        //Handle UP / DOWN Arrow for 2D Items (i.e. not for a single dimensional list that's on a single row!!)
        else if (_key == Key.Up)
        {
          handled = true;

          if (selectedViewIndex != -1 && selectedViewIndex >= rowCount)
          {
            // Up in the first row does nothing. With 4 per row, index 6 moves to 2.
            moveSelectedViewIndex = Math.Max(selectedViewIndex - rowCount, 0);
          }
        }
        else if (_key == Key.Down)
        {
          handled = true;

          if (selectedViewIndex != -1 && selectedViewIndex < m_viewList.Count)
          {
            // Don't worry if we go off the end, just clamp it
            moveSelectedViewIndex = Math.Min(selectedViewIndex + rowCount, m_viewList.Count - 1);
          }
        }
      }

      if (moveSelectedViewIndex != -1)
      {
        // Goes through SelectItem with the left button, so the multi-select rules apply, including
        // a toggle while "Select Multiple" is held. It also scrolls the item into view.
        T selection = SelectNodeIndex(Math.Max(moveSelectedViewIndex, 0));
        GUIBase selectedGadget = SelectedItemGadget;
        if (selectedGadget != null)
        {
          // Moving focus to the new gadget sends the following key presses there.
          WindowManager.SetActiveGadget(selectedGadget, false, false, false);
        }
        if (selection != null)
        {
          OnSelectedByKey.Throw(selection);
        }
      }

      return handled;
    }

    private void DeleteNode()
    {
      if (Editable && SelectedItems.Any())
      {
        // Uses the view index of whichever selected item enumerates first. After a successful
        // delete, OnPreProcess selects whatever then sits at that index.
        int selectedIndex = m_viewList.IndexOf(SelectedItems.First());
        if (OnDelete(SelectedItems))
        {
          m_selectNodeIndex = selectedIndex;
        }
      }
    }

    private List<T> ViewSortItems(IEnumerable<T> _in)
    {
      // A single item is returned as it is. Otherwise items are put in view order, so {C, A} with
      // view [A, B, C] gives [A, C].
      if (_in == null || _in.Count() == 1)
      {
        return _in.ToList();
      }

      List<T> sortInNode = new();
      HashSet<T> items = new(_in);
      foreach (T n in m_viewList)
      {
        if (items.Contains(n))
        {
          sortInNode.Add(n);
        }
      }
      return sortInNode;
    }

    private void GlobalEndDrag(List<GUIBase> _draggadgets, bool _accepted)
    {
      // Clearing this on every drag end keeps a finished drag from making later drops acceptable.
      m_draggedItems = null;
    }

    private bool NodeWillAcceptDragGadget(GUIBase _node, List<GUIBase> _gadgets)
    {
      // Only drags that began on this list's own gadgets set m_draggedItems, so only those are
      // accepted. The gadget list passed in is not inspected.
      if (!Editable || m_draggedItems == null || !m_draggedItems.Any())
      {
        return false;
      }

      //if dragging onto itself
      T nodeItem = GetGadgetItem(_node);
      // Dropping onto one of the dragged items is refused.
      if (_node != null && m_draggedItems.Any((_item) => _item == nodeItem))
      {
        return false;
      }

      return true;
    }
    private void NodeReceiveDroppedGadgets(GUIBase _node, List<GUIBase> _gadgets)
    {
      if (!Editable || m_draggedItems == null || !m_draggedItems.Any())
      {
        return;
      }

      //relayout yyp
      List<T> newSortList = m_sourceList.Except(m_draggedItems).ToList();

      //We got given the GUIBase for the node we're over. Actually we want the resource though!
      int dropIndex = -1;
      if (_node != null)
      {
        T nodeItem = GetGadgetItem(_node);
        int itemIndex = newSortList.IndexOf(nodeItem);
        // If the target item is not in the remaining list, dropIndex stays -1 and no reorder
        // happens.
        if (itemIndex != -1)
        {
          dropIndex = m_dropLocation == eDropLocation.Above ? itemIndex : itemIndex + 1;
        }
      }
      else
      {
        // dropped an empty space, so put it at the end
        dropIndex = newSortList.Count();
      }

      if (dropIndex >= 0 && dropIndex <= newSortList.Count)
      {
        newSortList.InsertRange(dropIndex, m_draggedItems);
        OnReorder(newSortList);
      }
    }

    private eDropLocation m_dropLocation = eDropLocation.None;

    private enum eDropLocation
    {
      None,
      Above,
      Below
    }


    private void NodeDragGadgetOver(GUIBase _node, List<GUIBase> _gadgets, float _mx, float _my)
    {
      if (_gadgets != null && NodeWillAcceptDragGadget(_node, _gadgets))
      {
        float gadgetHeight = _node.AbsoluteClipRect.h;

        // The upper half of the row means Above. A 22-pixel row with the mouse 8 pixels below its
        // top gives 0.36, which is Above.
        if ((WindowManager.MouseY - _node.AbsoluteClipRect.y) / gadgetHeight <= 0.5f)
        {
          m_dropLocation = eDropLocation.Above;
        }
        else
        {
          m_dropLocation = eDropLocation.Below;
        }
        // OnPreProcess resets this every frame, so the marker shows only while drag-over events
        // keep setting it.
        DropTargetItem = GetGadgetItem(_node);
      }
    }


    private List<T> m_draggedItems = null;
    private bool m_bUpdateGadgets;
    private bool m_bRebuildView;
    private IList<T> m_sourceList;

    private bool m_selectNodeOnMouseUp;
    private T m_lastSelectedItem = null;

    public void SelectItem(T item)
    {
      // Items missing from m_viewList, such as filtered ones, are ignored. A found item is handled
      // as a left click and scrolled into view.
      int viewIndex = m_viewList.IndexOf(item);
      if (viewIndex != -1)
      {
        SelectItem(item, eMouseButtons.Left);
        ScrollToViewIndex(viewIndex);
      }
    }

    public void Selection_AddRemove(T item, bool _add)
    {
      bool changed = false;
      if (_add)
      {
        // HashSet.Add returns false for an item already present, so no event is raised then. The
        // anchor still moves to the item.
        changed = m_selectedItems.Add(item);
        m_lastSelectedItem = item;
      }
      else
      {
        changed = m_selectedItems.Remove(item);
        if (m_lastSelectedItem == item)
        {
          m_lastSelectedItem = null;
        }
      }

      if (changed)
      {
        RequireRender = true;
        OnSelectionChanged?.Invoke(m_selectedItems.ToList());
      }
    }

    public void SelectAllUnfiltered()
    {
      // Adds every item in m_viewList to the existing selection. Items filtered out of the view
      // are not added, and the anchor is unchanged.
      foreach(var item in m_viewList)
      {
        m_selectedItems.Add(item);
      }

      RequireRender = true;
      OnSelectionChanged?.Invoke(m_selectedItems.ToList());
    }

    public void SelectAll()
    {
      // Replaces the selection with every source item, including items filtered out of the view.
      m_selectedItems = new HashSet<T>(SourceList);
      RequireRender = true;
      OnSelectionChanged?.Invoke(SelectedItems);
    }

    public void ClearSelection()
    {
      // No event is raised when the selection is already empty.
      if (m_selectedItems.Any())
      {
        m_selectedItems.Clear();
        RequireRender = true;
        OnSelectionChanged?.Invoke(m_selectedItems.ToList());
      }
    }

    public void SelectItems(IEnumerable<T> _items)
    {
      m_selectedItems.Clear();
      foreach (var item in _items)
      {
        // Items not in the source list are skipped. The anchor ends up on the last item accepted.
        // The event is raised even when nothing changed.
        if (m_sourceList.Contains(item))
        {
          m_selectedItems.Add(item);
          m_lastSelectedItem = item;
        }
      }

      RequireRender = true;
      OnSelectionChanged?.Invoke(m_selectedItems.ToList());
    }

    private T SelectNodeIndex(int _index)
    {
      // Out-of-range indices return null and leave the selection as it is.
      if (_index < 0 || _index >= m_viewList.Count)
      {
        return null;
      }

      T sel = m_viewList[_index];
      SelectItem(sel, eMouseButtons.Left);
      ScrollToViewIndex(_index);

      return sel;
    }

    private void ScrollToViewIndex(int _viewIndex, bool _bCentre = false)
    {
      int itemH;
      float itemY0, itemY1;

      if (!GridView)
      {
        itemH = RowHeight();
        // Positions are measured without the header. The header is taken off the visible bottom in
        // currentView instead.
        itemY0 = _viewIndex * itemH;
      }
      else
      {
        itemH = (int)RowH;
        int itemsPerRow = Math.Max((int)(RelativeClipRect.w / ColW), 1);
        // Grid rows come from integer division. Index 9 with 4 per row is row 2, so it starts at 2
        // × itemH.
        itemY0 = (_viewIndex / itemsPerRow) * itemH;
      }
      itemY1 = itemY0 + itemH;

      float currentScroll = VerticalScrollValue;
      float currentView = currentScroll + AbsoluteClipRect.h - HeaderHeight;

      // Half the number of rows that fit. Only centring uses it.
      int numberOfItemsOnScreen = (int)(RelativeContentRect.h / itemH) / 2;

      if (itemY0 < currentScroll)
      {
        if (_bCentre)
        {
          itemY0 = Math.Max(itemY0 - (numberOfItemsOnScreen * itemH), 0);
        }
        // An item above the viewport is scrolled so that its top sits at the top edge.
        Scroll(eGUIDirection.Vertical, itemY0);
      }
      else if (itemY1 > currentView)
      {
        if (_bCentre)
        {
          itemY1 += numberOfItemsOnScreen * itemH;
        }
        else if (!GridView)
        {
          itemY1 += itemH; // leave a peek of the next node. Nice touch!
        }
        // For example, itemH 22 and index 20 give itemY1 462. With a clip height of 200 and a
        // scroll of 0 this is past the view. Adding a row gives 484, taking off 200 gives 284, and
        // the result is clamped between 0 and the total height minus 200.
        itemY1 -= AbsoluteClipRect.h;
        itemY1 = Math.Min(itemY1, TotalScrollAreaRect.h - AbsoluteClipRect.h);
        itemY1 = Math.Max(itemY1, 0);
        Scroll(eGUIDirection.Vertical, itemY1);
      }
    }

    private void SelectItem(T item, eMouseButtons _buttons)
    {
      if (!AllowMultiSelect)
      {
        if (((int)_buttons & 3) != 0)  // Left or Right Mouse Button
        {
          bool isSelected = m_selectedItems.Contains(item);
          // The anchor is cleared first and stays null if the click deselects, or if the item was
          // already selected and DeselectOnClick is false.
          m_lastSelectedItem = null;
          if (!isSelected)
          {
            m_selectedItems.Clear();
            m_selectedItems.Add(item);
            m_lastSelectedItem = item;
            OnSelectionChanged?.Invoke(m_selectedItems.ToList());
          }
          else if (DeselectOnClick)
          {
            m_selectedItems.Clear();
            m_lastSelectedItem = null;
            OnSelectionChanged?.Invoke(m_selectedItems.ToList());
          }

          RequireRender = true;
        }
        // Returns early because this branch raises its own event, and only when the selection
        // changed.
        return;
      }
      else
      {
        // Any click that reaches the multi-select path drops a pending mouse-up selection.
        m_selectNodeOnMouseUp = false;

        //if no selection - select it
        if (!m_selectedItems.Any())
        {
          m_selectedItems.Add(item);
          m_lastSelectedItem = item;
        }
        //if shift...
        else if ((_buttons & eMouseButtons.XButton1) != 0)
        {
          // When "Select Multiple" is also held, the range is added to the existing selection;
          // otherwise it replaces it.
          bool clearSelection = !Hotkey.IsPressed("Select Multiple");
          SelectNodeRange(m_lastSelectedItem, item, clearSelection);
        }
        //if control...
        else if (Hotkey.IsPressed("Select Multiple")) // Control toggles item in list
        {
          //if already selected, deselect
          if (m_selectedItems.Contains(item))
          {
            m_selectedItems.Remove(item);
            if (item.Equals(m_lastSelectedItem))
            {
              // The new anchor is whatever remaining member the set enumerates first.
              m_lastSelectedItem = m_selectedItems.Any() ? m_selectedItems.First() : null;
            }
          }
          //else add to existing selection
          else
          {
            m_selectedItems.Add(item);
            m_lastSelectedItem = item;
          }
        }
        else
        {
          bool updateSelection = true;

          // selected item with right mouse button should preserve selection
          if (((int)_buttons & 2) != 0 && m_selectedItems.Contains(item))
          {
            updateSelection = false;
          }

          if (updateSelection)
          {
            m_selectedItems.Clear();
            m_selectedItems.Add(item);
            m_lastSelectedItem = item;
          }
        }
      }

      // The multi-select path always raises the event, even if the selection did not change.
      RequireRender = true;
      OnSelectionChanged?.Invoke(m_selectedItems.ToList());
    }

    private void SelectNodeRange(T _from, T _to, bool _clearSelection)
    {
      // With no anchor there is no range, and nothing changes, not even the clearing.
      if (_from == null || _to == null)
      {
        return;
      }

      if (_clearSelection)
      {
        m_selectedItems.Clear();
      }

      int lastIndex = m_viewList.FindIndex((_item) => _from.Equals(_item));
      int curIndex = m_viewList.FindIndex((_item) => _to.Equals(_item));

      if (lastIndex >= 0 && curIndex >= 0)
      {
        int min = Math.Min(lastIndex, curIndex);
        // An anchor at 7 and a click at 3 give min 3 and count 5, which selects indices 3 to 7.
        // The anchor stays at _from, so further range clicks start from the same point.
        int rangeCount = Math.Abs(curIndex - lastIndex) + 1;
        for (int i = min; i < min + rangeCount; ++i)
        {
          m_selectedItems.Add(m_viewList[i]);
        }

        m_lastSelectedItem = _from;
      }
    }

    // Mouse hot tracking
    private int MouseOverRow
    {
      get => mMouseOverRow;

      set
      {
        // A render is requested only when the hover row actually changes.
        if (value != mMouseOverRow)
        {
          mMouseOverRow = value;
          RequireRender = true;
        }
      }
    }

    //build the view list if the source list has changed
    private void OnPreProcess(TimeSpan _delta)
    {
      // Reset every frame. Drag-over handlers set it again while a drag continues.
      DropTargetItem = null;

      // Order matters: BuildViewList sets m_bUpdateGadgets, so the gadgets are rebuilt in this
      // same pass.
      if (m_bRebuildView)
      {
        BuildViewList();
      }

      if (m_bUpdateGadgets)
      {
        UpdateGadgets();
      }

      // Applied after gadgets are rebuilt, so the index refers to the new view list and the
      // selected gadget can be found.
      if (m_selectNodeIndex >= 0 && m_selectNodeIndex < m_viewList.Count)
      {
        T selectedItem = SelectNodeIndex(m_selectNodeIndex);
        m_selectNodeIndex = -1;

        if (selectedItem != null)
        {
          GUIBase selectedGadget = m_gadgetItemMap.FirstOrDefault(_kvp => _kvp.Value == selectedItem).Key;

          if (selectedGadget != null)
          {
            WindowManager.SetActiveGadget(selectedGadget, false, false, false);
          }
        }
      }

      // Hover is tracked only while the masked mouse-button bits are all clear, so the hover row
      // stays fixed during a press or drag.
      if ((MouseOverColour != null) && ((int)WindowManager.MouseButtons & 7) == 0)
      {
        float relX = WindowManager.MouseX - AbsoluteClipRect.x;
        float relY = WindowManager.MouseY - AbsoluteClipRect.y;

        int over = -1;

        if (relX >= 0 && relX < RelativeClipRect.w && relY >= HeaderHeight)
        {
          float itemsY = HeaderHeight - VerticalScrollValue;
          // This gives the view index. For example, relY 50, no header, scroll 30 and 22-pixel
          // rows give (50 + 30) / 22 = 3. The value can exceed the item count, and then no row
          // matches it.
          over = (int)((relY - itemsY) / RowHeight());
        }

        MouseOverRow = over;
      }
    }

    /// <summary>
    /// Weak event holders. Destroy clears their listeners.
    /// </summary>
    public WeakEventStruct<KeySelectionEvent> OnSelectedByKey = new WeakEventStruct<KeySelectionEvent>();

    public WeakEventStruct<ItemEvent> OnItemMouseUp = new WeakEventStruct<ItemEvent>();

    public WeakEventStruct<ItemEvent> OnItemMouseDown = new WeakEventStruct<ItemEvent>();

    /// <summary>
    /// For each list-view item gadget, draws the row background, then the selection or hover fill,
    /// then any drop marker and separator, behind the gadget itself.
    /// </summary>
    private void ClientRender(TimeSpan _deltatime, rect _contentArea)
    {
      //Just for list views
      int childCount = ChildGadgets.Count;
      for (int i = 0; i < childCount; ++i)
      {
        GUIBase gadget = ChildGadgets[i];
        if (gadget == HeaderGadget)
        {
          continue;
        }

        int top = (int)gadget.RelativeContentRect.top;
        int height = (int)gadget.RelativeContentRect.h;
        T item = GetGadgetItem(gadget);

        int biasedTop = top - HeaderHeight;
        // The row index is worked out from the gadget's top. A top of 74 with a 30-pixel header
        // and 22-pixel rows gives 2, the same as its view index, so RowBGColour and the hover row
        // match. A height of 0 gives 0.
        int rowIndex = height != 0 ? biasedTop / height : 0;
        Colour colBG = RowBGColour(rowIndex);

        Scene.DrawQuad(_contentArea.x, top, _contentArea.w, height, colBG);

        //Hot item
        if (m_selectedItems.Contains(item))
        {
          // Selection takes priority over hover, so a selected row never shows the hover colour.
          Scene.DrawQuad(_contentArea.x, top, _contentArea.w, height, SelectionColour);
        }
        else if (MouseOverColour != null && rowIndex == mMouseOverRow)
        {
          Scene.DrawQuad(_contentArea.x, top, _contentArea.w, height, MouseOverColour);
        }

        if (DropTargetItem != null && DropTargetItem == item)
        {
          if (m_dropLocation == eDropLocation.Below)
          {
            // A gradient inset by one pixel. Its colour order is swapped between Below and Above.
            Scene.DrawQuad(_contentArea.x + 1, top + 1, _contentArea.w - 2, height - 2, new Colour[] { InverseDropTarget, InverseDropTarget, DropTargetColour, DropTargetColour });
          }
          else if (m_dropLocation == eDropLocation.Above)
          {
            Scene.DrawQuad(_contentArea.x + 1, top + 1, _contentArea.w - 2, height - 2, new Colour[] { DropTargetColour, DropTargetColour, InverseDropTarget, InverseDropTarget });
          }
        }

        if (SeparatorColour != null)
        {
          // Each row draws a one-pixel line along its own bottom edge.
          float bottom = top + height;
          Scene.DrawLine(_contentArea.x, bottom, _contentArea.right, bottom, 1.0f, SeparatorColour);
        }
      }
    }
  }
}
