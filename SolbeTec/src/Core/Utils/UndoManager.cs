using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Plugins.Attributes;
using SolbeTec.KeyboardShortcuts;

using System;
using System.Collections.Generic;
using System.Linq;

namespace SolbeTec.Core.Utils
{
	// Undo and Redo functionality
	// This is based on the Command Design Pattern
	public static class UndoManager
	{
		/// <summary>
		/// Handler set for one desktop's undo and redo menu entries. One set is kept per desktop,
		/// and one per context for overrides; override sets leave the menu entry fields empty.
		/// </summary>
		private class MenuBarActions
		{
			public ButtonClick    OnUndo;
			public ButtonClick    OnRedo;
			public UndoStacksUpdated OnStacksUpdated;
			public MenuEntry undoMenuEntry;
			public MenuEntry redoMenuEntry;
		}

		public static WeakEventStruct<UndoStacksUpdated> UndoStacksUpdated = new WeakEventStruct<UndoStacksUpdated>();	// This event is thrown when the stacks have been updated
		public static WeakEventStruct<UndoContextChangeDelegate> OnContextChanged = new WeakEventStruct<UndoContextChangeDelegate>();	// This event is thrown when the stacks context has swapped
		public static WeakEventStruct<UndoRedoEvent> OnUndoRedo = new WeakEventStruct<UndoRedoEvent>();	// This event is thrown when an undo or redo has just occured

		private static Dictionary<object, UndoContext>      UndoContextMap = new Dictionary<object, UndoContext>();
		private static List<IProvideIDE>                    ContextFreeModules = new List<IProvideIDE>();
		private static List<Window>                         ContextFreeWindows = new List<Window>();
		private static Dictionary<DesktopDetails, MenuBarActions>  MenuBarDictionary = new Dictionary<DesktopDetails, MenuBarActions>();
		private static Dictionary<object, MenuBarActions>          MenuBarOverrides = new Dictionary<object, MenuBarActions>();
		public static UndoAction CurrentAction { get; set; }
		internal static UndoContext CurrentContext { get; set; }
		static object            CurrentFocus = null;
		private static MenuBarActions CurrentMenuOverride
		{
			get { return m_currentMenuOverride; }
			set { m_currentMenuOverride = value; }
		}
		private static MenuBarActions m_currentMenuOverride = null;
		private static string recycleBinPath;

        /// <summary>
        /// True only while an action is being restored. UndoLastAction and RedoLastAction set
        /// CurrentAction for the length of RestoreState, and an action still being recorded is in
        /// the Creating state.
        /// </summary>
        public static bool IsExecutingUndoRedo
        {
	        get { return CurrentAction != null && CurrentAction.ActionState != eUndoActionState.Creating; }
        }

		/// <summary>
		/// Returns null when nothing is focused or the focus is not an IResourceEditor. Callers
		/// treat a null focus as "do not record this step".
		/// </summary>
		private static UndoFocus NewFocus(IResourceEditor _editor)
		{
			if (_editor == null)
				return null;

			return new UndoFocus(_editor.OpenCommand, _editor.GetResourceIds());
		}

		// NOTE: This is called by CorePlugin static ctor, and cannot be set up within ctor due to IDE.OnModulesLoaded potentially having fired already.
		public static void Initialise()
		{
			WindowManager.OnFocusChange.DoEveryTime(UserFocusChanged);
			PluginManager.OnBundlesLoadedForFirstTime.DoOnce(RegisterKeyBindings);
			IDE.OnProjectLoaded.DoEveryTime(_ => ProjectInfo.Current?.ProjectUndo.StartWatchingForChange(ProjectUndoChanged, Changeable.Wildcard));
			IDE.OnProjectClosed.DoEveryTime(delegate { });
		}

		public static ResourceBase GetParentContext()
		{
			if ((CurrentFocus as IResourceEditor) != null)
				return (CurrentFocus as IResourceEditor).GetResourceIds().FirstOrDefault();
			return null;
		}

		private static void CreateRecycleBin()
		{
			DeleteRecycleBin();
			// The random suffix keeps two runs on the same project from sharing one temporary
			// folder. Any earlier folder is deleted first, so only one recycle bin path is held at
			// a time.
			recycleBinPath = RalvoVel.Combine("${temp_directory}", ProjectInfo.Current.name + "_" + new Random().Next());
			SolbeTec.FileAPI.FileSystem.CreateDirectory(recycleBinPath, null, null).wait();
		}
		private static void DeleteRecycleBin()
		{
			if (string.IsNullOrEmpty(recycleBinPath))
				return;
			SolbeTec.FileAPI.FileSystem.DeleteDirectory(recycleBinPath, null, null, 0, null).wait();
			recycleBinPath = null;
		}

		private static void ProjectUndoChanged(object _sender, string _property)
		{
			ThrowUpdatedEvent();
		}

