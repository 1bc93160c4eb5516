/*
 * Runs the IDE preferences window as a module, keeping one SettingsTree in a static field so a
 * second open refocuses the existing window instead of building another. Initialise creates or
 * focuses the window, then can jump to a page named by its first parameter; for the key-binding
 * page it can also schedule a jump to a hotkey entry. The tree pulls page contents through
 * GetPreferencesList, which merges matches from the cloud, machine and org scopes, and pushes
 * edits back through SetPreference. Window geometry captured on close is restored by the next
 * CreateWindow, and destroying the window clears the tree and deactivates the module.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.CompilerServices;
using SolbeTec;
using SolbeTec.Core;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.GUI.Gadgets.Settings;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Plugins;
using SolbeTec.Plugins.Attributes;
using SolbeTec.User;

namespace SolbeTec.Plugins.MiscPlugins
{
	public class SettingsTreeException : Exception
	{
		/// <summary>
		/// The message is the localised "_Error" string followed by ": " and the given text.
		/// </summary>
		public SettingsTreeException(string _text)
			: base(Language.GetString("_Error") + ": " + _text)
		{
		}
	}

	[global::CorePlugins.Attributes.Module("Preferences", "Allows editing of the IDE preferences")]
	class PreferencesDialog : IProvideIDE, IDisposable, SolbeTec.KeyboardShortcuts.IShortcutContext
	{
		#region Member Variables

		/// <summary>
		/// Static so it outlives a single module instance; null means no window is open, and
		/// Shutdown sets it back to null.
		/// </summary>
		private static SettingsTree m_settingsTree = null; 
		/// <summary>
		/// Static geometry captured when the window starts closing; it stays null until the first
		/// close, so the first window opens with default placement.
		/// </summary>
		private static UserPrefs.WindowInfo m_windowInfo = null;   
		private ModulePackage m_ide = null;
		private bool disposed = false;

		public ModulePackage Package
		{
			get { return m_ide; }
		}

		#endregion

		#region IModule Implementation

		/// <summary>
		/// Acts only when the left button is not held, and clamps a dragged top-level window inside
		/// its parent. For example, with a parent width of 800, a width of 300 and x = 650, x
		/// becomes 500. Vertical clamping uses the window's content height.
		/// </summary>
		protected void PreferencesDialog_OnMouseUp(float _mousex, float _mousey, eMouseButtons _buttons)
		{
			if ((_buttons & eMouseButtons.Left) == 0)
			{
				GUIBase dragGadget = m_settingsTree.m_window.WindowTitleBar.DragGadget;
				if (dragGadget != null && m_settingsTree.m_window.WindowTitleBar.IsTopLevelWindow())
				{
					rect extents = dragGadget.RelativeContentRect;
					float maxx = dragGadget.ParentDimensions.x, maxy = dragGadget.ParentDimensions.y;
					float h = m_settingsTree.m_window.RelativeContentRect.h;
					float x = MathHelper.Clamp(extents.x,0,maxx - extents.w);
					float y = MathHelper.Clamp(extents.y,0,maxy - h);
					// Position and layout are only rewritten when clamping actually moved
					// something.
					if (x != extents.x || y != extents.y)
					{
						dragGadget.Left = new GUIAlignmentInput(x, eGUIAlignmentMode.Pixel, false);
						dragGadget.Top  = new GUIAlignmentInput(y, eGUIAlignmentMode.Pixel, false);
						dragGadget.DirtyLayout();
					}
				}
			}
		}

		public void Initialise(ModulePackage _ide)
		{
			m_ide = _ide;
			string _page = null;
			// Params[0] is an optional page name, and Params[1] is an optional hotkey name used
			// only by the "Redefine Keys" page.
			if (_ide.Params != null && _ide.Params.Length != 0)
			{
				_page = _ide.Params[0].ToString();
			}

			// Only the first open builds the window; later opens just focus it.
			if (m_settingsTree == null)
			{
				CreateWindow();
			}
			else
			{
				_ide.WindowManager.SetFocus(m_settingsTree.m_window,true);
			}
			if (!string.IsNullOrEmpty(_page))
			{
				m_settingsTree.ShowSetting(_page);
			}
			if (_page == "Redefine Keys")
			{
				foreach (SettingsTree.SettingsEntry entry in m_settingsTree.m_valueGadgets)
				{
					var rk = entry.ValueGadget as SolbeTec.GUI.Gadgets.Settings.RedefineKeys.RedefineKeys;
					if (rk != null)
					{
						// The hotkey jump runs once, on the next pre-process pass after
						// ShowSetting: the handler removes itself before calling GoToHotkeyEntry.
						if (_ide.Params.Length > 1)
						{
							WindowManager.OnPreProcess.DoEveryTime(_a =>
							{
								WindowManager.OnPreProcess.RemoveThis();
								rk.GoToHotkeyEntry((string)_ide.Params[1]);
							});
						}
						// The search stops at the first RedefineKeys gadget, whether or not a
						// hotkey was given.
						break;
					}
				}
			}
		}

		#endregion

		#region Dialog Specifics

		private void CreateWindow()
		{
			m_settingsTree = new SettingsTree(m_ide, "prefs_tree_layout");
			m_settingsTree.LayoutMediators = new[] { Runtime.DnsGadgetsMediator.instance };
			m_settingsTree.m_WindowManager.AddWindow(m_settingsTree.m_window, false);
			m_settingsTree.m_WindowManager.SetFocus(m_settingsTree.m_window, true);
			StyleManager.Set(m_settingsTree, "prefs_helptags");

			// The navigation tree is built from individual preferences in all three scopes,
			// matched with a trailing wildcard.
			PrefSearchOptions searchOpts = PrefSearchOptions.individual;
			List<KeyValuePair<string, Preference>> matchingPrefs = PreferencesManager.Find("cloud.*", searchOpts);
			matchingPrefs.AddRange(PreferencesManager.Find("machine.*", searchOpts));
			matchingPrefs.AddRange(PreferencesManager.Find("org.*", searchOpts));

			// Hook up the callbacks.
			m_settingsTree.OnGetSettings += _path => GetPreferencesList(_path);
			m_settingsTree.OnSaveSetting += SetPreference;
			((GUIBase)m_settingsTree.m_window).OnMouseUp += PreferencesDialog_OnMouseUp;
			// Geometry is captured when closing begins, while the window is still intact.
			m_settingsTree.m_window.OnCloseBegin += () => m_windowInfo = new UserPrefs.WindowInfo(m_settingsTree.m_window, "PreferencesDialog", false);
			((GUIBase)m_settingsTree.m_window).OnDestroyed += _g => Shutdown();

			m_settingsTree.PopulateNavTree(matchingPrefs);

			// Restore window position and dock state
			if (m_windowInfo != null)
			{
				m_settingsTree.m_window.Left = m_windowInfo.left;
				m_settingsTree.m_window.Top = m_windowInfo.top;
				m_settingsTree.m_window.Width = m_windowInfo.width;
				m_settingsTree.m_window.Height = m_windowInfo.height;
				m_ide.RestoreDockState((GUIBase)m_settingsTree.m_window);
			}
		}

		[global::CorePlugins.Attributes.PluginFunction("preferences_delete_node", "delete_preference_node", "Deletes a node from Preferences")]
		public void DeleteNode(string _namespace)
		{
			m_settingsTree.DeleteNode(_namespace);
		}

		[global::CorePlugins.Attributes.PluginFunction("preference_add_node", "add_preference_node", "Adds a node to Preferences")]
		public void AddNode(string _namespace)
		{
			m_settingsTree.AddNode(_namespace);
		}

		[global::CorePlugins.Attributes.PluginFunction("preference_refresh","refresh_preference_node","Refresh current Preferences")]
		public void Refresh(string _pref_namespace)
		{
			// The prefix before the first dot and the final segment are stripped. For example,
			// "org.editor.fontSize" gives f = 3 and l = 10, so Substring(4, 6) = "editor", which
			// becomes "editor.*". "org.a.b.c" gives "a.b" unchanged. A name with fewer than two
			// dots refreshes nothing.
			var f = _pref_namespace.IndexOf(".");
			var l = _pref_namespace.LastIndexOf(".");
			if (f != -1 && l != -1 && f != l)
			{
				var node_namespace = _pref_namespace.Substring(f + 1, l - f - 1);
				var dots = node_namespace.IndexOf('.');
				if (dots == -1) { node_namespace += ".*"; }
				m_settingsTree.RefreshPage(node_namespace);
			}
		}

		void Shutdown()
		{
			m_settingsTree = null;
			PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);
		}

		public List<KeyValuePair<string, Preference>> GetPreferencesList(string _path)
		{
			// An empty or null path returns an empty list instead of searching the bare scope
			// prefixes.
			if (!String.IsNullOrEmpty(_path))
			{
				PrefSearchOptions searchOpts = PrefSearchOptions.individual;
				// Unlike the navigation search, this one also includes classes.
				searchOpts = searchOpts | PrefSearchOptions.classes;
				List<KeyValuePair<string, Preference>> matchingPrefs = PreferencesManager.Find("cloud." + _path, searchOpts);
				matchingPrefs.AddRange(PreferencesManager.Find("machine." + _path, searchOpts));
				matchingPrefs.AddRange(PreferencesManager.Find("org." + _path, searchOpts));
				return matchingPrefs;
			}
			else
			{
				return new List<KeyValuePair<string, Preference>>();
			}
		}

		private void SetPreference(string _name, object _value)
		{
			// The boxed runtime type selects the typed Set overload. Null and unlisted types fall
			// through to Set<object>.
			if (_value is string)
			{
				PreferencesManager.Set<string>(_name, (string)_value);
			}
			else if (_value is bool)
			{
				PreferencesManager.Set<bool>(_name, (bool)_value);
			}
			else if (_value is float)
			{
				PreferencesManager.Set<float>(_name, (float)_value);
			}
			else if (_value is int)
			{
				PreferencesManager.Set<int>(_name, (int)_value);
			}
			else if (_value is long)
			{
				PreferencesManager.Set<long>(_name, (long)_value);
			}
			else if (_value is Colour)
			{
				PreferencesManager.Set<Colour>(_name, (Colour)_value);
			}
			else
			{
				PreferencesManager.Set<object>(_name, _value);
			}
		}

		#endregion

		#region IDisposable

		public void Dispose()
		{
			// Dispose(bool) only records that disposal happened, so repeated calls do nothing
			// further.
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		#endregion

		#region Plugin functions
		[global::CorePlugins.Attributes.PluginFunction("get_prefs_helptag", "get_help_tag", "get selected preference help tag")]
		public string GetPrefsHelpTag()
		{
			// Returns null when no preferences window is open.
			string result = null;
			if (m_settingsTree != null)
			{
				result = m_settingsTree.GetHelpTag();
			}
			return result;
		}

		[global::CorePlugins.Attributes.PluginFunction("close_preferences_dialog", "close_project_layout", "Close preferences dialog")]
		public void ClosePreferencesDialog()
		{
			if (m_settingsTree!=null && m_settingsTree.m_window != null)
			{
				// Closes with the Cancel reason, then deactivates the module explicitly.
				m_settingsTree.m_window.Close(eWindowCloseReason.Cancel);
				PluginManager.ResourceEditorManager.DeactivateModule(GetType(), this);					
			}
		}
		#endregion

		// Protected implementation of Dispose pattern.
		protected virtual void Dispose(bool disposing)
		{
			if (disposed)
				return;

			disposed = true;
		}

		~PreferencesDialog()
		{
			Dispose(false);
		}
	}
}
