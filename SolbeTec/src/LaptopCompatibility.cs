/*
 * Implements a laptop mode in which held modifier hotkeys plus plain mouse drags stand in for
 * panning, zooming and scrolling. Enabled needs two things: a toggle, which ToggleOnOff sets from
 * the mouse count on laptops, and an allowed flag, which comes from preferences or laptop
 * detection. A flip of Enabled is announced through OnStateChange. Gadgets call TryLockGadget from
 * their input handling: a first qualifying call makes the gadget a candidate, and a later call
 * with the mouse moved locks it. A post-input handler then unlocks it once the recorded hotkey is
 * released. Zoom and Scroll turn successive mouse positions into deltas, and IsKeyDown reroutes
 * modifier queries while the mode is on.
 */
using Core.CoreOS;
using Core.CoreOS.Input;
using System;
using Core.CoreOS.System;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Containers;
using SolbeTec.Core.Utils;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.User;
using SolbeTec.Graphics;
using SolbeTec.Utils;
using Platform = global::Core.CoreOS.System.Platform;

#pragma warning disable IDE1006 // Naming Styles

namespace SolbeTec
{
    public static class LaptopCompatibility
    {
        internal delegate void StateChanged(bool _state);

        /// <summary>
        /// Listeners are held through WeakEventStruct. OnStateChange carries the new value of
        /// Enabled and OnAllowedChange the new allowed flag, and UpdateAllowedState and ToggleOnOff
        /// raise them only when that value actually changes.
        /// </summary>
        internal static WeakEventStruct<StateChanged> OnStateChange = new WeakEventStruct<StateChanged>();
        internal static WeakEventStruct<StateChanged> OnAllowedChange = new WeakEventStruct<StateChanged>();

        /// <summary>
        /// Last known number of connected mice, compared in MainDesktopOnDeviceChanged so that
        /// device events with an unchanged count do nothing; it starts at 1, a count at which a
        /// laptop keeps the toggle on.
        /// </summary>
        private static byte m_mouseDeviceCount = 1;

        /// <summary>
        /// Turns mouse drags on either axis into a signed zoom amount; Begin must be called first
        /// to seed the stored position that each Update measures from.
        /// </summary>
        public static class Zoom
        {
            private static float m_mouseX, m_mouseY;
            public static void Begin(float _mousex, float _mousey)
            {
                m_mouseX = _mousex;
                m_mouseY = _mousey;
            }

            public static float Update(float _mousex, float _mousey)
            {
                // X is measured old minus new and Y new minus old, so dragging left or down counts
                // as positive. The sign comes from the axis that moved more, with Y winning ties,
                // and the size is the full diagonal distance. Example: from (100,100) to (90,130),
                // diffX is 10 and diffY is 30, so Y dominates with sign +1 and the result is
                // sqrt(100+900), about 31.62. No movement gives sign 0 and returns 0.
                float diffX = m_mouseX - _mousex, diffY = _mousey - m_mouseY;
                float diffXVal = Math.Abs(-diffX), diffYVal = Math.Abs(diffY);
                int diffSign = diffXVal > diffYVal ? Math.Sign(diffX) : Math.Sign(diffY);

                // Storing the new position makes each Update report only the movement since the
                // previous call, not since Begin.
                m_mouseX = _mousex;
                m_mouseY = _mousey;

                return (float)Math.Sqrt(diffXVal*diffXVal + diffYVal*diffYVal) * diffSign;
            }
        }
        public static class Scroll
        {
            /// <summary>
            /// Holds one stored coordinate per scroll direction, indexed by the enum value cast to
            /// uint, so only directions whose value is 0 or 1 fit; any other value throws
            /// IndexOutOfRangeException.
            /// </summary>
            private static readonly float[] m_mouse = new float[2];
            public static void Begin(eGUIDirection _direction, float _mouse) => m_mouse[(uint)_direction] = _mouse;

            public static float Update(float _mouse, eGUIDirection _direction)
            {
                // Returns previous minus current and then stores current: after Begin at 200, an
                // Update at 180 gives 20, and a following Update at 185 gives -5.
                float diff = m_mouse[(uint)_direction] - _mouse;
                m_mouse[(uint)_direction] = _mouse;
                return diff;
            }
        }