		public static void ClearAll()
		{
			// Clears each context, then raises a single update once they are all done.
			foreach (var contexts in UndoContextMap)
			{
				ClearContext(contexts.Key);
			}

			ThrowUpdatedEvent();
		}

		public static void ClearContext(object _context = null)
		{
			// If no object is specified, we'll hae to figure out a sensible context.
			if (_context == null)
			{
				_context = IdentifyActionContext();
				if (_context == null)
				{
					Log.WriteLine(eLog.Critical, "Clear Undo/Redo failed to determine context");
					return;
				}
			}

			// A context that was never registered is left alone without logging. Pending undo
			// steps are committed and pending redo steps are discarded. Each one is also removed
			// from the project-level history, so that history cannot replay a step whose state is
			// gone.
			if (UndoContextMap.TryGetValue(_context, out var context))
			{
				foreach (var undoAction in context.UndoActions)
				{
					undoAction.CommitChanges();
					ProjectInfo.Current.ProjectUndo.Remove(undoAction.undoActionCommand);
				}

				context.UndoActions.Clear();

				foreach (var redoAction in context.RedoActions)
				{
					redoAction.DiscardChanges();
					ProjectInfo.Current.ProjectUndo.Remove(redoAction.undoActionCommand);
				}

				context.RedoActions.Clear();
			}
		}

		// Hook-up for configuration parameters triggering a clear
		public static void ConfigChangedEvent(object _sender, string _property)
		{
			ClearAll();
		}

		#region Menu Bar Undo/Redo Entry Management
		internal static void RegisterMenuBar(DesktopDetails _details)
		{
			// Desktops without chrome have no master menu bar, so there is nothing to wire up.
			if (!_details.HasChrome()) { return; }

			MenuBar         bar  = _details.Chrome.MasterMenuBar;
			MenuEntry       undo = bar.FindGadget("bar_entry_undo", true) as MenuEntry;
			MenuEntry       redo = bar.FindGadget("bar_entry_redo", true) as MenuEntry;
			MenuBarActions  actions = null;

			// Only the first registration for a desktop builds and stores its handlers. Calling
			// this again for the same desktop changes nothing.
			if (!MenuBarDictionary.TryGetValue(_details, out actions))
			{
				SetMenuActiveState(undo, redo, _details);

                actions = new MenuBarActions()
                {
                    OnUndo           = UndoFromProject,
                    OnRedo           = RedoFromProject,
                    OnStacksUpdated = delegate(Stack<UndoAction> _undoActions, Stack<UndoAction> _redoActions)
				    {
					    ResourceBase resource = GetParentContext();
					    bool hasUndo = ProjectInfo.Current != null && ProjectInfo.Current.ProjectUndo.CanUndo(resource);
					    bool hasRedo = ProjectInfo.Current != null && ProjectInfo.Current.ProjectUndo.CanRedo(resource);
					    UpdateMenuState(undo, redo, _details, hasUndo, hasRedo);
				    },
                    undoMenuEntry = undo,
                    redoMenuEntry = redo
                };
				MenuBarDictionary.Add(_details, actions);

				// While an override is active, the override's handlers own the menu entries. The
				// stored defaults are attached later by CancelMenuOverrides.
				if (CurrentMenuOverride == null)
				{
					undo.OnButtonClick.DoEveryTime(actions.OnUndo);
					redo.OnButtonClick.DoEveryTime(actions.OnRedo);

					UndoStacksUpdated.DoEveryTime(actions.OnStacksUpdated);
				}
			}
		}

		internal static void UnregisterMenuBar(DesktopDetails _details)
		{
			if (MenuBarDictionary.ContainsKey(_details))
			{
				MenuBarDictionary.Remove(_details);
			}
		}

		private static void SetMenuActiveState(MenuEntry _undo, MenuEntry _redo, DesktopDetails _details)
		{
			ResourceBase resource = GetParentContext();
			bool hasUndo = ProjectInfo.Current != null && ProjectInfo.Current.ProjectUndo.CanUndo(resource);
			bool hasRedo = ProjectInfo.Current != null && ProjectInfo.Current.ProjectUndo.CanRedo(resource);
			UpdateMenuState(_undo, _redo, _details, hasUndo, hasRedo);
		}

		private static void UpdateMenuState(MenuEntry _undo, MenuEntry _redo, DesktopDetails _details, bool _undoActive, bool _redoActive)
		{
			// The menu-updated notification is raised only when a state really changes. This keeps
			// repeated stack updates from redrawing the menu.
			if (_undoActive != _undo.Active || _redoActive != _redo.Active)
			{
				_undo.Active = _undoActive;
				_redo.Active = _redoActive;
				IDE.WindowManager.Throw_MenuUpdated(_details);
			}
		}
		#endregion

