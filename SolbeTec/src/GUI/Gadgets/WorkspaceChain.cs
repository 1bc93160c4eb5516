using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI.Layout;
using SolbeTec.User.UserPrefs;

namespace SolbeTec.GUI.Gadgets
{
    //---------------------------------------------------------------------------
    /// <summary>
    /// A group of windows on a workspace that belong together: one or more root windows stacked
    /// down the left, and linked windows each placed to the right of the gadget they were opened
    /// from (an object's events beside the object, code beside its event), with a line drawn
    /// from that gadget to the window. The chain is as big as its windows.
    /// </summary>
    public partial class WorkspaceChain : GUIBase, IGadget
    //---------------------------------------------------------------------------
    {
        /// <summary>
        /// Gaps in DPI pixels between a window and the windows linked from it, and between roots.
        /// </summary>
        private const float kLinkGap = 32.0f;
        private const float kRootGap = 16.0f;

        //---------------------------------------------------------------------------
        /// <summary>
        /// Settings an editor gives the workspaces it floats over its canvas.
        /// </summary>
        public interface IWorkspaceSettings
        {
            ref WeakEventStruct<WorkspaceSettingsChanged> OnChange { get; }
        }

        public delegate void WorkspaceSettingsChanged(IWorkspaceSettings _settings);

        private readonly List<GUIBase> m_roots = new List<GUIBase>();
        private readonly List<GUIBase> m_links = new List<GUIBase>();
        private readonly Dictionary<GUIBase, GUIBase> m_linkSource = new Dictionary<GUIBase, GUIBase>();

        public bool IsMouseDraggingRoot { get; private set; }

        /// <summary>
        /// Where the chain is not on a workspace (floating over an editor's canvas), how the
        /// editor brings a gadget into view.
        /// </summary>
        public Action<GUIBase> PanToGadgetMethod { get; set; }

        //---------------------------------------------------------------------------
        public WorkspaceChain()
            : base("workspace_chain")
        {
            HandleMouseEvents = false;
            OnLayoutUpdate.DoEveryTime(ChainLayoutUpdate);
            OnRender.DoEveryTime(RenderLinks);
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// The chain's keys are those of the windows in it; it binds none of its own.
        /// </summary>
        public static void InitialiseGlobalKeyBindings()
        {
        }

        #region Roots and links
        //---------------------------------------------------------------------------
        public void AddChainRoot(GUIBase _root, bool _atEnd = true)
        {
            if (_root == null || Contains(_root))
                return;
            if (_atEnd)
                m_roots.Add(_root);
            else
                m_roots.Insert(0, _root);
            AddChildGadget(_root);
            DirtyLayout();
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Adds _link beside _source (a window of the chain or a gadget inside one).
        /// </summary>
        public void AddChainLink(GUIBase _source, GUIBase _link)
        {
            if (_link == null || _source == null)
                return;
            if (!m_links.Contains(_link))
            {
                m_links.Add(_link);
                AddChildGadget(_link);
            }
            m_linkSource[_link] = _source;
            DirtyLayout();
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Takes _link (and what hangs from it) out of the chain.
        /// </summary>
        public void RemoveChainLink(GUIBase _link, bool _destroy)
        {
            foreach (var child in GetChainLinksFrom(_link).ToList())
                RemoveChainLink(child, _destroy);
            m_links.Remove(_link);
            m_linkSource.Remove(_link);
            m_roots.Remove(_link);
            RemoveGadget(_link);
            if (_destroy)
                _link.Destroy();
            DirtyLayout();
        }

        //---------------------------------------------------------------------------
        public bool Contains(GUIBase _gadget) => _gadget != null && (m_roots.Contains(_gadget) || m_links.Contains(_gadget));

        public GUIBase GetChainRoot(int _index = 0) => (_index >= 0 && _index < m_roots.Count) ? m_roots[_index] : null;

        public GUIBase GetChainLinkParent(GUIBase _link)
        {
            if (!m_linkSource.TryGetValue(_link, out var source))
                return null;
            return ChainWindowOf(source);
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// The windows linked from _gadget or from gadgets inside it.
        /// </summary>
        public List<GUIBase> GetChainLinksFrom(GUIBase _gadget)
        {
            return m_links.Where(_l => IsInside(m_linkSource[_l], _gadget)).ToList();
        }

        //---------------------------------------------------------------------------
        public static Window GetFirstWindow(GUIBase _chainOrGadget)
        {
            if (_chainOrGadget is WorkspaceChain chain)
                return chain.m_roots.OfType<Window>().FirstOrDefault() ?? chain.m_links.OfType<Window>().FirstOrDefault();
            return _chainOrGadget as Window;
        }

        //---------------------------------------------------------------------------
        private GUIBase ChainWindowOf(GUIBase _gadget)
        {
            for (var g = _gadget; g != null && g != this; g = g.parent)
            {
                if (Contains(g))
                    return g;
            }
            return null;
        }

        private static bool IsInside(GUIBase _gadget, GUIBase _ancestor)
        {
            for (var g = _gadget; g != null; g = g.parent)
            {
                if (g == _ancestor)
                    return true;
            }
            return false;
        }
        #endregion

        #region Layout
        //---------------------------------------------------------------------------
        public void SetInitialisationCallback(LayoutCallback _callback)
        {
            OnLayoutUpdate.DoEveryTime(_callback);
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Roots go down the left; each link goes to the right of its source window, level with
        /// the gadget it was opened from, below any link already beside that window.
        /// </summary>
        private void ChainLayoutUpdate(bool _updated, rect _contentArea, rect _clipArea)
        {
            float linkGap = kLinkGap * DPIPixelToScreenConversion;
            float rootGap = kRootGap * DPIPixelToScreenConversion;
            float y = 0;
            float right = 0, bottom = 0;
            foreach (var root in m_roots)
            {
                Place(root, 0, y);
                var r = root.Layout.GetRelativeAreaRect((int)eGUIArea.Margin);
                y += r.h + rootGap;
                right = Math.Max(right, r.right);
                bottom = Math.Max(bottom, r.bottom);
            }

            var nextY = new Dictionary<GUIBase, float>();
            foreach (var link in m_links)
            {
                var window = GetChainLinkParent(link);
                if (window == null)
                    continue;
                var wr = window.Layout.GetRelativeAreaRect((int)eGUIArea.Margin);
                var source = m_linkSource[link];
                float sourceY = source.AbsoluteContentRect.y - AbsoluteContentRect.y;
                float at = Math.Max(sourceY, nextY.TryGetValue(window, out var n) ? n : wr.y);
                Place(link, wr.right + linkGap, at);
                var lr = link.Layout.GetRelativeAreaRect((int)eGUIArea.Margin);
                nextY[window] = lr.bottom + rootGap;
                right = Math.Max(right, lr.right);
                bottom = Math.Max(bottom, lr.bottom);
            }

            var width = GUIMeasurement.NativePixels(right);
            var height = GUIMeasurement.NativePixels(bottom);
            if (Width != width) Width = width;
            if (Height != height) Height = height;
        }

        //---------------------------------------------------------------------------
        private void Place(GUIBase _gadget, float _x, float _y)
        {
            var left = GUIMeasurement.NativePixels(_x);
            var top = GUIMeasurement.NativePixels(_y);
            if (_gadget.Left != left) _gadget.Left = left;
            if (_gadget.Top != top) _gadget.Top = top;
            EarlyUpdateChildGadget(_gadget, true, false);
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// After a DPI change the chain keeps its place relative to the workspace.
        /// </summary>
        public void ApplyDPIScaleChange(float _ratio)
        {
            var r = RelativeContentRect;
            Left = GUIMeasurement.NativePixels(r.x * _ratio);
            Top = GUIMeasurement.NativePixels(r.y * _ratio);
            DirtyLayout();
        }

        //---------------------------------------------------------------------------
        public void RestoreWorkspaceChainInfo(WorkspaceChainInfo _info)
        {
            if (_info == null)
                return;
            if (_info.left != null)
                Left = _info.left;
            if (_info.top != null)
                Top = _info.top;
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Asks the workspace holding the chain to bring _gadget into view.
        /// </summary>
        public void PanToGadget(GUIBase _gadget, bool _applyZoom = true)
        {
            if (PanToGadgetMethod != null)
            {
                PanToGadgetMethod(_gadget);
                return;
            }
            for (var g = parent; g != null; g = g.parent)
            {
                if (g is Containers.WorkspaceArea area)
                {
                    area.PanToGadget(_gadget, _applyZoom);
                    return;
                }
            }
        }

        //---------------------------------------------------------------------------
        private void RenderLinks(TimeSpan _delta, rect _contentArea)
        {
            foreach (var link in m_links)
            {
                var source = m_linkSource[link];
                if (source.Destroyed || link.Destroyed || source.Disabled || link.Disabled)
                    continue;
                var s = source.AbsoluteContentRect;
                var l = link.AbsoluteContentRect;
                Scene.DrawLine(s.right, s.CentreV, l.left, l.top + Math.Min(l.h, s.h) * 0.5f, 2.0f * DPIPixelToScreenConversion, ContentColour);
            }
        }
        #endregion

        #region IGadget
        public virtual void Load(XmlElement _node)
        {
            LayoutManager.BasicLoad(this, _node);
        }

        public virtual void AddLayout(XmlElement _node, LayoutInstanceID _layout)
        {
            LayoutManager.BasicAddLayout(this, _node, _layout, true);
        }

        public virtual XmlElement Save(XmlElement _parentNode, XmlDocument _document)
        {
            return LayoutManager.BasicSave(this, _parentNode, _document);
        }
        #endregion
    }
}
