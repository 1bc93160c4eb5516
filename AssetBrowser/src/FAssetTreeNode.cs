/*
 * Builds and refreshes one row of the asset tree. The row is a grid holding a spacer, an optional
 * drag handle, an expand or info gadget, the resource icon, the caption label, a
 * ghost-customisation marker and a source-control status icon. The owning FastAssetTree supplies
 * colours, row height, scale factor, expansion state and icon paths, and the node reads them
 * whenever SetFromViewItem, SetExpandCollapseIcon and SetResourceIcon refresh it for an item.
 * StoreDefaultGadgetDimensions must run once before ApplyTreeScaleFactor, because the latter
 * scales the static baseline sizes the former captures, and those statics are shared by every
 * node.
 */
using System;
using Graphics;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using static SolbeTec.Graphics.Scene;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.Utils;

namespace SolbeTec.Plugins.AssetBrowser
{
    public class FAssetTreeNode : GUIBase
    {
        /// <summary>
        /// Vector icon sizes in DPI pixels before scaling. The first is used for items backed by a
        /// resource and the second for items without one, as SetResourceIcon chooses.
        /// </summary>
        private static float resIconVectorSize = 16;
        private static float qaIconVectorSize = 15;

        public GUIBase m_expandGadget;
        public Image m_gadgetImage;
        public CachedResourceImage m_icon;
        public Image m_scmIcon;
        private Label m_label;

        private GUIBase m_ghostCustomisedIconCell;
        private Image m_ghostCustomisedIcon;

        private Grid m_rowGrid;
        private GUIBase m_spacer;

        public ViewItem ViewItem;
        private FastAssetTree ParentTree;

        private Image m_dragIcon;
        private bool m_bAllowReorder;
        private float m_nodeScaleFactor = 1.0f;

        public bool ShowIconOnHover = false;

        /// <summary>
        /// Baseline dimensions captured once by StoreDefaultGadgetDimensions and shared by all
        /// nodes. ApplyTreeScaleFactor multiplies these unscaled values, so repeated rescaling
        /// never compounds.
        /// </summary>
        public static int GadgetHeight;
        private static float[] ms_expandGadgetSize;
        private static float ms_labelFontSize;

        /// <summary>
        /// Builds the row once. The grid column indexes used below must match the layout order,
        /// since Indent writes column 0 and AllowReorder writes column 1.
        /// </summary>
        public FAssetTreeNode(FastAssetTree _owner)
        {
            ParentTree = _owner;
            base.StyleName = "asset_node_style";

            // Left spacer
            m_spacer = new GUIBase();

            // Build the expand collapse icons.
            m_gadgetImage = new Image();
            m_gadgetImage.ImageFlags = eImageFlags.KeepAspectRatio;
            m_gadgetImage.StyleName = "ab_treeview_folder_neutral";
            m_gadgetImage.HandleMouseEvents = false;
            m_gadgetImage.ContentColour = ExpandArrowColour;
            // The image ignores the mouse so that clicks land on this wrapping gadget instead.
            m_expandGadget = new GUIBase();
            m_expandGadget.StyleName = "ab_treeview_expandgadget_base";
            m_expandGadget.Right = GUIMeasurement.DpiPixels(0.0f);
            m_expandGadget.HandleMouseEvents = true;
            m_expandGadget.AddChildGadget(m_gadgetImage);

            m_icon = new CachedResourceImage();
            m_icon.IconPathGetter = FastAssetTree.IconPathGetter;
            m_icon.StyleName = "ab_tree_resource_icon";
            m_icon.Filter = global::Core.CoreOS.Graphics.RendererTextureFlags.MinLinearMagPointMipLinear;

            // Set up SCM Status Icon.
            m_scmIcon = new Image();

            // Text
            m_label = new Label();
            m_label.StyleName = "resource_label";
            m_label.AcceptsFlow = false;         
            m_label.AutoEllipsis = true;           
            m_label.Left = GUIMeasurement.DpiPixels(4);
            
            m_ghostCustomisedIconCell = new GUIBase();
            m_ghostCustomisedIconCell.Width = GUIMeasurement.DpiPixels(25.0f);
            m_ghostCustomisedIconCell.HandleMouseEvents = false;

            // Main grid
            m_rowGrid = new Grid();
            m_rowGrid.Right = GUIMeasurement.ZeroDpiPixels;
            // The spacer and drag-icon columns start at zero width until Indent and AllowReorder
            // resize them. The caption takes all remaining width, so the trailing icons stay at
            // the right edge and the label ellipsises when space runs short.
            m_rowGrid.GridColumnLayout = new GridLayout[]
            {
                GridLayout.DpiPixels(0), // Spacer
                GridLayout.DpiPixels(0),  // DragIcon
                GridLayout.Auto(),  // Expand Icon
                GridLayout.Auto(),  // ResourceIcon
                GridLayout.RemainderProportion(1),  // Node Caption
                GridLayout.Auto(),  // Ghost Customisation Icon
                GridLayout.Auto()   // Scm Status Icon
            };

            m_rowGrid.AddChildGadget(m_spacer, 0, 0);
            m_rowGrid.AddChildGadget(m_expandGadget, 0, 2);
            m_rowGrid.AddChildGadget(m_icon, 0, 3);
            m_rowGrid.AddChildGadget(m_label, 0, 4);
            m_rowGrid.AddChildGadget(m_ghostCustomisedIconCell, 0, 5);
            m_rowGrid.AddChildGadget(m_scmIcon, 0, 6);


            AddChildGadget(m_rowGrid);

            AllowDrag = true;
            // The tooltip is recomputed on each hover, so it follows whichever ViewItem the node
            // currently shows.
            OnMouseOverToolTip.DoEveryTime(FAssetTreeNode_Tooltip);
        }