		#region Module Registration
		public static void RegisterContext(object _obj)
		{
			UndoContext context = null;
			if (!UndoContextMap.TryGetValue(_obj, out context))
			{
				context = new UndoContext();
				UndoContextMap.Add(_obj, context);
			}
			// A destroyed gadget drops its context entry, so a dead GUI object is not kept as a
			// key.
			if (_obj is GUIBase)
			{
				(_obj as GUIBase).OnDestroyed.DoEveryTime(delegate(GUIBase _g) { UndoContextMap.Remove(_obj); });
			}
		}
		public static void RegisterContextFreeModule(IProvideIDE _module)
		{
			if (!ContextFreeModules.Contains(_module))
				ContextFreeModules.Add(_module);
		}
		public static void RegisterContextFreeWindow(Window _window)
		{
			if (!ContextFreeWindows.Contains(_window))
				ContextFreeWindows.Add(_window);
		}

		// Registers undo/redo on-click events that overrides the undo/redo menu entry controls when the context focus
		// is in the current view
		// This is useful for when the context needs to use a context-based undo/redo system elsewhere
		public static void RegisterMenuOverrides(object   _context,
		                                         ButtonClick    _onUndo,
		                                         ButtonClick    _onRedo)
		{
			MenuBarActions overrides = null;
			// Registering again for the same context replaces its handlers instead of adding a
			// second entry. The override is not applied until SetContext is called with this
			// context.
			if (!MenuBarOverrides.TryGetValue(_context, out overrides))
			{
				overrides = new MenuBarActions();
				MenuBarOverrides.Add(_context, overrides);
			}
			overrides.OnUndo = _onUndo;
			overrides.OnRedo = _onRedo;
		}
		// Note: immediately overrides as well
		public static void RegisterMenuOverrides_Immediate(object   _context,
		                                                   ButtonClick    _onUndo,
		                                                   ButtonClick    _onRedo)
		{
			RegisterMenuOverrides(_context, _onUndo, _onRedo);
			if (!UndoContextMap.ContainsKey(_context))
			{
				RegisterContext(_context);
			}
			// SetContext applies the override just stored, because the context now has an entry in
			// MenuBarOverrides.
			SetContext(_context);
		}

		// Unregisters menu overrides for the context specified, if it exists.
		public static void UnregisterMenuOverrides(object _context)
		{
			if (MenuBarOverrides.ContainsKey(_context))
			{
				MenuBarOverrides.Remove(_context);
			}
		}
		// Assigns new override actions to the menu controls, overriding SolbeTec in-built undo/redo
		private static void OverrideMenuControls(MenuBarActions _actions)
		{
			// Stored first, so CancelMenuOverrides knows which handlers to detach later.
			CurrentMenuOverride = _actions;

			foreach (var kvp in MenuBarDictionary)
			{
				if (kvp.Key.HasChrome())
				{
					MenuBar        bar     = kvp.Key.Chrome.MasterMenuBar;
					MenuBarActions oldActs = kvp.Value;
					MenuEntry      undo    = bar.FindGadget("bar_entry_undo", true) as MenuEntry;
					MenuEntry      redo    = bar.FindGadget("bar_entry_redo", true) as MenuEntry;

					undo.OnButtonClick.Remove(oldActs.OnUndo);
					redo.OnButtonClick.Remove(oldActs.OnRedo);
					// The default stack listener is removed, so stack updates no longer reset the
					// entries. With an override active, UpdateMenuEntries is the only path that
					// sets their state.
					UndoStacksUpdated.Remove(oldActs.OnStacksUpdated);

					undo.OnButtonClick.DoEveryTime(_actions.OnUndo);
					redo.OnButtonClick.DoEveryTime(_actions.OnRedo);
				}
			}
		}

		// Removes all menu bar overrides, leaving the in-built undo/redo in its place
		private static void CancelMenuOverrides()
		{
			foreach (var kvp in MenuBarDictionary)
			{
				if (kvp.Key.HasChrome())
				{
					MenuBar       bar    = kvp.Key.Chrome.MasterMenuBar;
					MenuBarActions prevac = kvp.Value;
					if (bar != null && !bar.Destroyed)
					{
						MenuEntry undo = bar.FindGadget("bar_entry_undo", true) as MenuEntry;
						MenuEntry redo = bar.FindGadget("bar_entry_redo", true) as MenuEntry;
						if (undo != null && redo != null)
						{
							// Entry state is recomputed from the project history before the
							// default handlers return. An override may have left the entries in a
							// state set by UpdateMenuEntries.
							SetMenuActiveState(undo, redo, kvp.Key);
							undo.OnButtonClick.Remove(CurrentMenuOverride.OnUndo);
							redo.OnButtonClick.Remove(CurrentMenuOverride.OnRedo);
							undo.OnButtonClick.DoEveryTime(prevac.OnUndo);
							redo.OnButtonClick.DoEveryTime(prevac.OnRedo);

							UndoStacksUpdated.DoEveryTime(prevac.OnStacksUpdated);
						}
					}
				}
			}
			CurrentMenuOverride = null;
		}