        /// <summary>
        /// True only while the mode is enabled and one of the three mode hotkeys is held; these are
        /// the same names CanLockGadget tests and stores in m_lockAction.
        /// </summary>
        public static bool IsLaptopModeHotkeyPressed => Enabled && (
                Hotkey.IsPressed("Laptop Mode Pan") ||
                Hotkey.IsPressed("Laptop Mode Zoom") ||
                Hotkey.IsPressed("Laptop Mode Scroll")
            );

        /// <summary>
        /// Both the toggle and the allowed flag must be set, so a true toggle without permission
        /// leaves the mode off.
        /// </summary>
        public static bool Enabled => m_toggle && m_allowed;
        public static bool HasLockedGadget => m_lockGadget != null;

        /// <summary>
        /// Candidate gadget that TryLockGadget has made active but not yet locked, together with
        /// the owner it was offered through; both are cleared when the lock succeeds or when the
        /// candidate has lost focus.
        /// </summary>
        private static GUIBase m_tryLock, m_tryLockOwner;

        /// <summary>
        /// Mouse position when the candidate was chosen; a later call must report a different
        /// position before the lock is taken, so a press without any drag never locks.
        /// </summary>
        private static point m_lockMouse;
        //Store a locked string so the key presses don't change once it's locked
        private static string m_lockAction;

        //Active gadget before locking, for unlocking
        private static GUIBase m_prevActiveGadget;

        public static bool DisableInputHook
        {
            get => m_disableInputHook;
            // Setting this true while a gadget is locked drops the lock at once, and CanLockGadget
            // refuses every new lock for as long as it stays true.
            set
            {
                m_disableInputHook = value;
                if(value && HasLockedGadget)
                {
                    UnlockGadget();
                }
            }
        }

        //Locked, prevents mouse from accidentally affecting other gadgets 
        private static GUIBase m_lockGadget;
        private static bool m_disableInputHook;
        //Toggle
        private static bool m_toggle, m_allowed;

        /// <summary>
        /// Allowed when the desktop preference enables it or the machine is detected as a laptop;
        /// with no preferences loaded, the preference side counts as false.
        /// </summary>
        internal static bool AllowLaptopMode =>
            (Graphics.Desktop.Preferences?.EnableLaptopMode ?? false) || Laptop.IsRunningOnLaptop;

        /// <summary>
        /// The preference callbacks are registered before the allowed flag is read. The toggle is
        /// derived from the mouse count only on laptops, so elsewhere it starts off until
        /// ToggleOnOff is called. Listeners are told last.
        /// </summary>
        public static void Initialise(Graphics.Desktop _mainDesktop)
        {
            PreferencesManager.OnChange.DoEveryTime(_settings =>
            {
                UpdateAllowedState();
            });

            PreferencesManager.OnLoaded.DoOnce(() =>
            {
                // Once preferences have loaded, the allowed flag is rechecked because the
                // preference may only now be available, and the user setting then toggles the
                // mode.
                UpdateAllowedState();

                User.UserPrefs.GeneralSettings.ToggleLaptopMode();
            });

            //Allow laptop mode registry if LaptopMode
            m_allowed = AllowLaptopMode;

            //Toggle on if laptop and only one connected
            if(Laptop.IsRunningOnLaptop)
            {
                // With zero or one connected mouse the toggle goes on; with two or more it stays
                // off.
                m_mouseDeviceCount = (byte)global::Core.CoreOS.Graphics.MouseCursor.ConnectedMouseDeviceCount();
                ToggleOnOff(m_mouseDeviceCount <= 1);
            }

            // Announces the starting state when the mode begins enabled; nothing is raised for a
            // disabled start.
            if(Enabled)
            {
                OnStateChange.Throw(true);
            }

        }

        //Update to the current setting state
        private static void UpdateAllowedState()
        {
            // Returns early when the allowed flag already matches, so preference changes that do
            // not affect laptop mode raise no events.
            if(m_allowed == AllowLaptopMode)
            {
                return;
            }
            // Enabled is sampled before the flag changes so that OnStateChange fires only if the
            // effective state flips; with the toggle off, a change of permission alone raises just
            // OnAllowedChange.
            bool stateChanged = Enabled;
            m_allowed = AllowLaptopMode;
            Log.WriteLine( eLog.Developer, "Laptop Mode: " + m_allowed );
            //Only callback on state change
            if(stateChanged != Enabled)
            {
                OnStateChange.Throw(Enabled);
            }
            OnAllowedChange.Throw(m_allowed);
        }

