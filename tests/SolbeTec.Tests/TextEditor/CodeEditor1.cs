using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using FendaRen;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.DnD.Arguments;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Tests.GoTo;
using SolbeTec.Tests.GUI;
using SolbeTec.TextEditor;
using SolbeTec.Utils;

namespace SolbeTec.Tests.TextEditor
{
	/// <summary>
	/// Code editor 1 as the user's preferences load it while code editor 2 is off (its commands installed),
	/// over an opened project whose functions it has read, with the workspace tab open; all put back on dispose.
	/// </summary>
	internal sealed class CodeEditor1 : IDisposable
	{
		private readonly FieldInfo m_once = typeof(TextEditorManager).GetField("m_bSettingsInitialised", BindingFlags.NonPublic | BindingFlags.Static);
		private readonly object m_settingsMade;
		private readonly (SaveHelper.SaveCodeDelegate, SaveHelper.SaveDnDDelegate, ISearchReplaceDriver, ICodePublisher2Driver, Type) m_installed;
		private readonly bool m_published;
		private readonly FieldInfo m_bookmarksMade = typeof(SolbeTec.Plugins.ScriptEditor2.BookmarkManager).GetField("ms_instance", BindingFlags.NonPublic | BindingFlags.Static);
		private readonly object m_bookmarksBefore;
		private readonly IBookmarkManager m_bookmarkManager = SolbeTec.IDE.BookmarkManager;
		private readonly IDisposable m_signedIn;
		// the tabs opened, closed on dispose: each holds its script's document (kept by its macro path, the next project's too)
		private readonly List<TextDocumentTabItem> m_tabs = new List<TextDocumentTabItem>();

		public IdeProject Project { get; }
		private readonly bool m_ownProject;

		public CodeEditor1(IdeBundles _ide, string _userDirectory = null) : this(_ide.Desk, _userDirectory) { }

		/// <param name="_otherScript">when given, the project also holds a script scr_other of this code</param>
		/// <param name="_project">when given, the project opened already, which the test keeps (else one is opened and closed here)</param>
		public CodeEditor1(GuiDesk _desk, string _userDirectory = null, string _otherScript = null, IdeProject _project = null)
		{
			m_settingsMade = m_once.GetValue(null);
			m_installed = (SaveHelper.SaveCodeCallback, SaveHelper.SaveDnDCallback, SearchReplace.Driver, CodePublisher2.Driver, DnDCodeInput.ProxyType);
			m_published = CodePublisher.IsActive;
			m_bookmarksBefore = m_bookmarksMade.GetValue(null);
			// the user's preferences load at the sign-in: with code editor 2 off, code editor 1 installs its commands
			m_once.SetValue(null, false);
			m_signedIn = SolbeTec.Tests.IDE.IdeSetUp.SignedIn(_userDirectory ?? Path.Combine(Path.GetTempPath(), "no-user-prefs-" + Guid.NewGuid().ToString("N")));
			IdeProject.SetUpIde();
			m_ownProject = _project == null;
			Project = _project ?? new IdeProject(_otherScript: _otherScript);
			var until = DateTime.UtcNow.AddSeconds(10);
			while (!TextEditorManager.CodeDef.GetUserFunctions().Any(f => f.Value.m_functions?.ContainsKey("player_jump") == true) && DateTime.UtcNow < until)
			{
				Command.execute("ide_tick");
				System.Threading.Thread.Sleep(20);
			}
			_desk.Manager.OpenLocalisedWorkspaceTab("Workspace_TabTitle");
		}

		/// <summary>The current project's script opened through "open_script_editor", its text handed in by the file system tick.</summary>
		public TextDocumentTabItem Open(string _script)
		{
			var script = ProjectInfo.Current.FindResourceByName(_script);
			Command.execute("open_script_editor", new List<ResourceBase> { script });
			var tab = (TextDocumentTabItem)DocumentTabItem.FindAllDocumentTabs(script).Single();
			Document doc = tab.GetDocument().GetDocument();
			System.Threading.SpinWait.SpinUntil(() => { SolbeTec.FileAPI.FileSystem.Tick(false); return doc.GetText().Length > 0; }, TimeSpan.FromSeconds(10));
			m_tabs.Add(tab);
			return tab;
		}

		public void Dispose()
		{
			m_tabs.Where(_t => !_t.Destroyed).ToList().ForEach(_t => _t.Destroy());
			typeof(TextEditorManager).GetMethod("ClearRegisteredCommands", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
			(SaveHelper.SaveCodeCallback, SaveHelper.SaveDnDCallback, SearchReplace.Driver, CodePublisher2.Driver, DnDCodeInput.ProxyType) = m_installed;
			CodePublisher.SetActive(m_published);
			m_once.SetValue(null, m_settingsMade);
			PreferencesManager.OnChange.Remove((PreferencesManager.PreferenceChangeEvent)Delegate.CreateDelegate(typeof(PreferencesManager.PreferenceChangeEvent),
				typeof(TextEditorManager).GetMethod("OnPreferencesChanged", BindingFlags.NonPublic | BindingFlags.Static)));
			m_bookmarksMade.SetValue(null, m_bookmarksBefore);
			SolbeTec.IDE.BookmarkManager = m_bookmarkManager;
			TextEditorManager.Quit();
			if (m_ownProject)
				Project.Dispose();
			m_signedIn.Dispose();
		}
	}
}