		// Updates the menu entries to the specified types. Note: this will not modify the menu actions, just the menu control.
		public static void UpdateMenuEntries(bool _undoActive, bool _redoActive)
		{
			// Does nothing unless an override is active, because otherwise the default stack
			// listener owns the entry state.
			if (CurrentMenuOverride == null)
				return;

			foreach (var kvp in MenuBarDictionary)
			{
				if (kvp.Key.HasChrome())
				{
					MenuBar  bar  = kvp.Key.Chrome.MasterMenuBar;
					MenuEntry undo = kvp.Value.undoMenuEntry;
					MenuEntry redo = kvp.Value.redoMenuEntry;
					if (undo != null && redo != null)
					{
						UpdateMenuState(undo, redo, kvp.Key, _undoActive, _redoActive);
					}
				}
			}
		}
		#endregion

		private static void UndoFromProject()
		{
			ResourceBase parentContext = GetParentContext();
			// The project history returns the object the step belongs to. Refocus then brings that
			// object's editor to the front.
			Refocus(ProjectInfo.Current?.ProjectUndo.Undo(parentContext));
		}
		private static void RedoFromProject()
		{
			ResourceBase parentContext = GetParentContext();
			Refocus(ProjectInfo.Current?.ProjectUndo.Redo(parentContext));
		}
		public static void Refocus(object _obj)
		{
			// Refocusing is skipped when the target already has focus.
			if (_obj == null || _obj == CurrentFocus)
				return;

			if (_obj is ResourceBase)
			{
				ResourceBase selectPossiblyChildResource = _obj as ResourceBase;
				// Walks up the parents until the next parent is a GMFolder. This opens the
				// top-level resource that sits directly under a folder rather than a nested child.
				// If no ancestor sits directly under a GMFolder, nothing is opened.
				while (selectPossiblyChildResource != null && ((selectPossiblyChildResource.parent)?.GetType() != typeof(GMFolder)))
					selectPossiblyChildResource = selectPossiblyChildResource.parent;

				if (selectPossiblyChildResource != null)
					ResourcesHelper.OpenResourceEditor(selectPossiblyChildResource, null, null);
			}
			if (_obj is UndoFocus)
			{
				// An UndoFocus reopens its editor by running the editor's open command with the
				// recorded resource ids.
				SolbeTec.Plugins.Command.execute((_obj as UndoFocus).Command, new object[] { (_obj as UndoFocus).Ids });
			}
		}

		private static void RegisterKeyBindings()
		{
			Action undoAction = () => UndoFromProject();
			Command.add(new Function("GlobalUndo", null, "Global Undo", "function", null) { method = new MethodContainer(undoAction.Method) }, undoAction.Target);
			Action redoAction = () => RedoFromProject();
			Command.add(new Function("GlobalRedo", null, "Global Redo", "function", null) { method = new MethodContainer(redoAction.Method) }, redoAction.Target);
			KeyboardShortcutManager.RegisterShortcut(new GlobalShortcut("Undo", UndoFromProject));
			KeyboardShortcutManager.RegisterShortcut(new GlobalShortcut("Redo", RedoFromProject));
		}

		private static void UserFocusChanged(GUIBase _gadget, GUIBase _window)
		{
			// Check to see if we're in a Context Free window.
			if (_window != null && _window is Window && ContextFreeWindows.Contains(_window))
				return;

			// if the window or gadget has a place in the kvp, then it's pretty safe to use it for context.
			if (_window != null && UndoContextMap.ContainsKey(_window))
			{
				SetContext(_window);
				return;
			}
			if (_gadget != null && UndoContextMap.ContainsKey(_gadget))
			{
				SetContext(_gadget);
				return;
			}

			// If we're in a window, we need to see if it is context free
			// This affects set of modules but we aren't sure about the remainder
			// Pytpicalyy it'd only be in the hotkey manager
			if (_window != null && _window is Window && ContextFreeModules.Contains((_window as Window).Owner))
				return;

			// If we're focused in a menu bar entry, we need to see if it's on the context free module.
			// This only affects the main menu, and only menu entries on that list. We then need to override in the editor.
			if (_gadget is MenuBarEntry && (_gadget as MenuBarEntry).Menu.Owner == null)
			{
				// Focus moving onto a main menu entry must not change context. Otherwise choosing
				// Undo from the menu would switch away from the editor it should act on.
				return;
			}

			// Ok. So by design we need a default state with a context-free module.
			// This should be our last catch, do anything else to see if you can lock into a focus context
			// If not, the only sensible thing at this point is a general context-free situation.
			if (_window != null && _window is Window)
			{
				object winObj = (_window as Window).Owner;
				if (winObj != null)
					SetContext(winObj);
				// Returns even when the window has no owner, so the workspace and desktop
				// fallbacks below are not used for an ownerless window.
				return;
			}
			if (IDE.WindowManager.CurrentWorkspace != null)
			{
				SetContext(IDE.WindowManager.CurrentWorkspace.Owner);
				return;
			}
			if (WindowManager.CurrentDesktopID != 0)
			{
				DesktopDetails d = IDE.WindowManager.GetDesktopDetails(WindowManager.CurrentDesktopID);
				if (d != null && d.OwnerModule != null)
				{
					SetContext(d.OwnerModule);
					return;
				}
			}
			SetContext(null);
		}

