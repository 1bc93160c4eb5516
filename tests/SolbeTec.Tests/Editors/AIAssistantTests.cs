using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Tests.GoTo;
using SolbeTec.Tests.GUI;
using Xunit;

namespace SolbeTec.Tests.Editors
{
	/// <summary>
	/// The AI assistant plugin loaded by the plugin manager. Its module opens the window only for a
	/// licence that names an internal developer, and the premium assistant only for a signed-in user,
	/// so the tests begin behind those checks: they build the window's panel as the module does and
	/// drive its chat manager as the window's pages do, on the open project.
	/// </summary>
	[Collection("CoreOS SDL")]
	public class AIAssistantTests
	{
		/// <summary>The loaded plugin's chat manager.</summary>
		private static Type ChatManager => PluginManager.ResourceEditorManager.ResourceEditors
			.Single(_e => _e.Plugin.ParentBundle.Name == "AIAssistant").PluginInterface.GetType().Assembly
			.GetType("SolbeTec.Plugins.AIAssistant.ChatManager");

		private static object Call(string _method, params object[] _args)
			=> ChatManager.GetMethod(_method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, _args);

		/// <summary>The plugin loaded, a project open and a user at the IDE who has not signed in (as the account manager leaves one offline).</summary>
		private static void Run(Action<IdeProject> _test)
		{
			EditorPlugin.Run(() =>
			{
				SolbeTec.IDE.UserManager.A(new SolbeTec.User.User("42", "someone", null, "someone@example.invalid", true, null, null, null, null, null, null));
				try
				{
					using var project = new IdeProject();
					Call("Initialise");
					_test(project);
				}
				finally
				{
					// the chat manager's hooks on the IDE go with the plugin (its first-time set-up made them)
					Type chats = ChatManager;
					Action Hook(string _name) => (Action)Delegate.CreateDelegate(typeof(Action), chats.GetMethod(_name, BindingFlags.NonPublic | BindingFlags.Static));
					SolbeTec.IDE.OnUserChanged.Remove(Hook("OnUserChanged"));
					SolbeTec.IDE.OnProjectClosed.Remove(Hook("OnMainProjectClosed"));
					SolbeTec.IDE.UserManager.A((SolbeTec.User.User)null);
				}
			}, ("AIAssistant", "AIAssistant"));
		}

		private static IList<SolbeTec.User.IAIChatService> Services
			=> (IList<SolbeTec.User.IAIChatService>)ChatManager.GetProperty("ChatServices").GetValue(null);

		/// <summary>A question sent to _service in _chat, and the frames run until its answer is in.</summary>
		private static GMAIChatEntry Ask(GuiDesk _desk, GMAIChat _chat, SolbeTec.User.IAIChatService _service, string _query, Action _whileWaiting = null)
		{
			Call("SendQuery", _query, _chat, _service);
			GMAIChatEntry entry = _chat.entries.Last();
			Assert.Equal(_query, entry.query);
			for (int i = 0; i < 300 && entry.response == null; i++)
			{
				_whileWaiting?.Invoke();
				Thread.Sleep(50);
				_desk.Manager.PostInput();
			}
			return entry;
		}

