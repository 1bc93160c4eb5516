using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Core.CoreOS.Graphics;
using Core.CoreOS.Library;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;

namespace SolbeTec.Tests.GUI
{
	/// <summary>
	/// A desktop with the IDE's window manager on it, set up as IDE.Initialise does before the
	/// signed-configuration check, plus the gadget factory and style table the layouts need. A test
	/// puts its windows on it and drives them with mouse states as the main loop passes them on.
	/// </summary>
	public sealed class GuiDesk : IDisposable
	{
		private static readonly object ms_lock = new object();
		private static bool ms_gadgetsRegistered;
		private readonly List<GUIBase> m_windows = new List<GUIBase>();
		private readonly List<string> m_layoutFiles = new List<string>();

		public GuiDesk()
		{
			lock (ms_lock)
			{
				StartRenderer();
				// The IDE's statics are made before the file system exists, as in the program (its
				// account manager then skips reading its file, whose name is in the hidden strings)
				if (!ms_gadgetsRegistered)
				{
					var fileSystem = typeof(SolbeTec.FileAPI.FileSystem).GetField("ms_FileSystem", BindingFlags.NonPublic | BindingFlags.Static);
					object current = fileSystem.GetValue(null);
					fileSystem.SetValue(null, null);
					try
					{
						System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(global::SolbeTec.IDE).TypeHandle);
					}
					finally
					{
						fileSystem.SetValue(null, current);
					}
				}
				if (global::SolbeTec.IDE.WindowManager == null)
				{
					// IDE.Initialise makes the window manager first of all (behind it lies the gate)
					typeof(global::SolbeTec.IDE).GetProperty("WindowManager").SetValue(null, new WindowManager());
					global::SolbeTec.IDE.WindowManager.Initialise();
				}
				Language.Initialise();
				if (typeof(StyleManager).GetField("Styles", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null) == null)
					StyleManager.Initialise();
				// the window manager's Initialise has registered the toolkit's gadgets
				ms_gadgetsRegistered = true;
				m_master = global::SolbeTec.IDE.MasterDesktopID;
				m_before = Manager.Desktops.ToDictionary(_id => _id, _id => Windows(_id));
			}
		}

		private readonly int m_master;
		private readonly Dictionary<int, List<GUIBase>> m_before;

		private static bool Inside(GUIBase _gadget, GUIBase _window)
		{
			for (var g = _gadget; g != null; g = g.parent)
				if (g == _window)
					return true;
			return false;
		}

		/// <summary>The windows (and on-top windows) of a desktop.</summary>
		private List<GUIBase> Windows(int _desktop)
		{
			var details = Manager.GetDesktopDetails(_desktop);
			// (not the desktop's chrome, which the window manager keeps for the desktop's life)
			return details == null ? new List<GUIBase>() : details.WindowList.Concat(details.OnTopWindowList).Where(_w => !Inside(details.Chrome?.tabControl, _w)).ToList();
		}

		/// <summary>The renderer, a desktop and the style table, as the program makes them before anything is drawn.</summary>
		public static void StartRenderer()
		{
			lock (ms_lock)
			{
				if (DesktopManager.Current == null)
				{
					UserIdleTimeActionManager.Init(() => 0);
					WeakReferenceUpdateManager.Init();
					Scene.Initialise();
					DesktopManager.Current = new Desktop(0, 0, 320, 240, "gui tests", WindowState.Normal);
				}
				if (typeof(StyleManager).GetField("Styles", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null) == null)
					StyleManager.Initialise();
			}
		}

		public WindowManager Manager => global::SolbeTec.IDE.WindowManager;

		/// <summary>Registers a layout file holding _layouts (Layout elements) as the skin's files are.</summary>
		public void RegisterLayouts(string _layouts)
		{
			string path = Path.Combine(Path.GetTempPath(), "gui_desk_" + Guid.NewGuid() + ".xml");
			File.WriteAllText(path, "<Layouts>" + _layouts + "</Layouts>");
			m_layoutFiles.Add(path);
			LayoutManager.RegisterLayoutFile(path);
		}

