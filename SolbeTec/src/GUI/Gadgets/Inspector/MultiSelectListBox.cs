/*
 * Shows the current multi-selection as a striped list of rows. Each row shows an icon, a name, an
 * optional ghost marker and a close button. SortFilterItems orders the source items by SortMode.
 * CreateItemGadget builds each row and wires its events once, and InitItemGadget fills a row
 * whenever it is given an item. The ghost marker is created or destroyed there to match the item's
 * state. Clicking a row's close button removes that row's item from SourceList, reassigns the list
 * to refresh the display, and then raises OnItemRemoved.
 */
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Inspector;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;

namespace SolbeTec.GUI.Gadgets.Inspector
{
    public class MultiSelectListBox : DataListBox<object>
    {
        #region Properties

        /// <summary>
        /// Used for odd rows; even rows are black.
        /// </summary>
        [CSS("stripe_colour", "alternate bg strip colour")]
        public Colour StripeColour { get; set; } = new Colour(0xff363636);

        public eMultiSortMode SortMode
        {
            get => m_sortMode;
            set
            {
                // Only a real change triggers a refresh.
                if (value != m_sortMode)
                {
                    m_sortMode = value;
                    RequestRefresh();
                }
            }
        }

        #endregion Properties

        #region Member Variables
        /// <summary>
        /// SelectionOrder returns items in the order they were given.
        /// </summary>
        private eMultiSortMode m_sortMode = eMultiSortMode.SelectionOrder;
        #endregion Member Variables

        /// <summary>
        /// Raised after the item has been removed and the list reassigned, with the removed item as
        /// its argument.
        /// </summary>
        public event System.Action<object> OnItemRemoved;

        /// <summary>
        /// A row built from the InspectorMultiCellContent layout, which must contain the named
        /// gadgets looked up below. m_item is set by InitItemGadget. m_ghostCustomisedIcon is
        /// created only when a ghost resource is shown.
        /// </summary>
        class ItemGadget : Grid
        {
            public CachedResourceImage m_iconImage;
            public Label m_nameLabel;
            public Button m_closeButton;
            public object m_item;
            public Image m_ghostCustomisedIcon;
            public GUIBase m_ghostCustomisedIconCell;

            public ItemGadget() : base()
            {
                StyleName = "inspector_multisel_item";

                LayoutManager.AddLayout(this, LayoutManager.RetrieveLayoutID("InspectorMultiCellContent"));

                m_iconImage = this.FindGadget<CachedResourceImage>("icon", true);
                m_nameLabel = this.FindGadget<Label>("name_label", true);
                m_ghostCustomisedIconCell = this.FindGadget("ghost_customised_icon_cell", true);
                m_closeButton = this.FindGadget<Button>("close_button", true);
            }
        }

        public MultiSelectListBox() : base(false)
        {
            StyleName = "inspector_multisel_panel";
        }

        protected override Colour RowBGColour( int _index )
        {
            // Alternates by index: row 0 is black, row 1 uses StripeColour, row 2 is black again.
            return (_index & 1) == 0 ? Colour.NOALPHA_Black : StripeColour;
        }

        protected override IEnumerable<object>
            SortFilterItems( IEnumerable<object> _in )
        {
            // OrderBy and ThenBy are stable, so items with equal keys keep their selection order.
            // AssetType sorts by type name first and then by item name.
            if (m_sortMode == eMultiSortMode.Alphabetical)
                return _in.OrderBy( _item => GetItemName(_item) );
            else if (m_sortMode == eMultiSortMode.AssetType)
                return _in.OrderBy( _item => GetItemTypeName(_item) )
                           .ThenBy( _item => GetItemName(_item) );
            else // eMultiSortMode.SelectionOrder
                return _in;
        }

        /// <summary>
        /// Items that are neither resources nor inspectables get an empty name, so they sort first
        /// alphabetically.
        /// </summary>
        private string GetItemName(object _item)
        {
            if (_item is ResourceBase res)
                return res.name;
            else if (_item is IInspectable insp)
                return insp.Name;
            return string.Empty;
        }
        /// <summary>
        /// Uses the localised asset-type name when one exists. Otherwise it falls back to the CLR
        /// class name, as with non-resource items.
        /// </summary>
        private string GetItemTypeName( object _item )
        {
            if (_item is ResourceBase res) {
                IDEAssetData data = IDEAssetData.GetData(res.resourceType);
                if (data?.localisedName != null)
                    return data?.localisedName;
            }
            return _item.GetType().Name;
        }