		public static UndoAction GetAction(Guid _id)
		{
			foreach (KeyValuePair<object, UndoContext> kvp in UndoContextMap)
			{
				UndoContext context = kvp.Value;
				// A linear search through every context's undo and redo stacks. The first match is
				// returned.
				UndoAction action = context.UndoActions.FirstOrDefault(a => a.id.Equals(_id));
				if (action == null)
					action = context.RedoActions.FirstOrDefault(a => a.id.Equals(_id));
				if (action != null)
					return action;
			}
			return null;
		}
		public static void DiscardLastAction()
		{
			if (CurrentContext == null)
				throw new NotSupportedException("Do not attempt to remove an undo action out of context");
			CurrentContext.UndoActions.Pop();
			ThrowUpdatedEvent();
		}
		public static void DiscardLastRedoAction()
		{
			if (CurrentContext == null)
				throw new NotSupportedException("Do not attempt to remove a redo action out of context");
			CurrentContext.RedoActions.Pop();
			ThrowUpdatedEvent();
		}
		public static void DiscardActions(List<Guid> _actions)
		{
			// We only allow one list of actions to be undone per context at a time
			// We check the end of the UndoActions stack for each action and check to ensure the Guids match
			// Then we pop the latest action
			// As soon as we run out of actions, or we run out of guids, the process stops, returning an empty stack and pulling everything back.
			int undoCounter = _actions.Count;

			if (CurrentContext != null)
			{
				Stack<UndoAction> context = CurrentContext.UndoActions;
				List<UndoAction> flip = new List<UndoAction>();
				while (_actions.Count > 0 && context.Count > 0)
				{
					UndoAction current = context.Pop();
					int indx = _actions.IndexOf(current.id);
					if (indx < 0)
						flip.Add(current);
					else
						_actions.RemoveAt(indx);
				}

				// The reverse loop puts the set-aside steps back in their original order. For
				// example, popping C, B(listed), A leaves flip = [C, A]; pushing A and then C
				// restores A below C.
				for (int i = flip.Count - 1; i >= 0; i--)
				{
					context.Push(flip[i]);
				}

				ThrowUpdatedEvent();
			}
		}

		public static Guid UndoableAction(string _description,
                                          Action _undoAction,
										  Action _redoAction,
										  object _contextOverride = null)
		{
			// Nothing is recorded unless a resource editor has focus. In that case the caller gets
			// Guid.Empty and the delegates are never stored.
			UndoFocus focus = NewFocus(CurrentFocus as IResourceEditor);
			if (focus == null)
				return Guid.Empty;
			UserUndoAction newAction = new UserUndoAction();
			StartNewAction(newAction, _description, _contextOverride);
			newAction.UndoAction = _undoAction;
			newAction.RedoAction = _redoAction;
			// The command captures the context and the focus at the time it is recorded. When it
			// is replayed, it refocuses that editor and restores that context before popping from
			// its stack.
			newAction.undoActionCommand = new UndoActionContextCommand(newAction.Description, focus, CurrentContext,
				(_context, _focus) => { Refocus(_focus); CurrentContext = _context as UndoContext; UndoLastAction(); },
				(_context, _focus) => { Refocus(_focus); CurrentContext = _context as UndoContext; RedoLastAction(); });
			ProjectInfo.Current.ProjectUndo.IsActive = true;
			ProjectInfo.Current?.StoreUndoCommand(newAction.undoActionCommand);
			return newAction.id;
		}
		public static void UndoableAction(UndoAction _action, string _description, object _contextOverride = null)
		{
			StartNewAction(_action, _description, _contextOverride);
		}
		public static Guid StartUndoableAction(string _description,
                                          object _objectsToTrack,
										  object _contextOverride = null)
		{
			// Issue: Sometimes we might attempt to extend
			if (CurrentAction != null)
			{
				Log.WriteLine(eLog.Default, $"Warning: StartUndoableAction '{_description}': Multiple Undo actions attempted - discarding previous action '{CurrentAction.Description}'");
				// Any action still open is cancelled rather than nested. ActionBegin would throw
				// if CurrentAction were still set.
				CancelUndoableAction(CurrentAction.id);
				CurrentAction = null;
			}
			ResourceUndoAction newAction = new ResourceUndoAction();
			StartNewAction(newAction, _description, _contextOverride);
			newAction.SetDomainObjects(_objectsToTrack);
			ActionBegin(newAction);
			return newAction.id;
		}
		public static Guid StartUndoableAction(string _description,
                                          UndoAction _userUndoAction,
										  object _contextOverride = null)
		{
			StartNewAction(_userUndoAction, _description, _contextOverride);

