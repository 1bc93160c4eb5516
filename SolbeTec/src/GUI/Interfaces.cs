/*
 * Contracts a gadget can implement: desktop links, layout editing, XML load and save, image-load
 * completion, input values, inspector state, layout mediation, layout-dirty notices and snapping.
 * The WeakEventStruct events are exposed as ref returns, so subscribing through them changes the
 * struct stored in the implementer rather than a copy.
 */
using System.Collections.Generic;
using System.Xml;

namespace SolbeTec.GUI
{
    public interface IDesktopLinkGadget
    {
        SolbeTec.Graphics.Desktop DesktopLink { get; set; }
    }

    /// <summary>
    /// Lets a gadget under layout editing pick selections, block hierarchy drags, supply and update
    /// extra properties, and report edits.
    /// </summary>
    public interface IEditingGadget
    {
        List<GUIBase> SelectedForEdit(SolbeTec.GUI.Gadgets.ContextMenu _menu);
        List<GUIBase> ChildSelectedForEdit(GUIBase _selected, SolbeTec.GUI.Gadgets.ContextMenu _menu);
        void ChildSelectedForDelete(GUIBase _deleted);
        bool BlockHierarchyDraggingForGadget(GUIBase _gadget);
        List<EditingGadgetProperty> GetAdditionalPropertiesForGadget(GUIBase _gadget);
        void UpdateAdditionalPropertiesForGadget(GUIBase _gadget, Dictionary<string, string> _attributes);
        string AdditionalHierarchyInfo(GUIBase _gadget);
        GUIBase FindMouseOverLayoutGadget(GUIBase _gadget);
        /// <summary>
        /// Returned by ref, because a copy of the struct would lose any subscriptions added to it.
        /// </summary>
        ref SolbeTec.Core.Utils.WeakEventStruct<EditingGadgetChanged> OnGadgetEdited { get; }
    }

    /// <summary>
    /// Save takes both the parent element and its XmlDocument, since System.Xml creates new nodes
    /// through their owning document.
    /// </summary>
    public interface IGadget
    {
        SolbeTec.GUI.Layout.LayoutInstanceID OwnerLayout { get; set; }
        void Load(XmlElement _node);
        void AddLayout(XmlElement _node, SolbeTec.GUI.Layout.LayoutInstanceID _layout);
        XmlElement Save(XmlElement _parentNode, XmlDocument _document);
    }

    public interface IImageLoadCompletionListener
    {
        void ImageLoadCompletionHandler(AsyncImageLoadCompletions recentCompletions);
    }

    /// <summary>
    /// The value crosses as a string in both directions, through ValueToString and ValueFromString.
    /// </summary>
    public interface IInputGadget
    {
        bool IsLengthyInputOperation { get; }
        bool BlockShiftShortcuts { get; }
        string ValueToString();
        void ValueFromString(string _value);
        ref SolbeTec.Core.Utils.WeakEventStruct<InputValueChanged> OnValueChanged { get; }
    }

    /// <summary>
    /// Adds an inspector coalesce state (Error, Identical, Differing or Disallowed) on top of the
    /// input value.
    /// </summary>
    public interface IInspectorInputGadget : IInputGadget
    {
        bool HookOnValueChanged { get; }
        eInspectorCoalesceState CurrentState { get; }
        void ChangeInspectorState(eInspectorCoalesceState _state);
    }

    public interface ILayoutMediator
    {
        void Add(GUIBase gui, SolbeTec.Core.Utils.Preferences.Preference pref);
        void InitializeGadgets();
    }

    /// <summary>
    /// Three separate notices: layout dirty, absolute layout dirty, and absolute layout update
    /// required.
    /// </summary>
    public interface ILayoutOwner
    {
        void OnLayoutDirty();
        void OnAbsoluteLayoutDirty();
        void OnRequireAbsoluteLayoutUpdate();
    }

    public interface ISnappableWidget
    {
        /// <summary>
        /// An orientation of Unplaced (-1) is separate from Floating (0) and from the four edges.
        /// </summary>
        eSnappableWidgetOrientation SnappableOrientation { get; set; }
        eSnappableWidgetOrientation SnappableOrientationDefault { get; set; }
        SnappableControls SnappableControls { get; set; }
        SnappableWidgetContainer SnappableContainer { get; set; }
        ref SolbeTec.Core.Utils.WeakEventStruct<SnappableOrientationChanged> OnSnappableOrientationChanged { get; }
        ref SolbeTec.Core.Utils.WeakEventStruct<SnappableToggleDisplay> OnSnappableToggleDisplay { get; }
        int SnappableDesktopId { get; set; }
        string SnappableDesktopTitle { get; set; }
        SolbeTec.GUI.Gadgets.GridLayout SnappableGridLayout { get; set; }
    }
}
