/*
 * Shows a pop-up search window whose text box queries each driver from GoToManager.GetDrivers and
 * lists the sorted results in a list box below it. Initialise works as a toggle: if the shared
 * static window already exists it closes that window and deactivates this instance, otherwise it
 * builds the window from a layout and wires text, key, resize and close callbacks plus a
 * post-input hook. Typing only records the query and restarts a stopwatch, and OnProcessEvent runs
 * the search once ms_searchDelay has passed without further typing. OnProcessEvent also closes the
 * window when focus moves elsewhere. OnClose saves the position, unregisters shortcuts, clears the
 * static window and deactivates the module, while Dispose detaches the post-input hook.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Core.CoreOS.Input;
using CorePlugins.Attributes;
using SolbeTec.GoTo;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Resources;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using System.Linq;

using ListBox = SolbeTec.GUI.Gadgets.ListBox;


namespace SolbeTec.Plugins.MiscPlugins
{
	[global::CorePlugins.Attributes.Module("Go To Type Module", "")]
	class GoToTypeModule : IProvideIDE, IDisposable, IShortcutContext
	{
		#region fields
		/// <summary>
		/// Used in place of a null collection from FindResults, so the result loop always has
		/// something to enumerate.
		/// </summary>
		static readonly IEnumerable<GoToResult> m_emptyEnumerable = Enumerable.Empty<GoToResult>();
		/// <summary>
		/// Static and shared by all instances; BeginSearch fills it and clears it at the end, so
		/// between searches it is empty.
		/// </summary>
		static readonly List<GoToResult> m_searchResults = new List<GoToResult>(64);
		/// <summary>
		/// Matches the list box items index for index, because OnGadgetSelected looks up the chosen
		/// result here by item index; AddSearchResults appends to both together and
		/// ResetSearchResults empties both together.
		/// </summary>
		List<GoToResult> m_listBoxResults;
		/// <summary>
		/// Static so a saved position outlives the instance; OnClose sets it only when the window
		/// was resized.
		/// </summary>
		static point m_lastLocation = null;
		/// <summary>
		/// Static; a non-null value means a window is open, which makes Initialise close it instead
		/// of opening a second one.
		/// </summary>
		static Window m_window = null;
		ModulePackage m_ide;
		ListBox m_listbox;
		TextBox m_textbox;
		/// <summary>
		/// Captured when the list box is first created; ResetSearchResults shrinks back to this
		/// height and AddSearchResults never goes below it.
		/// </summary>
		float m_originalListboxHeight;
		/// <summary>
		/// Upper bound used by UpdateListBoxMaxHeight, which can only lower the limit from here.
		/// </summary>
		float m_originalListboxMaxHeight;
		bool m_resized;
		Stopwatch m_searchTimer = null;
		/// <summary>
		/// Debounce delay that OnProcessEvent compares with m_searchTimer.ElapsedMilliseconds.
		/// </summary>
		static float ms_searchDelay = 200f; // in ms
		bool m_bQueryChanged = false;
		Shortcut[] m_shortcuts;
		/// <summary>
		/// Gadget under the mouse at the last tooltip check; when it changes, the old tooltip is
		/// cleared.
		/// </summary>
		GUIBase m_mouseOverGadget;
		string m_latestquery = null;
		bool disposed;
		#endregion fields

        public ModulePackage Package { get { return m_ide; } }

#region IProvideIDE

        public void Initialise(ModulePackage _ide)
		{
			// close if already opened
			if (m_window != null) 
			{
				// Close the existing window and deactivate this new instance without building
				// anything.
				m_window?.Close();
				PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
                return;
			}

			// read from layouts
			m_window = _ide.WindowManager.CreateLayout("GoToType_Window")[0] as Window;
			if (m_window == null)
			{
				YYDebug.MissingLayout("GoToType_Window", "Initialise", "GoToTypeModule.cs", 57);
				PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
				return;
			}

			// get textbox and set callback
			var textbox = m_window .FindGadget<TextBox>("textbox", true);
			m_textbox = textbox;
			if (textbox == null)
			{
				YYDebug.MissingLayout("GoToType_Window", "Initialise", "GoToTypeModule.cs", 66);
				PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
				return;
			}

			// handle laptops crapware
			LaptopCompatibility.DisableInputHook = true;

			// query callback
			textbox.OnTextChanged.DoEveryTime(SearchQueryChanged);
			// Leaving Enter unconsumed lets it reach the OnKeyDown handler
			// SearchBox_SelectOnEnter.
			textbox.ConsumeEnter = false;
			textbox.OnKeyDown.DoEveryTime(SearchBox_SelectOnEnter);

			// setup IDE window
			m_window .OnCloseBegin.DoEveryTime(OnClose);
			m_window.OnResize.DoEveryTime(OnWindowResize);
			m_window.WindowTitleBar.OnKeyDown.DoEveryTime(NavigateToListBox);
			m_window.ClientPanel.OnKeyDown.DoEveryTime(NavigateToListBox);
			if (m_lastLocation == null)
			{
				// First opening centres horizontally and places the window a quarter of the way
				// down, e.g. desktop height 1080 and window height 400 give top (1080 - 400) *
				// 0.25 = 170.
				m_window.Left = new GUIAlignmentInput((DesktopManager.CurrentDesktopWidth - m_window.Width.value) * 0.5f, eGUIAlignmentMode.Pixel);
				m_window.Top = new GUIAlignmentInput((DesktopManager.CurrentDesktopHeight - m_window.Height.value) * 0.25f, eGUIAlignmentMode.Pixel);
			}
			else
			{
				// Reuses the position OnClose saved.
				m_window.Left = new GUIAlignmentInput(m_lastLocation.x, eGUIAlignmentMode.Pixel);
				m_window.Top = new GUIAlignmentInput(m_lastLocation.y, eGUIAlignmentMode.Pixel);
			}
			_ide.WindowManager.AddWindow(m_window, false, false);
			_ide.WindowManager.SetFocus(textbox, true, false, false);

			//validate and update variables
			m_ide = _ide;
			// An empty query fills the list at once and creates the list box, so
			// UpdateListBoxMaxHeight on the next line has one to size.
			BeginSearch(string.Empty);

			UpdateListBoxMaxHeight();

			// Polled on every input pass until Dispose removes it.
			WindowManager.OnPostInput.DoEveryTime(OnProcessEvent);

			m_searchTimer = new Stopwatch();
			m_searchTimer.Start();

			m_shortcuts = AddShortcuts();
		}

		/// <summary>
		/// Registers the performance-test and cancel shortcuts; AddShortcut returns null when a
		/// hotkey is missing, and those nulls are dropped so the array holds only registered
		/// shortcuts.
		/// </summary>
		Shortcut[] AddShortcuts()
		{
			var newShortcuts = new List<Shortcut>();

			Hotkey hotkey1 = KeyboardShortcutManager.GetHotkeyByName("Go To Performance Test");
			newShortcuts.Add(AddShortcut(hotkey1, PerformanceTest, "Go To Performance Test", true));

			Hotkey hotkey2 = KeyboardShortcutManager.GetHotkeyByName("Cancel");
			newShortcuts.Add(AddShortcut(hotkey2, (Action)Close, "Cancel"));

			newShortcuts.RemoveAll(shortcut => shortcut == null);

			return newShortcuts.ToArray();
		}

		void RemoveShortcuts(Shortcut[] shortcuts)
		{
			if (shortcuts == null)
				return;

			// A failed unregister is logged and the loop carries on with the rest.
			foreach (var shortcut in shortcuts)
			{
			    if (!KeyboardShortcutManager.UnregisterShortcut(shortcut))
			    {
			        Log.WriteLine(eLog.Critical, "Error removing shortcut from GoToTypeModule");
			    }
			}
		}

		[PluginFunction("run_goto_perf_tests", "", "runs go to performance test", "command")]
		public void PerformanceTest()
		{
			StudioConsole.WriteLine("Performance testing Go To... 1000x4 iterations");
			StudioConsole.WriteLine("Queries: string.Empty, obj play, spr ene, hello world");
			StudioConsole.WriteLine("Current memory usage: {0}kb", GC.GetTotalMemory(true) / 1024);
			// Runs once on the next pre-process pass: 1000 iterations of four queries, summing the
			// times BeginSearch returns, so the average divides by 4000. Each search also rebuilds
			// the list box.
			WindowManager.OnPreProcess.DoOnce((_elapsedTime) => 
			{
				double total = 0;

				for (int i = 0; i < 1000; i++)
				{
					total += BeginSearch(string.Empty);
					total += BeginSearch("obj play");
					total += BeginSearch("spr ene");
					total += BeginSearch("hello world");
				}
				StudioConsole.WriteLine("Test took {0}ms. Average search time is {1}ms.", total, total / 4000);
				StudioConsole.WriteLine("Current memory usage: {0}kb. After GC: {1}kb.", GC.GetTotalMemory(false) / 1024, GC.GetTotalMemory(true) / 1024);
			});
		}
#endregion IProvideIDE
		/// <summary>
		/// Handles only Down when the list has items, moving focus to the first item and returning
		/// true; any other key returns false and stays unhandled.
		/// </summary>
		bool NavigateToListBox(Key _key, global::Core.CoreOS.Input.Scancode _scancode, KeyModifiers _modifiers, bool _repeat)
		{
			// down arrow - navigate to list
			if (_key != Key.Down || m_listbox == null || m_listbox.ItemCount == 0)
				return false;
			m_ide.WindowManager.MoveFlowTo(m_listbox.Items[0], true);
			return true;
		}

		/// <summary>
		/// Returns the milliseconds spent inside the drivers plus the list fill, or 0 when the list
		/// box cannot be set up.
		/// </summary>
		double BeginSearch(string _query)
		{
			if (!SetupSearch())
				return 0.0;

			var sw = new Stopwatch();
			double total = 0;
			foreach (var driver in GoToManager.GetDrivers())
            {
				// The stopwatch is started, stopped and reset around each driver, so the driver
				// times add up separately.
				sw.Start();
                driver.OnNewSearch();
                var results = driver.FindResults(_query);
                // A null collection counts as empty, and null entries are skipped.
                var list = results ?? m_emptyEnumerable;
                foreach (var result in list)
                {
                    if (result != null)
                        m_searchResults.Add(result);
                }
				sw.Stop();
				total += sw.Elapsed.TotalMilliseconds;
				sw.Reset();
			}

			// process and sort results before adding to box
			var resultsSorted =
				from result in m_searchResults
				orderby result.SimilarityScore descending, result.Category, result.Name
				select result;

			// add results and reveal list
			ResetSearchResults();
			sw.Start();
			// The sort query is deferred: it is enumerated here, so sorting time falls into this
			// measurement, and m_searchResults may only be cleared afterwards. Order is highest
			// SimilarityScore first, then Category, then Name.
			AddSearchResults(resultsSorted, true);
			sw.Stop();
			total += sw.Elapsed.TotalMilliseconds;

			// cleanup
			m_searchResults.Clear();

			return total;
		}

		bool SetupSearch()
		{
			if (m_listbox == null)
			{
				// The list box is created once; later searches reuse it.
				var listboxgrp = CreateListBox();
				if (listboxgrp == null)
				{
					YYDebug.MissingLayout("GoToType_Window", "SetupSearch", "GoToTypeModule.cs", 276);
					Close();
					return false;
				}

				// resize the window to accomodate listbox
				m_window.AddGadget(listboxgrp, -1); // end of list
				// Puts the group below the window's current content and matches the window width.
				listboxgrp.Top = new GUIAlignmentInput(m_window.Height);
				listboxgrp.Width = new GUIAlignmentInput(m_window.Width);
				m_originalListboxHeight = m_listbox.Height.value;
				m_originalListboxMaxHeight = m_listbox.MaxHeight.value;
				// The index from the list box picks the matching entry in m_listBoxResults.
				m_listbox.OnGadgetSelected.DoEveryTime((_item, _index) => OnSelectedResult(m_listBoxResults[_index]));
				m_listbox.OnMouseOverToolTip.DoEveryTime(ListBox_MouseOver);
				m_listbox.ToolTipShowDelay = 0;
			}

			if (m_listbox == null)
            {
				YYDebug.MissingLayout("GoToType_Window", "SetupSearch", "GoToTypeModule.cs", 295);
				Close();
				return false;
			}

			return true;
		}

        /// <summary>
        /// Chooses a tooltip from the horizontal mouse position, checking the name cell before the
        /// category cell, and only for rows whose Tag is an IDriverGadget; otherwise the caption is
        /// set to null.
        /// </summary>
        void ListBox_MouseOver(float _mousex, float _mousey, eMouseButtons _buttons)
        {
			var gadgetunder = m_listbox.MouseOverGadget;
			string tooltip = null;

			// reset
			if (gadgetunder != m_mouseOverGadget)
            {
				m_mouseOverGadget = gadgetunder;
				m_listbox.ToolTipCaption = null;
			}

			if (gadgetunder?.Tag is IDriverGadget driverrow)
            {
				// in name
				int mousex = SolbeTec.IDE.WindowManager.MouseX;
				if (driverrow.NameTooltip != null && driverrow.NameCell != null)
                {
					var namerect = driverrow.NameCell.AbsoluteMouseInputRect;
					if (mousex >= namerect.left && mousex <= namerect.right)
                    {
						tooltip = driverrow.NameTooltip;
					}
				}

				// in category
				if (tooltip == null && driverrow.CategoryTooltip != null && driverrow.CategoryCell != null)
                {
					var catrect = driverrow.CategoryCell.AbsoluteMouseInputRect;
					if (mousex >= catrect.left && mousex <= catrect.right)
                    {
						tooltip = driverrow.CategoryTooltip;
					}
				}
			}

			if (tooltip != m_listbox.ToolTipCaption)
            {
				m_listbox.ToolTipCaption = tooltip;
            }
		}

		void ResetSearchResults()
		{
			m_listbox.RemoveAllListItems(false);
			// Initial capacity uses the item cap that AddSearchResults enforces.
			m_listBoxResults = new List<GoToResult>(GoToManager.Preferences.MaxItemCount);
			m_listbox.Height = new GUIAlignmentInput(m_originalListboxHeight, eGUIAlignmentMode.Pixel);
		}

        /// <summary>
        /// Adds at most MaxItemCount rows and grows the list by their heights and margins, clamped
        /// between the original height and MaxHeight. For example, an original height of 40 and
        /// five 20-pixel rows with no margins give 140, unless MaxHeight is lower.
        /// </summary>
        void AddSearchResults(IEnumerable<GoToResult> _sortedResults, bool _indicateNoResults)
		{
			// iterate through results and
            // add each gui to the listbox
            float height = 0.0f;
			bool resultfound = false;
			foreach (var result in _sortedResults)
			{
				// Set before the cap check, so results beyond the cap still count as found.
				resultfound = true;
                // list too big
                if (m_listbox.ItemCount >= GoToManager.Preferences.MaxItemCount)
					break;

				var searchResult = result.Driver.GetSearchResultGadget(result);
				ListBox.ClearItemDelegates(searchResult);
				m_listbox .AddListItem(searchResult);
				m_listBoxResults.Add(result);
				height += searchResult.Height.value;
				if (searchResult.MarginBottom != null)
					height += searchResult.MarginBottom.value;
				if (searchResult.MarginTop != null)
					height += searchResult.MarginTop.value;
			}

			// none found
			// minor effort to let the user know
			if (!resultfound && _indicateNoResults)
            {
				// With no results, the list grows by 10 DPI-scaled pixels as a small empty area.
				height = 10 * GUILayout.DPIPixelToScreenConversion;
            }

			// grow the window
			if (height > 0)
				m_listbox.Height = new GUIAlignmentInput(MathHelper.Clamp(m_listbox.Height.value + height, m_originalListboxHeight, m_listbox.MaxHeight.value), eGUIAlignmentMode.Pixel);
		}

		/// <summary>
		/// The layout's first gadget either is the list box or contains one named "listbox".
		/// m_listbox is set as a side effect, and the container is returned so it can be added to
		/// the window.
		/// </summary>
		GUIBase CreateListBox()
		{
			// read from layouts
			var gadgets = m_ide.WindowManager.CreateLayout("GoToType_ListBox");
			if (gadgets == null)
			{
				YYDebug.MissingLayout("GoToType_Window", "CreateListBox", "GoToTypeModule.cs", 383);
				Close();
				return null;
			}
			var group = gadgets[0] as GUIBase;
			// gadgets[0] is listbox and the only gadget in GoToType_ListBox layout
			// the listbox could be [one of] the tag(s), could be the same thing
			if (group is not GUIBase)
			{
				YYDebug.MissingLayout("GoToType_Window", "CreateListBox", "GoToTypeModule.cs", 391);
				Close();
				return null;
			}

			// get listbox to add results to
			// either the group is the listbox
			if (group is ListBox tmplistbox)
				m_listbox = tmplistbox;
			// or the listbox is inside the group
			else
			{
				m_listbox = group.FindGadget<ListBox>("listbox", true);
				if (m_listbox == null)
				{
					YYDebug.MissingLayout("GoToType_Window", "CreateListBox", "GoToTypeModule.cs", 406);
					Close();
					return null;
				}
			}

			// initialise listbox
			m_listbox.LeftSelectOnly = true;
			return group;
		}

		/// <summary>
		/// Enter selects the first item and then closes the window; other keys go to
		/// NavigateToListBox.
		/// </summary>
		bool SearchBox_SelectOnEnter(Key _key, global::Core.CoreOS.Input.Scancode _scancode, KeyModifiers _modifiers, bool _repeat)
		{
            if (_key != Key.Enter)
            { 
				return NavigateToListBox(_key, _scancode, _modifiers, _repeat);
            }

			// is enter pressed and does listbox have results?
			if (m_listbox == null || m_listbox.ItemCount == 0)
				return false;

			m_listbox.SelectFirstItem(true);
			Close();

			return true;
		}

		/// <summary>
		/// Does not search; it stores the latest query and restarts the timer, so fast typing keeps
		/// putting the search off.
		/// </summary>
		void SearchQueryChanged(string _query)
		{
			// make sure window and listbox (which may have been nulled) are still valid
			if (m_window == null || 
				m_window.Closing ||
				m_window.Destroyed)
				return;

			m_latestquery = _query;
			m_bQueryChanged = true;

			#region priority_based_timer
			// stopwatch uses GetTimeStamp Offset so no manual timer ticking
			// this is the most precise solution and doesnt need while loops
			m_searchTimer.Restart();
			#endregion priority_based_timer
		}

		/// <summary>
		/// Example: keystrokes at 0 and 150 ms run one search at the first poll after 350 ms, using
		/// the last query.
		/// </summary>
		void OnProcessEvent()
		{
			// check query delay
			if (m_bQueryChanged && m_searchTimer.ElapsedMilliseconds > ms_searchDelay)
			{
				m_bQueryChanged = false;
				BeginSearch(m_latestquery);
				m_searchTimer.Restart();
			}

			// check focus
			if (!m_window.HasFocus)
			{
				// guardclause in case window was set to none
				var activewindow = m_ide.WindowManager.ActiveWindow;
				// Closes when no window is active, or when the active one is neither this window
				// nor the text box's context menu.
				if (activewindow == null ||
				// give focus back to the textbox
				// context menus or multiple results window 
				// will focus the last (or whichever set last) textbox
				(activewindow != m_textbox.ContextMenu &&
				 activewindow != m_window))
					Close();
			}

		}

		/// <summary>
		/// The driver carries out the selection, then the window closes.
		/// </summary>
		void OnSelectedResult(GoToResult _searchResult)
		{
			// forward to driver
			_searchResult.Driver.UserSelectedResult(_searchResult);

			// close after selecting result
			Close();
		}

		void OnWindowResize(GUIMeasurement[] _anchors, GUIMeasurement _width, GUIMeasurement _height)
		{
			// Only a resize marks the position to be saved in OnClose.
			m_resized = true;
			UpdateListBoxMaxHeight();
		}

		[PluginFunction("close_gototype", "", "Close the Go To Type window.", "command")]
		public void Close()
		{
			m_window?.Close();
		}

		void OnClose()
		{
			// The null check keeps a second close callback from running the teardown again;
			// nulling the static window lets the next Initialise open a fresh one.
			if (m_window == null)
				return;

			m_listbox.RemoveAllListItems(false);
			LaptopCompatibility.DisableInputHook = false;
			if (m_resized)
			{
				m_lastLocation = new point(m_window.Left.value, m_window.Top.value);
			}

			RemoveShortcuts(m_shortcuts);
			m_shortcuts = null;

			m_window = null;

			PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
		}

		void UpdateListBoxMaxHeight()
		{
			if (m_listbox == null)
				return;

			// desktop height - title bar - buffer
			m_listbox.MaxHeight = new GUIAlignmentInput(Math.Min(m_originalListboxMaxHeight,
				DesktopManager.CurrentDesktopHeight - m_listbox.AbsoluteContentRect.top - 24), // resource window is a pixel shorter than the desktop, so we need a few extra pixels
				eGUIAlignmentMode.Pixel);
		}

		/// <summary>
		/// Logs and returns null when the hotkey or action is missing; otherwise registers a
		/// shortcut owned by this module.
		/// </summary>
		private Shortcut AddShortcut(Hotkey hotkey, Action action, string hotkeyName, bool isDeveloper = false)
		{
			if (hotkey == null)
			{
				Log.WriteLine(eLog.Critical, $"Error registering shortcut '{hotkeyName}' in {nameof(GoToTypeModule)} - Hotkey not found");
				return null;
			}
			if (action == null)
			{
				Log.WriteLine(eLog.Critical, $"Error registering shortcut '{hotkeyName}' in {nameof(GoToTypeModule)} - Action is required");
				return null;
			}
			var shortcut = new ModuleShortcut(hotkey, action, this) { IsDeveloperOnly = isDeveloper };
			KeyboardShortcutManager.RegisterShortcut(shortcut);
			return shortcut;
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Managed cleanup runs only when disposing is true; the finalizer path just marks the
		/// object disposed.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposed)
			{
				if (disposing)
				{
					WindowManager.OnPostInput.Remove(OnProcessEvent);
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
	}
}