			// There can only have a current action if there isn't one actually there.
			if (CurrentAction != null)
				throw new NotSupportedException("Multiple undo actions at a time not supported");
			CurrentAction = _userUndoAction;

			return _userUndoAction.id;
		}
		public static void EndUndoableAction(Guid _actionId)
		{
			UndoFocus focus = NewFocus(CurrentFocus as IResourceEditor);
			// When no resource editor has focus, the state is stored and the stack is unlocked,
			// but no project-level command is stored.
			if (focus == null)
			{
				if (GetAction(_actionId) is ResourceUndoAction unfocusedAction)
					ActionComplete(unfocusedAction);
				CurrentAction = null;
				if (ProjectInfo.Current != null)
					ProjectInfo.Current.ProjectUndo.IsActive = true;
				return;
			}

			UndoAction action = GetAction(_actionId);
			if (action == null)
			{
				Console.WriteLine("UndoManager: No valid action matches the id provided");
				CurrentAction = null;
				return;
			}
			if (action is ResourceUndoAction)
			{
				ResourceUndoAction resourceUndoAction = action as ResourceUndoAction;
				ActionComplete(resourceUndoAction);
				if (resourceUndoAction.UndoStates.Count == 0)
					Console.WriteLine("WARNING: Nothing happened during action");
			}
			else
				CurrentAction = null; // Something has gone wrong, but at least we unlocked the stack.
			// So whilst I think this is in the right place, we're going to have to take focus away from the undo manager like we did.
			action.undoActionCommand = new UndoActionContextCommand(action.Description, focus, CurrentContext,
				(_context, _focus) => { Refocus(_focus); CurrentContext = _context as UndoContext; UndoLastAction(); },
				(_context, _focus) => { Refocus(_focus); CurrentContext = _context as UndoContext; RedoLastAction(); });
			ProjectInfo.Current.ProjectUndo.IsActive = true;
			ProjectInfo.Current?.StoreUndoCommand(action.undoActionCommand);
		}
		public static void CancelUndoableAction(Guid _actionId)
		{
			UndoAction action = GetAction(_actionId);
			if (action == null)
			{
				Log.WriteLine(eLog.Spam, $"CancelUndoableAction does not exist: '{_actionId}'");
				return;
			}
			Log.WriteLine(eLog.Spam, "CancelUndoableAction: '" + action.Description + "'");
			action.Cancel();
			CurrentAction = null;
			ProjectInfo.Current?.ProjectUndo.Remove(action.undoActionCommand);
			// Pops the top of the current context on the assumption that the cancelled action is
			// the one most recently started.
			CurrentContext?.UndoActions.Pop();
			ThrowUpdatedEvent();
		}

		public static Guid DoUndoableAction(string _description,
                                                   object _objectsToTrack,
                                                   Action _actionDelegate,
										   object _contextOverride = null)
        {

            // The context override may supply the editor when the focused object is not one.
            UndoFocus focus = NewFocus(CurrentFocus as IResourceEditor ?? _contextOverride as IResourceEditor);
			if (focus == null)
			{
				Log.WriteLine(eLog.Default, "ERROR:DoUndoableAction:{0}: focus is null", _description);
				// The delegate still runs without focus, so the edit happens but cannot be undone.
				_actionDelegate?.Invoke();
				return Guid.Empty;
			}
            Log.WriteLine(eLog.Spam, "DoUndoableAction: '" + _description + "'");
            ResourceUndoAction newAction = new ResourceUndoAction();
            try
            {
                // Issue: Sometimes we might attempt to extend
                if (CurrentAction != null)
                {
                    Log.WriteLine(eLog.Default, $"Warning: DoUndoableAction '{_description}': Multiple Undo actions attempted - discarding previous action '{CurrentAction.Description}'");
                    CancelUndoableAction(CurrentAction.id);
                    CurrentAction = null;
                }
                StartNewAction(newAction, _description, _contextOverride);
                newAction.SetDomainObjects(_objectsToTrack);
                // The order matters: begin, then the delegate, then complete. Tracked objects are
                // set before the edit, and the state is stored after it.
                ActionBegin(newAction);
                _actionDelegate?.Invoke();
                ActionComplete(newAction);
                // So whilst I think this is in the right place, we're going to have to take focus away from the undo manager like we did.
                newAction.undoActionCommand = new UndoActionContextCommand(_description, focus, CurrentContext,
                    (_context, _focus) => { Refocus(_focus); CurrentContext = _context as UndoContext; UndoLastAction(); },
                    (_context, _focus) => { Refocus(_focus); CurrentContext = _context as UndoContext; RedoLastAction(); });
                if (ProjectInfo.Current != null)
                {
                    ProjectInfo.Current.ProjectUndo.IsActive = true;
                    ProjectInfo.Current.StoreUndoCommand(newAction.undoActionCommand);
                }

                if (newAction.UndoStates.Count == 0)
                    Console.WriteLine("WARNING: Nothing happened during action");
            }
            catch (Exception e)
            {
                IDE.FatalErrorWarning("UndoManager::DoUndoableAction - " + e.Message, e.StackTrace, e, _breakPoint: true);
                CurrentAction = null;
            }
            return newAction.id;
        }
		private static void StartNewAction(UndoAction _undoAction, string _description, object _contextOverride = null)
		{
            // Project-level history is paused while the step is recorded. The callers turn it back
            // on when they store the command.
            ProjectInfo.Current.ProjectUndo.IsActive = false;

            object context = _contextOverride ?? IdentifyActionContext();
			UndoContext colContext = null;
            
			// When no context can be found, CurrentContext becomes null and the step is pushed
			// nowhere.
			if (context != null && !UndoContextMap.TryGetValue(context, out colContext))
			{
				colContext = new UndoContext();
				UndoContextMap.Add(context, colContext);
			}
			CurrentContext = colContext;

			if (string.IsNullOrEmpty(_description))
				_description = "<undefined action>";
			Guid newActionId = Guid.NewGuid();

			_undoAction.id = newActionId;
			_undoAction.Description = _description;

			CurrentContext?.UndoActions.Push(_undoAction);
			// A new step empties the redo stack, as any new edit does.
			CurrentContext?.EmptyRedoActions();
			ThrowUpdatedEvent();
		}

