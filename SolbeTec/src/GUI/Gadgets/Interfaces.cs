/*
 * Gadget-level contracts. One is a dock container that docks gadgets into tabs and moves between
 * hidden, collapsed and expanded states. The others cover a markdown code box, resize-to-content,
 * and a label that wraps text and adds ellipses.
 */
using System.Collections.Generic;

namespace SolbeTec.GUI.Gadgets
{
    public interface IDockContainer
    {
        /// <summary>
        /// Both the tab index and the dock-list index default to -1 when the caller names none.
        /// </summary>
        void DockGadget(GUIBase _gadget, int _tabIndex = -1, bool _autoExpandFromHidden = true, int _docklistindex = -1, bool _autoFocus = true);
        void Expand(float _minDPIPixelSize = 0f);
        void Collapse(bool _bStoreSize = true);
        void Hide();
        eDockState DockState { get; }
        int ContainingDesktop();
        eDockContainerType DockType { get; }
        float GetCellProportion(int _tab, int _index);
        void SetCellProportions(int _tab_index, Dictionary<int, float> _proportions);
        /// <summary>
        /// One overload takes a localised title and an optional string layout id. The other takes a
        /// raw title, a localised title and arguments, and a LayoutID.
        /// </summary>
        int CreateTab(string _locTitle, string _tab_layoutid = null);
        int CreateTab(string _title, string _locTitle, string[] _localisationargs, SolbeTec.GUI.Layout.LayoutID _tab_layoutid);
        void MoveTab(int _index, int _newIndex);
        void CloseTab(int _index);
        int FindDockTab(SolbeTec.GUI.Layout.LayoutID _tab_layoutid);
        int FindDockTab(string _tab_layoutid);
        void RenameDockTab(int _index, string _locTitle);
        int GetActiveTab();
        string GetActiveTabID();
        void ActivateTab(int _tabindex);
        int GetTabCount();
        int GetDockedCount(int _tabindex = -1);
        void SetRestoreSize(GUIMeasurement _size);
    }

    public interface IMarkdownCodeBox
    {
        GUIBase ContentPanel { get; }
        bool WrapLines { get; }
    }

    public interface IResizeToContent
    {
        void ResizeToContent();
    }

    public interface IWrappableLabel
    {
        SolbeTec.Graphics.FontTTF Font { get; }
        bool SplitWordsOnly { get; }
        bool AutoEllipsis { get; }
        bool AutoSize { get; }
        /// <summary>
        /// _w is the width to fit, and _forceEllipsis adds the ellipsis even when it is not
        /// otherwise needed.
        /// </summary>
        string GetTextWithEllipsis(string _text, float _w, bool _forceEllipsis = false);
    }
}
