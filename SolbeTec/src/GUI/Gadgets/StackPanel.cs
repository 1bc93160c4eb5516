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
    /// Places its stacked children one after another, top to bottom (or in another StackOrder),
    /// each at the end of the one before. With a ResizeMode the panel takes the size of the stack;
    /// with eStackFlags.Wrap a horizontal stack starts a new line where the panel ends.
    /// </summary>
    public class StackPanel : GUIBase, IGadget
    //---------------------------------------------------------------------------
    {
        private eStackOrder m_stackOrder = eStackOrder.TopToBottom;
        private eStackPanelResizeMode m_resizeMode = eStackPanelResizeMode.None;
        private bool m_inStackLayout;
        // the children whose height the stack gives (they have none of their own)
        private readonly HashSet<GUIBase> m_heldHeights = new HashSet<GUIBase>();

        [CSS("stack_flags", "wrap and other stacking flags")]
        public eStackFlags StackFlags { get; set; }

        /// <summary>
        /// The panel a stack panel keeps its stacked gadgets in when they are not its own children;
        /// this stack panel stacks its children itself, so a gadget's parent is one only when a
        /// layout puts it there.
        /// </summary>
        public class InternalStackPanel : GUIBase
        {
            public InternalStackPanel() : base("stack_panel_internal") { }
        }

        [CSS("spacing", "gap between stacked gadgets", eCSSMode.Layout)]
        public GUIMeasurement Spacing { get; set; }

        //---------------------------------------------------------------------------
        public StackPanel()
            : this("stack_panel", "")
        {
        }

        //---------------------------------------------------------------------------
        public StackPanel(string _type, string _styleName)
            : base(_type)
        {
            if (!string.IsNullOrEmpty(_styleName))
            {
                StyleName = _styleName;
            }
            OnLayoutUpdate.DoEveryTime(StackLayoutUpdate);
        }

        //---------------------------------------------------------------------------
        [CSS("stack_order", "direction the gadgets are stacked in")]
        public eStackOrder StackOrder
        {
            get { return m_stackOrder; }
            set { if (m_stackOrder != value) { m_stackOrder = value; DirtyLayout(); } }
        }

        //---------------------------------------------------------------------------
        /// <summary>Scales the height the panel resizes to (an expand animation); below 0 the natural height is kept.</summary>
        public float ResizeScale
        {
            get => m_resizeScale;
            set { if (m_resizeScale != value) { m_resizeScale = value; DirtyLayout(); } }
        }
        private float m_resizeScale = -1;

        /// <summary>The natural height of the stacked children, in pixels, before ResizeScale.</summary>
        public float ResizeHeight { get; private set; }

        [CSS("resize_mode", "whether the panel takes the size of its stack")]
        public eStackPanelResizeMode ResizeMode
        {
            get { return m_resizeMode; }
            set { if (m_resizeMode != value) { m_resizeMode = value; DirtyLayout(); } }
        }

        //---------------------------------------------------------------------------
        /// <summary>The stacked gadgets as they are now (callers remove them while going through it).</summary>
        public ReadOnlyCollection<GUIBase> StackedGadgets => ChildGadgets.ToList().AsReadOnly();

        public bool IsVertical => m_stackOrder == eStackOrder.TopToBottom || m_stackOrder == eStackOrder.BottomToTop;

        //---------------------------------------------------------------------------
        public override void AddChildGadget(GUIBase _gadget, int _index = -1)
        {
            base.AddChildGadget(_gadget, _index);
            DirtyLayout();
        }

        //---------------------------------------------------------------------------
        /// <summary>A gadget added to a stack panel is stacked: it becomes one of its children.</summary>
        public override void AddGadget(GUIBase _gadget, int _index = -1)
        {
            AddChildGadget(_gadget, _index);
        }

        //---------------------------------------------------------------------------
        public override bool RemoveGadget(GUIBase _gadget)
        {
            bool removed = base.RemoveGadget(_gadget);
            m_heldHeights.Remove(_gadget);
            if (removed)
                DirtyLayout();
            return removed;
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Removes every stacked gadget, destroying them unless _destroy is false.
        /// </summary>
        public void RemoveStackedGadgets(bool _destroy = true)
        {
            foreach (var g in ChildGadgets.ToList())
            {
                RemoveGadget(g);
                if (_destroy)
                    g.Destroy();
            }
            DirtyLayout();
        }

        //---------------------------------------------------------------------------
        private void StackLayoutUpdate(bool _updated, rect _contentArea, rect _clipArea)
        {
            if (m_inStackLayout)
                return;
            m_inStackLayout = true;
            try
            {
                StackChildren(_clipArea);
            }
            finally
            {
                m_inStackLayout = false;
            }
        }

        //---------------------------------------------------------------------------
        private void StackChildren(rect _area)
        {
            bool vertical = IsVertical;
            bool reverse = m_stackOrder == eStackOrder.BottomToTop || m_stackOrder == eStackOrder.RightToLeft;
            bool wrap = !vertical && StackFlags.HasFlag(eStackFlags.Wrap);
            float spacing = Spacing?.ToPixels(vertical ? _area.h : _area.w, this) ?? 0;
            float extent = vertical ? _area.h : _area.w;

            float pos = 0, line = 0, lineSize = 0, across = 0;
            bool resizeH = m_resizeMode == eStackPanelResizeMode.ResizeAll || m_resizeMode == eStackPanelResizeMode.ResizeHeight;
            foreach (var child in ChildGadgets)
            {
                if (child.Destroyed || child.RequestDisabled)
                    continue;

                EarlyUpdateChildGadget(child, true, false);
                // in a panel sized to its stack, a child with no height of its own (a list box's row: a check box,
                // a grid of labels) is as high as what it holds (at the panel's height, the panel grew with it each pass)
                if (vertical && resizeH && (m_heldHeights.Contains(child) || child.Height == null && child.Bottom == null))
                {
                    float held = child is StackPanel stack ? stack.ResizeHeight : child is Grid grid ? grid.ContentHeight : -1;
                    if (held >= 0)
                    {
                        m_heldHeights.Add(child);
                        var height = GUIMeasurement.NativePixels(held);
                        if (child.Height != height) child.Height = height;
                    }
                }
                // a child that sized itself while laid out (a label-sized button) is laid out again at its size
                if (child.Layout.DirtyLayout)
                    EarlyUpdateChildGadget(child, true, false);
                rect margin = child.Layout.GetRelativeAreaRect((int)eGUIArea.Margin);
                float size = vertical ? margin.h : margin.w;
                float other = vertical ? margin.w : margin.h;

                if (wrap && pos > 0 && pos + size > extent)
                {
                    line += lineSize + spacing;
                    pos = 0;
                    lineSize = 0;
                }

                float at = reverse ? extent - pos - size : pos;
                var place = GUIMeasurement.NativePixels(at);
                if (vertical)
                {
                    if (child.Top != place) child.Top = place;
                }
                else
                {
                    if (child.Left != place) child.Left = place;
                    if (wrap)
                    {
                        var top = GUIMeasurement.NativePixels(line);
                        if (child.Top != top) child.Top = top;
                    }
                }
                EarlyUpdateChildGadget(child, true, false);

                pos += size + spacing;
                lineSize = Math.Max(lineSize, other);
                across = Math.Max(across, other);
            }

            float stacked = Math.Max(0, pos - (pos > 0 ? spacing : 0));
            float w = vertical ? across : (wrap ? _area.w : stacked);
            float h = vertical ? stacked : (wrap ? line + lineSize : across);
            ResizeToStack(w, h);
        }

        //---------------------------------------------------------------------------
        private void ResizeToStack(float _w, float _h)
        {
            ResizeHeight = _h;
            bool resizeW = m_resizeMode == eStackPanelResizeMode.ResizeAll || m_resizeMode == eStackPanelResizeMode.ResizeWidth;
            bool resizeH = m_resizeMode == eStackPanelResizeMode.ResizeAll || m_resizeMode == eStackPanelResizeMode.ResizeHeight;
            if (resizeW)
            {
                if (StackFlags.HasFlag(eStackFlags.WidthIncreaseOnly))
                    _w = Math.Max(_w, RelativeContentRect.w);
                var width = GUIMeasurement.NativePixels(_w);
                if (Width != width) Width = width;
            }
            if (resizeH)
            {
                if (StackFlags.HasFlag(eStackFlags.HeightIncreaseOnly))
                    _h = Math.Max(_h, RelativeContentRect.h);
                if (m_resizeScale >= 0) _h *= m_resizeScale;
                var height = GUIMeasurement.NativePixels(_h);
                if (Height != height) Height = height;
            }
            // (a size set in the layout pass is laid out in the next: the parents clear the flag it raises as their pass ends)
            if (Layout.DirtyLayout)
                WindowManager.OnPostLayout.DoOnce(() => DirtyLayout());
        }

        #region IGadget
        //---------------------------------------------------------------------------
        public virtual void Load(XmlElement _node)
        {
            LayoutManager.BasicLoad(this, _node);
        }

        public virtual void AddLayout(XmlElement _node, LayoutInstanceID _layout = null)
        {
            LayoutManager.BasicAddLayout(this, _node, _layout, true);
        }

        public virtual XmlElement Save(XmlElement _parentNode, XmlDocument _document)
        {
            return LayoutManager.BasicSave(this, _parentNode, _document);
        }

        /// <summary>
        /// Saves the panel's contents into the node a subclass made for it, leaving out the
        /// gadgets the subclass builds itself (_ignore).
        /// </summary>
        protected void SaveStackPanel(XmlElement _node, XmlDocument _document, System.Collections.Generic.List<GUIBase> _ignore)
        {
            LayoutManager.SaveContents(this, _node, _document, _ignore);
        }
        #endregion
    }
}