		// So I've added a top-level context free system.... this needs to be actively tested in some areas.
		// Depending on what the effect is, it may be changed to a lower-priority non-context-free system
		/// <summary>
		/// This is the logic used to work out what the context should be according to primarily the Window Manager, and the current focus.
		/// </summary>
		/// <returns></returns>
		private static object IdentifyActionContext()
		{
			Window win = IDE.WindowManager.ActiveWindow as Window;
			DockItem dockWin = win as DockItem;
			if (dockWin != null)
			{
				// Docked windows resolve to their source window, so they share its context.
				win = dockWin.SourceWindow;
			}
			if (win != null)
			{
				// A context-free window keeps whatever context is current, so its own actions land
				// in the editor behind it.
				if (ContextFreeWindows.Contains(win))
				{
					// We're reporting back the context rather than the request context due to the test being have gone through as we are already using an existing context.
					// We should change this so the hotkey manager unlocks any hotkeys from the context before the window is opened.
					if (CurrentContext != null)
						return UndoContextMap.FirstOrDefault(kvp => kvp.Value == CurrentContext).Key;
					return win;
				}
				if (UndoContextMap.ContainsKey(win))
					return win;
				if (win.Owner != null)
					return win.Owner;
			}

			GUIBase currentGadget = IDE.WindowManager.ActiveGadget;
			if (currentGadget != null)
			{
				if (UndoContextMap.ContainsKey(currentGadget))
					return currentGadget;
			}

			// Is the issue with SetContext?
			// something is changing the focus, which is resulting in undo point decoupling.
			// We could partially solve this by place a UndoContext check when this invokes?

			TabItem windowOwner = IDE.WindowManager.FindContainingWorkspace(win ?? currentGadget);
			if (windowOwner != null && windowOwner.Owner != null)
				return windowOwner.Owner;

			if (IDE.WindowManager.CurrentWorkspace?.Owner != null)
				return IDE.WindowManager.CurrentWorkspace.Owner;
			if (WindowManager.CurrentDesktopID != 0)
			{
				DesktopDetails d = IDE.WindowManager.GetDesktopDetails(WindowManager.CurrentDesktopID);
				if (d != null && d.OwnerModule != null)
					return d.OwnerModule;
			}
			// Keep the current context as it's a better safe than sorry situation if we don't know whats going on and are close to a fatal warning.
			if (CurrentContext != null)
				return UndoContextMap.FirstOrDefault(kvp => kvp.Value == CurrentContext).Key;
			return CurrentFocus;
		}
		public static void SetContext(object _context)
		{
			// The previous override is removed before the new context's override, if any, is
			// applied. Without this, two overrides' handlers would both be attached.
			if (CurrentMenuOverride != null)
				CancelMenuOverrides();

			if (_context == null)
			{
				CurrentContext = null;
				ThrowUpdatedEvent();
			}
			else
			{
				MenuBarActions actions = null;
				if (MenuBarOverrides.TryGetValue(_context, out actions))
				{
					OverrideMenuControls(actions);
				}

				UndoContext newConetext = null;
				UndoContextMap.TryGetValue(_context, out newConetext);
				// Listeners are notified only when the stacks in view really change.
				if (CurrentContext != newConetext)
				{
					CurrentContext = newConetext;
					ThrowUpdatedEvent();
				}
			}
			SetFocus(_context);				// set the focus to a new context (or old one)
		}
		static private void SetFocus(object _context)
		{
			if (CurrentFocus == _context)
				return;

			CurrentFocus = _context;
			// Raised only when the focus object changes, not on every SetContext call.
			OnContextChanged.Throw(CurrentFocus);
		}