        public GUIMeasurement Indent
        {
            // Replaces column 0's width, which pushes every later column right by that amount.
            set { m_rowGrid.GridColumnLayout[0] = new GridLayout(value); }
        }

        public bool AllowReorder
        {
            set
            {
                // Acts only on a change, so setting the same value twice neither adds a second
                // drag icon nor destroys a null one.
                if (value != m_bAllowReorder)
                {
                    if (value)
                    {
                        m_dragIcon = new Image();
                        m_dragIcon.StyleName = "ab_tree_drag_icon";

                        // The width is set before insertion so the image already matches the
                        // current tree scale factor.
                        SetDragIconWidth();

                        m_rowGrid.AddChildGadget(m_dragIcon, 0, 1);
                        m_rowGrid.GridColumnLayout[1] = new GridLayout(GUIMeasurement.DpiPixels(8.0f));
                    }
                    else
                    {
                        m_dragIcon.RemoveFromParent();
                        m_dragIcon.Destroy();
                        m_dragIcon = null;
                            
                        // Collapses the drag column back to zero so the expand gadget returns to
                        // its earlier position.
                        m_rowGrid.GridColumnLayout[1] = new GridLayout(GUIMeasurement.ZeroNativePixels);
                    }
                    m_bAllowReorder = value;
                }
            }

            get
            {
                return m_bAllowReorder;
            }
        }

        /// <summary>
        /// Set by SetExpandCollapseIcon from the asset extension's info icon. It is null for expand
        /// arrows and for icons without an action.
        /// </summary>
        public ClickDelegate IconClickAction
        {
            get;
            private set;
        }


        public void ShowHoverIcon(bool _bShow)
        {
            // Black with no alpha hides the icon; otherwise it takes the tree's icon colour.
            m_gadgetImage.ContentColour = _bShow ? ResourceIconColour : Colour.NOALPHA_Black;
        }

        public object NodeKey
        {
            get { return ViewItem.Key; }
        }

        public ResourceBase ResourceId
        {
            get { return ViewItem.ResId; }
        }

        public Colour ResourceIconColour
        {
            get { return ParentTree.IconColour; }
        }

        public Colour ExpandArrowColour
        {
            get { return ParentTree.ExpandArrowColour; }
        }

        public string LabelCaption
        {
            get { return m_label.Caption; }
        }

        public void SetFromViewItem(ViewItem item, bool showSortWeight)
        {
            if (showSortWeight && item.ResId != null)
            {
                // For example, an item named Room1 with sort order 3 gets the caption "Room1 :3".
                // Items without a resource always show the plain name.
                m_label.Caption = item.Name + " :" + item.ResId.sortOrder.ToString();
            }
            else
            {
                m_label.Caption = item.Name;
            }

            // Create customisation status icon                   
            if (item.ResId?.IsGhost() == true)
            {
                if (m_ghostCustomisedIcon == null)
                {
                    m_ghostCustomisedIcon = new Image()
                    {
                        StyleName = "ghost_customised_icon",
                        MarginRight = null
                    };
                    m_ghostCustomisedIcon.HandleMouseEvents = false;
                    m_ghostCustomisedIconCell.AddChildGadget(m_ghostCustomisedIcon);
                }
            }
            else if (m_ghostCustomisedIcon != null)
            {
                m_ghostCustomisedIcon.Destroy();
                m_ghostCustomisedIcon = null;
            }

            // Create SCM Status icon.
            if (ParentTree.ShowSCMStatus)
            {
                // Stays null for items without a resource and for resources in any other
                // source-control state, which clears an icon left from a previous item. When
                // ShowSCMStatus is off, the icon is left untouched.
                string filename = null;
                ResourceBase resource = item.ResId;
                if (resource != null)
                {
                    if (resource.SCMState == ResourceSCMState.ControlledUnmodified)
                    {
                        filename = ParentTree.SCMCleanIcon;

                    }
                    else if (resource.SCMState == ResourceSCMState.ControlledModified)
                    {
                        filename = ParentTree.SCMDirtyIcon;
                    }
                }

                m_scmIcon.ImagePath = filename;
            }
        }