		/// <summary>A window of the given size at the desktop's origin, holding _content.</summary>
		public GUIBase Window(GUIBase _content, float _w = 300, float _h = 200)
		{
			var window = new GUIBase("test_window");
			window.Left = GUIMeasurement.NativePixels(0);
			window.Top = GUIMeasurement.NativePixels(0);
			window.Width = GUIMeasurement.NativePixels(_w);
			window.Height = GUIMeasurement.NativePixels(_h);
			if (_content != null)
				window.AddChildGadget(_content);
			m_windows.Add(window);
			Manager.AddWindow(window);
			Layout();
			return window;
		}

		public void Layout() => Manager.UpdateLayout(320, 240);

		/// <summary>A press and release of _button at a desktop point, each followed by a layout pass.</summary>
		public void Click(float _x, float _y, eMouseButtons _button = eMouseButtons.Left)
		{
			Manager.HandleMouse((int)_x, (int)_y, eMouseButtons.None);
			Manager.HandleMouse((int)_x, (int)_y, _button);
			Layout();
			Manager.HandleMouse((int)_x, (int)_y, eMouseButtons.None);
			Layout();
		}

		public void Click(GUIBase _gadget, eMouseButtons _button = eMouseButtons.Left)
		{
			rect r = _gadget.AbsoluteContentRect;
			Click(r.x + r.w / 2, r.y + r.h / 2, _button);
		}

		/// <summary>A left press on the middle of _gadget, a move to a desktop point and the release there, each followed by a layout pass.</summary>
		public void Drag(GUIBase _gadget, float _x, float _y)
		{
			rect r = _gadget.AbsoluteContentRect;
			Manager.HandleMouse((int)(r.x + r.w / 2), (int)(r.y + r.h / 2), eMouseButtons.None);
			Manager.HandleMouse((int)(r.x + r.w / 2), (int)(r.y + r.h / 2), eMouseButtons.Left);
			Layout();
			Manager.HandleMouse((int)_x, (int)_y, eMouseButtons.Left);
			Layout();
			Manager.HandleMouse((int)_x, (int)_y, eMouseButtons.None);
			Layout();
		}

		/// <summary>A gadget carrying _tag (as the asset browser's rows carry their resource), in a small window of its own
		/// at the desktop's origin, dragged with the mouse onto a desktop point; the window then goes.</summary>
		public void DragTag(object _tag, float _x, float _y)
		{
			GUIBase window = Window(null, 16, 16);
			window.Tag = _tag;
			window.AllowDrag = true;
			Drag(window, _x, _y);
			Manager.RemoveWindow(window);
		}

		/// <summary>As DragTag, onto the middle of _gadget.</summary>
		public void DragTag(object _tag, GUIBase _gadget)
		{
			rect r = _gadget.AbsoluteContentRect;
			DragTag(_tag, r.x + r.w / 2, r.y + r.h / 2);
		}

		public void Dispose()
		{
			foreach (var window in m_windows)
				Manager.RemoveWindow(window);
			// what the test's editors left on the desktops, and the desktops they added, go (their
			// gadgets would go on answering the window manager's frame events in later tests)
			foreach (int desktop in Manager.Desktops)
			{
				foreach (var window in Windows(desktop).Except(m_before.GetValueOrDefault(desktop) ?? new List<GUIBase>()))
				{
					Manager.RemoveWindow(window);
					window.Destroy();
				}
				if (!m_before.ContainsKey(desktop))
					Manager.CloseDesktop(desktop);
			}
			global::SolbeTec.IDE.MasterDesktopID = m_master;
			Manager.HandleMouse(-1, -1, eMouseButtons.None);
			foreach (var path in m_layoutFiles)
			{
				LayoutManager.UnregisterLayoutFile(path);
				File.Delete(path);
			}
		}
	}
}
