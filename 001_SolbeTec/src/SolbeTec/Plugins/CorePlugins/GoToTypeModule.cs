/*
 * Shows a Go To search window and fills a list box below it with results from every driver
 * registered with GoToManager. A static window reference makes a second Initialise close the open
 * window instead of opening another. Typing only records the query and restarts a stopwatch;
 * OnProcessEvent, hooked to post-input, runs the search once 200 ms have passed since the last
 * change. Results are sorted by similarity score, then category, then name, and capped at the
 * preferred item count. Choosing a result hands it back to its driver and closes the window.
 * Closing deactivates the module and, if the window was resized, keeps its position for the next
 * opening.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Core.DataStructures.Events;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.GoTo;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Utils;

namespace SolbeTec.Plugins.CorePlugins;


internal class GoToTypeModule : IModule, IDisposable
{
    private ModulePackage m_ide;
    private ListBox m_listbox;
    private TextBox m_textbox;
    private float m_originalListboxHeight;
    private float m_originalListboxMaxHeight;
    private bool m_resized;
    private Stopwatch m_searchTimer;
    private bool m_bQueryChanged;
    private GUIBase m_mouseOverGadget;

    /// <summary>
    /// Substituted when a driver's FindResults returns null, so the loop has something to
    /// enumerate.
    /// </summary>
    private static readonly IEnumerable<GoToResult> m_emptyEnumerable =
        Enumerable.Empty<GoToResult>();

    /// <summary>
    /// Static buffer reused by every search. It collects all drivers' results and is cleared at the
    /// end of BeginSearch.
    /// </summary>
    private static readonly List<GoToResult> m_searchResults  = new(64);
    /// <summary>
    /// Debounce delay in milliseconds between the last query change and the search.
    /// </summary>
    private static          float            ms_searchDelay   = 200f;
    /// <summary>
    /// Parallel to the list items: entry i is the result behind item i, which is how the selection
    /// handler finds it.
    /// </summary>
    private                 List<GoToResult> m_listBoxResults = null;
    /// <summary>
    /// Static, so it survives between openings; it is written only when the window was resized.
    /// </summary>
    private static          point            m_lastLocation   = null;

    public ModulePackage Package => m_ide;

    /// <summary>
    /// Static across instances: non-null means some instance's window is currently open.
    /// </summary>
    private static Window m_window;

    public void Initialise(ModulePackage _ide)
    {
        // A second invocation while a window is open acts as a toggle and closes it.
        if (m_window != null)
        {
            m_window?.Close(GUI.Gadgets.eWindowCloseReason.User);
            PluginManager.DeactivateModule(GetType(), this);
            return;
        }
        m_window = _ide.WindowManager.CreateLayout("GoToType_Window")[0] as Window;
        if (m_window == null)
        {
            YYDebug.MissingLayout("GoToType_Window");
            PluginManager.DeactivateModule(GetType(), this);
            return;
        }

        TextBox tb = m_window.FindGadget<TextBox>("textbox");
        if (tb == null)
        {
            YYDebug.MissingLayout("GoToType_Window");
            PluginManager.DeactivateModule(GetType(), this);
            return;
        }

        m_textbox                 = tb;
        // Held true while the window is open and set back to false in OnClose.
        LaptopCompatibility.DisableInputHook = true;

        tb.OnTextChanged += SearchQueryChanged;
        tb.OnKeyDown     += SearchBox_SelectOnEnter;

        m_window.OnCloseBegin   += OnClose;
        m_window.OnResize       += OnWindowResize;
        // Pressing Down on the title bar or client panel moves focus into the list.
        m_window.WindowTitleBar.OnKeyDown += NavigateToListBox;
        m_window.ClientPanel.OnKeyDown    += NavigateToListBox;

        if (m_lastLocation == null)
        {
            //position it in the middle of the screen
            m_window.Left = new GUIAlignmentInput(
                (DesktopManager.CurrentDesktopWidth - m_window.Width.value) * .5f,
                alignMode: eGUIAlignmentMode.Relative
            );
            m_window.Top = new GUIAlignmentInput(
                (DesktopManager.CurrentDesktopHeight - m_window.Height.value) * .25f,
                alignMode: eGUIAlignmentMode.Relative
            );
        }
        else
        {
            m_window.Left = new GUIAlignmentInput(m_lastLocation.x, alignMode: eGUIAlignmentMode.Relative);
            m_window.Top = new GUIAlignmentInput(m_lastLocation.y, alignMode: eGUIAlignmentMode.Relative);
        }
        _ide.WindowManager.AddWindow(m_window);
        _ide.WindowManager.SetFocus(tb, true);

        // Must be set before BeginSearch, because CreateListBox calls m_ide.WindowManager.
        m_ide = _ide;
        // The empty query fills the list before anything is typed.
        BeginSearch(string.Empty);
        // Runs after BeginSearch has created the list box, since it needs the list box's screen
        // position.
        UpdateListBoxMaxHeight();

        // Drives the debounce, focus-loss and Cancel checks on every input pass; Dispose
        // unsubscribes it.
        GUI.WindowManager.OnPostInput += OnProcessEvent;

        m_searchTimer = new Stopwatch();
        m_searchTimer.Start();
    }


    [Function("run_goto_perf_tests", "", "runs go to performance test")]
    [InputDefault("CTRL+P", "", IsUnlisted = true)]
    public void PerformanceTest()
    {
        StudioConsole.WriteLine($"Performance testing Go To... 1000x4 iterations");
        StudioConsole.WriteLine($"Queries: string.Empty, obj play, spr ene, hello world");
        StudioConsole.WriteLine(
            $"Current memory usage: {GC.GetTotalMemory(forceFullCollection: true) / 1024}kb");

        // Runs in pre-process because window closing is deferred. Four queries times 1000
        // iterations make 4000 searches, hence the division by 4000.
        void WindowManager_InternalPreProcess(TimeSpan _frame)
        {
            //need to do this test in the pre process since the closing of the window is deferred
            GUI.WindowManager.OnPreProcess.RemoveThis();
            double totalElapsedTime = 0;
            for (int i = 0; i < 1000; i++)
            {
                totalElapsedTime += BeginSearch(string.Empty);
                totalElapsedTime += BeginSearch("obj play");
                totalElapsedTime += BeginSearch("spr ene");
                totalElapsedTime += BeginSearch("hello world");
            }
            StudioConsole.WriteLine(
                $"Test took {totalElapsedTime}ms. Average search time is {totalElapsedTime / 4000}ms.");
            StudioConsole.WriteLine(
                $"Current memory usage: {GC.GetTotalMemory(forceFullCollection: false) / 1024}kb." +
                $" After GC: {GC.GetTotalMemory(forceFullCollection: true) / 1024}kb.");
        }

        GUI.WindowManager.OnPreProcess += WindowManager_InternalPreProcess;
    }

    private bool NavigateToListBox(Core.CoreOS.Input.Key _key, uint _scancode, Core.CoreOS.Input.KeyModifiers _modifiers,
        bool _repeat)
    {
        // Only Down is handled, and only when the list has items; otherwise the key passes on.
        if (_key != Core.CoreOS.Input.Key.Down || m_listbox == null || m_listbox.ItemCount == 0)
            return false;

        m_ide.WindowManager.MoveFlowTo(m_listbox.Items[0]);
        return true;
    }

    /// <summary>
    /// Returns the milliseconds spent in drivers plus in filling the list, which PerformanceTest
    /// sums. It returns 0 when the list box cannot be set up.
    /// </summary>
    private double BeginSearch(string _query)
    {
        if (!SetupSearch())
            return 0f;

        Stopwatch frameTime   = new();
        double    totalTimer = 0f;

        foreach (IGoToDriver driver in GoToManager.GetDrivers())
        {
            frameTime.Start();
            // Each driver is told a new search begins before it is asked for results.
            driver.OnNewSearch();
            IEnumerable<GoToResult> results = driver.FindResults(_query) ?? m_emptyEnumerable;
            foreach (GoToResult res in results)
            {
                if (res == null)
                    continue;
                m_searchResults.Add(res);
            }

            frameTime.Stop();

            totalTimer += frameTime.Elapsed.TotalMilliseconds;
            double frameMs = frameTime.Elapsed.TotalMilliseconds;

            frameTime.Reset();
        }

        // The ordering is lazy over m_searchResults, so that buffer must be cleared only after
        // AddSearchResults has enumerated it.
        IOrderedEnumerable<GoToResult> sortedResults = m_searchResults.OrderByDescending(_res => _res.SimilarityScore)
            .ThenBy(_res => _res.Category)
            .ThenBy(_res => _res.Name);

        ResetSearchResults();
        frameTime.Start();
        AddSearchResults(sortedResults, true);
        frameTime.Stop();

        totalTimer += frameTime.Elapsed.TotalMilliseconds;
        m_searchResults.Clear();

        return totalTimer;
    }

    private bool SetupSearch()
    {
        // The list box is created on the first search only, then reused.
        if (m_listbox == null)
        {
            GUIBase addGadget = CreateListBox();
            if (addGadget == null)
            {
                YYDebug.MissingLayout("GoToType_Window");
                Close();
                return false;
            }

            m_window.AddGadget(addGadget);
            // Placed at the window's height so it hangs directly below the window, with the same
            // width.
            addGadget.Top     = new GUIAlignmentInput(m_window.Height);
            addGadget.Width   = new GUIAlignmentInput(m_window.Width);

            // These originals are the floor and ceiling for later height changes.
            m_originalListboxHeight    = m_listbox.Height.value;
            m_originalListboxMaxHeight = m_listbox.MaxHeight.value;

            // _index indexes m_listBoxResults, which AddSearchResults fills in the same order as
            // the list items.
            m_listbox.OnGadgetSelected += (_item, _index) => { OnSelectedResult(m_listBoxResults[_index]); };
            m_listbox.OnMouseOverToolTip += ListBox_MouseOver;
            m_listbox.ToolTipShowDelay = 0f;
        }

        if (m_listbox == null)
        {
            YYDebug.MissingLayout("GoToType_Window");
            Close();
            return false;
        }

        return true;
    }

    /// <summary>
    /// Picks the name tooltip when the mouse x lies within the name cell's span, otherwise the
    /// category tooltip for the category cell, otherwise none. The caption is cleared whenever the
    /// hovered item changes.
    /// </summary>
    private void ListBox_MouseOver(float _mousex, float _mousey, eMouseButtons _buttons)
    {
        GUIBase mouseOverGadget = m_listbox.MouseOverGadget;
        string tooltipText = null;
        if (mouseOverGadget != m_mouseOverGadget)
        {
            m_mouseOverGadget     = mouseOverGadget;
            m_listbox.ToolTipCaption = null;
        }

        if (mouseOverGadget?.Tag is IDriverGadget driver)
        {
            int mousex = WindowManager.MouseX;
            if (driver.NameTooltip != null && driver.NameCell != null)
            {
                rect absoluteMouseInputRect = driver.NameCell.AbsoluteMouseInputRect;
                if (mousex >= absoluteMouseInputRect.left &&
                    mousex <= absoluteMouseInputRect.right)
                    tooltipText = driver.NameTooltip;
            }

            if (tooltipText == null && driver.CategoryTooltip != null && driver.CategoryCell != null)
            {
                rect absoluteMouseInputRect = driver.CategoryCell.AbsoluteMouseInputRect;
                if (mousex >= absoluteMouseInputRect.left &&
                    mousex <= absoluteMouseInputRect.right)
                    tooltipText = driver.CategoryTooltip;
            }
        }

        // Assigns only on change.
        if (tooltipText != m_listbox.ToolTipCaption)
            m_listbox.ToolTipCaption = tooltipText;
    }

    private void ResetSearchResults()
    {
        m_listbox.RemoveAllListItems();
        m_listBoxResults = new List<GoToResult>(GoToManager.Preferences.MaxItemCount);
        // Height returns to its original value so the growth in AddSearchResults starts from the
        // base each search.
        m_listbox.Height =
            new GUIAlignmentInput(m_originalListboxHeight, alignMode: eGUIAlignmentMode.Relative);
    }

    private void AddSearchResults(IEnumerable<GoToResult> _sortedResults, bool _indicateNoResults)
    {
        float totalHeight     = 0f;
        bool  hasResultsToAdd = false;

        foreach (GoToResult searchResult in _sortedResults)
        {
            // Set before the cap check, so hitting the cap still counts as having results.
            hasResultsToAdd = true;
            if (m_listbox.ItemCount >= GoToManager.Preferences.MaxItemCount)
                break; //enough items

            GUIBase itemGadget = searchResult.Driver.GetSearchResultGadget(searchResult);
            // Delegates are cleared before adding the driver-made gadget to the list.
            ListBox.ClearItemDelegates(itemGadget);
            m_listbox.AddListItem(itemGadget);
            m_listBoxResults.Add(searchResult);

            // Each item's height plus any top and bottom margins adds to the growth.
            totalHeight += itemGadget.Height.value;
            if (itemGadget.MarginBottom != null)
                totalHeight += itemGadget.MarginBottom.value;
            if (itemGadget.MarginTop != null)
                totalHeight += itemGadget.MarginTop.value;
        }

        // With no results, 10 DPI-scaled pixels of space are added instead.
        if (!hasResultsToAdd & _indicateNoResults)
            totalHeight = 10f * GUILayout.DPIPixelToScreenConversion;

        // The growth is clamped between the original height and the max height. For example,
        // original 40, max 300 and growth 500 give 540, which clamps to 300.
        if (totalHeight > 0f)
            m_listbox.Height = new GUIAlignmentInput(
                (m_listbox.Height.value + totalHeight).Clamp(
                    m_originalListboxHeight, m_listbox.MaxHeight.value),
                alignMode: eGUIAlignmentMode.Relative
            );
    }

    private GUIBase CreateListBox()
    {
        // The layout's root is either the list box itself or holds a child named "listbox". The
        // root is returned so SetupSearch can add it to the window.
        IList<IGadget> layout = m_ide.WindowManager.CreateLayout("GoToType_ListBox");
        if (layout == null)
        {
            YYDebug.MissingLayout("GoToType_Window");
            Close();
            return null;
        }

        GUIBase gadget = layout[0] as GUIBase;
        if (gadget == null)
        {
            YYDebug.MissingLayout("GoToType_Window");
            Close();
            return null;
        }

        ListBox result = gadget as ListBox;
        if (result != null)
        {
            m_listbox = result;
        }
        else
        {
            m_listbox = gadget.FindGadget<ListBox>("listbox");
            if (m_listbox == null)
            {
                YYDebug.MissingLayout("GoToType_Window");
                Close();
                return null;
            }
        }

        m_listbox.LeftSelectOnly = true;
        return gadget;
    }

    private bool SearchBox_SelectOnEnter(Core.CoreOS.Input.Key _key, uint _scancode,
        Core.CoreOS.Input.KeyModifiers _modifiers, bool _repeat)
    {
        // Keys other than Enter go to NavigateToListBox, so Down still works from the text box.
        if (_key != Core.CoreOS.Input.Key.Enter)
            return NavigateToListBox(_key, _scancode, _modifiers, _repeat);

        if (m_listbox == null || m_listbox.ItemCount == 0)
            return false;

        // Enter with results selects the first item and closes the window.
        m_listbox.SelectFirstItem(true);
        Close();
        return true;
    }

    private string m_latestquery;
    private void SearchQueryChanged(string _query)
    {
        // Ignores text events arriving after the window has closed.
        if (m_window == null || m_window.Closing || m_window.Destroyed)
            return; // we have already closed - stop here

        m_latestquery = _query;
        m_bQueryChanged = true;
        m_searchTimer.Restart();
    }

    private void OnProcessEvent()
    {
        // Searches only after 200 ms without a change. For example, quickly typing "spr" gives one
        // search, 200 ms after the "r".
        if (m_bQueryChanged && m_searchTimer.ElapsedMilliseconds > ms_searchDelay)
        {
            m_bQueryChanged = false;
            BeginSearch(m_latestquery);
            m_searchTimer.Restart();
        }

        if (!m_window.HasFocus)
        {
            GUIBase active = m_ide.WindowManager.ActiveWindow;
            // Losing focus closes the window, unless focus went to the text box's context menu.
            if (active == null || (active != m_textbox.ContextMenu && active != m_window))
            {
                Close();
            }
        }

        if (KeyboardShortcutManager.IsComboPressed(KeyboardShortcutManager.GetShortcut("Cancel")))
        {
            m_window.Close(GUI.Gadgets.eWindowCloseReason.User);
            PluginManager.DeactivateModule(GetType(), this);
        }
    }

    private void OnSelectedResult(GoToResult _searchResult)
    {
        // The driver acts on the chosen result before the window closes.
        _searchResult.Driver.UserSelectedResult(_searchResult);
        Close();
    }

    private void OnWindowResize(GUIAlignmentInput[] _anchors, GUIAlignmentInput _width, GUIAlignmentInput _height)
    {
        // Marks that the current position should be remembered on close.
        m_resized = true;
        UpdateListBoxMaxHeight();
    }

    [Function("close_gototype", "", "Close the Go To Type window.")]
    [InputDefault("Escape", "Cancel")]
    public void Close()
    {
        m_window?.Close(GUI.Gadgets.eWindowCloseReason.User);
    }

    private void OnClose()
    {
        // Called from the window's OnCloseBegin. A null m_window means closing was already
        // handled.
        if (m_window == null)
            return;

        m_listbox.RemoveAllListItems(false);
        LaptopCompatibility.DisableInputHook = false;

        if (m_resized)
        {
            m_lastLocation = new point(m_window.Left.value, m_window.Top.value);
        }
        // Clearing the static reference lets the next Initialise open a new window instead of
        // toggling.
        m_window = null;
        PluginManager.DeactivateModule(GetType(), this);
    }

    private void UpdateListBoxMaxHeight()
    {
        if (m_listbox == null)
            return;

        // The max height is the smaller of the layout's original and the space from the list top
        // to the desktop bottom, less 24. For example, desktop 1080 and top 700 give 356, which is
        // below an original of 500.
        m_listbox.MaxHeight =
            new GUIAlignmentInput(
                Math.Min(m_originalListboxMaxHeight,
                    DesktopManager.CurrentDesktopHeight - m_listbox.AbsoluteContentRect.top - 24f),
                alignMode: eGUIAlignmentMode.Relative
            );
    }

    #region IDisposable

    private bool disposed;

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!disposed)
        {
            if (disposing)
            {
                // Unhooks the per-input handler added in Initialise.
                GUI.WindowManager.OnPostInput -= OnProcessEvent;

                if (m_searchTimer != null)
                {
                    m_searchTimer.Stop();
                    m_searchTimer = null;
                }
            }

            disposed = true;
        }
    }

    ~GoToTypeModule()
    {
        Dispose(false);
    }

    #endregion
}
