/*
 * Delegate signatures for gadget events: buttons, colours, selection, tree-view drag-and-drop,
 * window closing, search, sliders, zoom and pan input. Most return void. The bool-returning ones
 * and the IMarkdownCodeBox factory hand a result back to the gadget that calls them.
 */
using System.Collections.Generic;

namespace SolbeTec.GUI.Gadgets
{
    /// <summary>
    /// Internal: maps one point to another point.
    /// </summary>
    internal delegate SolbeTec.Core.Utils.point AngularDotClamp(SolbeTec.Core.Utils.point p);
    public delegate void ButtonClick();
    public delegate void ButtonDown();
    public delegate void ButtonStateChange(bool _state);
    public delegate void ButtonUp();
    public delegate void CheckBoxUpdatedCallback(bool _checked);
    public delegate void ColourChanged(SolbeTec.Core.Utils.Colour _newColour);
    public delegate void ColourChangedCallback(SolbeTec.Core.Utils.Colour colour);
    /// <summary>
    /// Passes both the chosen colour and the initial colour, so a handler can compare the two or go
    /// back to the initial one.
    /// </summary>
    public delegate void ColourDialogResult(ColourDialog.DialogResult _result, SolbeTec.Core.Utils.Colour _col, SolbeTec.Core.Utils.Colour _initialColour);
    public delegate void ComboBoxSelectionChange(GUIBase _selection);
    public delegate IMarkdownCodeBox CreateCodeBoxDelegate();
    public delegate void FontChanged(SolbeTec.Graphics.FontTTF _font);
    /// <summary>
    /// Reports both the old index and the new index of the moved gadget.
    /// </summary>
    public delegate void GadgetMoved(int _oldIndex, int _newIndex);
    public delegate void GadgetSelected(GUIBase _gadget, int _listIndex);
    public delegate void GadgetSelectionCleared();
    public delegate void GadgetsSelected(List<GUIBase> _gadgets);
    public delegate void HSVChanged(HSV _newHSV);
    public delegate void LabelResizedCallback(Label _label);
    /// <summary>
    /// Carries both the old and the new parent, while NodeReceivedDroppedCallback below carries
    /// only the new parent.
    /// </summary>
    public delegate void NodeDroppedCallback(TreeViewNode _gadgetDropped, TreeViewNode _oldParent, TreeViewNode _newParent, int _newIndex);
    /// <summary>
    /// _newParent and _newIndex are ref parameters, so whatever the handler assigns to them is what
    /// the caller sees after the call returns.
    /// </summary>
    public delegate void NodePreDropVerification(ref TreeViewNode _newParent, ref int _newIndex, TreeViewNode _targetNode);
    public delegate void NodeReceivedDroppedCallback(TreeViewNode _gadgetDropped, TreeViewNode _newParent, int _newIndex);
    public delegate void NodeSelectedCallback(TreeViewNode _gadgetSelected);
    public delegate void NodesSelectedCallback(List<TreeViewNode> _gadgetsSelected);
    public delegate void OnCloseDelegate();
    public delegate void OnRestoreDelegate();
    /// <summary>
    /// Returns bool for the given close reason, letting the handler answer before the window
    /// closes.
    /// </summary>
    public delegate bool PreviewCloseDelegate(eWindowCloseReason _reason);
    public delegate void ScrollPanelAdjustedForScrollBars(float _left, float _top, float _right, float _bottom);
    public delegate void SearchIndexUpdate(int _searchIndex);
    public delegate void SearchTextUpdate(string _text);
    /// <summary>
    /// Returns a per-string bool that decides whether the value is localised.
    /// </summary>
    public delegate bool ShouldLocaliseCallback(string _value);
    public delegate void SliderChangedCallback(float _newValue);
    public delegate void TextChanged();
    public delegate void TreeViewNodeChanged(TreeViewNode _self);
    public delegate void TreeViewNodeGadgetAdded(GUIBase _gadget);
    public delegate void ZoomCallback(float _zoomScale);
    /// <summary>How far a pan area's view was (or, in input-only mode, would have been) panned.</summary>
    public delegate void PanInputCallback(float _panX, float _panY);
    /// <summary>A pan area's zoom input: positive zooms in; _altZoom when it came with the alternate modifier.</summary>
    public delegate void ZoomInputCallback(float _zoomAdjust, bool _altZoom);
}
