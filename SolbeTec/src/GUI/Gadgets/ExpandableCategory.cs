/*
 * Collapsible section gadget: a header row with an icon and a label, above a ClientPanel that
 * receives every child added through AddChildGadget. Both live in an internal Grid. A mouse-up on
 * the header row calls ToggleCollapseCategory, which sets the gadget's own Height either to
 * HeaderHeight or, through UpdateHeight, to the header plus the measured extent of ClientPanel's
 * children. While expanded it listens to ClientPanel's post-layout updates and resizes again
 * whenever the panel's content height changes. Expanding is allowed only while ClientPanel has
 * children: adding the first child enables it, and removing the last one disables it and collapses
 * the section.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using rect = SolbeTec.Core.Utils.rect;

namespace SolbeTec.GUI.Gadgets
{
    public class ExpandableCategory : GUIBase, IGadget, IInputGadget
    {
        /// <summary>
        /// Starts false and follows whether ClientPanel has children; while it is false the section
        /// stays collapsed.
        /// </summary>
        protected bool m_allowExpand;
        protected Grid m_internalGrid;
        private bool m_isCollapsed;
        /// <summary>
        /// ClientPanel's content height at the last layout update, used to skip recalculation when
        /// it hasn't changed.
        /// </summary>
        private float m_lastHeight;
        private GUIMeasurement m_headerHeight;

        public Label Label => m_label;

        /// <summary>
        /// Is the category expanded/collapsed?  Collapsed = True
        /// </summary>
        [CSS("collapsed", "is this category collapsed?")]
        public bool IsCollapsed
        {
            set
            {
                // Assigning the current value does nothing.
                if (m_isCollapsed == value)
                {
                    return;
                }
                ToggleCollapseCategory(value);
            }
            get => m_isCollapsed;
        }

        [CSS("header_height", "the height of the category header")]
        public GUIMeasurement HeaderHeight
        {
            get => m_headerHeight;
            set
            {
                m_headerHeight = value;
                // While collapsed the whole gadget is only as tall as the header, so it follows
                // the new value; the grid's first row is resized to match as well.
                if (IsCollapsed)
                {
                    Height = HeaderHeight;
                }

                if (m_internalGrid != null)
                {
                    m_internalGrid.GridRowLayout[0] = new GridLayout(HeaderHeight);
                }
            }
        }

        /// <summary>
        /// of the form base_class
        /// </summary>
        [CSS("base_style", "the base style")]
        public string BaseStyle { get; set; }

        [CSS("localise_caption", "the localised caption")]
        public string LocalisationCaption
        {
            get => m_label.LocalisationCaption;
            set => m_label.LocalisationCaption = value;
        }

        public string[] LocalisationArguments
        {
            get => m_label.LocalisationArguments;
            set => m_label.LocalisationArguments = value;
        }

        [CSS("caption", "the localised caption")]
        public string Caption
        {
            get => m_label.Caption;
            set
            {
                if (m_label.Caption == value)
                {
                    return;
                }
                m_label.Caption = value;
                // Raised only on an actual change, with the new caption.
                if (OnValueChanged.HasListeners)
                {
                    OnValueChanged.Throw(value);
                }
            }
        }

        [CSS("label_style", "the label style")]
        public string LabelStyle
        {
            get => m_label.StyleName;
            set => m_label.StyleName = value;
        }

        [CSS("image_style", "the image style")]
        public string ImageStyle
        {
            get => m_collapseIcon.StyleName;
            set => m_collapseIcon.StyleName = value;
        }

        [CSS("allow_expand", "the label style")]
        public bool AllowExpand
        {
            get => m_allowExpand;
            set
            {
                m_allowExpand = value;
                // Disabling also disables the icon and collapses the section if it was open;
                // enabling doesn't expand it.
                if (!value)
                {
                    m_collapseIcon.RequestDisabled = true;
                    if (!IsCollapsed)
                    {
                        ToggleCollapseCategory(true);
                    }
                }
                else
                {
                    m_collapseIcon.RequestDisabled = false;
                }
            }
        }

        protected readonly Image m_collapseIcon = new Image();
        protected readonly Label m_label = new Label();
        /// <summary>
        /// Holds the section's content; placed in the grid's second row, spanning all three
        /// columns.
        /// </summary>
        public readonly StackPanel ClientPanel = new StackPanel
        {
            StackOrder = eStackOrder.TopToBottom,
            ResizeMode = eStackPanelResizeMode.ResizeHeight,
            StackFlags = eStackFlags.FullSizeInternalPanel,
            Top = GUIMeasurement.NativePixels(0),
            Left = GUIMeasurement.NativePixels(0),
            Right = GUIMeasurement.NativePixels(0),
        };

        /// <summary>
        /// Raised from the header's mouse-up handler, after the collapsed state has been toggled.
        /// </summary>
        public WeakEventStruct<MouseCallback> OnHeaderMouseDown = new WeakEventStruct<MouseCallback>();

        public ExpandableCategory()
        {
            StyleName = "expandable_category";

            Height = HeaderHeight;
            OnRender.DoEveryTime(RenderHeader);
            m_internalGrid = AddHeaderGrid();
            base.AddChildGadget(m_internalGrid);

            //Start disabled
            AllowExpand = false;

            // Runs once, on the first layout pass that reports an update on the main thread; it
            // unregisters itself and reapplies the current collapsed state, so height and icon
            // style use the BaseStyle and HeaderHeight in force by then.
            void onLayoutUpdate(bool _upd, rect _cont, rect _clip)
            {
                if (!_upd || !IDE.IsMainThread)
                {
                    return;
                }
                OnLayoutUpdate.Remove(onLayoutUpdate);
                ToggleCollapseCategory(IsCollapsed);
            }

            OnLayoutUpdate.DoEveryTime(onLayoutUpdate);
        }

        /// <summary>
        /// Subclasses can override this to arrange the header differently; the base puts the icon
        /// in row 0, column 0 and the label in row 0, column 1.
        /// </summary>
        protected virtual Grid AddHeaderGrid()
        {
            Grid grid = CreateInternalGrid();
            grid.AddChildGadget(m_collapseIcon, 0, 0);
            grid.AddChildGadget(m_label, 0, 1);
            return grid;
        }

        private void UpdatedChildPanelLayout(bool _updated, rect _contentarea, rect _cliparea)
        {
            // Passes that didn't update, or where the panel height is unchanged, are ignored, so a
            // settled layout doesn't keep triggering relayout.
            if (!_updated) return;
            if (_contentarea.h == m_lastHeight)
                return;

            m_lastHeight = _contentarea.h;
            bool updated = UpdateHeight();
            if (updated)
            {
                // The relayout is deferred to the window manager's next post-layout step instead
                // of happening inside this layout callback.
                WindowManager.OnPostLayout.DoOnce(() => DirtyLayout());
            }
        }

        private void RenderHeader(TimeSpan _deltatime, rect _contentarea)
        {
            // Only the header strip is drawn with this gadget's content style; the area below it
            // isn't passed to RenderContent.
            RenderContent(_deltatime, new rect(_contentarea.x, _contentarea.y, _contentarea.w, HeaderHeight.ToPixels(this)));
        }

        private Grid CreateInternalGrid()
        {
            // Columns: a 16 DPI-pixel icon column, an auto-sized label column and a column taking
            // the remaining width; rows: the header height, then the remainder for ClientPanel.
            Grid grid = new Grid();
            grid.GridRowLayout = new[] { new GridLayout(HeaderHeight) };
            grid.GridColumnLayout = new[] { new GridLayout(16, eGridLayoutMode.DpiPixel) };
            grid.InsertColumn(1, new GridLayout(0, eGridLayoutMode.Auto));
            grid.InsertColumn(2, new GridLayout(1, eGridLayoutMode.RemainderProportion));
            grid.InsertRow(1, new GridLayout(1, eGridLayoutMode.RemainderProportion));
            grid.AddChildGadget(ClientPanel, 1, 0, 1, 3);

            // Spans the whole header row, so a click anywhere on it toggles the section.
            GUIBase header = new GUIBase("expandable_category_header");
            header.HandleMouseEvents = true;
            header.OnMouseUp.DoEveryTime((_mx, _my, _b) =>
            {
                ToggleCollapseCategory(!IsCollapsed);
                if (OnHeaderMouseDown.HasListeners)
                {
                    OnHeaderMouseDown.Throw(_mx, _my, _b);
                }
            });
            grid.AddChildGadget(header, 0, 0, 1, 3);

            grid.Top = GUIMeasurement.NativePixels(0);
            grid.Height = GUIMeasurement.Percentage(100);
            // (the mouse goes through the grid to the header and to the category under it)
            grid.HandleMouseEvents = false;
            return grid;
        }

        public virtual void ToggleCollapseCategory(bool _collapse)
        {
            RequireRender = true;
            m_isCollapsed = _collapse;
            ClientPanel.RequestDisabled = _collapse;

            if (IsCollapsed)
            {
                // Panel size is no longer tracked while collapsed, so content changes can't grow
                // the section.
                ClientPanel.OnPostLayoutUpdate.Remove(UpdatedChildPanelLayout);
                Height = HeaderHeight;
                // The icon style is BaseStyle, or StyleName when BaseStyle is null, plus a suffix;
                // an icon that is already destroyed is skipped.
                if (!m_collapseIcon.Destroyed)
                {
                    m_collapseIcon.StyleName = (BaseStyle ?? StyleName) + "_expand_image";
                }
            }
            else
            {
                if (!m_allowExpand)
                {
                    //Only allow expanding if there are children.
                    return;
                }
                UpdateHeight(true);
                // Follows later changes in ClientPanel's size while the section is open.
                ClientPanel.OnPostLayoutUpdate.DoEveryTime(UpdatedChildPanelLayout);
                if (!m_collapseIcon.Destroyed)
                {
                    m_collapseIcon.StyleName = (BaseStyle ?? StyleName) + "_collapse_image";
                }
            }
        }

        /// <summary>
        /// Lays ClientPanel out early, measures the margin bounds of its stacked gadgets, and sets
        /// Height in pixels to HeaderHeight plus margins[3] minus margins[1] when that is positive.
        /// Returns true when the pixel height changed, which UpdatedChildPanelLayout uses to decide
        /// whether a relayout is needed.
        /// </summary>
        public virtual bool UpdateHeight(bool _force = false)
        {
            float[] margins = new float[4];
            m_internalGrid.EarlyUpdateChildGadget(ClientPanel);
            GUILayout.CalculateBounds(ClientPanel.StackedGadgets, eGUIArea.Margin, margins);

            // A null Height counts as 0.
            float oldHeight = Height?.ToPixels(this) ?? 0f;

            Height = new GUIMeasurement(HeaderHeight.ToPixels(this) + margins[3] - Math.Max(0, margins[1]),
                eGUIMeasurementMode.Pixel);

            return oldHeight != Height?.ToPixels(this);
        }

        public override void AddChildGadget(GUIBase _gadget, int _index = -1)
        {
            // Children always go into ClientPanel, never directly into this gadget; the first one
            // makes the section expandable.
            ClientPanel.AddChildGadget(_gadget, _index);
            if (!m_allowExpand)
            {
                AllowExpand = true;
            }
        }

        public override bool RemoveGadget(GUIBase _gadget)
        {
            // Gadgets that aren't in ClientPanel, such as the internal grid, are removed from this
            // gadget directly.
            bool bRes = ClientPanel.RemoveGadget(_gadget);

            if (!bRes)
            {
                bRes = base.RemoveGadget(_gadget);
            }
            else if (m_allowExpand && !Destroyed)
            {
                // Removing the last child turns expanding off and collapses the section; this is
                // skipped once the gadget is destroyed.
                if (ClientPanel.StackedGadgets.Count == 0)
                {
                    AllowExpand = false;
                }
            }

            return bRes;
        }

        #region SAVING/LOADING

        public virtual void Load(XmlElement _node)
        {
            LayoutManager.BasicLoad(this, _node);
        }

        public virtual void AddLayout(XmlElement _node, LayoutInstanceID _instance)
        {
            LayoutManager.BasicAddLayout(this, _node, _instance);
        }

        public virtual XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
        {
            // Properties are written as attributes under the same names as their CSS keys, and
            // ClientPanel's children are saved as the ChildGadgets list.
            XmlElement result = LayoutManager.SaveGadget(this, _parentNode, _parentDocument);
            result.SetAttribute("localise_caption", LocalisationCaption);
            result.SetAttribute("caption", Caption);
            result.SetAttribute("collapsed", IsCollapsed.ToString());
            result.SetAttribute("allow_expand", AllowExpand.ToString());
            result.SetAttribute("header_height", HeaderHeight.ToString());
            IEnumerable<GUIBase> children = ClientPanel.StackedGadgets;
            LayoutManager.SaveContentList("ChildGadgets", children, result, _parentDocument, OwnerLayout);

            return result;
        }

        #endregion SAVING/LOADING

        #region IINPUTGADGET

        public bool IsLengthyInputOperation => false;

        public bool BlockShiftShortcuts => false;

        public string ValueToString() => Caption;

        public void ValueFromString(string _value) => Caption = _value;

        // Refer to the declared backing field (or you'll receive a SOF!)
        private WeakEventStruct<InputValueChanged> m_backing_OnValueChanged = new WeakEventStruct<InputValueChanged>();
        public ref WeakEventStruct<InputValueChanged> OnValueChanged => ref m_backing_OnValueChanged;

        #endregion IINPUTGADGET
    }
}
