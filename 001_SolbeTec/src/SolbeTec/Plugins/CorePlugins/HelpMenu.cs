/*
 * Provides the help menu commands: an about box with a scrolling credits roll and system details,
 * plus commands that open help pages or folders in a browser. DisplayAboutBox builds the window
 * from a layout, parses CreditText into Credits through CreateTextBuckets, and loads the two fonts
 * that the credit tags index. It then hooks AboutBoxRender to the credits grid cell, so the roll
 * is drawn and advanced each frame. Tick runs on the IDE tick and, while the window exists, keeps
 * it redrawing and its use-time label current. A static flag allows one about box at a time and is
 * cleared when that window is destroyed.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Graphics;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Runtime;
using SolbeTec.TextEditor;
using SolbeTec.Timers;

namespace SolbeTec.Plugins.CorePlugins
{
	[ModuleName("Menu menu items", "Container for all things on the help menu")]
	public class HelpMenu : IModule, IDisposable
	{
		/// <summary>
		/// One parsed credit row: its text, its colour and an index into Fonts. A null entry in
		/// Credits stands for a blank row.
		/// </summary>
		public class TextStyle
		{
			public Colour col;
			public string text;
			public int font;
			public TextStyle()
			{
				col = Colour.White;
				font = 1;
			}
		};

		private bool disposed;

		public ModulePackage Package { get { return m_ide; } }
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		protected virtual void Dispose(bool disposing)
		{
			if (!disposed)
			{
				disposed = true;
			}
		}
		~HelpMenu() { Dispose(false); }

		/// <summary>
		/// Must run before DisplayAboutBox, which uses the stored window manager to build and show
		/// the window.
		/// </summary>
		public void Initialise(ModulePackage _ide)
		{
			m_ide = _ide;
			m_WindowManager = _ide.WindowManager;

		}
		/// <summary>
		/// Rebuilds Credits from CreditText line by line. In "[f:0][c:...]Core Tech" the f tag sets
		/// font 0 and the c tag sets the colour from its value. The remaining text then becomes one
		/// entry carrying both. A line holding only "[f:1]" sets the font but adds no entry, so
		/// only bare empty lines produce spacer rows.
		/// </summary>
		private void CreateTextBuckets()
		{
			Credits = new List<TextStyle>();

			foreach (string str in CreditText.Split('\n'))
			{
				// An empty line becomes a null spacer entry, which the renderer steps past using
				// the previous row height.
				if (str == "")
				{
					Credits.Add(null);
					continue;
				}

				// Font and colour start fresh on every line, so tags never carry over to the next
				// line.
				int font = 0;
				Colour col = Colour.White;
				string txt = "";

				int cp = 0;
				while (true)
				{
					if (cp >= str.Length)
						break;
					// A tag has the form [x:value], and its value starts two characters after the
					// bracket, so [f:1] gives font 1. Tag letters other than c and f are skipped.
					if (str[cp] == '[')
					{
						int scp = str.IndexOf('[', cp);
						if (scp < 0)
							break;
						int ecp = str.IndexOf(']', scp);
						cp = scp + 1;
						switch (str[scp + 1])
						{
							case 'c':
								col = new Colour(str.Substring(scp + 3, ecp - (scp + 3)));
								break;
							case 'f':
								font = int.Parse(str.Substring(scp + 3, ecp - (scp + 3)));
								break;
						}
						// Parsing resumes just past the closing bracket.
						cp = ecp + 1;
					}
					else
					{
						// Text runs to the next tag or to the end of the line. Each run becomes
						// its own entry, and so its own row. Colour returns to white after a run,
						// but the font stays.
						int ecp = str.IndexOf('[', cp);
						if (ecp < 0)
							ecp = str.Length;
						txt = str.Substring(cp, ecp - cp);
						cp = ecp;
						TextStyle ts = new TextStyle();
						ts.col = col;
						ts.font = font;
						ts.text = txt;
						Credits.Add(ts);
						col = Colour.White;
					}
				}
			}
		}
		/// <summary>
		/// Draws the credits inside the grid cell and scrolls them upward. Row positions start at
		/// the cell bottom plus the scroll offset, which is zero or negative, and advance by each
		/// row's font height. Only rows within 50 units of the visible band are drawn.
		/// </summary>
		private void AboutBoxRender(TimeSpan _deltatime, rect _contentArea)
		{
			// animate the areas
			// 1 move the first area (Dev leads)
			m_ScrollBase = (int)credits_grid[0, 0].RelativeContentRect.dimension.y;
			rect r = credits_grid[0, 0].ClientRenderRect;

			bool wipedone = true;

			float p = m_ScrollBase + m_ScrollOffset;
			float h = 0;
			foreach (TextStyle credit in Credits)
			{
				if (credit != null)
				{
					if ((p > -50) && (p < m_ScrollBase + 50))
					{
						wipedone = false;
						TextRenderer.DrawText(credit.text, 10, p, Fonts[credit.font], eFontAlign.Left, eFontAlign.Middle, credit.col);
					}
					// Null spacer rows reuse the height of the previous credit. A spacer that
					// comes before any credit advances by zero.
					h = Fonts[credit.font].FontHeight;
				}
				p += h;
			}

			// Scroll speed scales with frame time and DPI. At 60 frames a second sss is about 1,
			// and at 96 DPI each step is 0.5, giving about 30 units a second.
			float sss = 60 * (float)_deltatime.TotalSeconds;
			float scrollMagic = 0.5f * (DesktopManager.CurrentDpiX / 96);
			m_ScrollOffset -= (scrollMagic * sss);

			// When no row falls inside the drawn band, the whole roll has passed the top. The
			// offset then returns to zero and the credits start again from the bottom.
			if (wipedone)
				m_ScrollOffset = 0;
		}

		/// <summary>
		/// This flag is static, so the one-box limit holds across all HelpMenu instances. Only the
		/// window's OnDestroyed handler resets it.
		/// </summary>
		private static bool Opened = false;

		private ModulePackage m_ide;
		private IWindowInterface m_WindowManager;

		/// <summary>
		/// Forces a redraw on every tick so the credit roll animates, and refreshes the use-time
		/// label. A FormatException from the localised time format is ignored, which leaves the
		/// previous caption in place.
		/// </summary>
		[Function("aboutbox_tick", "ide_tick", "Animate the about box...", "command", null)]
		public void Tick()
		{
			if (m_AboutBox != null && !m_AboutBox.Destroyed)
			{
				m_AboutBox.RequireRender = true;
				Label temp;
				temp = m_AboutBox.FindGadget<Label>("aboutbox_usetimer");
				try
				{
					if (temp != null)
					{
						temp.Caption = SolbeTec.IDE.RunTimers.OverallUseTime().ToString(Language.GetString(RuntimerGadget.TIME_FORMAT));
					}
				}
				catch (System.FormatException exception) { }
			}
		}

		Window m_AboutBox;
		float m_ScrollOffset;
		float m_ScrollBase;
		Grid credits_grid;

		List<FontTTF> Fonts;

		List<TextStyle> Credits;

		/// <summary>
		/// Markup for the credits roll. [f:n] picks a font index, which must be 0 or 1 to match the
		/// two entries in Fonts. [c:value] sets the colour of the text that follows.
		/// </summary>
		private string CreditText =
		  "[f:0][c:0xff00ffff]Head of GameMaker\n"
		+ "[f:1]Ava Barlow\n"
		+ "\n"
		+ "[f:0][c:0xff00ffff]Core Tech\n"
		+ "[f:1]Ben Carver\n"
		+ "[f:1]Cara Dalton\n"
		+ "[f:1]Dev Ellery\n"
		+ "[f:1]Elin Fenwick\n"
		+ "[f:1]Finn Garner\n"
		+ "[f:1]Gina Hollis\n"
		+ "[f:1]Hugo Ingram\n"
		+ "[f:1]Iris Jessop\n"
		+ "[f:1]Kira Kendrick\n"
		+ "[f:1]Leo Lister\n"
		+ "[f:1]Maya Mercer\n"
		+ "[f:1]Noel Norwood\n"
		+ "[f:1]Olga Oakley\n"
		+ "[f:1]Piet Pryor\n"
		+ "[f:1]Rhea Quill\n"
		+ "[f:1]Saul Rowntree\n"
		+ "[f:1]Tara Sutter\n"
		+ "[f:1]Umar Thorne\n"
		+ "[f:1]Vera Upton\n"
		+ "[f:1]Wade Varga\n"
		+ "[f:1]Yuri Weston\n"
		+ "[f:1]\n"
		+ "\n"
		+ "[f:0][c:0xff00ffff]UX Team\n"
		+ "[f:1]Zara Yardley\n"
		+ "[f:1]Amos Zeller\n"
		+ "[f:1]Bria Ashby\n"
		+ "[f:1]\n"
		+ "\n"
		+ "[f:0][c:0xff00ffff]Art Team\n"
		+ "[f:1]Cole Brandt\n"
		+ "[f:1]Dora Crofton\n"
		+ "[f:1]Eli Dorsey\n"
		+ "[f:1]\n"
		+ "\n"
		+ "[f:0][c:0xff00ffff]Graphic Designer Intern\n"
		+ "[f:1]Fern Eastman\n"
		+ "[f:1]\n"
		+ "\n"
		+ "[f:0][c:0xff00ffff]Documentation\n"
		+ "[f:1]Glen Farrow\n"
		+ "[f:1]\n"
		+ "\n"
		+ "[f:0][c:0xff00ffff]QA Manager\n"
		+ "[f:1]Hana Gilley\n"
		+ "[f:1]\n"
		+ "\n"
		+ "[f:0][c:0xff00ffff]QA Team\n"
		+ "[f:1]Ivan Hatcher\n"
		+ "[f:1]Jade Jarvis\n"
		+ "[f:1]Kurt Keller\n"
		+ "[f:1]Lena Lowry\n"
		+ "[f:1]Milo Maddox\n"
		+ "[f:1]Nina Nesbit\n"
		+ "[f:1]\n"
		+ "\n"
		+ "[f:0][c:0xff00ffff]Senior Project Manager\n"
		+ "[f:1]Otto Orton\n"
		+ "[f:1]\n"
		+ "\n"
		+ "[f:0][c:0xff00ffff]Production\n"
		+ "[f:1]Pia Pemberton\n"
		+ "[f:1]Reid Quarry\n"
		+ "[f:1]Sia Radley\n"
		+ "[f:1]\n"
		+ "\n"
		+ "[f:0][c:0xff00ffff]Senior Marketing Manager\n"
		+ "[f:1]Theo Sheldon\n"
		+ "[f:1]\n"
		+ "\n"
		+ "[f:0][c:0xff00ffff]Marketing\n"
		+ "[f:1]Una Tipton\n"
		+ "[f:1]Vito Underhill\n"
		+ "[f:1]\n"
		+ "\n"
		+ "[f:0][c:0xff00ffff]Community Manager\n"
		+ "[f:1]Wren Vance\n"
		+ "[f:1]\n"
		+ "\n"
		+ "[f:0][c:0xff00ffff]Technical Writer Intern\n"
		+ "[f:1]Yara Whitlock\n"
		+ "[f:1]\n"
		+ "\n"
		+ "[f:0][c:0xff00ffff]Content Writing Intern\n"
		+ "[f:1]Zeke Yates\n"
		+ "[f:1]\n"
		+ "\n"
		+ "[f:0][c:0xff00ffff]Developer Relations Manager\n"
		+ "[f:1]Anya Zorn\n"
		+ "[f:1]\n"
		+ "\n"
		+ "[f:0][c:0xff00ffff]Web\n"
		+ "[f:1]Boris Aldous\n"
		+ "[f:1]Cleo Birch\n"
		+ "[f:1]Dion Colby\n"
		+ "[f:1]Edda Drury\n"
		+ "[f:1]Flora Elwood\n"
		+ "[f:1]\n"
		+ "\n"
		+ "[f:0][c:0xff00ffff]Customer Support\n"
		+ "[f:1]Gus Fairley\n"
		+ "[f:1]Hedda Grigson\n"
		+ "[f:1]\n"
		+ "\n"
		+ "[f:0][c:0xff00ffff]Support\n"
		+ "[f:1]Ines Holt\n"
		+ "[f:1]Joel Joyce\n"
		+ "[f:1]Kofi Kilby\n"
		+ "[f:1]Lars Langford\n"
		+ "[f:1]\n"
		+ "\n"
		+ "[f:0][c:0xff00ffff]Past Contributors\n"
		+ "[f:1]Mona Marsh\n"
		+ "[f:1]Ned Neville\n"
		+ "[f:1]Opal Ogden\n"
		+ "[f:1]Perry Penrose\n"
		+ "[f:1]Rosa Quinlan\n"
		+ "[f:1]Seth Ridley\n"
		+ "[f:1]Tess Stroud\n"
		+ "[f:1]Ugo Tolley\n"
		+ "[f:1]Vlad Usher\n"
		+ "[f:1]Wanda Verity\n"
		+ "[f:1]Yves Wardle\n"
		+ "[f:1]Zane Yeoman\n"
		+ "[f:1]Arlo Zimmer\n"
		+ "[f:1]Bess Alcott\n"
		+ "[f:1]Cyrus Bexley\n"
		+ "[f:1]Dana Crane\n"
		+ "[f:1]Freya Denby\n"
		+ "[f:1]Gil Elsworth\n"
		+ "[f:1]Hilda Frost\n"
		+ "[f:1]Igor Gale\n"
		+ "[f:1]Jana Hardy\n"
		+ "[f:1]Knut Inglis\n"
		+ "[f:1]Lila Jowett\n"
		+ "[f:1]Moss Kerr\n"
		+ "[f:1]Nell Lomax\n"
		+ "[f:1]Oren Munro\n"
		+ "[f:1]Paz Nash\n"
		+ "[f:1]Rudi Oldham\n"
		+ "[f:1]Sven Platt\n"
		+ "[f:1]Tova Rook\n"
		+ "[f:1]Udo Sayer\n"
		+ "[f:1]Abel Tully\n"
		+ "[f:1]Bea Vane\n"
		+ "[f:1]Cato Wilde\n"
		+ "[f:1]Dina Wolfe\n"
		+ "[f:1]Ezra Yorke\n"
		;


		/// <summary>
		/// Returns at once if a box is already open.
		/// </summary>
		[Function("ide_about_box", "open_about_box", "Display the about box", "command", null)]
		public void DisplayAboutBox()
		{
			if (Opened)
				return;
			Opened = true;
			m_ScrollOffset = 0;
			List<IGadget> layout = m_WindowManager.CreateLayout("ide_about_box");
			if (layout != null)
			{
				// The first gadget of the layout is taken as the window. If the layout is null or
				// the cast fails, nothing is shown.
				m_AboutBox = layout[0] as Window;
				if (m_AboutBox != null)
				{
					m_AboutBox.OnDestroyed += (GUIBase _g) =>
					{
						// The handler compares against the current box, so it only clears state
						// for the window it was attached to.
						if (_g == m_AboutBox)
						{
							m_AboutBox = null;
							Opened = false;
						}
					}; // aboutbox_close
					CreateTextBuckets();

					// Index 0 is the bold heading font and index 1 the body font. The [f:n] tags
					// in CreditText index this list.
					Fonts = new List<FontTTF>();
					Fonts.Add(FontManager.GetFont("Open Sans", 16, eFontStyleFlags.Bold, eRenderMode.FM_ANTIALIAS_GRID_FIT, "Regular", 0U, true));
					Fonts.Add(FontManager.GetFont("Open Sans", 12, IDE.DefaultFontStyle, eRenderMode.FM_ANTIALIAS_GRID_FIT, "Regular", 0U, true));

					Label versionLabel = m_AboutBox.FindGadget<Label>("aboutbox_version");
					Label buildLabel = m_AboutBox.FindGadget<Label>("aboutbox_runtime");
					Label usetimerLabel = m_AboutBox.FindGadget<Label>("aboutbox_usetimer");
					Label copyrightLabel = m_AboutBox.FindGadget<Label>("aboutbox_copyright");
					Label usernameLabel = m_AboutBox.FindGadget<Label>("aboutbox_username");
					Label onlinestatusLabel = m_AboutBox.FindGadget<Label>("aboutbox_onlinestatus");
					Label graphicsVendorLabel = m_AboutBox.FindGadget<Label>("aboutbox_graphicsvendor");

					Label graphicsPixelLabel = m_AboutBox.FindGadget<Label>("aboutbox_graphicsvendor2");
					Label cpuVendorLabel = m_AboutBox.FindGadget<Label>("aboutbox_cpuvendor");

					credits_grid = m_AboutBox.FindGadget<Grid>("CreditsGrid");
					credits_grid[0, 0].ContentColour = new Colour(0xFF222222);
					// The render hook is attached after Credits and Fonts are built, because
					// AboutBoxRender reads both.
					credits_grid[0, 0].OnClientRender += AboutBoxRender;

					m_ScrollBase = 151;

					string a = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString();
					if (IDE.IsBeta)
						a = "Beta " + a;
					if (IDE.SteamInitialised)
						a += " Steam";

					versionLabel.Caption = a;

					buildLabel.Caption = RuntimeEntry.Active != null ? RuntimeEntry.Active.Version.ToString() : "<unknown>";
					if (RuntimeFeedManager.IsBeta)
						buildLabel.Caption = "Beta " + buildLabel.Caption;

					usernameLabel.Caption = IDE.CurrentUser.LoginName;

					// The status is offline if the user is marked offline, the marketplace server
					// is unavailable or the internet check fails. The label receives a
					// localisation key rather than text.
					bool offline = IDE.CurrentUser.Offline || !HttpUtil.IsMarketplaceServerAvailable || !HttpUtil.CheckForInternetConnection();
					onlinestatusLabel.LocalisationCaption = offline ? "aboutbox_onlinestatus_isoffline" : "aboutbox_onlinestatus_isonline";

					cpuVendorLabel.Caption = Analytics.GetCPUInfo();

					graphicsVendorLabel.Caption = global::Core.CoreOS.System.SystemPlatform.RendererInfo.Driver + " : " + global::Core.CoreOS.System.SystemPlatform.RendererInfo.Adapter + " : " + global::Core.CoreOS.System.SystemPlatform.RendererInfo.Vendor;
					graphicsPixelLabel.Caption = global::Core.CoreOS.System.SystemPlatform.RendererInfo.Version;

					try
					{
						usetimerLabel.Caption = SolbeTec.IDE.RunTimers.OverallUseTime().ToString(Language.GetString(RuntimerGadget.TIME_FORMAT));
					}
					catch (System.FormatException exception) { }

					copyrightLabel.Caption = "© Copyright 2016-2022 ZenlaRel Ltd™  All rights reserved";

					m_WindowManager.AddWindow(m_AboutBox, false, false, -1);
				}
			}
		}

		[Function("open_forums", "", "Open a browser with the forums", "command", null)]
		public void OpenForums()
		{
			IDE.OpenBrowser("https://help.vendor.example/hc/en-us/community/topics/115000229988");
		}

		[Function("open_yyg", "", "Open a browser with the yyg website", "command", null)]
		public void OpenZenlaRel()
		{
			IDE.OpenBrowser("http://www.vendor.example/");
		}

		[Function("open_gmc", "", "Open a browser with the gmc forum", "command", null)]
		public void OpenGMC()
		{
			IDE.OpenBrowser("https://forum.vendor.example/");
		}

		[Function("open_sdks", "", "Open a browser with the required sdks", "command", null)]
		public void OpenSDKs()
		{
			IDE.OpenBrowser("http://help.vendor.example/hc/en-us/articles/227860547");
		}

		[Function("open_project_explorer", "", "Open project in file browser", "command", null)]
		public void OpenProjectExporer()
		{
			// Opening is deferred to the next window-manager process pass. The handler removes
			// itself so the folder opens only once.
			WindowManager.OnProcess += (TimeSpan _x) =>
			{
				WindowManager.OnProcess.RemoveThis();
				IDE.OpenBrowser(MacroExpansion.Expand("${project_dir}"));
			};
		}

		[Function("open_log_explorer", "", "Open log file in file browser", "command", null)]
		public void OpenLogFileExplorer()
		{
			WindowManager.OnProcess += (TimeSpan _x) =>
			{
				WindowManager.OnProcess.RemoveThis();
				// Opens the directory of the expanded log file path, deferred to a single process
				// pass in the same way.
				IDE.OpenBrowser(RalvoVel.GetDirectoryName(MacroExpansion.Expand(Log.LogFile)));
			};
		}

		[Function("open_knowledgebase", "", "Open a browser with the knowledge base", "command", null)]
		public void OpenKnowledgeBase()
		{
			IDE.OpenBrowser("http://help.vendor.example/hc/en-us/categories/204246668-GameMaker-Studio-2");
		}

		[Function("open_reportbug", "", "Open a browser with the bug report page", "command", null)]
		public void OpenReportBug()
		{
			IDE.OpenBrowser("https://accounts.vendor.example/contact-us");
		}

		[Function("open_releasenotes", "", "Open a browser with the release notes page", "command", null)]
		public void OpenReleaseNotes()
		{
			// The address comes from expanding the releaseNotesURI macro.
			IDE.OpenBrowser(MacroExpansion.Expand("${releaseNotesURI}"));
		}

		[Function("open_runtime_releasenotes", "", "Open a browser with the release notes page", "command", null)]
		public void OpenRuntimeReleaseNotes()
		{
			// Appends the active runtime version as a URL fragment, or "<unknown>" when no runtime
			// is active.
			IDE.OpenBrowser($"{MacroExpansion.Expand("${runtimeReleaseNotesURI}")}#{(RuntimeEntry.Active != null ? RuntimeEntry.Active.Version.ToString() : "<unknown>")}");
		}
	}
}
