/*
 * Delegate signatures for the GUI's input, focus, layout, rendering, drag-and-drop, pick-whip and
 * per-frame process callbacks. Mouse positions travel as floats, while the multi-gesture callback
 * takes integer mouse coordinates alongside separate trackpad values. Delegates that return bool
 * hand a result back to their caller. The Preview delegates return a GUIBase chosen by the
 * handler, and take either a gadget with relative coordinates or plain mouse coordinates.
 */
using System;
using System.Collections.Generic;

namespace SolbeTec.GUI
{
    /// <summary>
    /// Returns bool, so the handler reports a result once the scanned file names arrive.
    /// </summary>
    public delegate bool FileScanCompleteEvent(List<string> _filenames);
    public delegate void FingerEventCallback();
    public delegate void FlowActivateCallback(GUIBase _flowGadget);
    public delegate void FocusAcceptCallback();
    public delegate void FocusCallback(bool _focus);
    public delegate void FocusChangeEvent(GUIBase _activeGadget, GUIBase _activeWindow);
    /// <summary>
    /// Returns bool for a drag of several gadgets at a mouse position, unlike GadgetDragCallback
    /// below, which takes the same arguments and returns nothing.
    /// </summary>
    public delegate bool GadgetAcceptDragCallback(List<GUIBase> _dragGadgets, float _mousex, float _mousey);
    public delegate void GadgetDragCallback(List<GUIBase> _dragGadgets, float _mousex, float _mousey);
    public delegate void GadgetLockedEvent(GUIBase _lockedGadget);
    public delegate void ImeTextInputCallback(string text, int start, int length);
    public delegate void InputValueChanged(string _value);
    /// <summary>
    /// Unlike KeyUpCallback, this also receives the modifier keys and a repeat flag, and returns
    /// bool to its caller.
    /// </summary>
    public delegate bool KeyDownCallback(global::Core.CoreOS.Input.Key _key, global::Core.CoreOS.Input.Scancode _scanCode, global::Core.CoreOS.Input.KeyModifiers _modifiers, bool _repeat);
    /// <summary>
    /// Receives a single UTF-16 code unit rather than a key code.
    /// </summary>
    public delegate void KeyPressCallback(char _utf16);
    public delegate void KeyUpCallback(global::Core.CoreOS.Input.Key _key, global::Core.CoreOS.Input.Scancode _scanCode);
    /// <summary>
    /// Receives the content and clip rectangles together with a flag for whether the layout was
    /// updated.
    /// </summary>
    public delegate void LayoutCallback(bool _updated, SolbeTec.Core.Utils.rect _contentArea, SolbeTec.Core.Utils.rect _clipArea);
    public delegate bool MagnifyCallback(float _mousex, float _mousey, float _magnification, SolbeTec.Core.Utils.eMouseButtons _buttons);
    public delegate void MenuUpdatedCallback(object sender, SolbeTec.GUI.Gadgets.MenuBar _menu);
    public delegate void MinimumSizeChangeCallback();
    public delegate void MouseCallback(float _mousex, float _mousey, SolbeTec.Core.Utils.eMouseButtons _buttons);
    /// <summary>
    /// Takes a delta and a running value for the wheel, and the X-suffixed pair for the second
    /// axis, returning bool.
    /// </summary>
    public delegate bool MouseWheelCallback(float _wheelDelta, float _wheelValue, float _wheelDeltaX, float _wheelValueX, SolbeTec.Core.Utils.eMouseButtons _buttons);
    /// <summary>
    /// Mixes integer mouse coordinates with float trackpad, rotation and pinch values and a finger
    /// count.
    /// </summary>
    public delegate void MultiGestureCallback(int _mouseX, int _mouseY, float _trackpadX, float _trackpadY, float _rotation, float _pinch, ushort _numFingers);
    /// <summary>
    /// The file names arrive as a read-only list, so handlers read them without changing the
    /// caller's list.
    /// </summary>
    public delegate void OSDndCallback(global::Core.CoreOS.System.eOSDndEventType _type, float _mousex, float _mousey, IReadOnlyList<string> _fileNames);
    public delegate void OwnerCallback(object _newOwner);
    public delegate void ParentCallback(GUIBase _newParent);
    public delegate void PickWhipDropped(PickWhipContext _context, float _mousex, float _mousey);
    public delegate void PickWhipEnterLeave(PickWhipContext _context);
    public delegate void PickWhipFinalised(PickWhipContext _context);
    public delegate void PickWhipInitiated(PickWhipContext _context);
    public delegate void PostInputEvent();
    public delegate void PostLayoutEvent();
    /// <summary>
    /// PreProcessEvent, ProcessCallback and ProcessEvent all take the frame's elapsed time as a
    /// TimeSpan.
    /// </summary>
    public delegate void PreProcessEvent(TimeSpan _delta);
    public delegate GUIBase PreviewDelegate(GUIBase _g, float _relativeX, float _relativeY, SolbeTec.Core.Utils.eMouseButtons _buttons);
    /// <summary>
    /// Returns the gadget a drop of the dragged gadgets would go to at the given mouse position.
    /// </summary>
    public delegate GUIBase PreviewDropCallback(List<GUIBase> _dragGadgets, float _mousex, float _mousey);
    public delegate GUIBase PreviewMouseCallback(float _mousex, float _mousey, SolbeTec.Core.Utils.eMouseButtons _buttons);
    public delegate GUIBase PreviewOsDropCallback(float _mousex, float _mousey);
    /// <summary>
    /// Returns bool for a pick-whip context at a mouse position, unlike the other pick-whip
    /// delegates, which return nothing.
    /// </summary>
    public delegate bool PreviewPickWhip(PickWhipContext _context, float _mousex, float _mousey);
    public delegate void ProcessCallback(TimeSpan _deltatime);
    public delegate void ProcessEvent(TimeSpan _delta);
    /// <summary>
    /// Receives the elapsed time together with the content rectangle to draw into.
    /// </summary>
    public delegate void RenderCallback(TimeSpan _deltatime, SolbeTec.Core.Utils.rect _contentArea);
    /// <summary>
    /// Takes an array of anchor measurements plus a width and a height measurement.
    /// </summary>
    public delegate void ResizeCallback(GUIMeasurement[] _anchors, GUIMeasurement _width, GUIMeasurement _height);
    public delegate void ScrollCallback(eGUIDirection _scrollDirection, float _scrollValue);
    public delegate void SnappableOrientationChanged(eSnappableWidgetOrientation _orientation);
    public delegate void SnappableToggleDisplay(bool _show, bool _animate);
}