		[Fact]
		public void AChatsEntriesAreListedFlaggedDeletedAndSavedWithTheProject()
		{
			using var desk = new GuiDesk();
			Run(project =>
			{
				// the assistant's window as its module makes it, a new chat opened in it and a question typed and sent
				Type panelType = ChatManager.Assembly.GetType("SolbeTec.Plugins.AIAssistant.AIAsstWindowPanel");
				var panel = (GUIBase)Activator.CreateInstance(panelType, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { new WindowInterface(desk.Manager, null) }, null);
				desk.Window(panel, 400, 600);
				panelType.GetMethod("OpenNewChat").Invoke(panel, new object[] { null, null });
				var chat = Assert.Single(((IEnumerable)Call("GetAllChats")).Cast<GMAIChat>());
				panel.FindGadget<TextBox>("entry_text").Text = "How do I jump?";
				panel.FindGadget<Button>("btn_send").ClickButton();
				GMAIChatEntry kept = Assert.Single(chat.entries);
				Assert.True(SpinWait.SpinUntil(() => { desk.Manager.PostInput(); return kept.response != null; }, 15000), "no answer");
				Assert.Contains("How do I jump?", kept.response);
				Assert.Equal("How do I jump?", chat.displayName);
				var local = Services.Single(_s => _s.IsLocal);
				GMAIChatEntry dropped = Ask(desk, chat, local, "And how do I fall?");

				Type sort = ChatManager.Assembly.GetType("SolbeTec.Plugins.AIAssistant.eChatSort");
				Type filter = ChatManager.Assembly.GetType("SolbeTec.Plugins.AIAssistant.eChatFilter");
				Assert.Equal(new[] { kept, dropped }, ((IEnumerable)Call("GetChatEntries", chat, Enum.ToObject(sort, 0), Enum.ToObject(filter, 0))).Cast<GMAIChatEntry>());
				// the flag dialog's send: the chosen reason's index plus one
				kept.responseFlag = (GMAIChatEntry.eResponseFlag)1;
				Call("DeleteChatResponse", chat, dropped);
				Assert.Equal(new[] { kept }, chat.entries);

				var done = new ManualResetEventSlim();
				bool ok = false;
				project.Project.FullSave(_r => { ok = true; done.Set(); }, (_r, _p) => { }, _r => done.Set());
				Assert.True(done.Wait(TimeSpan.FromSeconds(30)) && ok, "save failed");

				SolbeTec.IDE.CloseProjectImmediate();
				done.Reset();
				Assert.True(ProjectInfo.LoadProject(Path.Combine(project.Dir, "Game.yyp"), true, _r => done.Set(), (_r, _p) => { }, _r => done.Set()));
				Assert.True(done.Wait(TimeSpan.FromSeconds(30)) && SpinWait.SpinUntil(() => ProjectInfo.Loading == null, 5000), "load failed");
				Call("Initialise");
				GMAIChat read = Assert.Single(((IEnumerable)Call("GetAllChats")).Cast<GMAIChat>());
				Assert.Equal(chat.displayName, read.displayName);
				GMAIChatEntry entry = Assert.Single(read.entries);
				Assert.Equal((kept.query, kept.response), (entry.query, entry.response));
				Assert.True(entry.IsFlagged);
			});
		}

		// A signed-in user's first chat goes into their private chat project, which the assistant saves
		// (as its module does on close); the project opened again reads it back from there.
		[Fact]
		public void ASignedInUsersNewChatIsSavedWhereTheProjectsNextLoadReadsIt()
		{
			using var desk = new GuiDesk();
			Run(project =>
			{
				string userBefore = MacroExpansion.GetMacros().GetValueOrDefault("user_directory");
				MacroExpansion.Add("user_directory", Path.Combine(project.Dir, "someone_42"));
				// the user the sign-in leaves at the IDE (with its session)
				SolbeTec.IDE.UserManager.A(new SolbeTec.User.User("42", "someone", "session", "someone@example.invalid", true, null, null, null, null, null, null));
				try
				{
					var chat = Assert.IsType<GMAIChat>(Call("CreateNewChat", "Jumping"));
					Call("SaveLocalProject");
					var saving = ChatManager.GetField("mbLocalProjSaving", BindingFlags.NonPublic | BindingFlags.Static);
					Assert.True(SpinWait.SpinUntil(() => !(bool)saving.GetValue(null), 30000), "save never ended");

					SolbeTec.IDE.CloseProjectImmediate();
					var done = new ManualResetEventSlim();
					Assert.True(ProjectInfo.LoadProject(Path.Combine(project.Dir, "Game.yyp"), true, _r => done.Set(), (_r, _p) => { }, _r => done.Set()));
					Assert.True(done.Wait(TimeSpan.FromSeconds(30)) && SpinWait.SpinUntil(() => ProjectInfo.Loading == null, 5000), "load failed");
					Call("Initialise");
					Assert.True(SpinWait.SpinUntil(() => { desk.Manager.PostInput(); return (bool)ChatManager.GetProperty("ChatsLoaded").GetValue(null); }, 15000), "chats never loaded");
					Assert.Equal(chat.name, Assert.Single(((IEnumerable)Call("GetAllChats")).Cast<GMAIChat>()).name);
				}
				finally
				{
					MacroExpansion.Add("user_directory", userBefore);
				}
			});
		}

