/*
 * Wraps native GTK 3, GDK, GDK-Pixbuf and GLib calls behind P/Invoke, and runs one background pump
 * thread that drives the GTK main loop. Initialize calls gtk_init and then starts the pump. Each
 * pass of the pump handles all pending GTK events, then runs the callbacks queued by
 * InvokeOnGtkThread in the order they were queued, then sleeps for a millisecond. Shutdown only
 * clears the running flag, so the loop ends after its current pass. The enums carry the numeric
 * values that the native functions expect.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace Core.CoreOS.System;

public enum eGtkWindowPosition
{
    GTK_WIN_POS_NONE,
    GTK_WIN_POS_CENTER,
    GTK_WIN_POS_MOUSE,
    GTK_WIN_POS_CENTER_ALWAYS,
    GTK_WIN_POS_CENTER_ON_PARENT
}

/// <summary>
/// Values are GTK's own negative response ids, so a RunDialog result can be cast straight to this
/// enum; positive ids passed as okValue or cancelValue come back unchanged.
/// </summary>
public enum eGtkResponse
{
    GTK_RESPONSE_NONE = -1,
    GTK_RESPONSE_REJECT = -2,
    GTK_RESPONSE_ACCEPT = -3,
    GTK_RESPONSE_DELETE_EVENT = -4,
    GTK_RESPONSE_OK = -5,
    GTK_RESPONSE_CANCEL = -6,
    GTK_RESPONSE_CLOSE = -7,
    GTK_RESPONSE_YES = -8,
    GTK_RESPONSE_NO = -9,
    GTK_RESPONSE_APPLY = -10,
    GTK_RESPONSE_HELP = -11
}

public enum eGtkFileChooserAction
{
    GTK_FILE_CHOOSER_ACTION_OPEN,
    GTK_FILE_CHOOSER_ACTION_SAVE,
    GTK_FILE_CHOOSER_ACTION_SELECT_FOLDER,
    GTK_FILE_CHOOSER_ACTION_CREATE_FOLDER
}

public enum eGtkColorspace
{
    RGB
}

public static class Gtk
{
    private const string Lib = "libgtk-3.so.0";

    /// <summary>
    /// Evaluated during type initialization, which can happen before Initialize has run gtk_init.
    /// </summary>
    public static readonly IntPtr GTK_SELECTION_CLIPBOARD = AtomIntern("CLIPBOARD", true);

    private static Thread? gtkMainThread;
    private static bool gtkMainRunning;

    /// <summary>
    /// Guarded by padLock; written by any thread and emptied by the pump thread during each pass.
    /// </summary>
    private static readonly List<Action> pendingCallbacks = new();
    private static readonly object padLock = new();

    /// <summary>
    /// False while no pump thread has been created, since the current thread is then compared with
    /// null.
    /// </summary>
    public static bool IsGtkThread => Thread.CurrentThread == gtkMainThread;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void GtkClipboardTextReceivedFunc(IntPtr clipboard, string text, IntPtr data);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void GtkClipboardImageReceivedFunc(IntPtr clipboard, IntPtr pixbuf, IntPtr data);

    [DllImport(Lib, EntryPoint = "gtk_init")]
    private static extern void Init(IntPtr argc, IntPtr argv);

    /// <summary>
    /// gtk_init accepts null argc and argv, so no command-line options reach GTK; it runs on the
    /// calling thread, while the event loop then runs on the pump thread.
    /// </summary>
    public static void Initialize()
    {
        Init(IntPtr.Zero, IntPtr.Zero);
        EnsureGtkThread();
    }

    /// <summary>
    /// Does not wait for the pump to stop; callbacks still queued stay in pendingCallbacks and run
    /// once a later Initialize starts a new pump.
    /// </summary>
    public static void Shutdown()
    {
        if (gtkMainThread is { IsAlive: true }) gtkMainRunning = false;
    }

    [DllImport(Lib, EntryPoint = "gtk_window_set_keep_above")]
    public static extern void WindowSetKeepAbove(IntPtr window, int setting);

    [DllImport(Lib, EntryPoint = "gtk_window_set_position")]
    public static extern void WindowSetPosition(IntPtr window, eGtkWindowPosition setting);

    [DllImport(Lib, EntryPoint = "gtk_widget_grab_focus")]
    public static extern void WidgetGrabFocus(IntPtr widget);

    [DllImport(Lib, EntryPoint = "gtk_widget_show_all")]
    public static extern void WidgetShowAll(IntPtr window);

    [DllImport(Lib, EntryPoint = "gtk_events_pending")]
    public static extern bool EventsPending();

    [DllImport(Lib, EntryPoint = "gtk_main_iteration")]
    public static extern bool DoIteration();

    [DllImport(Lib, EntryPoint = "gtk_window_present")]
    public static extern void WindowPresent(IntPtr window);

    [DllImport(Lib, EntryPoint = "gtk_show_uri")]
    internal static extern bool ShowUri(IntPtr _gdkScreen, [MarshalAs(UnmanagedType.LPStr)] string uri,
        uint timestamp, ref IntPtr error);

    /// <summary>
    /// Binds the variadic gtk_file_chooser_dialog_new with exactly two buttons; finalEntry fills
    /// the NULL that ends the button list, and cancelValue and okValue are what RunDialog returns
    /// for each button.
    /// </summary>
    [DllImport(Lib, EntryPoint = "gtk_file_chooser_dialog_new")]
    internal static extern IntPtr FileChooserDialog([MarshalAs(UnmanagedType.LPStr)] string procName,
        IntPtr parentWindow, eGtkFileChooserAction action, [MarshalAs(UnmanagedType.LPStr)] string cancelButtonName,
        int cancelValue, [MarshalAs(UnmanagedType.LPStr)] string okButtonName, int okValue, IntPtr finalEntry);

    /// <summary>
    /// Binds gtk_dialog_new_with_buttons, which builds a plain dialog with no file chooser; flags
    /// is a GtkDialogFlags bit set.
    /// </summary>
    [DllImport(Lib, EntryPoint = "gtk_dialog_new_with_buttons")]
    internal static extern IntPtr FileChooserDialogWithButtons([MarshalAs(UnmanagedType.LPStr)] string title,
        IntPtr parentWindow, int flags,
        [MarshalAs(UnmanagedType.LPStr)] string cancelButtonName, int cancelValue,
        [MarshalAs(UnmanagedType.LPStr)] string okButtonName, int okValue, IntPtr finalEntry);

    [DllImport(Lib, EntryPoint = "gtk_file_chooser_set_select_multiple")]
    internal static extern IntPtr FileChooserSelectMultiple(IntPtr dialogPtr, [MarshalAs(UnmanagedType.Bool)] bool selectMultiple);

    [DllImport(Lib, EntryPoint = "gtk_file_chooser_set_current_folder")]
    internal static extern bool SetCurrentFolder(IntPtr dialogPtr,
        [MarshalAs(UnmanagedType.LPStr)] string folder);

    [DllImport(Lib, EntryPoint = "gtk_file_chooser_set_filename")]
    internal static extern bool SetFileName(IntPtr dialogPtr,
        [MarshalAs(UnmanagedType.LPStr)] string filename);

    [DllImport(Lib, EntryPoint = "gtk_file_chooser_set_current_name")]
    internal static extern void SetCurrentName(IntPtr dialogPtr,
        [MarshalAs(UnmanagedType.LPStr)] string filename);

    [DllImport(Lib, EntryPoint = "gtk_file_chooser_set_do_overwrite_confirmation")]
    internal static extern void DoOverwriteConfirmation(IntPtr dialogPtr, [MarshalAs(UnmanagedType.Bool)] bool overwrite);

    [DllImport(Lib, EntryPoint = "gtk_file_filter_new")]
    internal static extern IntPtr NewFileFilter();

    [DllImport(Lib, EntryPoint = "gtk_file_filter_set_name")]
    internal static extern void SetFileFilterName(IntPtr filter,
        [MarshalAs(UnmanagedType.LPStr)] string filterName);

    [DllImport(Lib, EntryPoint = "gtk_file_filter_add_pattern")]
    internal static extern void AddFileFilterPattern(IntPtr filter,
        [MarshalAs(UnmanagedType.LPStr)] string filterName);

    [DllImport(Lib, EntryPoint = "gtk_file_filter_get_name")]
    internal static extern IntPtr GetFileFilterName(IntPtr filter);

    [DllImport(Lib, EntryPoint = "gtk_file_chooser_add_filter")]
    internal static extern void AddFileFilter(IntPtr dialogPtr, IntPtr filter);

    [DllImport(Lib, EntryPoint = "gtk_file_chooser_get_filter")]
    internal static extern IntPtr GetFileChooserFilter(IntPtr chooser);

    /// <summary>
    /// Blocks in a nested GTK main loop until the dialog answers, then returns the response id,
    /// such as okValue, or GTK_RESPONSE_DELETE_EVENT when the window is closed.
    /// </summary>
    [DllImport(Lib, EntryPoint = "gtk_dialog_run")]
    internal static extern int RunDialog(IntPtr dialogPtr);

    /// <summary>
    /// The returned string is newly allocated and belongs to the caller, who releases it with Free.
    /// </summary>
    [DllImport(Lib, EntryPoint = "gtk_file_chooser_get_filename")]
    internal static extern IntPtr FileChooserGetFileName(IntPtr dialogPtr);

    /// <summary>
    /// Returns a GSList of newly allocated file names, walked with SListLength and SListGetElement;
    /// each name is released with Free.
    /// </summary>
    [DllImport(Lib, EntryPoint = "gtk_file_chooser_get_filenames")]
    internal static extern IntPtr FileChooserGetFileNames(IntPtr dialogPtr);

    [DllImport(Lib, EntryPoint = "gtk_widget_hide")]
    internal static extern void HideWidget(IntPtr widgetPtr);

    [DllImport(Lib, EntryPoint = "gtk_widget_destroy")]
    internal static extern void DestroyWidget(IntPtr widgetPtr);

    [DllImport(Lib, EntryPoint = "gdk_screen_get_default")]
    public static extern IntPtr ScreenGetDefault();

    [DllImport(Lib, EntryPoint = "gtk_clipboard_get")]
    public static extern IntPtr ClipboardGet(IntPtr selection);

    [DllImport(Lib, EntryPoint = "gtk_clipboard_request_text")]
    public static extern void ClipboardRequestText(IntPtr clipboard, GtkClipboardTextReceivedFunc callback,
        IntPtr userData);

    [DllImport(Lib, EntryPoint = "gtk_clipboard_request_image")]
    public static extern void ClipboardRequestImage(IntPtr clipboard, GtkClipboardImageReceivedFunc callback,
        IntPtr userData);

    /// <summary>
    /// Runs a nested main loop until the text arrives and returns a newly allocated UTF-8 string,
    /// or zero when the clipboard holds no text; release it with Free.
    /// </summary>
    [DllImport(Lib, EntryPoint = "gtk_clipboard_wait_for_text")]
    public static extern IntPtr ClipboardWaitForText(IntPtr clipboard);

    /// <summary>
    /// A length of -1 makes GTK measure the text up to its terminating NUL.
    /// </summary>
    [DllImport(Lib, EntryPoint = "gtk_clipboard_set_text")]
    public static extern void ClipboardSetText(IntPtr clipboard, string text, int length);

    [DllImport(Lib, EntryPoint = "gtk_clipboard_set_image")]
    public static extern void ClipboardSetImage(IntPtr clipboard, IntPtr pixbuf);

    /// <summary>
    /// Hands the current contents to a clipboard manager so they outlive this process.
    /// </summary>
    [DllImport(Lib, EntryPoint = "gtk_clipboard_store")]
    public static extern void ClipboardStore(IntPtr clipboard);

    /// <summary>
    /// GDK-Pixbuf keeps a pointer to data instead of copying it, so the buffer must stay valid
    /// while the pixbuf lives; rowStride is the byte step between rows, e.g. 400 for a
    /// 100-pixel-wide RGBA image at 8 bits per sample.
    /// </summary>
    [DllImport(Lib, EntryPoint = "gdk_pixbuf_new_from_data")]
    public static extern IntPtr PixbufNewFromData(IntPtr data, eGtkColorspace colorSpace,
        [MarshalAs(UnmanagedType.Bool)] bool hasAlpha, int bitsPerSample, int width, int height, int rowStride,
        IntPtr destroyFn, IntPtr destroyFnData);

    [DllImport(Lib, EntryPoint = "gdk_pixbuf_get_width")]
    public static extern int PixbufGetWidth(IntPtr pixbuf);

    [DllImport(Lib, EntryPoint = "gdk_pixbuf_get_height")]
    public static extern int PixbufGetHeight(IntPtr pixbuf);
    
    [DllImport(Lib, EntryPoint = "gdk_pixbuf_get_byte_length")]
    public static extern long PixbufGetByteLength(IntPtr pixbuf);

    /// <summary>
    /// Points into the pixbuf's own storage, which holds PixbufGetByteLength bytes and is not freed
    /// separately.
    /// </summary>
    [DllImport(Lib, EntryPoint = "gdk_pixbuf_get_pixels")]
    public static extern IntPtr PixbufGetPixels(IntPtr pixbuf);

    [DllImport(Lib, EntryPoint = "gdk_atom_intern")]
    internal static extern IntPtr AtomIntern(string atomName, [MarshalAs(UnmanagedType.Bool)] bool onlyIfExists);

    [DllImport(Lib, EntryPoint = "g_free")]
    internal static extern void Free(IntPtr ptr);

    [DllImport(Lib, EntryPoint = "g_slist_length")]
    internal static extern uint SListLength(IntPtr list);

    /// <summary>
    /// The index is zero-based; an index past the end yields zero.
    /// </summary>
    [DllImport(Lib, EntryPoint = "g_slist_nth_data")]
    internal static extern IntPtr SListGetElement(IntPtr list, uint index);

    /// <summary>
    /// Starts the pump thread unless a live one is already running. If Shutdown has cleared the
    /// flag but the thread is still alive, a call from the pump thread itself sets the flag again
    /// so its loop goes on. A call from any other thread joins the old pump first. For example,
    /// Shutdown followed by Initialize on the main thread waits for the old loop to finish its
    /// pass, then starts a new one.
    /// </summary>
    private static void EnsureGtkThread()
    {
        if (gtkMainThread is { IsAlive: true } && !gtkMainRunning)
        {
            if (IsGtkThread) gtkMainRunning = true;
            else gtkMainThread.Join();
        }
        if (gtkMainThread is not { IsAlive: true })
        {
            // Set before Start so the new loop does not see a cleared flag and exit at once.
            gtkMainRunning = true;
            gtkMainThread = new Thread(() =>
            {
                try
                {
                    while (gtkMainRunning)
                    {
                        while (EventsPending()) DoIteration();

                        // Callbacks run outside padLock, each removed before it runs; a callback
                        // that calls InvokeOnGtkThread from this thread runs inline.
                        int count;
                        // The count is read once, so callbacks queued during this pass wait for
                        // the next one; since only this thread removes items, the list holds at
                        // least count entries throughout the loop.
                        lock (padLock) count = pendingCallbacks.Count;
                        for (var i = 0; i < count; i++)
                        {
                            Action call;
                            lock (padLock)
                            {
                                call = pendingCallbacks[0];
                                pendingCallbacks.RemoveAt(0);
                            }
                            call.Invoke();
                        }

                        // Yields the CPU between passes so the idle loop does not spin.
                        Thread.Sleep(1);
                    }
                }
                catch (Exception e)
                {
                    // Any exception from GTK or a callback ends the loop and the thread;
                    // gtkMainRunning stays true, and the next Initialize finds the thread dead and
                    // starts a new one.
                    Console.WriteLine("GTK Thread Exception: {0}", e.Message);
                }
            });
            gtkMainThread.Start();
        }
    }

    /// <summary>
    /// Does not wait for the callback or report its result; if no pump has been started, the
    /// callback waits in the queue until Initialize starts one.
    /// </summary>
    public static void InvokeOnGtkThread(Action callback)
    {
        if (callback is null) throw new ArgumentNullException(nameof(callback));

        if (IsGtkThread) callback();
        else lock (padLock) pendingCallbacks.Add(callback);
    }
}