		private static void ActionBegin(ResourceUndoAction _undoAction)
		{
			// Only one action may be open at a time.
			if (CurrentAction != null)
				throw new NotSupportedException("Multiple undo actions at a time not supported");
			CurrentAction = _undoAction;
		}

		private static void ActionComplete(ResourceUndoAction _undoAction)
		{
			try
			{
				_undoAction.StoreState();
			}
			catch (Exception e)
			{
				// If the state cannot be stored, the action is still closed so that the stack
				// unlocks.
				IDE.FatalErrorWarning("UndoManager::UndoLastAction - " + e.Message, e.StackTrace, e, _breakPoint: true);
			}
			CurrentAction = null;
		}

		public static bool HasUndoActions()
		{
			// Reports false while any action is open or being restored. This also blocks
			// re-entrant undo from within RestoreState.
			return ((CurrentAction == null) && (CurrentContext != null) && (CurrentContext.UndoActions.Count != 0));
		}

		public static bool HasRedoActions()
		{
			return ((CurrentAction == null) && (CurrentContext != null) && (CurrentContext.RedoActions.Count != 0));
		}

		// Let all assets even ones not in focus context undo
		public static void UndoLastAction()
		{
			if (HasUndoActions())
			{
				ProjectInfo.Current.ProjectUndo.IsActive = false;
				try
				{
					// The step is moved to the redo stack before it is restored. If RestoreState
					// throws, the step stays on the redo stack.
					UndoAction undoAction = CurrentContext.UndoActions.Pop();
					CurrentContext.RedoActions.Push(undoAction);
					CurrentAction = undoAction; // It is not 'successfully' applied yet, so don't use ActionComplete
					undoAction.RestoreState(eRestoreType.Undo);
				}
				catch (Exception e)
				{
					IDE.FatalErrorWarning("UndoManager::UndoLastAction - " + e.Message, e.StackTrace, e, _breakPoint: true);
				}
				CurrentAction = null;
				ThrowUpdatedEvent();
				OnUndoRedo.Throw(true);
				ProjectInfo.Current.ProjectUndo.IsActive = true;
			}
		}
		public static void RedoLastAction()
		{
			if (HasRedoActions())
			{
				ProjectInfo.Current.ProjectUndo.IsActive = false;
				try
				{
					// Mirrors the undo path: the step is moved back first, and CurrentAction
					// blocks re-entry while it is restored.
					UndoAction redoAction = CurrentContext.RedoActions.Pop();
					CurrentContext.UndoActions.Push(redoAction);
					CurrentAction = redoAction; // It is not 'successfully' applied yet, so don't use ActionComplete
					redoAction.RestoreState(eRestoreType.Redo);
				}
				catch (Exception e)
				{
					IDE.FatalErrorWarning("UndoManager::RedoLastAction - " + e.Message, e.StackTrace, e, _breakPoint: true);
				}
				CurrentAction = null;
				ThrowUpdatedEvent();
				OnUndoRedo.Throw(false);
				ProjectInfo.Current.ProjectUndo.IsActive = true;
			}
		}

		private static void ThrowUpdatedEvent()
		{
			// Copies are built only when someone is listening. A Stack<T> built from another stack
			// enumerates from the top, so each copy's top is the original's bottom.
			if (UndoStacksUpdated.HasListeners)
			{
				Stack<UndoAction> undoActions = null;
				Stack<UndoAction> redoActions = null;
				if (CurrentContext == null)
				{
					// With no context, listeners get empty stacks rather than null.
					undoActions = new Stack<UndoAction>();
					redoActions = new Stack<UndoAction>();
				}
				else
				{
					undoActions = new Stack<UndoAction>(CurrentContext.UndoActions);
					redoActions = new Stack<UndoAction>(CurrentContext.RedoActions);
				}
				UndoStacksUpdated.Throw(undoActions, redoActions);
			}
		}
		public static bool GetActionStacks(out Stack<UndoAction> _undoActions, out Stack<UndoAction> _redoActions)
		{
			if (CurrentContext != null)
			{
				_undoActions = new Stack<UndoAction>(CurrentContext.UndoActions);
				_redoActions = new Stack<UndoAction>(CurrentContext.RedoActions);
				return true;
			}
			_undoActions = new Stack<UndoAction>();
			_redoActions = new Stack<UndoAction>();
			// Returns false with empty stacks when there is no current context.
			return false;
		}
	}
}
