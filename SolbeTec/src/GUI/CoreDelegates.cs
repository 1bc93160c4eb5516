using System;
using System.Collections.Generic;

namespace SolbeTec.GUI
{
    public delegate void EmptyCallback();
    public delegate void DestroyedCallback(GUIBase _gadget);
    public delegate void DragRenderCallback(TimeSpan _deltatime, SolbeTec.Core.Utils.rect _contentArea, GUIBase _dropTargetGadget);
    public delegate void BeginDragDelegate(List<GUIBase> _dragGadgets);
    /// <summary>
    /// A drag has ended; _accepted says whether a drop target took the gadgets.
    /// </summary>
    public delegate void EndDragDelegate(List<GUIBase> _dragGadgets, bool _accepted);
    public delegate void DesktopDropCallback(int _mousex, int _mousey);
    /// <summary>
    /// A desktop has been drawn: which one, and the frame's time step.
    /// </summary>
    public delegate void PostRenderEvent(int _desktopId, TimeSpan _delta);
    /// <summary>
    /// The gadget a composite gadget edits its value with has changed (a combo box's display gadget).
    /// </summary>
    public delegate void EditingGadgetChanged(GUIBase _editingGadget);
}