        /// <summary>
        /// Raises the edit box's completion event with its current text, as if the user had
        /// confirmed. It does nothing when no edit box is open.
        /// </summary>
        public void ThrowLabelEditBoxInputComplete()
        {
            TextBox edit = m_label.EditBox as TextBox;
            if (edit != null)
            {
                edit.OnInputComplete.Throw(edit.Text);
            }
        }

        public void EditLabelInPlace()
        {
            m_label.EditLabelInPlace(true);
        }

        public TextBox LabelEditTextBox
        {
            get
            {
                return m_label.EditBox as TextBox;
            }
        }

        void FAssetTreeNode_Tooltip(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            ToolTipCaption = GetTooltipText();
        }

        string GetTooltipText()
        {
            // Only keys that are resources with ghost info produce text. NodeKey keys and ordinary
            // resources return null, so no tooltip is shown.
            ResourceBase res = ViewItem.Key as ResourceBase;
            if (res != null)
            {
                ResourceGhostInfo ghostInfo = res.ResourceGhostInfo;
                if (ghostInfo != null)
                {
                    return Language.GetString("AssetBrowser_Tooltip_CustomisationOf", ghostInfo.OldResourceName,
                        ghostInfo.BackLinkSerialiserFileId.PackageIdAndVersionLink);
                }
            }
            return null;
        }


        public override bool AcceptsFlow
        {
            get { return true; }
        }

        /// <summary>
        /// For non-container items the expand gadget serves as an info icon, so hover and click
        /// state is reset first before one of three outcomes is chosen.
        /// </summary>
        public void SetExpandCollapseIcon(ViewItem item)
        {
            bool container = item.IsContainer;
            bool expanded = ParentTree.IsNodeExpanded(item);

            // If it's an info node we set a default icon that will get overridden by the one provided
            // by the asset extension.
            ShowIconOnHover = false;
            IconClickAction = null;

            if (!container)
            {
                IconParams infoIcon = null;
                ResourceBase resource = item.ResId;
                if (resource != null)
                {
                    var ext = AssetExtensionManager.GetAssetExtension(resource.GetType());
                    infoIcon = ext?.InfoIconStyle(resource);
                }
                

                // The gadget is hidden and ignores the mouse when there is no info icon, when a
                // hover-only icon would meet reorder mode, or when the tree shows room
                // inheritance.
                if (infoIcon == null || (infoIcon.ShowOnHover && AllowReorder) || ParentTree.TreeType == FastAssetTree.eType.RoomInheritance)
                {
                    // We don't want to show this icon if the item cannot be expanded/collapsed, 
                    // or on mouse hover if the tree is in reorder mode (AllowReorder==true).
                    m_gadgetImage.ContentColour = Colour.NOALPHA_Black;
                    m_expandGadget.HandleMouseEvents = false;
                    return;
                }

                // Set the flag so the tree can know whether we need to hightlight this gadget on mouse hover.
                ShowIconOnHover = infoIcon.ShowOnHover;
                m_gadgetImage.ContentColour = ShowIconOnHover ? Colour.NOALPHA_Black : Colour.White;
                // Clearing the style first forces a reload even when the new style name equals the
                // old one.
                m_gadgetImage.StyleName = "";  // we need to set this first so that the image in question can be re-used.
                m_gadgetImage.StyleName = infoIcon.StyleName;

                // Set action event.
                IconClickAction = infoIcon.ClickAction;
                // Clicks are handled only when the extension supplied an action.
                m_expandGadget.HandleMouseEvents = IconClickAction != null;
                return;
            }

            // Containers show a neutral icon when empty, a collapse arrow when expanded and an
            // expand arrow otherwise. The colour is restored because an earlier info icon may have
            // changed it.
            m_expandGadget.HandleMouseEvents = true;
            if (!item.HasChildren)
            {
                m_gadgetImage.StyleName = "ab_treeview_folder_neutral";
            }
            else if (expanded)
            {
                m_gadgetImage.StyleName = "ab_treeview_folder_collapse";
            }
            else
            {
                m_gadgetImage.StyleName = "ab_treeview_folder_expand";
            }
            m_gadgetImage.ContentColour = ExpandArrowColour;
        }

