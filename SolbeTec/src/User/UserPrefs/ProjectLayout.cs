using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.Plugins;
using SolbeTec.Resources;

namespace SolbeTec.User.UserPrefs
{
	/// <summary>
	/// The open windows of a project, kept between sessions: every registered gadget writes its
	/// node when the project closes, and on the next load each node is handed back to the
	/// command the gadget registered. Modules may keep a document of their own as well. The file
	/// lives in a per-project folder under the user's local directory.
	/// </summary>
	public static class ProjectLayout
	{
		private const string LAYOUT_FILE = "project_layout.xml";
		private const string NODE_ROOT = "ProjectLayout";
		private const string NODE_GADGET = "Gadget";
		private const string NODE_MODULE = "ModuleData";
		private const string ATTR_COMMAND = "LoadCommand";
		private const string ATTR_TYPE = "Type";

		private static readonly Dictionary<GUIBase, LayoutRegisteredGadget> ms_gadgets = new Dictionary<GUIBase, LayoutRegisteredGadget>();
		private static readonly Dictionary<string, XmlDocument> ms_moduleData = new Dictionary<string, XmlDocument>();
		private static WindowManager ms_windowManager;

		/// <summary>
		/// Off while a project is being converted, so its layout is not written.
		/// </summary>
		public static bool SaveLayout { get; set; } = true;

		/// <summary>
		/// True while the saved windows are being reopened.
		/// </summary>
		public static bool RestoringDesktops { get; private set; }

		public static WeakEventStruct<Action<XmlElement>> OnProjectNodeSave = new WeakEventStruct<Action<XmlElement>>();
		public static WeakEventStruct<Action<XmlElement>> OnProjectNodeLoad = new WeakEventStruct<Action<XmlElement>>();

		public static void Initialise(WindowManager _windowManager)
		{
			ms_windowManager = _windowManager;
			IDE.OnProjectLoaded.DoEveryTime(Load);
			IDE.OnProjectCloseBegin.DoEveryTime(() =>
			{
				Save();
				lock (ms_gadgets)
					ms_gadgets.Clear();
				ms_moduleData.Clear();
			});
		}

