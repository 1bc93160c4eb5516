/*
 * Keeps a static registry of desktop windows addressed by integer ids from a yyStackAlloc, along
 * with a depth list whose last entry is the topmost, the primary desktop id and the Current
 * desktop. Initialise must run first: it creates the store, resets all state and forwards
 * SystemPlatform window-move events to OnWindowMoved. Add registers each new window on top of the
 * depth list, and focus changes or BringToFront move an id back to the end. FindContainingDesktop
 * uses that order for hit testing. Mouse packets are queued under a lock and handed out through
 * ProcessMouseEvents.
 */
using System;
using System.Collections.Generic;
using FNA3D;

using SDL2;

using Core.CoreOS.Graphics;
using Core.CoreOS.System;
using System.Linq;
using Platform = Core.CoreOS.System.Platform;

using Utilities.Math;

using SolbeTec.Core.Utils;

namespace SolbeTec.Graphics;

public static class DesktopManager
{
    /// <summary>
    /// Indexed by desktop id; the ids returned by alloc are the ones stored in the depth list and
    /// the primary id.
    /// </summary>
    private static yyStackAlloc< Desktop > Desktops;

    /// <summary>
    /// Set by Add for the first desktop and by set. The Current* properties read it without a null
    /// check, while MouseX, Width and the other guarded properties fall back to 0.
    /// </summary>
    public static Desktop Current;

    private static List<int> m_desktopDepthOrder;   // the order of desktops by depth, the last index being the topmost

    /// <summary>
    /// The largest back buffer width and height used at the last reset; both start at 0, so the
    /// first ValidateBackBuffer call resets unless all windows report zero size.
    /// </summary>
    private static int lastMaxWidth;
    private static int lastMaxHeight;

    public static int CurrentDesktopWidth => Current.Width;

    public static int CurrentDesktopHeight => Current.Height;

    public static int CurrentDisplayWidth => Current.DisplayWidth;
    public static int CurrentDisplayHeight => Current.DisplayHeight;

    public static int CurrentMaxTextureSize => 16384;


    public static Dpi CurrentDpiX => Current.DpiX;
    public static int CurrentNativeDpiX => Current.NativeDpiX;

    public static bool Exists(int _id)
    {
        return DesktopManager.Get(_id) != null;
    }

    public static void Close(int _id)
    {
        DesktopManager.Get(_id).Close();
    }

    /// <summary>
    /// Transform a global screen coordinate to the given local window coordinate space.
    /// </summary>
    /// <param name="_id">The desktop id to transform into.</param>
    /// <param name="_point">The global screen coordinate to transform.</param>
    public static ipoint PointToClient(int _id, ipoint _point)
    {
        Desktop desk = DesktopManager.Get(_id);

        if (desk != null)
        {
            return desk.PointToClient(_point);
        }

        // With no matching desktop, _point is not transformed; the Current desktop's own mouse
        // position is returned instead, or (0,0) when there is no Current.
        return new ipoint(DesktopManager.MouseX, DesktopManager.MouseY);
    }

    public static int MouseX => DesktopManager.Current == null ? 0 : DesktopManager.Current.MouseX;
    public static int MouseY => DesktopManager.Current == null ? 0 : DesktopManager.Current.MouseY;
    public static int PreviousMouseX => DesktopManager.Current == null ? 0 : DesktopManager.Current.PreviousMouseX;
    public static int PreviousMouseY => DesktopManager.Current == null ? 0 : DesktopManager.Current.PreviousMouseY;

    public static int Width => DesktopManager.Current == null ? 0 : DesktopManager.Current.Width;
    public static int Height => DesktopManager.Current == null ? 0 : DesktopManager.Current.Height;

    public delegate void WindowMovedDelegate(int _window, int _x, int _y);
    /// <summary>
    /// Raised both by the SystemPlatform subscription made in Initialise and by OnDesktopMoved.
    /// </summary>
    public static WeakEventStruct<WindowMovedDelegate> OnWindowMoved = new WeakEventStruct<WindowMovedDelegate>();
    public delegate void WindowResizedDelegate(int window, int x, int y);
    public static WeakEventStruct<WindowResizedDelegate> OnWindowResized = new();

    public static eMouseButtons MouseButtons {get; set;}
    /// <summary>
    /// Every access in this class locks the list itself.
    /// </summary>
    static private List< MouseEventPacket > m_mouseEvents = new List<MouseEventPacket>();
    public static bool HasMouseEvents
    {
        get
        {
            lock (m_mouseEvents)
            {
                return m_mouseEvents.Count > 0;
            }
        }
    }

    /// <summary>
    /// -1 when no desktop is registered.
    /// </summary>
    public static int TopDesktop => m_desktopDepthOrder.Count <= 0 ? -1 : m_desktopDepthOrder[m_desktopDepthOrder.Count - 1];

    /// <summary>
    /// -1 until the first Add; Get treats an id of -1 as this desktop.
    /// </summary>
    public static int PrimaryDesktop { get; private set; }