        public void SetResourceIcon(ViewItem _item, float _scaleFactor)
        {
            // The node may already be destroyed when this runs, so it returns before touching its
            // gadgets.
            if (Destroyed)
            {
                return;
            }
            // Font icons are used only for an expanded folder with children or an empty folder.
            // Collapsed folders with children and all other items take their icon from the data
            // object instead.
            string iconName = null;
            if (_item.IsFolder)
            {
                if (_item.HasChildren)
                {
                    if (ParentTree.IsNodeExpanded(_item))
                    {
                        iconName = new IconTTF("asset_browser_icon_font", "AB_icon_expanded_folder").ToString();
                    }
                }
                else
                {
                    iconName = new IconTTF("asset_browser_icon_font", "AB_icon_empty_folder").ToString();
                }
            }

            // At scale factor 1.5, for example, this gives 24 DPI pixels for resource items and
            // 22.5 for others.
            float vectorIconSize = _item.ResId != null ? resIconVectorSize : qaIconVectorSize;
            m_icon.VectorIconSize = GUIMeasurement.DpiPixels(vectorIconSize * _scaleFactor);
            m_icon.ContentColour = ResourceIconColour;
            m_icon.ImageInnerFrameThicknessDpiPx = 1.0f;
            m_icon.ImageFlags = eImageStretchAndAlignment.CentrePreservingAspect;
            if (iconName != null)
            {
                m_icon.ShowIcon(iconName);
            }
            else
            {
                m_icon.DataSourceObj = _item.DataObj;
            }
        }

        // Called from the asset browser window, this guarantees that the style sheet is loaded and will stay in memory from now on.
        public int StoreDefaultGadgetDimensions()
        {
            // Reads sizes already resolved from the style sheet at scale 1 and returns the row
            // height in whole pixels.
            GadgetHeight = (int)base.Height.ToPixels(this);
            ms_expandGadgetSize = new float[]
            {
                m_expandGadget.Width.ToPixels(m_expandGadget),
                m_expandGadget.Height.ToPixels(m_expandGadget)
            };
            ms_labelFontSize = m_label.FontSize;
            return GadgetHeight;
        }

        /// <summary>
        /// Needs StoreDefaultGadgetDimensions to have run first, or ms_expandGadgetSize is null.
        /// Row height comes straight from the tree, while the expand gadget and font size scale the
        /// stored defaults.
        /// </summary>
        public void ApplyTreeScaleFactor()
        {
            float factor = ParentTree.TreeScaleFactor;
            m_nodeScaleFactor = factor;

            GUIMeasurement rowHeight = GUIMeasurement.NativePixels((float)ParentTree.RowHeight);
            Height = rowHeight;
            m_label.MarginLeft = GUIMeasurement.DpiPixels(4 * factor);
            m_ghostCustomisedIconCell.Height = rowHeight;
            m_rowGrid.Height = rowHeight;
            if (m_ghostCustomisedIcon != null)
            {
                m_ghostCustomisedIcon.Height = rowHeight;
            }

            m_icon.Width = rowHeight;
            m_icon.Height = rowHeight;

            // Rounding up keeps whole pixels. A 12-pixel gadget becomes 15 at factor 1.25, and 14
            // at factor 1.1 (13.2 rounded up).
            m_expandGadget.Width = GUIMeasurement.NativePixels((float)Math.Ceiling(ms_expandGadgetSize[0] * factor));
            m_expandGadget.Height = GUIMeasurement.NativePixels((float)Math.Ceiling(ms_expandGadgetSize[1] * factor));

            m_label.FontSize = (int)Math.Ceiling(ms_labelFontSize * factor);
            // Label height follows the rescaled font's height at the current DPI so the text fits
            // the row.
            m_label.Height = GUIMeasurement.NativePixels((float)m_label.Font.FontForCurrentDPI().FontHeight);

            SetDragIconWidth();
        }

        private void SetDragIconWidth()
        {
            if (m_dragIcon != null)
            {
                // Converts 8 DPI pixels to native pixels and applies the tree scale factor.
                m_dragIcon.Width = GUIMeasurement.NativePixels(8 * DPIPixelToScreenConversion * ParentTree.TreeScaleFactor);
            }
        }
    }
}