		[Fact]
		public void ARightClickOnAListedChatOpensItsMenuAndALeftClickDoesNot()
		{
			using var desk = new GuiDesk();
			Run(project =>
			{
				// the IDE's shortcut state (as IDE.Initialise makes it), and the assistant's panel with one chat, showing its chat history page
				if (SolbeTec.KeyboardShortcuts.KeyboardShortcutManager.CurrentCombo == null)
					SolbeTec.KeyboardShortcuts.KeyboardShortcutManager.Initialize();
				Type panelType = ChatManager.Assembly.GetType("SolbeTec.Plugins.AIAssistant.AIAsstWindowPanel");
				var panel = (GUIBase)Activator.CreateInstance(panelType, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { new WindowInterface(desk.Manager, null) }, null);
				desk.Window(panel, 300, 240);
				panelType.GetMethod("OpenNewChat").Invoke(panel, new object[] { null, null });
				Type page = ChatManager.Assembly.GetType("SolbeTec.Plugins.AIAssistant.eAIAsst_Page");
				panelType.GetMethod("GotoPage", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(panel, new object[] { Enum.Parse(page, "ChatHistory"), null, true });
				for (int i = 0; i < 3; i++)
				{
					desk.Manager.PreProcess(TimeSpan.FromMilliseconds(20));
					desk.Manager.PostInput();
					desk.Layout();
					desk.Manager.PostLayout();
					desk.Manager.Process(TimeSpan.FromMilliseconds(20));
				}
				var rows = new List<GUIBase>();
				panel.FindGadgets(ref rows, _g => _g.GetType().Name == "ChatItemGadget");
				GUIBase row = Assert.Single(rows);
				// a point on the row itself, not on one of its buttons or labels
				rect r = row.AbsoluteContentRect;
				int x = Enumerable.Range((int)r.x, (int)r.w).First(_x => desk.Manager.GetMouseOverGadget(_x, (int)(r.y + r.h / 2)) == row);
				IEnumerable<ContextMenu> Open() => desk.Manager.Desktops.SelectMany(_d => desk.Manager.GetDesktopDetails(_d).OnTopWindowList).OfType<ContextMenu>().Where(_m => _m.IsActive);
				desk.Click(x, r.y + r.h / 2);
				Assert.Empty(Open());
				desk.Click(x, r.y + r.h / 2, eMouseButtons.Right);
				Assert.Single(Open());
			});
		}

		[Fact]
		public void AQuestionToTheSignedInAssistantIsAnsweredWithTheUndeliveredMessage()
		{
			using var desk = new GuiDesk();
			Run(project =>
			{
				var server = new Stubs.AccountServer.AccountServer();
				server.StartAsync().Wait();
				// what the signed configuration gives: the sign-in's redirect address on this machine
				var free = new TcpListener(IPAddress.Loopback, 0);
				free.Start();
				string redirect = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/";
				free.Stop();
				MacroExpansion.Add("oauth_redirect_url", redirect);
				// and the IDE's proxy setting, which points the assistant's requests at the stand-in
				File.WriteAllText(Path.Combine(MacroExpansion.Expand("${system_directory}"), "proxy_settings.json"), $"{{ \"proxy\" : \"{server.BaseUrl}\" }}");
				IWebProxy proxy = WebRequest.DefaultWebProxy;
				WebRequest.DefaultWebProxy = new GMSProxy.NetworkProxy();
				try
				{
					var chat = Assert.IsType<GMAIChat>(Call("CreateNewChat", new object[] { null }));
					using var browser = new HttpClient { Timeout = TimeSpan.FromSeconds(1) };
					bool refused = false;
					// the sign-in page refuses, and sends the browser back to the redirect address with its error
					GMAIChatEntry entry = Ask(desk, chat, Services.Single(_s => !_s.IsLocal), "How do I jump?", () =>
					{
						// (the sign-in's listener takes the request and leaves it unanswered)
						try { refused = refused || browser.GetAsync(redirect + "?error=access_denied&error_description=refused").Wait(2000); }
						catch (AggregateException _e) { refused = _e.InnerException is TaskCanceledException; }
					});
					Assert.Equal(Language.GetString("AIAsst_Undelivered"), entry.response);
					Assert.NotEmpty(server.Requests);
				}
				finally
				{
					WebRequest.DefaultWebProxy = proxy;
					server.DisposeAsync().AsTask().Wait();
				}
			});
		}

		[Fact]
		public void AQuestionTypedInTheAssistantsPromptBoxIsSentByItsButtonAndAnswered()
		{
			using var desk = new GuiDesk();
			Run(project =>
			{
				// the IDE's desktop, whose right dock takes the assistant, and its shortcut state (as IDE.Initialise makes it)
				int desktop = desk.Manager.AddDesktopEmpty(0, 0, 1024, 768, "assistant", global::Core.CoreOS.Graphics.WindowState.Normal, true).DesktopId;
				int master = SolbeTec.IDE.MasterDesktopID;
				SolbeTec.IDE.MasterDesktopID = desktop;
				if (SolbeTec.KeyboardShortcuts.KeyboardShortcutManager.CurrentCombo == null)
					SolbeTec.KeyboardShortcuts.KeyboardShortcutManager.Initialize();
				// the user's licence names an internal developer (the sign-in would have given it), and the internet check's site answers
				var licence = typeof(SolbeTec.User.User).GetProperty("License", BindingFlags.NonPublic | BindingFlags.Instance);
				licence.SetValue(SolbeTec.IDE.UserManager.LoggedInUser, new Licensing.UserLicense(new Dictionary<string, string> { ["components"] = "debug.internal" }, true));
				var server = new Stubs.AccountServer.AccountServer();
				server.StartAsync().Wait();
				MacroExpansion.Add("YYInternetAvailabilitySites", server.BaseUrl);
				HttpUtil.ResetInternetCheckTimer();
				// the fonts, as the IDE's start finds them
				if (global::Graphics.Text.HbFontManager.DefaultFace == null)
				{
					global::Graphics.Text.HbFontManager.Initialize();
					global::Graphics.Text.HbFontManager.SetDefaultFont(SolbeTec.IDE.DefaultFont);
				}
				Window window = null;
				try
				{
					Command.execute("open_ai_assistant", true);
					void Frame()
					{
						desk.Manager.PreProcess(TimeSpan.FromMilliseconds(20));
						desk.Manager.PostInput();
						desk.Manager.UpdateLayout(1024, 768);
						desk.Manager.PostLayout();
						desk.Manager.Process(TimeSpan.FromMilliseconds(20));
					}
					Frame();
					var found = new List<GUIBase>();
					foreach (GUIBase w in desk.Manager.GetDesktopDetails(desktop).WindowList) w.FindGadgets(ref found, _g => _g is Window a && a.StyleName == "ai_assistant_window");
					window = (Window)found.Single();
					// a click on a gadget inside the window, which reaches it
					void Click(GUIBase _gadget)
					{
						rect r = _gadget.AbsoluteContentRect, w = window.AbsoluteContentRect;
						Assert.True(r.x >= w.x && r.y >= w.y && r.right <= w.right && r.bottom <= w.bottom, $"{_gadget.LayoutID?.Name} at {r.x},{r.y} {r.w}x{r.h}");
						Assert.Same(_gadget, desk.Manager.GetMouseOverGadget((int)(r.x + r.w / 2), (int)(r.y + r.h / 2)));
						foreach (var buttons in new[] { eMouseButtons.None, eMouseButtons.Left, eMouseButtons.None })
						{
							desk.Manager.HandleMouse((int)(r.x + r.w / 2), (int)(r.y + r.h / 2), buttons);
							Frame();
						}
					}
					// a question holding inline code, then one the local assistant answers with a code block
					var chat = Assert.Single(((IEnumerable)Call("GetAllChats")).Cast<GMAIChat>());
					foreach (string question in new[] { "How do I `jump`?", "And in code?" })
					{
						Click(window.FindGadget<TextBox>("entry_text"));
						SdlKeys.Type(question);
						Frame();
						Click(window.FindGadget<Button>("btn_send"));
						GMAIChatEntry entry = chat.entries.Last();
						Assert.Equal(question, entry.query);
						Assert.True(SpinWait.SpinUntil(() => { Frame(); return entry.response != null; }, 15000), "no answer");
					}
					Assert.Contains("How do I `jump`?", chat.entries[0].response);
					// the answers' words, each drawn inside its entry in the window at the size of its text (a code line
					// may run on past the entry's right edge: its box scrolls sideways), the entries no higher a few frames on
					Frame();
					var panels = new List<GUIBase>();
					window.FindGadgets(ref panels, _g => _g is MarkdownPanel);
					Assert.Equal(2, panels.Count);
					// the code block's box starts collapsed, 59 pixels high; its expand button, inside the entry, opens it to its code's height
					for (int i = 0; i < 3; i++) Frame();
					var inBox = new List<GUIBase>();
					panels[1].FindGadgets(ref inBox, _g => _g is Grid g && g.StyleName == "aiasst_codebox_grid");
					var box = (Grid)inBox.Single();
					inBox.Clear();
					box.FindGadgets(ref inBox, _g => _g.StyleName == "aiasst_codebox_expandbutton" || _g.StyleName == "aiasst_codebox_stack");
					var expand = inBox.OfType<Button>().Single();
					rect entryRect = ((GUIBase)panels[1].Tag).AbsoluteContentRect, at = expand.AbsoluteContentRect;
					Assert.True(at.w > 0 && at.h > 0 && at.x >= entryRect.x && at.right <= entryRect.right && at.y >= entryRect.y && at.bottom <= entryRect.bottom, $"expand button at {at.x},{at.y} {at.w}x{at.h}");
					Assert.Equal(59, box.AbsoluteContentRect.h, 1);
					Click(expand);
					Frame();
					Assert.Equal(inBox.OfType<StackPanel>().Single().Layout.GetRelativeAreaRect((int)eGUIArea.Margin).h, box.AbsoluteContentRect.h, 1);
					foreach (GUIBase panel in panels)
					{
						var words = new List<GUIBase>();
						panel.FindGadgets(ref words, _g => _g is Label2);
						rect e = ((GUIBase)panel.Tag).AbsoluteContentRect, inWindow = window.AbsoluteContentRect;
						for (int i = 0; i < 3; i++) Frame();
						Assert.Equal(e.h, ((GUIBase)panel.Tag).AbsoluteContentRect.h);
						Assert.True(e.x >= inWindow.x && e.y >= inWindow.y && e.right <= inWindow.right && e.bottom <= inWindow.bottom, $"answer at {e.x},{e.y} {e.w}x{e.h}");
						Assert.All(words, _w => { rect r = _w.AbsoluteContentRect; Assert.True(r.w > 0 && r.h > 0 && r.x >= e.x && r.y >= e.y && r.x < e.right && r.bottom <= e.bottom, $"{((Label2)_w).Caption} at {r.x},{r.y} {r.w}x{r.h}"); });
						Assert.Contains(panel == panels[0] ? "jump" : "bobbins", string.Concat(words.Select(_w => ((Label2)_w).Caption)));
					}
					// and shuts it again
					Click(expand);
					Frame();
					Assert.Equal(59, box.AbsoluteContentRect.h, 1);
					// the search row's cancel button, shown once something is searched for, clears the search
					var search = window.FindGadget<TextBox>("search_box");
					Click(search);
					SdlKeys.Type("jump");
					Frame();
					Click(search.FindGadget<Button>("search_cancel"));
					Assert.Equal("", search.Text);
					// the answer's menu button, inside the window, opens the answer's menu
					var buttons = new List<GUIBase>();
					window.FindGadgets(ref buttons, _g => _g.LayoutID?.Name == "menu_button" && _g.Tag != null);
					Click(buttons[0]);
					Assert.Equal(4, desk.Manager.Desktops.SelectMany(_d => desk.Manager.GetDesktopDetails(_d).OnTopWindowList).OfType<ContextMenu>().Single(_m => _m.IsActive).EntryCount);
				}
				finally
				{
					window?.Destroy();
					server.DisposeAsync().AsTask().Wait();
					HttpUtil.ResetInternetCheckTimer();
					desk.Manager.CloseDesktop(desktop);
					SolbeTec.IDE.MasterDesktopID = master;
				}
			});
		}
	}
}
