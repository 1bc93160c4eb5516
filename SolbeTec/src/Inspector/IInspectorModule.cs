/*
 * Inspector host contract built on IProvideIDE. InspectSelection sets which elements are shown,
 * and the other calls find, disable, collapse or hide categories and properties by name, mark
 * modified state per target, and select or focus properties.
 */
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets.Inspector;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Plugins;
using SolbeTec.Resources;

namespace SolbeTec.Inspector
{
    public interface IInspectorModule : IProvideIDE
    {
        InspectorLayoutInfo LayoutInfo { get; }
        ICollapsiblePanel FindCategory(string catName);
        void DisableCategory(string catName, bool _disable);
        void CollapseCategory(string catName, bool _collapse);
        /// <summary>
        /// _allCells is true unless the caller passes false.
        /// </summary>
        void DisableProperty(string propName, bool _disable, bool _allCells = true);
        void HideProperty(string propName, bool _hide);
        void HideAttribute(string attrLocName, bool _hide);
        void SetModifiedPropertyState(object _target, string _propName, bool _modified);
        void SetModifiedCategoryState(object _target, string _keyName, bool _modified);
        void HideCategory(string catName, bool _hide);
        IEnumerable<CollapsibleInspectorPanel> GetCategoryGadgets();
        void Deactivate(bool _deactivate);
        void SelectProperty(string _propName, bool _defer);
        /// <summary>
        /// _args defaults to null here, unlike IInspectorFocusable.FocusProperty, where the caller
        /// must always pass it.
        /// </summary>
        void FocusProperty(string _propName, string _args = null);
        ResourceBase TargetResId { get; }
        bool Locked { get; set; }
        GUI.GUIBase Window { get; }

        void InspectSelection(IList<object> elements);
    }
}
