using System;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Graphics;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Styles;

namespace SolbeTec.Plugins.CorePlugins.AssetBrowser
{
    /// <summary>
    /// Represents a node within a FASTAssetTree
    /// </summary>
    class FAssetTreeNode : StackPanel
    {
        /// <summary>
        /// The expand gadget is always added as a child, so a leaf row keeps the same horizontal
        /// layout as a container row even when nothing is drawn in it.
        /// </summary>
        public GUIBase m_expandGadget = null;                // expand/collapse button (or, for leafs, a gap the size of that button)
        public Image m_gadgetImage = null;                   // child of m_expandGadget -- arrow to expand 
        public Image m_icon = null;                          // icon for this resource
        public Label m_label = null;                         // text label
        public ViewItem ViewItem = null;                     // the viewitem we represent
        private FastAssetTree ParentTree = null;             // the parent tree we're drawn in
        private Image m_dragIcon = null;                     // icon we show when we're flagged to allow dragging items to reorder
        public bool ShowIconOnHover = false;                 // do we replace the '->' with the  icon when the mouse is hovering?
        private bool m_bAllowReorder = false;                // drag handles should be displayed
        /// <summary>
        /// Shared across all nodes and set by StoreDefaultGadgetDimensions; it stays 0 until that
        /// has run once.
        /// </summary>
        public static int GadgetHeight = 0;                  // height of a gadget (profiles fix)

        public ClickDelegate IconClickAction { get; private set; } // set if the icon can action something via the asset extension

        /// <summary>
        /// These defaults are shared by every node and filled by StoreDefaultGadgetDimensions;
        /// ApplyScaleFactor reads them, so it must not run with a factor other than 1 before they
        /// are stored.
        /// </summary>
        private static float[] ms_iconSize;                  // size of the icon
        private static float[] ms_expandGadgetSize;          // dimensions of the inner gadget
        private static float ms_labelFontSize;               // font size for the node label
        private static float ms_dragIconWidth;               // width for the drag icon

        // show hover-icon?
        public void ShowHoverIcon( bool _bShow )
        {
            // Hiding is done by drawing in NOALPHA_Black rather than removing the image, so the
            // gadget keeps its size and the row does not shift.
            m_gadgetImage.ContentColour = _bShow ? ResourceIconColour : Colour.NOALPHA_Black;
        }

        /// <summary>
        /// Sets whether a drag-handle icon is displayed for reordering
        /// </summary>
        public bool AllowReorder
        {
            get { return m_bAllowReorder; }
            set
            {
                if ( value != m_bAllowReorder )
                {
                    // Index 0 puts the handle ahead of the expand gadget, which makes it
                    // StackedGadgets[0] and so the child that Indent then offsets.
                    if ( value ) AddChildGadget( m_dragIcon, 0 );                    // add at the start, before the expand arrows
                    else m_dragIcon.RemoveFromParent();
                    // The flag changes only after the gadget is added or removed, and the equality
                    // check prevents adding the handle twice or removing it when it was never
                    // added.
                    m_bAllowReorder = value;
                }
            }
        }

        /// <summary>
        /// Return the key for this node
        /// </summary>
        public object NodeKey { get { return ViewItem.Key; } }

        /// <summary>
        /// Return the ResId for this node
        /// </summary>
        public IdReference ResourceId { get { return ViewItem.ResId; } }

        /// <summary>
        /// The color to use for the resource icon
        /// </summary>
        public Colour ResourceIconColour { get { return ParentTree.IconColour; } }

        /// <summary>
        /// The color to use for the expansion gadget
        /// </summary>
        public Colour ExpandArrowColour { get { return ParentTree.ExpandArrowColour; } }

        /// <summary>
        /// Starts at 1, so a call to ApplyScaleFactor(1) before any other factor changes no sizes.
        /// </summary>
        float m_nodeScaleFactor = 1.0f;

        static float resIconVectorSize = 16.0f;
        static float qaIconVectorSize = 15.0f;
        
