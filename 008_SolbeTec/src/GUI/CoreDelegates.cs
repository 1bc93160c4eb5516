using System;
using System.Collections.Generic;

namespace SolbeTec.GUI
{
    public delegate void EmptyCallback();
    public delegate void DestroyedCallback(GUIBase _gadget);
    public delegate void DragRenderCallback(TimeSpan _deltatime, SolbeTec.Core.Utils.rect _contentArea, GUIBase _dropTargetGadget);
    public delegate void BeginDragDelegate(List<GUIBase> _dragGadgets);
    public delegate void DesktopDropCallback(int _mousex, int _mousey);
    /// <summary>
    /// The gadget a composite gadget edits its value with has changed (a combo box's display gadget).
    /// </summary>
    public delegate void EditingGadgetChanged(GUIBase _editingGadget);
}