        /// <summary>
        /// While the mode is on, Alt and Control are taken over by laptop gestures and Shift stays
        /// free; while it is off, no key is reserved.
        /// </summary>
        private static bool IsKeyUsed(eModifierKey _key)
        {
            if(!Enabled)
                return false;

            switch(_key)
            {
                case eModifierKey.Shift:
                    return false;
                case eModifierKey.Alt:
                case eModifierKey.Control:
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Keys that are not reserved are read straight from the keyboard, left or right side.
        /// Reserved keys are answered through IsActionKeyDown, which in laptop mode counts only the
        /// right-hand key. This lets the left key drive gestures without also reading as a
        /// modifier.
        /// </summary>
        public static bool IsKeyDown(eModifierKey _key)
        {
            //Check reserved keys(Are pressed in order)
            if(!IsKeyUsed(_key))
            {

                Key keyRight, keyLeft;
                switch(_key)
                {
                    case eModifierKey.Shift:
                        keyLeft = Key.LeftShift;
                        keyRight = Key.RightShift;
                        break;
                    case eModifierKey.Alt:
                        keyLeft = Key.LeftAlt;
                        keyRight = Key.RightAlt;
                        break;
                    // On macOS a Control query reads the left and right Windows keys instead, the
                    // same keys IsActionKeyDown uses for Zoom on that platform.
                    case eModifierKey.Control when Platform.OSType == global::Core.CoreOS.System.OSType.MacOS:
                        keyLeft = Key.LeftWindows;
                        keyRight = Key.RightWindows;
                        break;
                    case eModifierKey.Control:
                        keyLeft = Key.LeftControl;
                        keyRight = Key.RightControl;
                        break;
                    default:
                        return false;
                }

                return KeyboardManager.IsKeyDown(keyLeft) ||
                       KeyboardManager.IsKeyDown(keyRight);
            }

            switch (_key)
            {
                case eModifierKey.Alt:
                    return IsActionKeyDown(eLaptopMouseAction.Pan, false);
                case eModifierKey.Shift:
                    return IsActionKeyDown(eLaptopMouseAction.Scroll, false);
                case eModifierKey.Control:
                    return IsActionKeyDown(eLaptopMouseAction.Zoom, false);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Pan and Scroll share the Alt keys, and Zoom uses Control, or the Windows keys on macOS.
        /// WorkspacePan is true only on macOS, and it needs Control and Shift held on the same
        /// side, so left Control with right Shift does not count.
        /// </summary>
        public static bool IsActionKeyDown(eLaptopMouseAction _action, bool _useReservedKeys = false)
        {
            Key keyRight, keyLeft;
            switch (_action)
            {
                //On Mac use Control as an alias, as the Cmd key being used makes
                //the concept of "dragging an app" quite troublesome
                case eLaptopMouseAction.WorkspacePan:
                    return (Platform.OSType == global::Core.CoreOS.System.OSType.MacOS) &&
                            ((KeyboardManager.IsKeyDown(Key.LeftControl) && KeyboardManager.IsKeyDown(Key.LeftShift)) ||
                             (KeyboardManager.IsKeyDown(Key.RightControl) && KeyboardManager.IsKeyDown(Key.RightShift)));
                case eLaptopMouseAction.Pan:
                case eLaptopMouseAction.Scroll:
                    keyLeft = Key.LeftAlt;
                    keyRight = Key.RightAlt;
                    break;
                case eLaptopMouseAction.Zoom:
                    if (Platform.OSType == global::Core.CoreOS.System.OSType.MacOS)
                    {
                        keyLeft = Key.LeftWindows;
                        keyRight = Key.RightWindows;
                    }
                    else
                    {
                        keyLeft = Key.LeftControl;
                        keyRight = Key.RightControl;
                    }
                    break;
                default:
                    return false;
            }
            // With the mode on, only one side is checked: the right key by default, or the left
            // key when _useReservedKeys is true. With the mode off, either side counts. Example:
            // with laptop mode on and only left Alt held, IsActionKeyDown(Pan) is false but
            // IsActionKeyDown(Pan, true) is true.
            return Enabled ? KeyboardManager.IsKeyDown(_useReservedKeys ? keyLeft : keyRight) :
                                            KeyboardManager.IsKeyDown(keyLeft) || KeyboardManager.IsKeyDown(keyRight);
        }


        public static bool IsLockedGadget(GUIBase _gui)
        {
            return m_lockGadget == _gui;
        }

        /// <summary>
        /// Locks in two steps. A gadget that passes CanLockGadget first becomes the candidate and
        /// the active gadget. A later call with the mouse moved and the candidate still focused
        /// then locks it and returns true. Once it is locked, every call for that gadget returns
        /// true straight away.
        /// </summary>
        public static bool TryLockGadget(GUIBase _gui, float _mousex, float _mousey, GUIBase _tryLockOwner = null)
        {
            //Already locked?
            if(IsLockedGadget(_gui))
            {
                return true;
            }

            //Check Lock Gadget
            if(!CanLockGadget(_gui, _tryLockOwner))
            {
                //if they were the 'owner' clear it
                if(m_tryLock == _gui && m_tryLockOwner == _tryLockOwner)
                {
                    // Only a candidate that was offered through the same owner is dropped, so a
                    // failing check for some other gadget leaves the current candidate alone.
                    m_tryLock = null;
                }
                return false;
            }

            //New gadget to try locking?
            if(m_tryLock != _gui)
            {
                m_tryLock = _gui;
                m_tryLockOwner = _tryLockOwner;
                // The post-input handler is attached at candidate time, so releasing the hotkey
                // before the lock is taken still detaches it. The previous active gadget is saved
                // here before being replaced so that UnlockGadget can restore it.
                WindowManager.OnPostInput.DoEveryTime(LockedGadget_PostInput);
                m_prevActiveGadget = IDE.WindowManager.ActiveGadget;
                IDE.WindowManager.SetActiveGadget(m_tryLock);

                //record mouse value
                m_lockMouse = new point(_mousex, _mousey);
                return false;
            }
            //Same mouse?
            if(m_lockMouse.x == _mousex && m_lockMouse.y == _mousey)
            {
                // An unmoved mouse keeps the candidate waiting rather than locking.
                return false;
            }
            //If the workspace is not focused, clear it
            if (!m_tryLock.HasFocus)
            {
                // Losing focus between calls abandons the candidate, and the next qualifying call
                // starts the two steps over.
                m_tryLock = null;
                m_tryLockOwner = null;
                return false;
            }
            LockGadget(_gui);

            //Lock the gadget, clear the try try
            return true;
        }

        //Simple logic will pass on multiple conditions
        private static bool CanLockGadget(GUIBase _gui, GUIBase _guiLockOwner)
        {
            // Any failed check refuses the lock. The checks run in this order: the input hook, the
            // mode and any existing lock, permission on the gadget or its owner, the mouse
            // position, and then a hotkey suited to the target type.
            if(DisableInputHook)
                return false;
            //Laptop Compatibility is on?
            if (!Enabled || HasLockedGadget)
                return false;

            //Allow locking?
            if (!_gui.AllowLaptopCompatibilityLock)
            {
                // A gadget that forbids locking can still be locked when it is offered through an
                // owner that allows it.
                if (_guiLockOwner == null || !_guiLockOwner.AllowLaptopCompatibilityLock)
                {
                    return false;
                }
            }

            //Mouse in the gadget?
            bool mouseIn = _gui.SysFlags.HasFlag(eSystemFlags.MouseIn) ||
                           _guiLockOwner != null && _guiLockOwner.SysFlags.HasFlag(eSystemFlags.MouseIn);
            if (!mouseIn)
                for (GUIBase overGadget = IDE.WindowManager.GetMouseOverGadget(); overGadget != null && !mouseIn; overGadget = overGadget.parent)
                {
                    if (overGadget == _gui || overGadget == _guiLockOwner)
                        mouseIn = true;
                    else if (overGadget.AllowLaptopCompatibilityLock)
                        break;
                }

            if (!mouseIn)
                return false;

            //Lock target Hotkey used (Ignoring reserved hotkeys like alt-tab for the moment)

            bool canLock = false;
            // The owner, when given, decides which hotkeys apply. PanArea and WorkspaceArea take
            // Pan before Zoom if both are held, ScrollBar takes Scroll, and any other type cannot
            // lock. The chosen hotkey name is what LockedGadget_PostInput later tests for release.
            GUIBase lockTarget = _guiLockOwner ?? _gui;
            //Workspace panning?
            if (lockTarget is PanArea || lockTarget is WorkspaceArea)
            {
                if (Hotkey.IsPressed("Laptop Mode Pan"))
                {
                    canLock = true;
                    m_lockAction = "Laptop Mode Pan";
                }
                else if (Hotkey.IsPressed("Laptop Mode Zoom"))
                {
                    canLock = true;
                    m_lockAction = "Laptop Mode Zoom";
                }
            }
            //Scrolling?
            else if (lockTarget is ScrollBar)
            {
                if (Hotkey.IsPressed("Laptop Mode Scroll"))
                {
                    canLock = true;
                    m_lockAction = "Laptop Mode Scroll";
                }
            }

            return canLock;
        }

        /// <summary>
        /// Moves from the candidate to the locked state, releasing any older lock first so that
        /// only one gadget is locked at a time.
        /// </summary>
        private static void LockGadget(GUIBase _gui)
        {
            //Unlock gadget if there is a lock
            if(HasLockedGadget)
            {
                UnlockGadget();
            }
            m_tryLock = null;
            m_tryLockOwner = null;
            m_lockGadget = _gui;
            // If the locked gadget loses focus, LockGadgetFocusChange unlocks it.
            m_lockGadget.OnFocus.DoEveryTime(LockGadgetFocusChange);
            //Set locked as active
            IDE.WindowManager.SetActiveGadget(_gui);
        }

        /// <summary>
        /// Callable with nothing locked: the candidate and hotkey name are cleared either way,
        /// while handlers are detached and the active gadget restored only when a lock exists.
        /// </summary>
        internal static void UnlockGadget()
        {
            m_tryLock = null;
            m_tryLockOwner = null;
            m_lockAction = null;

            if(m_lockGadget != null)
            {
                WindowManager.OnPostInput.Remove(LockedGadget_PostInput);
                m_lockGadget.OnFocus.Remove(LockGadgetFocusChange);
                //Return the active gadget if still active
                if(IDE.WindowManager.ActiveGadget == m_lockGadget)
                {
                    // The earlier active gadget comes back only if the locked one is still active,
                    // so a focus change made in the meantime is kept.
                    IDE.WindowManager.SetActiveGadget(m_prevActiveGadget);
                }
                m_lockGadget = null;
            }
        }

        private static void LockGadgetFocusChange(bool _focus)
        {
            //Applications loses focus?
            if(!_focus)
            {
                UnlockGadget();
            }
        }

        /// <summary>
        /// Runs after each input pass while a candidate or lock exists. Once the recorded hotkey is
        /// released, it unlocks the gadget, or for a candidate that never locked it just detaches
        /// itself.
        /// </summary>
        private static void LockedGadget_PostInput()
        {
            //Laptop mode, but key released?
            if(Enabled && !Hotkey.IsPressed(m_lockAction))
            {
                //Unlock gadget if there is a lock
                if (HasLockedGadget)
                {
                    UnlockGadget();
                }
                else
                {
                    WindowManager.OnPostInput.Remove(LockedGadget_PostInput);
                }
            }
        }


        /// <summary>
        /// Recounts the mice on a device change. Only when the count differs does it set the
        /// toggle: on for a laptop with at most one mouse, off otherwise.
        /// </summary>
        private static void MainDesktopOnDeviceChanged(object _sender, EventArgs _deviceEventArgs)
        {
            byte lastDevice = m_mouseDeviceCount;
            //Track the amount of mouse devices connected
            m_mouseDeviceCount = (byte)global::Core.CoreOS.Graphics.MouseCursor.ConnectedMouseDeviceCount();

            //Don't update on same amount
            if (lastDevice == m_mouseDeviceCount)
            {
                return;
            }

            bool hasChanged = Enabled;
            //Check states
            ToggleOnOff(Laptop.IsRunningOnLaptop && m_mouseDeviceCount <= 1);
            //Callback if state has changed
            if(Enabled != hasChanged) OnStateChange.Throw(Enabled);
        }

        /// <summary>
        /// Stores the toggle and raises OnStateChange with the new Enabled value only if the
        /// effective state changed; with permission off, the toggle still records the request for
        /// when permission arrives.
        /// </summary>
        public static void ToggleOnOff(bool _state)
        {
            bool thisState = Enabled;
            m_toggle = _state;
            if(Enabled != thisState)
            {
                OnStateChange.Throw(Enabled);
            }
        }
    }
}