		/// <summary>
		/// The folder holding the layout files of the project at _projectFile.
		/// </summary>
		public static string GetLayoutDirectory(string _projectFile)
		{
			string fullPath = Path.GetFullPath(MacroExpansion.Expand(_projectFile ?? ""));
			string hash;
			using (SHA1 sha = SHA1.Create())
				hash = Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(fullPath))).Substring(0, 8);
			return Path.Combine(MacroExpansion.Expand("${local_directory}"), "Layouts", Path.GetFileNameWithoutExtension(fullPath) + "_" + hash);
		}

		/// <summary>
		/// Keeps _gadget's layout: _save writes its node, and _loadCommand gets the node back on
		/// the next load. The entry goes when the gadget is destroyed.
		/// </summary>
		public static void RegisterForSave(GUIBase _gadget, IProvideIDE _owner, SaveProjectLayout _save, string _loadCommand)
		{
			if (_gadget == null || _save == null)
				return;
			lock (ms_gadgets)
				ms_gadgets[_gadget] = new LayoutRegisteredGadget(_owner, _save, _loadCommand);
			_gadget.OnDestroyed.DoOnce(_g => { lock (ms_gadgets) ms_gadgets.Remove(_g); });
		}

		public static void RegisterModuleData(Type _module, XmlDocument _data)
		{
			if (_module != null)
				ms_moduleData[_module.FullName] = _data;
		}

		public static XmlElement RetrieveModuleData(Type _module)
		{
			return _module != null && ms_moduleData.TryGetValue(_module.FullName, out var doc) ? doc?.DocumentElement : null;
		}

		private static string LayoutFile(GMProject _project)
		{
			string path = ProjectInfo.GetProjectPath(_project);
			return string.IsNullOrEmpty(path) ? null : Path.Combine(GetLayoutDirectory(path), LAYOUT_FILE);
		}

		/// <summary>
		/// Writes the current project's layout.
		/// </summary>
		public static void Save()
		{
			GMProject project = ProjectInfo.Current;
			string file = project != null ? LayoutFile(project) : null;
			if (!SaveLayout || file == null)
				return;
			SaveAtPath(file);
		}

		/// <summary>
		/// Writes the current layout to _file (the save-layout command's chosen file).
		/// </summary>
		public static void SaveAtPath(string _file)
		{
			string file = _file;
			XmlDocument doc = new XmlDocument();
			XmlElement root = doc.CreateElement(NODE_ROOT);
			doc.AppendChild(root);
			if (OnProjectNodeSave.HasListeners)
				OnProjectNodeSave.Throw(root);

			List<LayoutRegisteredGadget> gadgets;
			lock (ms_gadgets)
				gadgets = ms_gadgets.Values.ToList();
			foreach (var gadget in gadgets)
			{
				XmlElement node = doc.CreateElement(NODE_GADGET);
				node.SetAttribute(ATTR_COMMAND, gadget.LoadCommand ?? "");
				gadget.SaveLayoutDelegate(doc, node);
				root.AppendChild(node);
			}
			foreach (var pair in ms_moduleData)
			{
				if (pair.Value?.DocumentElement == null)
					continue;
				XmlElement node = doc.CreateElement(NODE_MODULE);
				node.SetAttribute(ATTR_TYPE, pair.Key);
				node.AppendChild(doc.ImportNode(pair.Value.DocumentElement, true));
				root.AppendChild(node);
			}

			try
			{
				Directory.CreateDirectory(Path.GetDirectoryName(file));
				doc.Save(file);
			}
			catch (Exception e)
			{
				Log.WriteLine(eLog.Critical, "Could not save the project layout {0}: {1}", file, e.Message);
			}
		}

		/// <summary>
		/// Forgets the current project's saved layout, so it opens with none next time.
		/// </summary>
		public static void ResetLayout()
		{
			lock (ms_gadgets)
				ms_gadgets.Clear();
			ms_moduleData.Clear();
			GMProject project = ProjectInfo.Current;
			string file = project != null ? LayoutFile(project) : null;
			if (file != null && File.Exists(file))
				File.Delete(file);
		}

		/// <summary>
		/// Reads the current project's layout: module data first, then the element each gadget saved
		/// under its node goes to its load command. With none, what waits on the layout restore goes on.
		/// </summary>
		private static void Load()
		{
			GMProject project = ProjectInfo.Current;
			string file = project != null ? LayoutFile(project) : null;
			if (file != null && File.Exists(file))
				LoadLayoutFile(file);
			else if (project != null)
				IDE.OnCompleteLayoutRestore.Throw();
		}

		/// <summary>
		/// Reads the layout in _file (the current project's, or one the load-layout command chose);
		/// its gadgets are restored between OnRestoreLayout and OnCompleteLayoutRestore.
		/// </summary>
		public static void LoadLayoutFile(string _file)
		{
			string file = _file;
			XmlDocument doc = new XmlDocument();
			try
			{
				doc.Load(file);
			}
			catch (Exception e)
			{
				Log.WriteLine(eLog.Critical, "Could not read the project layout {0}: {1}", file, e.Message);
				return;
			}
			XmlElement root = doc.DocumentElement;
			if (root == null)
				return;

			foreach (XmlElement node in root.SelectNodes(NODE_MODULE).OfType<XmlElement>())
			{
				if (node.FirstChild is XmlElement data)
				{
					XmlDocument moduleDoc = new XmlDocument();
					moduleDoc.AppendChild(moduleDoc.ImportNode(data, true));
					ms_moduleData[node.GetAttribute(ATTR_TYPE)] = moduleDoc;
				}
			}

			if (OnProjectNodeLoad.HasListeners)
				OnProjectNodeLoad.Throw(root);

			RestoringDesktops = true;
			IDE.OnRestoreLayout.Throw();
			try
			{
				foreach (XmlElement node in root.SelectNodes(NODE_GADGET).OfType<XmlElement>())
				{
					string command = node.GetAttribute(ATTR_COMMAND);
					if (!string.IsNullOrEmpty(command))
						Command.execute(command, node.FirstChild as XmlElement ?? node);
				}
			}
			finally
			{
				RestoringDesktops = false;
				IDE.OnCompleteLayoutRestore.Throw();
			}
		}
	}
}
