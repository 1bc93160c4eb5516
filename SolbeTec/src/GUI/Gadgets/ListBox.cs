using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;

namespace SolbeTec.GUI.Gadgets
{
    //---------------------------------------------------------------------------
    /// <summary>
    /// A scrolling list of item gadgets stacked top to bottom. Clicking an item selects it (with
    /// Control, toggles it in a multi-selection); OnGadgetSelected is thrown for each pick. The
    /// value of the list, as a string, is the caption of the selected item. Bound to a list-valued
    /// property (bind_property), it shows and writes the Tags of its selected items.
    /// </summary>
    public class ListBox : ScrollPanel
    //---------------------------------------------------------------------------
    {
        public WeakEventStruct<GadgetSelected> OnGadgetSelected = new WeakEventStruct<GadgetSelected>();
        public WeakEventStruct<GadgetSelected> OnGadgetDoubleClicked = new WeakEventStruct<GadgetSelected>();
        public WeakEventStruct<GadgetSelectionCleared> OnSelectionCleared = new WeakEventStruct<GadgetSelectionCleared>();
        public WeakEventStruct<GadgetMoved> OnGadgetMoved = new WeakEventStruct<GadgetMoved>();
        public WeakEventStruct<InputValueChanged> OnValueChanged = new WeakEventStruct<InputValueChanged>();
        public WeakEventStruct<GadgetSelected> OnGadgetDeSelected = new WeakEventStruct<GadgetSelected>();
        /// <summary>
        /// Escape pressed in the list: the choice is given up.
        /// </summary>
        public WeakEventStruct<EmptyCallback> OnSelectionCancelled = new WeakEventStruct<EmptyCallback>();

        /// <summary>
        /// Typed characters select the first item whose caption starts with them (SearchString).
        /// </summary>
        public bool AllowLabelSearch { get; set; }
        public string SearchString { get; set; } = string.Empty;

        private readonly List<GUIBase> m_selections = new List<GUIBase>();

        public StackPanel StackPanel { get; private set; }
        [CSS("multi_select", "whether Control-clicks pick several items", eCSSMode.Style)]
        public bool MultiSelect { get; set; }
        public bool LeftSelectOnly { get; set; }
        public bool ClearSelectionOnEmptyClick { get; set; } = true;
        public Colour HighlightColour { get; set; }
        /// <summary>
        /// The list draws no highlight behind its picked items (its rows show their own state).
        /// </summary>
        public bool DisableHighlightRendering { get; set; }
        public Colour MouseOverColour { get; set; }
        public GUIBase MouseOverGadget { get; private set; }

        //---------------------------------------------------------------------------
        public ListBox()
            : base("list_box")
        {
            ScrollPanelFlags = eScrollPanelFlags.VerticalScroll;
            StackPanel = new StackPanel("list_box_stack", "");
            StackPanel.ResizeMode = eStackPanelResizeMode.ResizeHeight;
            StackPanel.Left = GUIMeasurement.ZeroNativePixels;
            StackPanel.Top = GUIMeasurement.ZeroNativePixels;
            StackPanel.Right = GUIMeasurement.ZeroNativePixels;
            StackPanel.HandleMouseEvents = false;
            base.AddChildGadget(StackPanel, -1);
            OnKeyDown.DoEveryTime((_key, _scan, _mods, _repeat) =>
            {
                if (_key != global::Core.CoreOS.Input.Key.Escape || !OnSelectionCancelled.HasListeners)
                    return false;
                OnSelectionCancelled.Throw();
                return true;
            });
            OnMouseDown.DoEveryTime((_x, _y, _b) =>
            {
                if (ClearSelectionOnEmptyClick)
                    ClearSelection();
            });
            OnValueChanged.DoEveryTime(_v => ApplyToBoundProperty());
            OnGadgetDeSelected.DoEveryTime((_g, _i) => ApplyToBoundProperty());
        }

        protected override void SetFromBoundProperty(object _propertyValue)
        {
            if (_propertyValue is IList<string> tags)
            {
                m_selections.Clear();
                m_selections.AddRange(Items.Where(_i => tags.Contains(_i.Tag?.ToString())));
            }
        }

        protected override void ApplyToBoundProperty()
        {
            if (RetrieveBoundProperty() is IList<string>)
                SetBoundProperty(Activator.CreateInstance(m_bindProperty.PropertyType, m_selections.Select(_s => _s.Tag?.ToString()).ToList()));
        }

        #region Items
        //---------------------------------------------------------------------------
        public ReadOnlyCollection<GUIBase> Items => StackPanel.StackedGadgets;
        public int ItemCount => StackPanel.ChildGadgets.Count;
        public List<GUIBase> GadgetSelections => m_selections;

        public GUIBase GetListItem(int _index) => (_index >= 0 && _index < ItemCount) ? StackPanel.ChildGadgets[_index] : null;
        public int GetListItemIndex(GUIBase _item) => StackPanel.ChildGadgets.IndexOf(_item);

        //---------------------------------------------------------------------------
        /// <summary>
        /// Adds an item (at _index, or the end); clicks on it and on its own children select it.
        /// </summary>
        public GUIBase AddListItem(GUIBase _item, int _index = -1)
        {
            StackPanel.AddChildGadget(_item, _index);
            AttachSubGadgetMouseEvents(_item, _item);
            return _item;
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Children given to the list (from a layout too) become items.
        /// </summary>
        public override void AddChildGadget(GUIBase _gadget, int _index = -1)
        {
            if (StackPanel == null || _gadget == StackPanel)
                base.AddChildGadget(_gadget, _index);
            else
                AddListItem(_gadget, _index);
        }

        //---------------------------------------------------------------------------
        public Label AddListItem(string _caption)
        {
            var label = new Label(_caption);
            label.Tag = _caption;
            AddListItem(label);
            return label;
        }

        //---------------------------------------------------------------------------
        public void AddList(IList<string> _items, bool _clear = false)
        {
            if (_clear)
                RemoveAllListItems();
            foreach (var s in _items)
                AddListItem(s);
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// As AddList, each item getting the help (a localisation key) at its index in _help as its tooltip.
        /// </summary>
        public void AddListWithHelp(IList<string> _items, bool _clear, IList<string> _help)
        {
            if (_clear)
                RemoveAllListItems();
            for (int i = 0; i < _items.Count; i++)
            {
                var item = AddListItem(_items[i]);
                if (i < _help.Count)
                    item.ToolTipLocalisationCaption = _help[i];
            }
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// One item per name of the enum, tagged with its value.
        /// </summary>
        public void AddEnumList(Type _enumType, Func<string, bool> _include = null)
        {
            foreach (string name in Enum.GetNames(_enumType))
            {
                if (_include == null || _include(name))
                    AddListItem(MakeEnumItem(_enumType, name));
            }
        }

        /// <summary>
        /// The enum's items in the order of _order (values); all of them in enum order when _order is null.
        /// </summary>
        public void AddEnumList(Type _enumType, IList<int> _order)
        {
            IEnumerable<string> names = _order != null
                ? _order.Select(_v => Enum.GetName(_enumType, _v)).Where(_n => _n != null)
                : Enum.GetNames(_enumType);
            foreach (string name in names)
                AddListItem(MakeEnumItem(_enumType, name));
        }

        /// <summary>
        /// As AddEnumList, each item with its help text (in enum order) as a tooltip; _wrapped
        /// word-wraps the item labels.
        /// </summary>
        public void AddEnumListWithHelp(Type _enumType, bool _wrapped, params string[] _help)
        {
            string[] names = Enum.GetNames(_enumType);
            for (int i = 0; i < names.Length; i++)
            {
                string help = _help != null && i < _help.Length ? _help[i] : null;
                AddListItem(CreateListItemWithHelp(names[i], help, true, MakeEnumItem(_enumType, names[i]), _wrapped));
            }
        }

        /// <summary>
        /// The enum's items in the order of _order (values), each with the tooltip _helpKey_name.
        /// </summary>
        public void AddEnumListOrderWithHelp(Type _enumType, bool _wrapped, IList<int> _order, string _helpKey)
        {
            IEnumerable<string> names = _order != null
                ? _order.Select(_v => Enum.GetName(_enumType, _v)).Where(_n => _n != null)
                : Enum.GetNames(_enumType);
            foreach (string name in names)
                AddListItem(CreateListItemWithHelp(name, string.IsNullOrEmpty(_helpKey) ? null : _helpKey + "_" + name, true, MakeEnumItem(_enumType, name), _wrapped));
        }

        /// <summary>
        /// _item (or a label of _name) with _help as its tooltip, localised when _localise.
        /// </summary>
        public static GUIBase CreateListItemWithHelp(string _name, string _help, bool _localise, GUIBase _item = null, bool _wrapped = false)
        {
            _item ??= new Label(_name) { Tag = _name };
            if (_item is Label label)
                label.WordWrap = _wrapped;
            if (!string.IsNullOrEmpty(_help))
            {
                if (_localise)
                    _item.ToolTipLocalisationCaption = _help;
                else
                    _item.ToolTipCaption = _help;
            }
            return _item;
        }

        /// <summary>
        /// Drops the selection and hover handlers a list gave an item, so the item can be reused.
        /// </summary>
        public static void ClearItemDelegates(GUIBase _item)
        {
            _item.OnMouseDown.ClearListeners();
            _item.OnMouseUp.ClearListeners();
            _item.OnMouseLeftDoubleClick.ClearListeners();
            _item.OnEnter.ClearListeners();
            _item.OnLeave.ClearListeners();
        }

        public static Label MakeEnumItem(Type _enumType, string _name)
        {
            var label = new Label(_name);
            label.Tag = Enum.Parse(_enumType, _name);
            return label;
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Clicks on _sub (the item or a gadget inside it) select _item.
        /// </summary>
        public void AttachSubGadgetMouseEvents(GUIBase _sub, GUIBase _item)
        {
            _sub.HandleMouseEvents = true;
            _sub.OnMouseDown.DoEveryTime((_x, _y, _b) =>
            {
                if (LeftSelectOnly && !_b.HasFlag(eMouseButtons.Left))
                    return;
                SelectGadget(_item, _b);
            });
            _sub.OnMouseLeftDoubleClick.DoEveryTime((_x, _y, _b) => OnGadgetDoubleClicked.Throw(_item, GetListItemIndex(_item)));
            // a release on the item is the list's (a right click opens the list's menu over it)
            _sub.OnMouseUp.DoEveryTime(MouseUp);
            _sub.OnEnter.DoEveryTime((_x, _y, _b) => MouseOverGadget = _item);
            _sub.OnLeave.DoEveryTime((_x, _y, _b) =>
            {
                if (MouseOverGadget == _item)
                    MouseOverGadget = null;
            });
        }

        //---------------------------------------------------------------------------
        public bool RemoveListItem(GUIBase _item)
        {
            m_selections.Remove(_item);
            bool removed = StackPanel.RemoveGadget(_item);
            if (removed)
                _item.Destroy();
            return removed;
        }

        public bool RemoveListItem(int _index, bool _destroy)
        {
            var item = GetListItem(_index);
            if (item == null)
                return false;
            m_selections.Remove(item);
            StackPanel.RemoveGadget(item);
            if (_destroy)
                item.Destroy();
            return true;
        }

        //---------------------------------------------------------------------------
        public void RemoveAllListItems(bool _destroy = true)
        {
            m_selections.Clear();
            StackPanel.RemoveStackedGadgets(_destroy);
        }

        //---------------------------------------------------------------------------
        public void MoveListItem(GUIBase _item, int _index)
        {
            int from = GetListItemIndex(_item);
            if (from < 0 || from == _index)
                return;
            StackPanel.AddChildGadget(_item, _index);
            OnGadgetMoved.Throw(from, _index);
        }

        public void ReorderItems(List<GUIBase> _order)
        {
            for (int i = 0; i < _order.Count; ++i)
                StackPanel.AddChildGadget(_order[i], i);
        }

        public List<string> GetStringItems() => Items.Select(ItemCaption).ToList();
        #endregion

        #region Selection
        //---------------------------------------------------------------------------
        private static string ItemCaption(GUIBase _item)
        {
            return _item switch
            {
                Label l => l.Caption,
                Button b => b.Label,
                _ => _item.Tag?.ToString(),
            };
        }

        //---------------------------------------------------------------------------
        private void SelectGadget(GUIBase _item, eMouseButtons _buttons)
        {
            // a right press on a picked item keeps the picks, so the list's menu acts on all of them (as a tree's)
            if (_buttons.HasFlag(eMouseButtons.Right) && m_selections.Contains(_item))
                return;
            if (MultiSelect && _buttons.HasFlag(eMouseButtons.ControlMod))
            {
                if (m_selections.Remove(_item))
                {
                    RequireRender = true;
                    OnGadgetDeSelected.Throw(_item, GetListItemIndex(_item));
                    return;
                }
                m_selections.Add(_item);
                Selected(_item);
                return;
            }
            SelectSingleGadget(_item);
        }

        //---------------------------------------------------------------------------
        private void Selected(GUIBase _item, bool _throw = true)
        {
            RequireRender = true;
            if (!_throw)
                return;
            OnGadgetSelected.Throw(_item, GetListItemIndex(_item));
            OnValueChanged.Throw(ItemCaption(_item));
        }

        //---------------------------------------------------------------------------
        public void SelectSingleGadget(GUIBase _item, bool _throw = true)
        {
            m_selections.Clear();
            if (_item != null)
            {
                m_selections.Add(_item);
                Selected(_item, _throw);
            }
        }

        //---------------------------------------------------------------------------
        public void SelectPreviousGadget() => SelectListItem(Math.Max(0, GetListItemIndex(m_selections.FirstOrDefault()) - 1));
        public void SelectNextGadget() => SelectListItem(Math.Min(ItemCount - 1, GetListItemIndex(m_selections.FirstOrDefault()) + 1));

        //---------------------------------------------------------------------------
        /// <summary>
        /// Adds _chr to _search and gives the first item whose caption starts with it; when none
        /// does, the search starts again from _chr alone.
        /// </summary>
        public GUIBase SearchLabelGadgets(char _chr, ref string _search)
        {
            _search = (_search ?? string.Empty) + _chr;
            string search = _search;
            GUIBase found = Items.FirstOrDefault(_i => ItemCaption(_i)?.StartsWith(search, StringComparison.OrdinalIgnoreCase) == true);
            if (found == null && _search.Length > 1)
            {
                _search = _chr.ToString();
                search = _search;
                found = Items.FirstOrDefault(_i => ItemCaption(_i)?.StartsWith(search, StringComparison.OrdinalIgnoreCase) == true);
            }
            SearchString = _search;
            return found;
        }

        /// <summary>
        /// A layout editor deleting the item stack clears the list; deleting an item removes it.
        /// </summary>
        public void ChildSelectedForDelete(GUIBase _gadget)
        {
            if (_gadget == StackPanel)
                RemoveAllListItems();
            else
                RemoveListItem(_gadget);
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// With _single, the item at _index alone is picked (none at -1); else it is picked beside
        /// those picked already (a select-all picks item by item).
        /// </summary>
        public void SelectListItem(int _index, bool _single = true)
        {
            var item = GetListItem(_index);
            if (_single)
                SelectSingleGadget(item);
            else if (item != null && !m_selections.Contains(item))
            {
                m_selections.Add(item);
                Selected(item);
            }
        }

        public void SelectFirstItem(bool _throw = true) => SelectSingleGadget(GetListItem(0), _throw);
        public void SelectLastItem(bool _throw = true) => SelectSingleGadget(GetListItem(ItemCount - 1), _throw);

        public void SelectSingleListItem(string _caption)
        {
            SelectSingleGadget(Items.FirstOrDefault(_i => ItemCaption(_i) == _caption));
        }

        public void SelectListItems(List<string> _captions, bool _throw = true)
        {
            m_selections.Clear();
            foreach (var item in Items.Where(_i => _captions.Contains(ItemCaption(_i))))
            {
                m_selections.Add(item);
                Selected(item, _throw);
            }
        }

        //---------------------------------------------------------------------------
        public void ClearSelection()
        {
            if (m_selections.Count == 0)
                return;
            m_selections.Clear();
            RequireRender = true;
            OnSelectionCleared.Throw();
        }

        public string SelectedCaption() => m_selections.Count > 0 ? ItemCaption(m_selections[0]) : null;
        public string ValueToString() => SelectedCaption() ?? string.Empty;
        public void ValueFromString(string _value) => SelectSingleListItem(_value);

        //---------------------------------------------------------------------------
        public void ScrollToItem(GUIBase _item)
        {
            if (_item != null)
                ScrollIntoView(_item);
        }

        public void ScrollToSelectedItem() => ScrollToItem(m_selections.FirstOrDefault());
        #endregion

        #region IGadget
        public override XmlElement Save(XmlElement _parentNode, XmlDocument _document)
        {
            return LayoutManager.BasicSave(this, _parentNode, _document);
        }
        #endregion
    }
}