        // Ctor, initializes and attaches gadgets to our node
        public FAssetTreeNode( FastAssetTree _owner )
        {
            ParentTree = _owner;
            StyleName = "asset_node_style";
            StackFlags |= eStackFlags.XFILLPARENT;

            // node expand gadget
            m_expandGadget = new GUIBase();
            m_expandGadget.StyleName = "ab_treeview_expandgadget_base";
            m_expandGadget.HandleMouseEvents = true;
            // gadget image (shows '->'/'v' arrow, for instance)
            m_gadgetImage = new Image();
            m_gadgetImage.ImageFlags = eImageFlags.VECTOR_ICON;
            m_gadgetImage.StyleName = "ab_treeview_folder_neutral";
            m_gadgetImage.HandleMouseEvents = false;
            m_gadgetImage.ContentColour = ExpandArrowColour;
            m_expandGadget.AddChildGadget( m_gadgetImage );
            // add to node
            AddChildGadget( m_expandGadget );

            // node icon
            m_icon = new Image();
            m_icon.StyleName = "ab_tree_resource_icon";
            AddChildGadget( m_icon );

            // node label
            m_label = new Label();
            m_label.StyleName = "resource_label";
            m_label.AcceptsFlow = false;
            AddChildGadget( m_label );

            // drag icon
            m_dragIcon = new Image();
            m_dragIcon.StyleName = "ab_tree_drag_icon";
            
            // allow dragging of nodes
            AllowDrag = true;
        }

        // Indent the object by some units
        public float Indent
        {
            set
            {
                // Indent goes on whichever child comes first (the drag handle when reordering is
                // on); clearing the expand gadget's margin stops an old indent surviving when the
                // handle is inserted in front of it.
                m_expandGadget.MarginLeft = null;
                var margin = new GUIAlignmentInput( value, eGUIAlignmentMode.AL_PIXELS );
                StackedGadgets[0].MarginLeft = margin;
            }
        }
        public override bool AcceptsFlow { get { return true; } }

        // Set the expand/collapse icon depending on expanded status
        public void SetExpandCollapseIcon( ViewItem item )
        {
            bool isContainer = item.IsContainer;
            bool isExpanded = ParentTree.IsNodeExpanded( item );

            // Reset first because these nodes are reused for different items, so state from a
            // previous item must not carry over.
            ShowIconOnHover = false;
            IconClickAction = null;

            // not containers have a different icon & no activation state
            if ( !isContainer )
            {
                IconParams xIconParams = null;
                var resId = item.ResId;
                // Items without a resource id never get an info icon and fall through to the empty
                // default.
                if( resId != null )
                    xIconParams = AssetExtensionManager.GetAssetExtension( resId.type )?.InfoIconStyle( resId );
                if ( xIconParams == null )
                {
                    // default behaviour (draw nothing at all)
                    m_gadgetImage.ContentColour = Colour.NOALPHA_Black;
                    m_expandGadget.HandleMouseEvents = false;
                    return;
                }
                else if ( xIconParams.ShowOnHover && AllowReorder || ParentTree.TreeType == FastAssetTree.eType.RoomInheritance )
                {
                    m_gadgetImage.ContentColour = Colour.NOALPHA_Black;
                    m_expandGadget.HandleMouseEvents = false;
                }
                else
                {
                    ShowIconOnHover = xIconParams.ShowOnHover;

                    m_gadgetImage.ContentColour = ShowIconOnHover ? Colour.NOALPHA_Black : Colour.White;
                    // Clearing the style first makes the following assignment apply even when the
                    // new style name equals the current one.
                    m_gadgetImage.StyleName = String.Empty;
                    m_gadgetImage.StyleName = xIconParams.StyleName;

                    IconClickAction = xIconParams.ClickAction;
                    // The gadget takes clicks only when the asset extension supplied an action.
                    m_expandGadget.HandleMouseEvents = IconClickAction != null;
                }
                return;
            }

            // Containers always take clicks so they can be expanded or collapsed, even with no
            // children.
            m_expandGadget.HandleMouseEvents = true;
            if ( !item.HasChildren )
            {
                m_gadgetImage.StyleName = "ab_treeview_folder_neutral";
            }
            else if ( isExpanded )
            {
                m_gadgetImage.StyleName = "ab_treeview_folder_collapse";
            }
            else
            {
                m_gadgetImage.StyleName = "ab_treeview_folder_expand";
            }
            m_gadgetImage.ContentColour = ExpandArrowColour;
        }