    public static IReadOnlyList<int> DesktopDepthOrder => m_desktopDepthOrder;

    static private ipoint m_screenMouse = new ipoint();
    internal static void SetMouseScreenPos(int _screenPosX, int _screenPosY)
    {
        m_screenMouse.x = _screenPosX;
        m_screenMouse.y = _screenPosY;
    }

    public static int ScreenMouseX => m_screenMouse.x;

    public static int ScreenMouseY => m_screenMouse.y;

    public static ipoint ScreenMouse => m_screenMouse;

    public static int Length => Desktops.Length;

    /// <summary>
    /// Must run before Add, Get lookups or ValidateBackBuffer.
    /// </summary>
    public static void Initialise()
    {
        PrimaryDesktop = -1;
        Desktops = new yyStackAlloc<Desktop>(20);
        Current = null;
        m_desktopDepthOrder = new();

        // Subscribe to SDL Window Events from SystemPlatform.
        SystemPlatform.OnWindowMoved += (_window, _x, _y) =>
        {
            OnWindowMoved.Throw(_window, _x, _y);
        };

        MouseButtons = eMouseButtons.None;
    }

    /// <summary>
    /// Before Initialise, Desktops is null and the null-conditional index returns null instead of
    /// throwing.
    /// </summary>
    public static Desktop Get(int _desktop)
    {
        if (_desktop == -1)
        {
            _desktop = PrimaryDesktop;
        }

        return Desktops?[_desktop];
    }

