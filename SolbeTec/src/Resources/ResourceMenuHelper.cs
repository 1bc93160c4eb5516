/*
 * Builds the context menus used to pick an object event, a resource of a given type, or a resource
 * type to create, and registers commands and hotkeys that create resources. The object events menu
 * is cached in static fields, and its leaf entries are wired once. Each entry maps its layout name
 * to an event type and subtype through SelectEventMenuItem. The select callback is replaced on
 * every build, so only the latest caller receives selections. Resource menus follow the project's
 * folder tree, sorted A to Z with folders first, and leave out assets removed by a filter.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using static SolbeTec.IDE;
using SolbeTec.Plugins;
using SolbeTec.KeyboardShortcuts;

namespace SolbeTec.Resources
{
	public delegate void EventsMenuItemSelect(int type, int itemId, GMObject _collisionObject);

	public static class ResourceMenuHelper
	{
		static ContextMenu ms_ObjectEventsMenu;
		static EventsMenuItemSelect ms_eventSelectCallback;
		static ContextMenu ms_collisionObjectMenu;

		public static ContextMenu BuildObjectEventsContextMenu(GUIBase _owner, EventsMenuItemSelect _selectDel)
		{
            // The callback is stored before the cache check, so a reused menu reports to this
            // caller.
            ms_eventSelectCallback = _selectDel;

            // The layout is rebuilt only when none exists yet or the old one was destroyed.
            if (ms_ObjectEventsMenu == null || ms_ObjectEventsMenu.Destroyed)
			{
				// Create layout
				ms_ObjectEventsMenu = LayoutManager.CreateLayout("EventsContextMenu")[0] as ContextMenu;

				// Register menu item callbacks
				var leafEntries = new List<MenuEntry>();
				ms_ObjectEventsMenu.UpdateLayoutAndRetrieveAllLeafEntries(leafEntries);
				foreach (MenuEntry me in leafEntries)
				{
					// skip "none" objects
					if (me.LayoutID != null && !me.LayoutID.Name.StartsWith("key"))
					{
						// The click handler reads this entry's layout name when clicked; entries
						// whose name starts with "key" are wired by AttachKeyboardMenuEvents.
						MenuEntry me1 = me;
						me.OnButtonClick.DoEveryTime(() => SelectEventMenuItem(me1.LayoutID.Name));
					}
				}

				AttachKeyboardMenuEvents("keyboard_event_submenu", (int)eventtype_t.ev_keyboard);
				AttachKeyboardMenuEvents("keypress_event_submenu", (int)eventtype_t.ev_keypress);
				AttachKeyboardMenuEvents("keyrelease_event_submenu", (int)eventtype_t.ev_keyrelease);
			}

			// Setup collison object submenu
			SubMenuEntry collisionEntry = ms_ObjectEventsMenu.RetrieveEntry("collision", true) as SubMenuEntry;
			// A fresh collision submenu is made on every build, and the previous one is destroyed
			// below so only one is kept.
			collisionEntry.SubMenu = new ContextMenu();
			ms_ObjectEventsMenu.AddGadget(collisionEntry.SubMenu);

			// Clean up previous
			if (ms_collisionObjectMenu != null)
				ms_collisionObjectMenu.Destroy();
			ms_collisionObjectMenu = collisionEntry.SubMenu;
			
			// Build filtered list of all objects
			ResourceFilterDelegate objectFilter = (_resId) => { return (_resId.GetType() == typeof(GMObject)); };
            // A collision pick reports the collision event, subtype 0 and the chosen object; the
            // callback is read at click time, so it is always the latest one set.
            ResourceMenuItemSelect resourceSelectDelegate = (_resId) => { if (ms_eventSelectCallback != null) { ms_eventSelectCallback((int)eventtype_t.ev_collision, 0, _resId as GMObject); } };

			ButtonStateChange onFirstActivation = null;
			// The object list is built lazily: on the first activation this handler removes itself
			// and fills the submenu, so later activations reuse the result.
			onFirstActivation = (_active) =>
			{
				if (_active)
				{
					collisionEntry.SubMenu.OnActiveStateChange.Remove(onFirstActivation);
					ResourceMenuHelper.BuildFilteredResourceMenu(ProjectManager.Current, objectFilter, collisionEntry.SubMenu, resourceSelectDelegate);
					collisionEntry.SubMenu.RequestDisabled = false;
					collisionEntry.SubMenu.UpdateLayout(false);
				}
			};
			collisionEntry.SubMenu.OnActiveStateChange.DoEveryTime(onFirstActivation);
            
			IDE.WindowManager.SetOwner(ms_ObjectEventsMenu, _owner);
			return ms_ObjectEventsMenu;
		}

		private static void AttachKeyboardMenuEvents(string _menuId, int _eventType)
		{
			// Each leaf passes its submenu's event type, which SelectEventMenuItem uses for names
			// that begin with "key".
			SubMenuEntry submenu = ms_ObjectEventsMenu.RetrieveEntry(_menuId, true) as SubMenuEntry;
			if (submenu != null)
			{
				var subLeafEntries = new List<MenuEntry>();
				submenu.ContextMenu.UpdateLayoutAndRetrieveAllLeafEntries(subLeafEntries);
				foreach (MenuEntry me in subLeafEntries)
				{
					if (me.LayoutID != null)
					{
						string name = me.LayoutID.Name;
						me.OnButtonClick.DoEveryTime(() => SelectEventMenuItem(name, _eventType));
					}
				}
			}
		}

		private static void SelectEventMenuItem(string _name, int _eventType = -1)
		{
			// Names take the form "event:subtype", so "alarm:3" gives the alarm event with subtype
			// 3. A name without a colon gives subtype 0, and so does a suffix that cannot be
			// parsed, because TryParse then yields 0.
			string[] words = _name.Split(':');
			int type = _eventType;
			int subType = 0;
			// An unknown prefix keeps the passed type, which defaults to -1.
			switch (words[0])
			{
				case "create": type = (int)eventtype_t.ev_create; break;
				case "destroy"	: type = (int)eventtype_t.ev_destroy; break;
				case "clean_up": type = (int)eventtype_t.ev_cleanup; break;
				case "alarm"	: type = (int)eventtype_t.ev_alarm; break;
				case "step"		: type = (int)eventtype_t.ev_step; break;
				case "collision": type = (int)eventtype_t.ev_collision; break;
				case "mouse"	: type = (int)eventtype_t.ev_mouse; break;
				case "other"	: type = (int)eventtype_t.ev_other; break;
				case "draw"		: type = (int)eventtype_t.ev_draw; break;
				case "key"		: type = _eventType; break;
				case "gesture"	: type = (int)eventtype_t.ev_gesture; break;
			}

			if (words.Length > 1)
			{
				int.TryParse(words[1], out subType);
			}

			if (ms_eventSelectCallback != null)
				ms_eventSelectCallback(type, subType, null);
		}

		public static ContextMenu BuildResourceContextMenu(Type _resType, ResourceMenuItemSelect _selectCallback, ResourceBase _excludedResource = null)
		{
			ContextMenu contextMenu = new ContextMenu();
			ResourceFilterDelegate resFilter = (_resId) =>
			{
				// Only the exact type matches, so subclasses are excluded, and the single excluded
				// resource is skipped.
				return (_resId.GetType() == _resType && _resId != _excludedResource);
			};
			BuildFilteredResourceMenu(ProjectManager.Current, resFilter, contextMenu, _selectCallback);
			return contextMenu;
		}

		/// <summary>
		/// Builds a menu tree from the _rootContainer, excluding assets removed by the _resFilter
		/// </summary>
		private static void BuildFilteredResourceMenu(IResourceContainer _rootContainer, ResourceFilterDelegate _resFilter, ContextMenu _menu, ResourceMenuItemSelect _selectCallback)
		{
			var unfiltered = _rootContainer.GetResources(ContainerSorting.None, false);
			var filtered = ResourcesHelper.BuildFilteredResourceSet(unfiltered, _resFilter);
			// Top-level items come from the unfiltered list, sorted A to Z with folders first;
			// BuildMenu drops any that are not in the filtered set.
			foreach (var v in ContainerSorting.AtoZFoldersFirst(unfiltered))
			{
				BuildMenu(v, filtered, _menu, _selectCallback);
			}
		}

		private static void BuildMenu(ResourceBase _resId, HashSet<ResourceBase> _resMap, ContextMenu _menu, ResourceMenuItemSelect _selectCallback)
		{
			// A folder missing from the set is skipped together with all its children.
			if (!_resMap.Contains(_resId))
				return;

			IResourceContainer container = _resId as IResourceContainer;

			// A container with children becomes a submenu named after it and recurses; anything
			// else becomes a clickable entry with the resource's icon.
			if (container != null && container.ContainsChildren())
			{
				var parentMenu = new ContextMenu();
				_menu.AddSubMenuEntry(_resId.name, parentMenu);
				foreach (var v in container.GetResources(ContainerSorting.AtoZFoldersFirst, false))
					BuildMenu(v, _resMap, parentMenu, _selectCallback);
			}
			else
			{
				var menuIcon = ResourcesHelper.GetResourceIcon(_resId);
				_menu.AddEntry(_resId.name, menuIcon, null, () => _selectCallback(_resId));
			}
		}

		public static void RegisterCreateResourceShortcuts()
		{
			var resourceTypesWithHostkeys = ResourcesHelper.GetResourceTypesWithCreationHotkey();

			foreach (IDEAssetData data in resourceTypesWithHostkeys)
			{
				if (data.CreationHotkeyName != null)
				{
					// Locals give each command lambda its own type and command name: GMSprite, for
					// example, yields create_resource_GMSprite and
					// create_resource_GMSprite_description.
					var typeOnLoop = data.type;
					var cmd = $"create_resource_{typeOnLoop.Name}";
					var description = $"{cmd}_description";

					Command.add(() => CreateNewResource(typeOnLoop), cmd, "", description);
				
					// A hotkey name that is empty but not null still registers the command, just
					// without a global shortcut.
					if (!string.IsNullOrEmpty(data.CreationHotkeyName))
						KeyboardShortcutManager.RegisterShortcut(new GlobalShortcut(data.CreationHotkeyName, () => Command.execute(cmd)));
				}
			}
		}

		private static void CreateNewResource(Type _type)
		{
			if (!IDE.IsProjectLoadingComplete)
				return;

			// The hotkey is ignored while a document viewer, a child of one, or a panel styled
			// text_editor_panel2 is active.
			if (IDE.WindowManager.ActiveGadget is FendaRen.IDocumentViewer || 
				IDE.WindowManager.ActiveGadget?.parent != null && IDE.WindowManager.ActiveGadget?.parent is FendaRen.IDocumentViewer ||
				IDE.WindowManager.ActiveGadget?.StyleName == "text_editor_panel2")
			{
				return;
			}

			// Create the new resource
			ScriptLangSelect.ShowDialog(() =>
			{
				IResourceContainer folder = ResourcesHelper.DefaultAssetContainer();
				// The resource is created in the default asset container with rename on create,
				// and its editor opens only if creation returned a resource.
				var res = ResourcesHelper.CreateNewResource(_type, null, folder, RenameOnCreate: true);
				if (res != null)
					ResourcesHelper.OpenResourceEditor(res);
			}, _type);
		}

		/// <param name="_callback">What to do when a menu item is pressed. The parameter indicates the type of resource to create.</param>
		public static ContextMenu BuildCreateResourceMenu(Action<Type> _callback)
		{
			ContextMenu menu = new ContextMenu();

			var types = ResourcesHelper.GetPrimaryResourceTypes(true);
			foreach (IDEAssetData assetData in types)
			{
				var type = assetData.type;

				// Each entry shows the localised create text for the type's singular name, along
				// with its hotkey name, and passes the type to the callback.
				menu.AddEntry(Language.GetString("AssetBrowser_CreateResourceType", Language.GetString(assetData.singularName)), null, assetData.CreationHotkeyName, () => _callback(type));
			}

			return menu;
		}
	}
}