        protected override GUIBase CreateItemGadget()
        {
            ItemGadget gadget = new ItemGadget();

            // The handler captures the row rather than an item, so the click removes whatever item
            // the row holds at that moment.
            gadget.m_closeButton.OnButtonClick.DoEveryTime(() => RemoveSourceItem(gadget));
            gadget.m_iconImage.IconPathGetter = GetItemIconPath;
            // On mouse enter, a resource row shows its full name as a tooltip only while the label
            // is ellipsed; otherwise the tooltip is cleared. Other items are left untouched.
            gadget.OnEnter.DoEveryTime((float _mousex, float _mousey, eMouseButtons _buttons) =>
            {
                if (gadget.m_item is ResourceBase itemRes)
                    gadget.m_nameLabel.ToolTipCaption = gadget.m_nameLabel.IsEllipsed ? itemRes.name : null;
            });

            return gadget;
        }

        /// <summary>
        /// Returns null when a resource has no icon. Paths starting with "[" are returned
        /// unchanged. Other paths are resolved as GUI paths and macro-expanded, and an empty result
        /// falls through to the empty string.
        /// </summary>
        private string GetItemIconPath( object _item )
        {
            if (_item is ResourceBase res)
            {
                string resourceIconPath = ResourcesHelper.GetResourceIcon(res);
                if (resourceIconPath == null)
                    return null;
                if (resourceIconPath.StartsWith("["))
                    return resourceIconPath;
                string path = MacroExpansion.Expand(GUIStyle.ResolveGUIPath(resourceIconPath));
                if (!string.IsNullOrEmpty(path))
                    return path;
            }
            else if (_item is IInspectable insp)
                return insp.IconPath;
            return string.Empty;
        }

        private void RemoveSourceItem( GUIBase _g )
        {
            object item = (_g as ItemGadget)?.m_item;

            if (item != null)
            {
                SourceList.Remove( item );
                SourceList = SourceList;            // This is all that's required to update the items

                OnItemRemoved?.Invoke(item);
            }
        }

        protected override void InitItemGadget( GUIBase _gadget, object _item, bool _itemNewThisTime )
        {
            SolbeTec.GUI.Gadgets.Label labelGadget = null;

            // Only ItemGadget rows are filled in.
            if (!(_gadget is ItemGadget itemGadget))
                return;

            ResourceBase res = _item as ResourceBase;

            if (res != null)
            {
                string resName = res.name;

                labelGadget = itemGadget.m_nameLabel;
                labelGadget.Caption = resName;
                labelGadget.StyleName = res.ColourStyle();

                // The ghost marker is added once for a ghost resource and destroyed when the row
                // later shows a non-ghost resource. Reused rows therefore do not keep a stale
                // marker.
                if (res?.IsGhost() ?? false)
                {
                    if (itemGadget.m_ghostCustomisedIcon == null)
                    {
                        itemGadget.m_ghostCustomisedIcon = new Image() { StyleName = "ghost_customised_icon", MarginRight = null };
                        itemGadget.m_ghostCustomisedIcon.HandleMouseEvents = false;
                        itemGadget.m_ghostCustomisedIconCell.AddChildGadget(itemGadget.m_ghostCustomisedIcon);
                    }
                }
                else
                {
                    if (itemGadget.m_ghostCustomisedIcon != null)
                    {
                        itemGadget.m_ghostCustomisedIcon.Destroy();
                        itemGadget.m_ghostCustomisedIcon = null;
                    }
                }
            }
            else
            {
                IInspectable insp = _item as IInspectable;
                if (insp != null)
                {
                    itemGadget.m_nameLabel.Caption = insp.Name;
                }
            }

            // Stored so the close button and the tooltip handler act on the row's current item.
            itemGadget.m_item = _item;

            itemGadget.m_iconImage.ImageFlags = SolbeTec.Graphics.Scene.eImageStretchAndAlignment.Stretch;
            itemGadget.m_iconImage.Filter = global::Core.CoreOS.Graphics.RendererTextureFlags.Anisotropic | global::Core.CoreOS.Graphics.RendererTextureFlags.Linear;
            // The item becomes the image's data source. The icon-path getter installed in
            // CreateItemGadget maps items to their icon paths.
            itemGadget.m_iconImage.DataSourceObj = _item;
        }
    }
}