        // Set the image icon to the appropriate image
        public void SetResourceIcon( ViewItem _item, float _scaleFactor )
        {
            // The getter's path is kept for collapsed non-empty folders and for every non-folder;
            // only expanded or empty folders get a font icon instead.
            string iconPath = FastAssetTree.IconPathGetter( _item.DataObj );

            // empty folder icon ittle different
            if ( _item.IsFolder )
            {
                if ( _item.HasChildren )
                {
                    if ( ParentTree.IsNodeExpanded( _item ) )
                        iconPath = new global::Graphics.IconTTF( "asset_browser_icon_font", "AB_icon_expanded_folder" ).ToString();
                }
                else
                {
                    iconPath = new global::Graphics.IconTTF( "asset_browser_icon_font", "AB_icon_empty_folder" ).ToString();
                }
            }

            // set icon path
            m_icon.FontImagePath = iconPath;
            // A non-null FontIcon means the path named a font glyph; it is then sized in pixels by
            // the scale, otherwise a bitmap is fitted to the icon box.
            if ( m_icon.FontIcon != null )
            {
                // Resource icons draw at 16 px and non-resource icons at 15 px before scaling, for
                // example 16 * 1.5 = 24 px.
                float iconSize = _item.ResId != null ? resIconVectorSize : qaIconVectorSize;
                m_icon.VectorIconSize = new GUIAlignmentInput( iconSize * _scaleFactor, eGUIAlignmentMode.AL_PIXELS, true );
                m_icon.ImageFlags = eImageFlags.VECTOR_ICON;
                m_icon.ContentColour = ResourceIconColour;
            }
            else
            {
                m_icon.VectorIconSize = null;
                m_icon.ImageFlags = eImageFlags.FIT_PARENT | eImageFlags.MAINTAIN_ASPECT_RATIO | eImageFlags.VECTOR_ICON;
                m_icon.ContentColour = Colour.White;
            }
        }

        // store defaults dimensions (need calculating early to set controlpanel sizes
        public int StoreDefaultGadgetDimensions()
        {
            // Must run on a node still at scale 1 so that the stored values are the unscaled
            // defaults that ApplyScaleFactor multiplies.
            GadgetHeight = (int)Height.value;
            ms_iconSize = new float[ 2 ] { m_icon.Width.value, m_icon.Height.value };
            ms_expandGadgetSize = new float[ 2 ] { m_expandGadget.Width.value, m_expandGadget.Height.value };
            ms_labelFontSize = m_label.FontSize;
            ms_dragIconWidth = m_dragIcon.Width.value;
            return GadgetHeight;
        }

        // apply the size factor to this node
        public void ApplyScaleFactor( float _scaleFactor )
        {
            // Skips relayout when the factor has not changed since the last call.
            if ( m_nodeScaleFactor != _scaleFactor )
            {
                m_nodeScaleFactor = _scaleFactor;

                // The row height comes from the tree rather than from this node's stored height,
                // so every row matches the tree's RowHeight.
                Height = new GUIAlignmentInput( (float)ParentTree.RowHeight, eGUIAlignmentMode.AL_PIXELS );

                // icon
                m_icon.Width = new GUIAlignmentInput( (float)( Math.Ceiling( ms_iconSize[ 0 ] * _scaleFactor ) ), eGUIAlignmentMode.AL_PIXELS );
                m_icon.Height = new GUIAlignmentInput( (float)( Math.Ceiling( ms_iconSize[ 1 ] * _scaleFactor ) ), eGUIAlignmentMode.AL_PIXELS );

                // gadget image (expander arrows)
                float gadgetScale = _scaleFactor;
                m_expandGadget.Width = new GUIAlignmentInput( (float)( Math.Ceiling( ms_expandGadgetSize[ 0 ] * gadgetScale ) ), eGUIAlignmentMode.AL_PIXELS );
                m_expandGadget.Height = new GUIAlignmentInput( (float)( Math.Ceiling( ms_expandGadgetSize[ 1 ] * gadgetScale ) ), eGUIAlignmentMode.AL_PIXELS );

                // label
                m_label.FontSize = (float)Math.Ceiling( ms_labelFontSize * _scaleFactor );
                // The height follows the font's real height after the size change, so it must come
                // after FontSize is set.
                m_label.Height = new GUIAlignmentInput( m_label.Font.FontHeight, eGUIAlignmentMode.AL_PIXELS );

                // drag icon
                m_dragIcon.Width = new GUIAlignmentInput( (float)( Math.Ceiling( ms_dragIconWidth * _scaleFactor ) ), eGUIAlignmentMode.AL_PIXELS );
            }
        }
    }
}