    /// <summary>
    /// Searches linearly from the highest slot down and returns the first slot equal to _desk, or
    /// -1 if it is not registered.
    /// </summary>
    public static int GetId(Desktop _desk)
    {
        for (int i = Desktops.Length - 1; i >= 0; i--)
        {
            if (Desktops[i] == _desk)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// The first desktop added while PrimaryDesktop is -1 becomes the primary and Current desktop,
    /// and its window details are published to Windowing.
    /// </summary>
    public static int Add(int _x, int _y, int _width, int _height, string _title, WindowState initialState)
    {
        Desktop desktop = new Desktop(_x, _y, _width, _height, _title, initialState);
        desktop.SetMinimumSize(Desktop.Preferences.MinimumWindowWidth, Desktop.Preferences.MinimumWindowHeight);

        var newId = Desktops.alloc(desktop);

        // New desktops start at the top of the depth order.
        m_desktopDepthOrder.Add(newId);

        if (PrimaryDesktop < 0)
        {
            PrimaryDesktop = newId;
            Windowing.PrimaryWindowDetails = desktop.WindowDetails;
            Current = desktop;
        }

        return newId;
    }

    // Currently only used for multi-window mode
    public static void ValidateBackBuffer(bool force = false)
    {
        // If we are explicitly using vulkan, we don't need to do this
        if (SystemPlatform.ForceRenderer == "Vulkan"
            && Platform.OSType == OSType.Windows)
        {
            return;
        }

        // If we are explicitly using OpenGL, we don't need to do this
        if (SystemPlatform.ForceRenderer == "OpenGL")
        {
            return;
        }

        // Get window dimensions for all desktops
        var dimensions = DesktopDepthOrder
            .Select(desktopIndex => Get(desktopIndex))
            .Select(desktop => desktop.WindowDetails.Window)
            .Select(x =>
            {
                SDL.SDL_GetWindowSize(x, out int w, out int h);
                return (w, h);
            });

        // Take maximum dimensions
        var maxWidth = dimensions.Max(dim => dim.Item1);
        // Width and height are maximised independently; windows of 800x600 and 640x900 give
        // 800x900.
        var maxHeight = dimensions.Max(dim => dim.Item2);

        if (ShouldSkipValidation(force, maxWidth, maxHeight))
        {
            return;
        }

        lastMaxWidth = maxWidth;
        lastMaxHeight = maxHeight;

        // Reset the backbuffer of the primary renderer
        var renderer = Get(DesktopDepthOrder[0]).WindowDetails.Renderer;
        FNA3D.FNA3D.FNA3D_PresentationParameters pp = new()
        {
            backBufferFormat = SystemPlatform.BackbufferFormat,
            backBufferWidth = maxWidth,
            backBufferHeight = maxHeight,
            deviceWindowHandle = IntPtr.Zero
        };
        FNA3D.FNA3D.FNA3D_ResetBackbuffer(renderer, ref pp);
    }

    /// <summary>
    /// Skips the reset unless it is forced or a dimension has grown. If the last reset was 800x900
    /// and the new maximum is 1024x600, the width grew, so the reset goes ahead at 1024x600 and
    /// that pair is stored as the new last size.
    /// </summary>
    private static bool ShouldSkipValidation(bool force, int maxWidth, int maxHeight)
    {
        if (force)
        {
            return false;
        }

        // Only notify if we've increased in width/height, ignore if we've decreased
        return lastMaxWidth >= maxWidth && lastMaxHeight >= maxHeight;
    }

    /// <summary>
    /// Returns true when no enumerated desktop has focus, including when none exist.
    /// </summary>
    public static bool IsApplicationBackground()
    {
        foreach (Desktop desk in Desktops)
        {
            if (desk.Focused)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Focus events from desktops that are not registered leave the depth order unchanged.
    /// </summary>
    internal static void Desktop_GotFocus(Desktop _desk)
    {
        int id = GetId(_desk);

        if (id != -1)
        {
            ShiftDesktopDepthToTop(id);
        }
    }

    /// <summary>
    /// Converts the Desktop to its id before raising the event; unregistered desktops raise
    /// nothing.
    /// </summary>
    internal static void OnDesktopResize(Desktop desktop, int width, int height)
    {
        int windowId = GetId(desktop);
        if (windowId < 0)
        {
            return;
        }

        OnWindowResized.Throw(windowId, width, height);
    }

    internal static void OnDesktopMoved(Desktop desktop, int x, int y)
    {
        int windowId = GetId(desktop);
        if (windowId < 0)
        {
            return;
        }

        OnWindowMoved.Throw(windowId, x, y);
    }

    internal static void UpdateDesktopMinimumDimensions(int minWidth, int minHeight)
    {
        foreach (Desktop desk in Desktops)
        {
            desk.SetMinimumSize(minWidth, minHeight);
        }
    }

    /// <summary>
    /// Does nothing with fewer than two entries. If the id is missing, Remove does nothing and the
    /// id is still appended.
    /// </summary>
    private static void ShiftDesktopDepthToTop(int deskId)
    {
        if (m_desktopDepthOrder.Count > 1)
        {
            m_desktopDepthOrder.Remove(deskId);
            m_desktopDepthOrder.Add(deskId);
        }
    }

    /// <summary>
    /// Destroys the window, releases its slot and removes it from the depth order; Current and
    /// PrimaryDesktop are not changed here.
    /// </summary>
    public static void free(int _index)
    {
        Desktops[_index].Destroy();
        Desktops.free(_index);
        m_desktopDepthOrder.Remove(_index);
    }

    /// <summary>
    /// Out-of-range ids return null and leave Current unchanged.
    /// </summary>
    public static Desktop set(int _index)
    {
        if (_index < 0 || _index >= Desktops.Length)
        {
            return null;
        }

        Current = Desktops[_index];

        return Current;
    }

    /// <summary>
    /// Out-of-range ids are ignored.
    /// </summary>
    public static void BringToFront(int _index)
    {
        if (_index >= 0 && _index < Desktops.Length)
        {
            Desktops[_index].BringToFront();
            ShiftDesktopDepthToTop(_index);
        }
    }

    /// <summary>
    /// Walks from the topmost desktop down and returns the first one under the point, skipping
    /// _ignoreDeskId. Returns -1 when no desktop contains the point.
    /// </summary>
    public static int FindContainingDesktop(ipoint _screenMouse, int _ignoreDeskId = -1)
    {
        for (int i = m_desktopDepthOrder.Count - 1; i >= 0; i--)
        {
            int desktopIndex = m_desktopDepthOrder[i];
            if (desktopIndex == _ignoreDeskId)
            {
                continue;
            }

            if (IsMouseOverDesktop(_screenMouse, desktopIndex))
            {
                return desktopIndex;
            }
        }

        return -1;
    }

    /// <summary>
    /// Bounds are inclusive on both ends, so on an 800-wide desktop a local x of 800 still counts
    /// as inside.
    /// </summary>
    public static bool IsMouseOverDesktop(ipoint _screenMouse, int _desktopId)
    {
        Desktop desk = Desktops[_desktopId];
        if (desk == null)
        {
            return false;
        }

        ipoint localMouse = desk.PointToClient(_screenMouse);
        return localMouse.x >= 0 && localMouse.x <= desk.Width && localMouse.y >= 0 && localMouse.y <= desk.Height;
    }

    internal static void AddMouseEvent(MouseEventPacket _event)
    {
        lock (m_mouseEvents)
        {
            m_mouseEvents.Add(_event);
        }
    }

    public static void ClearMouseEvents()
    {
        lock (m_mouseEvents)
        {
            m_mouseEvents.Clear();
        }
    }

    /// <summary>
    /// The callback runs while the lock is held, in arrival order. The queue is not emptied, so
    /// ClearMouseEvents is needed afterwards. Because the lock is re-entrant and Count is re-read
    /// on each pass, packets the callback adds on the same thread are processed in the same loop.
    /// </summary>
    public static void ProcessMouseEvents(Action<MouseEventPacket> _process)
    {
        lock (m_mouseEvents)
        {
            for (int i = 0; i < m_mouseEvents.Count; i++)
            {
                MouseEventPacket packet = m_mouseEvents[i];
                _process(packet);
            }
        }
    }

    /// <summary>
    /// Returns quietly if Initialise has not run yet.
    /// </summary>
    public static void UpdatePreviousMousePositions()
    {
        if (Desktops == null)
        {
            return;
        }

        foreach (Desktop desk in Desktops)
        {
            desk.UpdatePreviousMousePositions();
        }
    }

}
