using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Core.CoreOS.Input;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI.Cursors;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.GUI
{
    //---------------------------------------------------------------------------
    /// <summary>
    /// Owns the windows of every desktop and routes input to them: the mouse goes to the gadget
    /// under the pointer (or the one that took the mouse on a button press until its release),
    /// keys go to the gadget with focus and then up its parents. Each frame it lays out and draws
    /// the windows of the current desktop and throws the frame events (OnPreProcess, OnPostInput,
    /// OnPostLayout, OnProcess).
    /// </summary>
    public partial class WindowManager
    //---------------------------------------------------------------------------
    {
        public static WeakEventStruct<PreProcessEvent> OnPreProcess = new WeakEventStruct<PreProcessEvent>();
        public static WeakEventStruct<ProcessEvent> OnProcess = new WeakEventStruct<ProcessEvent>();
        public static WeakEventStruct<PostLayoutEvent> OnPostLayout = new WeakEventStruct<PostLayoutEvent>();
        public static WeakEventStruct<PostInputEvent> OnPostInput = new WeakEventStruct<PostInputEvent>();
        public static WeakEventStruct<PostRenderEvent> OnPostRender = new WeakEventStruct<PostRenderEvent>();
        public static WeakEventStruct<FocusChangeEvent> OnFocusChange = new WeakEventStruct<FocusChangeEvent>();
        public static WeakEventStruct<GadgetLockedEvent> OnGadgetLocked = new WeakEventStruct<GadgetLockedEvent>();
        public static WeakEventStruct<BeginDragDelegate> OnBeginDrag = new WeakEventStruct<BeginDragDelegate>();
        public static WeakEventStruct<EndDragDelegate> OnEndDrag = new WeakEventStruct<EndDragDelegate>();
        public static WeakEventStruct<MenuUpdatedCallback> OnMenuUpdated = new WeakEventStruct<MenuUpdatedCallback>();
        public static WeakEventStruct<EmptyCallback> OnIDELoaded = new WeakEventStruct<EmptyCallback>();
        public FileScanCompleteEvent OnFileScanComplete;

        private readonly Dictionary<int, DesktopDetails> m_desktops = new Dictionary<int, DesktopDetails>();
        private static readonly ConcurrentQueue<Action> m_mainThreadQueue = new ConcurrentQueue<Action>();
        private readonly List<Action> m_postLayoutCalls = new List<Action>();
        private readonly List<AsyncLoadCompletion> m_asyncCompletions = new List<AsyncLoadCompletion>();
        private static readonly int m_mainThreadId = Environment.CurrentManagedThreadId;
        private readonly Dictionary<int, object> m_cursors = new Dictionary<int, object>();
        private int m_nextCursorId = 1;

        private GUIBase m_mouseOverGadget;
        private GUIBase m_mouseLockGadget;
        private GUIBase m_scrollLockGadget;
        private eMouseButtons m_lastButtons;
        private int m_lastClickTime;
        private GUIBase m_lastClickGadget;
        private (int x, int y) m_lastClickPos;
        // the press a drag may begin from, the dragged gadgets and the gadget the drag is over
        private (int x, int y)? m_dragFrom;
        private List<GUIBase> m_dragList;
        private GUIBase m_dropTarget;
        private const int kDragStartDistance = 4;

        public int MouseX { get; private set; }
        public int MouseY { get; private set; }
        public eMouseButtons MouseButtons { get; private set; }
        /// <summary>
        /// The buttons let go of in the last mouse update, for handlers of OnMouseUp.
        /// </summary>
        public eMouseButtons LastReleasedButtons { get; private set; }
        public static int CurrentDesktopID { get; private set; } = -1;
        public static int MouseOverDesktopID { get; private set; } = -1;
        public GUIBase ActiveGadget { get; private set; }
        public GUIBase ActiveWindow { get; private set; }
        public int InputBlocked { get; set; }
        public static bool IDELoaded { get; set; }
        public bool RestoringLayout { get; set; }
        public bool DraggingActive { get; private set; }
        public bool AllowUseFlowKeyInMappings { get; set; }
        /// <summary>
        /// Whether the focus gadget got the focus by the flow key rather than a click.
        /// </summary>
        public bool ActiveByFlow { get; private set; }
        /// <summary>
        /// The gadget being dragged, or null.
        /// </summary>
        public GUIBase DragGadget { get; set; }
        public GUIBase ZoomLockGadget { get; private set; }

        /// <summary>
        /// How long, in milliseconds, two left clicks on one gadget may be apart to count as a
        /// double click.
        /// </summary>
        public int DoubleClickTime { get; set; } = 400;

        //---------------------------------------------------------------------------
        public WindowManager()
        {
        }

        //---------------------------------------------------------------------------
        public void Initialise()
        {
            // The toolkit's own gadgets, for the layouts; the plugins' gadgets come with their
            // assemblies.
            SolbeTec.GUI.Layout.LayoutManager.RegisterGadgets(typeof(WindowManager).Assembly);
            // A desktop's chrome comes from the skin's layout, which a gui plugin brings
            SolbeTec.Plugins.GUIPluginHandler.OnGuiPluginLoaded.DoEveryTime(CreateMissingChromes);
            if (DesktopManager.Current != null)
            {
                AddDesktopDetails(DesktopManager.Current.Id);
            }
        }

        #region Desktops
        //---------------------------------------------------------------------------
        public IReadOnlyCollection<int> Desktops => m_desktops.Keys.ToList();

        public float Width => GetDesktop(CurrentDesktopID)?.Width ?? 0;
        public float Height => GetDesktop(CurrentDesktopID)?.Height ?? 0;

        //---------------------------------------------------------------------------
        public Desktop GetDesktop(int _id)
        {
            return DesktopManager.Get(_id);
        }

        //---------------------------------------------------------------------------
        public DesktopDetails GetDesktopDetails(int _id)
        {
            m_desktops.TryGetValue(_id, out var details);
            return details;
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Starts keeping windows for a desktop; the first desktop added becomes current.
        /// </summary>
        public DesktopDetails AddDesktopDetails(int _id)
        {
            if (!m_desktops.TryGetValue(_id, out var details))
            {
                details = new DesktopDetails(_id);
                m_desktops[_id] = details;
                details.Chrome = CreateChrome(details);
                if (CurrentDesktopID < 0)
                    CurrentDesktopID = _id;
            }
            return details;
        }

        //---------------------------------------------------------------------------
        public void RemoveDesktop(int _id)
        {
            // the target bar of its chrome goes with it (its Destroy unhooks it from the target's events)
            var bars = new List<GUIBase>();
            if (m_desktops.TryGetValue(_id, out DesktopDetails details))
                details.Chrome?.MasterToolbar?.FindGadgets(typeof(TargetSelectButton), bars);
            bars.ForEach(_bar => _bar.Destroy());
            m_desktops.Remove(_id);
            if (CurrentDesktopID == _id)
                CurrentDesktopID = m_desktops.Count > 0 ? m_desktops.Keys.First() : -1;
        }

        //---------------------------------------------------------------------------
        public void SelectDesktop(int _id)
        {
            CurrentDesktopID = _id;
            var desktop = GetDesktop(_id);
            if (desktop != null)
                DesktopManager.Current = desktop;
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// The desktop whose window list holds the top-level window of _gadget, or -1.
        /// </summary>
        public int FindContainingDesktop(GUIBase _gadget)
        {
            var root = _gadget?.DisplayTreeRootGadget;
            foreach (var pair in m_desktops)
            {
                if (pair.Value.WindowList.Contains(root) || pair.Value.OnTopWindowList.Contains(root))
                    return pair.Key;
            }
            return -1;
        }

        //---------------------------------------------------------------------------
        private DesktopDetails CurrentDetails => GetDesktopDetails(CurrentDesktopID) ?? AddDesktopDetails(CurrentDesktopID < 0 ? 0 : CurrentDesktopID);

        //---------------------------------------------------------------------------
        /// <summary>
        /// Windows of the current desktop from the top down: on-top windows first, then the rest.
        /// </summary>
        private IEnumerable<GUIBase> WindowsTopDown()
        {
            var details = CurrentDetails;
            for (int i = details.OnTopWindowList.Count - 1; i >= 0; --i)
                yield return details.OnTopWindowList[i];
            for (int i = details.WindowList.Count - 1; i >= 0; --i)
                yield return details.WindowList[i];
        }
        #endregion

        #region Windows
        //---------------------------------------------------------------------------
        /// <summary>
        /// Puts a top-level window on a desktop (the current one for -1). A modal window stays on
        /// top of the others; unless _bSuppressFocus, the window takes the focus.
        /// </summary>
        public void AddWindow(GUIBase _window, bool bModal = false, bool bSuppressFocus = false, int _desktopId = -1)
        {
            if (_window == null)
                return;
            var details = _desktopId >= 0 ? (GetDesktopDetails(_desktopId) ?? AddDesktopDetails(_desktopId)) : CurrentDetails;
            details.AddWindow(bModal, _window);
            _window.DirtyLayout();
            if (!bSuppressFocus)
                SetFocus(_window);
        }

        //---------------------------------------------------------------------------
        public void RemoveWindow(GUIBase _window)
        {
            foreach (var details in m_desktops.Values)
                details.TryRemoveWindow(_window);
            if (ActiveWindow == _window)
                ActiveWindow = null;
            if (IsInside(ActiveGadget, _window))
                SetActiveGadget(null);
            if (IsInside(m_mouseLockGadget, _window))
                m_mouseLockGadget = null;
            if (IsInside(m_mouseOverGadget, _window))
                m_mouseOverGadget = null;
        }

        //---------------------------------------------------------------------------
        public void BringWindowToFront(GUIBase _window)
        {
            foreach (var details in m_desktops.Values)
                details.Window2Front(_window);
        }

        //---------------------------------------------------------------------------
        public void SetOwner(GUIBase _gadget, object _owner)
        {
            if (_gadget != null)
                _gadget.Owner = _owner;
        }

        //---------------------------------------------------------------------------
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

        #region Focus
        //---------------------------------------------------------------------------
        public void SetFocus(GUIBase _gadget, bool _raiseWindow = true, bool _byFlow = false, bool _silent = false)
        {
            SetActiveGadget(_gadget, _raiseWindow, _byFlow, _silent);
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Gives _gadget the keyboard focus: the old focus gadget and its parents are told they
        /// lost it, the new one and its parents that they have it.
        /// </summary>
        public void SetActiveGadget(GUIBase _gadget, bool _raiseWindow = true, bool _byFlow = false, bool _silent = false)
        {
            if (_gadget == ActiveGadget)
                return;
            ActiveByFlow = _byFlow;
            var old = ActiveGadget;
            var newChain = new HashSet<GUIBase>();
            for (var g = _gadget; g != null; g = g.FocusParent ?? g.parent)
                newChain.Add(g);
            // (set first: a gadget losing the focus reads where it went, and a popup that closes on it
            // removes its window, which must not take the focus from it again)
            ActiveGadget = _gadget;
            for (var g = old; g != null; g = g.FocusParent ?? g.parent)
            {
                if (!newChain.Contains(g) && !g.Destroyed)
                    g.FocusChange(false);
            }
            if (_gadget != null)
            {
                var oldChain = new HashSet<GUIBase>();
                for (var g = old; g != null; g = g.FocusParent ?? g.parent)
                    oldChain.Add(g);
                foreach (var g in newChain)
                {
                    if (!oldChain.Contains(g))
                        g.FocusChange(true);
                }
                // the outermost window holding the focus (a window in a workspace area is under the chrome's root)
                ActiveWindow = _gadget.DisplayTreeRootGadget;
                for (var g = _gadget; g != null; g = g.parent)
                    if (g is Window)
                        ActiveWindow = g;
                if (_raiseWindow)
                    BringWindowToFront(_gadget.DisplayTreeRootGadget);
            }
            if (!_silent && OnFocusChange.HasListeners)
                OnFocusChange.Throw(ActiveGadget, ActiveWindow);
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Moves the focus to the next (or previous) gadget that accepts flow in the active window.
        /// </summary>
        public void MoveFlow(eFlowDirection _direction)
        {
            var root = ActiveWindow ?? WindowsTopDown().FirstOrDefault();
            if (root == null)
                return;
            var flow = new List<GUIBase>();
            root.TraverseGadgets(_g =>
            {
                if (_g.AcceptsFlow && !_g.Disabled)
                    flow.Add(_g);
                return true;
            }, false);
            if (flow.Count == 0)
                return;
            int at = flow.IndexOf(ActiveGadget);
            int next = at < 0 ? 0 : (at + (int)_direction + flow.Count) % flow.Count;
            MoveFlowTo(flow[next], true);
        }

        //---------------------------------------------------------------------------
        public void MoveFlowTo(GUIBase _gadget, bool _byFlow)
        {
            SetActiveGadget(_gadget, true, _byFlow, false);
        }
        #endregion

        #region Mouse
        //---------------------------------------------------------------------------
        public bool MouseIsOverGadget(GUIBase _gadget, float _mx, float _my)
        {
            var r = _gadget.AbsoluteMouseInputRect;
            return r != null && r.Contains(_mx, _my);
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// The topmost gadget under the screen position that handles mouse events.
        /// </summary>
        public GUIBase GetMouseOverGadget(int _mx, int _my)
        {
            foreach (var window in WindowsTopDown())
            {
                var g = window.FindMouseOverGadget(_mx, _my, MouseButtons, null);
                if (g != null)
                    return g;
            }
            return null;
        }

        public GUIBase FindMouseOverGadget(int _mx, int _my) => GetMouseOverGadget(_mx, _my);
        public GUIBase GetMouseOverGadget() => GetMouseOverGadget(MouseX, MouseY);

        //---------------------------------------------------------------------------
        public void SetScrollLockGadget(GUIBase _gadget)
        {
            m_scrollLockGadget = _gadget;
        }

        public void SetZoomLockGadget(GUIBase _gadget) => ZoomLockGadget = _gadget;
        public void ClearZoomLockGadget() => ZoomLockGadget = null;

        //---------------------------------------------------------------------------
        /// <summary>
        /// Hands the held mouse to another gadget: it gets the moves and the release, as if the
        /// button had been pressed on it.
        /// </summary>
        public void TransferGadgetMouseEvents(GUIBase _gadget)
        {
            if (_gadget != null && m_mouseLockGadget != null)
            {
                m_mouseLockGadget = _gadget;
                OnGadgetLocked.Throw(_gadget);
            }
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Routes a mouse state (position and buttons, in desktop pixels) to the gadgets: enter and
        /// leave, move, a press (which focuses the gadget and keeps the mouse on it until the
        /// release), the release, and left double clicks. A left or middle press on a gadget that
        /// allows dragging (or in one), moved past a few pixels, drags it (region Drag); a mouse
        /// resting on a gadget asks it for its tooltip.
        /// </summary>
        public void HandleMouse(int _mx, int _my, eMouseButtons _buttons)
        {
            bool rest = _mx == MouseX && _my == MouseY;
            MouseX = _mx;
            MouseY = _my;
            MouseButtons = _buttons;
            if (InputBlocked > 0)
                return;

            var over = GetMouseOverGadget(_mx, _my);
            if (over != m_mouseOverGadget)
            {
                var old = m_mouseOverGadget;
                m_mouseOverGadget = over;
                // the mouse leaves the gadget and those of its parents it is no longer over, and enters the new
                // gadget and those of its parents it was not over (a button whose image fills it is entered too)
                var oldChain = new List<GUIBase>();
                for (var g = old; g != null; g = g.parent)
                    oldChain.Add(g);
                var newChain = new List<GUIBase>();
                for (var g = over; g != null; g = g.parent)
                    newChain.Add(g);
                if (old != null && !old.Destroyed)
                    old.SysFlags &= ~eSystemFlags.MouseIn;
                foreach (var left in oldChain.Except(newChain).Where(_g => !_g.Destroyed))
                    SendRelative(left, _mx, _my, _buttons, (g, x, y, b) => g.MouseLeave(x, y, b));
                if (over != null)
                    over.SysFlags |= eSystemFlags.MouseIn;
                foreach (var entered in newChain.Except(oldChain).Reverse())
                    SendRelative(entered, _mx, _my, _buttons, (g, x, y, b) => g.MouseEnter(x, y, b));
            }

            var target = m_mouseLockGadget ?? over;
            bool moved = true;
            if (target != null && moved)
                SendRelative(target, _mx, _my, _buttons, (g, x, y, b) => g.MouseMove(x, y, b));
            // the gadget under the mouse and its parents are told the mouse is over them
            for (var g = over; g != null; g = g.parent)
                SendRelative(g, _mx, _my, _buttons, (o, x, y, b) => o.MouseOver(x, y, b));
            if (!DraggingActive && m_dragFrom is (int fx, int fy) && Math.Abs(_mx - fx) + Math.Abs(_my - fy) > kDragStartDistance)
            {
                // the pressed gadget, or the first of its parents, that allows dragging (a row's parts drag the row)
                var source = m_mouseLockGadget;
                while (source != null && !source.AllowDrag)
                    source = source.parent;
                if (source != null)
                    BeginDragging(source);
                else
                    m_dragFrom = null;
            }
            if (DraggingActive)
                DragOverGadget(over, _mx, _my);
            else if (rest && over != null)
                SendRelative(over, _mx, _my, _buttons, (g, x, y, b) => g.MouseOverToolTip(x, y, b), true);

            var pressed = Pressed(_buttons) & ~Pressed(m_lastButtons);
            var released = Pressed(m_lastButtons) & ~Pressed(_buttons);
            m_lastButtons = _buttons;
            LastReleasedButtons = released;

            // a press goes to the gadget under the mouse, or the first of its parents, that handles
            // presses (a row's inner grid passes it to the row)
            for (var g = over; pressed != eMouseButtons.None && g != null; g = g.parent)
            {
                if (g.HandleMouseEvents && (g.OnMouseDown.HasListeners || g.OnMouseUp.HasListeners || g.OnMouseLeftDoubleClick.HasListeners))
                {
                    over = g;
                    break;
                }
            }
            if (pressed != eMouseButtons.None && over != null)
            {
                m_mouseLockGadget = over;
                m_dragFrom = (pressed & (eMouseButtons.Left | eMouseButtons.Middle)) != 0 ? (_mx, _my) : null;
                OnGadgetLocked.Throw(over);
                SetActiveGadget(over);
                // (two presses close together: as far apart as a press may move before it drags)
                bool doubleClick = pressed.HasFlag(eMouseButtons.Left) && over == m_lastClickGadget && (Environment.TickCount - m_lastClickTime) <= DoubleClickTime
                    && Math.Abs(_mx - m_lastClickPos.x) + Math.Abs(_my - m_lastClickPos.y) <= kDragStartDistance;
                m_lastClickGadget = pressed.HasFlag(eMouseButtons.Left) ? over : null;
                m_lastClickTime = Environment.TickCount;
                m_lastClickPos = (_mx, _my);
                // the gadget keeps the buttons pressed on it (SysFlags) until their release is sent
                over.SysFlags |= (eSystemFlags)(long)pressed;
                SendRelative(over, _mx, _my, _buttons, (g, x, y, b) => g.MouseDown(x, y, b));
                if (doubleClick)
                {
                    m_lastClickGadget = null;
                    SendRelative(over, _mx, _my, _buttons, (g, x, y, b) => g.MouseLeftDoubleClick(x, y, b));
                }
            }
            if (released != eMouseButtons.None)
            {
                var up = m_mouseLockGadget ?? over;
                if (DraggingActive)
                    Drop(_mx, _my);
                if (PickWhip.Active)
                    DropPickWhip(over, _mx, _my);
                m_dragFrom = null;
                bool unlocked = Pressed(_buttons) == eMouseButtons.None && m_mouseLockGadget != null;
                if (unlocked)
                    m_mouseLockGadget = null;
                if (up != null && !up.Destroyed)
                {
                    SendRelative(up, _mx, _my, _buttons, (g, x, y, b) => g.MouseUp(x, y, b));
                    up.SysFlags &= ~(eSystemFlags)(long)released;
                }
                if (unlocked)
                    OnGadgetLocked.Throw((GUIBase)null);
            }
        }

        #region Drag
        //---------------------------------------------------------------------------
        /// <summary>
        /// Starts dragging _gadget: it and the gadgets its BeginDrag adds to the list are the
        /// dragged gadgets until the release.
        /// </summary>
        private void BeginDragging(GUIBase _gadget)
        {
            m_dragList = new List<GUIBase> { _gadget };
            DragGadget = _gadget;
            DraggingActive = true;
            _gadget.BeginDrag(m_dragList);
            OnBeginDrag.Throw(m_dragList);
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// The gadget a drag over _over goes to: the first of it and its parents whose
        /// PreviewDropTarget names one, else the first that will take the dragged gadgets, else _over.
        /// </summary>
        private GUIBase FindDropTarget(GUIBase _over, int _mx, int _my)
        {
            for (var g = _over; g != null; g = g.parent)
            {
                g.Layout.ConvertScreenPositionToRelative(_mx, _my, out var rx, out var ry);
                var preview = g.PreviewDropTarget(m_dragList, rx, ry);
                if (preview != null)
                    return preview;
            }
            for (var g = _over; g != null; g = g.parent)
            {
                g.Layout.ConvertScreenPositionToRelative(_mx, _my, out var rx, out var ry);
                if (g.WillAcceptDragGadget(m_dragList, rx, ry))
                    return g;
            }
            return _over;
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// While dragging: the gadget the drag leaves is told so, the one it enters too, and the
        /// one it is over gets DragOver (each with the mouse relative to it).
        /// </summary>
        private void DragOverGadget(GUIBase _over, int _mx, int _my)
        {
            var target = FindDropTarget(_over, _mx, _my);
            if (target != m_dropTarget)
            {
                if (m_dropTarget != null && !m_dropTarget.Destroyed)
                    SendRelative(m_dropTarget, _mx, _my, MouseButtons, (g, x, y, b) => g.DragLeave(m_dragList, x, y), true);
                m_dropTarget = target;
                if (target != null)
                    SendRelative(target, _mx, _my, MouseButtons, (g, x, y, b) => g.DragEnter(m_dragList, x, y), true);
            }
            if (target != null)
                SendRelative(target, _mx, _my, MouseButtons, (g, x, y, b) => g.DragOver(m_dragList, x, y), true);
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// The release of a drag: the gadget it is over gets the dragged gadgets if it will take
        /// them (GadgetDropped), else InvalidGadgetDropped; then the drag ends (OnEndDrag, with
        /// whether they were taken).
        /// </summary>
        private void Drop(int _mx, int _my)
        {
            var list = m_dragList;
            var target = FindDropTarget(GetMouseOverGadget(_mx, _my), _mx, _my);
            bool accepted = false;
            if (target != null && !target.Destroyed)
            {
                target.Layout.ConvertScreenPositionToRelative(_mx, _my, out var rx, out var ry);
                accepted = target.WillAcceptDragGadget(list, rx, ry);
                if (accepted)
                    target.GadgetDropped(list, rx, ry);
                else
                    target.InvalidGadgetDropped(list, rx, ry);
            }
            DraggingActive = false;
            DragGadget = null;
            m_dragList = null;
            m_dropTarget = null;
            OnEndDrag.Throw(list, accepted);
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// The release of a pick-whip: the first of the gadget under the mouse and its parents that
        /// takes it gets PickWhipDropped and is its target; over none, the pick-whip is cancelled.
        /// </summary>
        private static void DropPickWhip(GUIBase _over, int _mx, int _my)
        {
            for (var g = _over; g != null; g = g.parent)
            {
                g.Layout.ConvertScreenPositionToRelative(_mx, _my, out var rx, out var ry);
                if (g.IsPickwhipTarget(PickWhip.Context, rx, ry))
                {
                    g.PickWhipDropped(PickWhip.Context, rx, ry);
                    PickWhip.Finalise(g);
                    return;
                }
            }
            PickWhip.Cancel();
        }
        #endregion

        //---------------------------------------------------------------------------
        /// <summary>
        /// Sends the wheel to the gadget that last took it, else to the gadget under the pointer;
        /// a gadget that does not use it passes it to its parent.
        /// </summary>
        public void HandleMouseWheel(float _wheelDelta, float _wheelDeltaX)
        {
            var target = (m_scrollLockGadget != null && !m_scrollLockGadget.Destroyed && MouseIsOverGadget(m_scrollLockGadget, MouseX, MouseY)) ? m_scrollLockGadget : GetMouseOverGadget(MouseX, MouseY);
            target?.MouseWheel(_wheelDelta, _wheelDelta, _wheelDeltaX, _wheelDeltaX, MouseButtons);
        }

        //---------------------------------------------------------------------------
        private static eMouseButtons Pressed(eMouseButtons _b)
        {
            return _b & (eMouseButtons.Left | eMouseButtons.Right | eMouseButtons.Middle);
        }

        //---------------------------------------------------------------------------
        private static void SendRelative(GUIBase _g, int _mx, int _my, eMouseButtons _b, Action<GUIBase, float, float, eMouseButtons> _send, bool _always = false)
        {
            // (drag events go to the gadget a drop target names, and tooltips to a gadget that has one,
            // whether or not they take the mouse)
            if (!_g.HandleMouseEvents && !_always)
                return;
            _g.Layout.ConvertScreenPositionToRelative(_mx, _my, out var rx, out var ry);
            _send(_g, rx, ry, _b);
        }

        //---------------------------------------------------------------------------
        public void TickMouse()
        {
            var desktop = DesktopManager.Current;
            if (desktop == null)
                return;
            MouseOverDesktopID = desktop.Id;
            HandleMouse(desktop.MouseX, desktop.MouseY, DesktopManager.MouseButtons);
        }
        #endregion

        #region Keyboard
        //---------------------------------------------------------------------------
        public void TickKeyboard()
        {
            var desktop = DesktopManager.Current;
            if (desktop == null)
                return;
            desktop.UpdateKeyboardArrays();
            KeyboardManager.Tick(desktop, ActiveGadget, DraggingActive, InputBlocked > 0);
            KeyboardManager.DispatchEvents(desktop, ActiveGadget, DraggingActive, InputBlocked > 0);
            desktop.KeyEvents.Clear();
        }
        #endregion

        #region Progress
        private readonly Dictionary<string, float> m_progressBars = new Dictionary<string, float>();

        /// <summary>
        /// The tasks showing progress, by name, with how far each is (0 to 1).
        /// </summary>
        public IReadOnlyDictionary<string, float> ProgressBars => m_progressBars;

        //---------------------------------------------------------------------------
        public void UpdateProgressBar(string _name, float _progress, bool _indeterminate = false, params string[] _args)
        {
            m_progressBars[_name] = _indeterminate ? -1.0f : Math.Clamp(_progress, 0.0f, 1.0f);
        }

        //---------------------------------------------------------------------------
        public void CompleteProgressBar(string _name, bool _success = true)
        {
            m_progressBars.Remove(_name);
        }
        #endregion

        #region Cursors
        //---------------------------------------------------------------------------
        public int PushCursor(string _cursor)
        {
            int id = m_nextCursorId++;
            m_cursors[id] = _cursor;
            CursorManager.SetCursor(_cursor);
            return id;
        }

        /// <summary>
        /// Pushes one of the system cursors (MouseCursor.IBeam, Hand, ...) rather than a named one.
        /// </summary>
        public int PushCursor(global::Core.CoreOS.Graphics.MouseCursor _cursor)
        {
            int id = m_nextCursorId++;
            m_cursors[id] = _cursor;
            ShowCursor(_cursor);
            return id;
        }

        private static void ShowCursor(object _cursor)
        {
            if (_cursor is global::Core.CoreOS.Graphics.MouseCursor system)
            {
                if (DesktopManager.Current != null)
                    DesktopManager.Current.Cursor = system;
            }
            else
            {
                CursorManager.SetCursor(_cursor as string);
            }
        }

        //---------------------------------------------------------------------------
        public void RemoveCursor(int _id)
        {
            if (!m_cursors.Remove(_id))
                return;
            ShowCursor(m_cursors.Count > 0 ? m_cursors[m_cursors.Keys.Max()] : null);
        }
        #endregion

        #region Frame
        //---------------------------------------------------------------------------
        public void Tick()
        {
            while (m_mainThreadQueue.TryDequeue(out var action))
                action();
        }

        //---------------------------------------------------------------------------
        public void PreProcess(TimeSpan _delta)
        {
            OnPreProcess.Throw(_delta);
            foreach (var details in m_desktops.Values)
                details.OnPreProcess.Throw(_delta);
        }

        //---------------------------------------------------------------------------
        public void DispatchEvents()
        {
            TickMouse();
            TickKeyboard();
            TickOSDnd();
        }

        //---------------------------------------------------------------------------
        public void PostInput()
        {
            OnPostInput.Throw();
            foreach (var details in m_desktops.Values)
                details.OnPostInput.Throw();
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Lays out every window of the current desktop against the desktop's size.
        /// </summary>
        public void UpdateLayout()
        {
            UpdateLayout(Width, Height);
        }

        //---------------------------------------------------------------------------
        public void UpdateLayout(float _width, float _height)
        {
            var area = new rect(0, 0, _width, _height);
            var details = CurrentDetails;
            foreach (var window in details.WindowList.Concat(details.OnTopWindowList).ToList())
            {
                window.UpdateLayout(true, true, area, area, area, 1.0f, 0.0f, 0.0f);
            }
        }

        //---------------------------------------------------------------------------
        public void PostLayout()
        {
            var calls = m_postLayoutCalls.ToList();
            m_postLayoutCalls.Clear();
            foreach (var call in calls)
                call();
            OnPostLayout.Throw();
            foreach (var details in m_desktops.Values)
                details.OnPostLayout.Throw();
        }

        //---------------------------------------------------------------------------
        public void Process(TimeSpan _delta)
        {
            OnProcess.Throw(_delta);
            foreach (var details in m_desktops.Values)
                details.OnProcess.Throw(_delta);
        }

        //---------------------------------------------------------------------------
        public bool RenderFrameRequired()
        {
            var details = CurrentDetails;
            return details.ForceRender || details.WindowList.Concat(details.OnTopWindowList).Any(_w => _w.RequireRender);
        }

        //---------------------------------------------------------------------------
        public void Render(TimeSpan _delta)
        {
            var details = CurrentDetails;
            foreach (var window in details.WindowList.Concat(details.OnTopWindowList).ToList())
            {
                window.Render(_delta);
            }
            if (DraggingActive)
                DragGadget?.RenderDragged(_delta, MouseX, MouseY, m_dropTarget);
            details.ForceRender = false;
            OnPostRender.Throw(CurrentDesktopID, _delta);
        }

        //---------------------------------------------------------------------------
        public void ScheduleSingleCallOnPostLayout(Action _event)
        {
            if (!m_postLayoutCalls.Contains(_event))
                m_postLayoutCalls.Add(_event);
        }

        //---------------------------------------------------------------------------
        public static void DoNowIfOnMainThreadOrDefer(Action _action)
        {
            if (Environment.CurrentManagedThreadId == m_mainThreadId)
                _action();
            else
                m_mainThreadQueue.Enqueue(_action);
        }

        //---------------------------------------------------------------------------
        public static void DoLaterOnMainThread(Action _action)
        {
            m_mainThreadQueue.Enqueue(_action);
        }

        //---------------------------------------------------------------------------
        public void NoteAsyncLoadCompleted(AsyncLoadCompletion _completion)
        {
            lock (m_asyncCompletions)
                m_asyncCompletions.Add(_completion);
        }
        #endregion
    }
}
