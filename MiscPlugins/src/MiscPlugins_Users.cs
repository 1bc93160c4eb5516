/*
 * Provides a pan area that fits its view to a texture's size, and a help-menu module whose plugin
 * commands show an about box and open help pages, the project folder or the log folder.
 * `Initialise` stores the module package and window manager, and `DisplayAboutBox` needs that
 * window manager. `DisplayAboutBox` fills the about box's labels once, and `Tick` refreshes its
 * use-time label each time it is called while the box is alive. A static flag stops a second box
 * from opening until the current window's destroy handler clears it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Core.CoreOS.System;
using CorePlugins.Attributes;
using SolbeTec.Graphics;
using SolbeTec.Core.Utils;
using static SolbeTec.Core.Utils.Extensions;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Runtime;
using SolbeTec.Timers;

namespace SolbeTec.Plugins.MiscPlugins
{
    #region new_document

    /// <summary>
    /// A pan area whose centre-fit region comes from an attached texture instead of the base
    /// class's own region.
    /// </summary>
    public class PreviewPanArea : PanArea
    {
        public TextureRef Texture
        {
            get;
            set;
        }

        /// <summary>
        /// With a 256x128 texture this yields width 256, height 128 and centre (128, 64), so
        /// centring fits the whole texture.
        /// </summary>
        protected override void GetCentreFitArea(
            out float _width,
            out float _height,
            out float _centreX,
            out float _centreY)
        {
            // With no texture, the base class's fit area is used unchanged.
            if(Texture == null)
            {
                base.GetCentreFitArea(out _width, out _height, out _centreX, out _centreY);
                return;
            }

            _width = Texture.width;
            _height = Texture.height;

            _centreX = _width * 0.5f;
            _centreY = _height * 0.5f;
        }
    }

    #endregion new_document

    #region menu

    [global::CorePlugins.Attributes.Module("Menu menu items", "Container for all things on the help menu")]
    public class HelpMenu : IProvideIDE, IDisposable, IShortcutContext
    {
        /// <summary>
        /// Static, so it is shared by every instance, and only one about box can be open at a time.
        /// It is set when the box opens and cleared only by that window's destroy handler.
        /// </summary>
        private static bool Opened;

        #region Exposed properties

        /// <summary>
        /// Returns the package stored by `Initialise`, or null before that call.
        /// </summary>
        public ModulePackage Package
        {
            get
            {
                return m_ide;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion Exposed properties

        #region Utility Functions

        /// <summary>
        /// Only marks the instance as disposed and releases nothing. The guard makes repeated
        /// calls, from `Dispose` or the finaliser, harmless.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if(!disposed)
            {
                disposed = true;
            }
        }

        ~HelpMenu()
        {
            Dispose(false);
        }

        #endregion Utility Functions

        #region Interface IDE

        /// <summary>
        /// Must run before `DisplayAboutBox`, which uses the stored window manager to build and add
        /// the about box.
        /// </summary>
        public void Initialise(ModulePackage _ide)
        {
            m_ide = _ide;

            m_WindowManager = _ide.WindowManager;
        }

        #endregion Interface IDE

        /// <summary>
        /// While an undestroyed about box exists, this forces it to redraw and rewrites the
        /// use-time label, so the shown time keeps advancing.
        /// </summary>
        [PluginFunction("aboutbox_tick", "ide_tick", "Animate the about box...")]
        public void Tick()
        {
            if(m_AboutBox != null && !m_AboutBox.Destroyed)
            {
                m_AboutBox.RequireRender = true;

                Label timer = m_AboutBox.FindGadget<Label>("aboutbox_usetimer");

                // If the localised time format is invalid, the `FormatException` is swallowed and
                // the label keeps its previous text.
                try
                {
                    if(timer != null)
                    {
                        timer.Caption = IDE.RunTimers
                            .OverallUseTime()
                            .ToString(Language.GetString(RuntimerGadget.TIME_FORMAT));
                    }
                }
                catch(FormatException)
                {
                }
            }
        }

        #region command-functions

        [PluginFunction("ide_about_box", "open_about_box", "Display the about box")]
        public void DisplayAboutBox()
        {
            if(Opened)
            {
                return;
            }

            Opened = true;
            // The scroll offset restarts at zero on every open.
            m_ScrollOffset = 0.0f;

            var about_layout = m_WindowManager.CreateLayout("ide_about_box");

            if(about_layout != null)
            {
                // The window is taken from the first element of the named layout. If that element
                // is not a `Window`, no box is shown.
                m_AboutBox = about_layout[0] as Window;

                if(m_AboutBox != null)
                {
                    // The handler compares against the current field, so only the destruction of
                    // this window clears the field and the flag.
                    m_AboutBox.OnDestroyed.DoEveryTime(
                        _g =>
                        {
                            if(_g == m_AboutBox)
                            {
                                m_AboutBox = null;
                                Opened = false;
                            }
                        });

                    // The list is rebuilt on each open. Index 0 is bold 16pt and index 1 is 12pt
                    // in the IDE's default style, which is the index `TextStyle` uses by default.
                    Fonts = new System.Collections.Generic.List<FontTTF>();
                    Fonts.Add(
                        FontManager.GetFont(
                            "Open Sans",
                            16,
                            eFontStyleFlags.Bold,
                            eRenderMode.Normal,
                            "Regular"));

                    Fonts.Add(
                        FontManager.GetFont("Open Sans", 12, IDE.DefaultFontStyle, eRenderMode.Normal, "Regular"));

                    Label version = m_AboutBox.FindGadget<Label>("aboutbox_version");
                    Label runtimever = m_AboutBox.FindGadget<Label>("aboutbox_runtime");
                    Label timer = m_AboutBox.FindGadget<Label>("aboutbox_usetimer");
                    Label copyright = m_AboutBox.FindGadget<Label>("aboutbox_copyright");
                    Label username = m_AboutBox.FindGadget<Label>("aboutbox_username");
                    Label status = m_AboutBox.FindGadget<Label>("aboutbox_onlinestatus");
                    Label graphicsvendor = m_AboutBox.FindGadget<Label>("aboutbox_graphicsvendor");
                    Label graphicsvendor2 = m_AboutBox.FindGadget<Label>("aboutbox_graphicsvendor2");
                    Label cpuvendor = m_AboutBox.FindGadget<Label>("aboutbox_cpuvendor");

                    LinkLabel credits = m_AboutBox.FindGadget<LinkLabel>("aboutbox_credits");

                    var ver_txt = Assembly.GetEntryAssembly().GetName().Version.ToString();

                    if(IDE.IsBeta)
                    {
                        ver_txt = "Beta " + ver_txt;
                    }

                    if(IDE.SteamInitialised)
                    {
                        ver_txt += " Steam";
                    }

                    version.Caption = ver_txt;
                    // When no runtime is active, the null-conditional chain shows "<unknown>".
                    runtimever.Caption = RuntimeEntry.Active?.Version.ToString() ?? "<unknown>";

                    if(RuntimeFeedManager.IsBeta)
                    {
                        runtimever.Caption = "Beta " + runtimever.Caption;
                    }

                    username.Caption = (IDE.CurrentUser.IsLoggedIn == false
                                              ? Language.GetString("aboutbox_username_notsignedin")
                                              : IDE.CurrentUser.LoginName);

                    // The checks short-circuit, so the internet connection is probed only when the
                    // user is not offline and the marketplace server is available.
                    bool is_offline = IDE.CurrentUser.Offline ||
                                      !HttpUtil.IsMarketplaceServerAvailable ||
                                      !HttpUtil.CheckForInternetConnection();

                    // This sets a localisation key rather than literal text; one of two keys is
                    // chosen by the offline test.
                    status.LocalisationCaption = is_offline ? "aboutbox_onlinestatus_isoffline" : "aboutbox_onlinestatus_isonline";

                    cpuvendor.Caption = Analytics.GetCPUInfo();
                    // The driver, adapter and vendor are joined with " : ", and the renderer
                    // version goes on the second label.
                    graphicsvendor.Caption = $"{SystemPlatform.RendererInfo.Driver} : {SystemPlatform.RendererInfo.Adapter} : {SystemPlatform.RendererInfo.Vendor}";
                    graphicsvendor2.Caption = $"{SystemPlatform.RendererInfo.Version}";

                    credits.LocalisationCaption = "aboutbox_credits";

                    try
                    {
                        timer.Caption = IDE.RunTimers.OverallUseTime().ToString(Language.GetString(RuntimerGadget.TIME_FORMAT));
                    }
                    catch(FormatException)
                    {
                    }

                    copyright.Caption = "Copyright © 2020 Sample Software Ltd. All rights reserved.";

                    // The window is added only after every caption has been filled in.
                    m_WindowManager.AddWindow(m_AboutBox);
                }
            }
        }

        [PluginFunction("open_forums", "", "Open a browser with the forums")]
        public void OpenForums()
        {
            // Each browser command below passes a fixed address, or a macro-expanded one, with
            // `true` as the second argument.
            IDE.OpenBrowser("https://help.vendor.example/hc/en-us/community/topics/115000229988", true);
        }

        [PluginFunction("open_yyg", "", "Open a browser with the yyg website")]
        public void OpenEvdaRenGames()
        {
            IDE.OpenBrowser("http://www.product.example/", true);
        }

        [PluginFunction("open_gmc", "", "Open a browser with the gmc forum")]
        public void OpenGMC()
        {
            IDE.OpenBrowser("https://forum.product.example/", true);
        }

        [PluginFunction("open_sdks", "", "Open a browser with the required sdks")]
        public void OpenSDKs()
        {
            IDE.OpenBrowser("http://help.vendor.example/hc/en-us/articles/227860547", true);
        }

        [PluginFunction("open_project_explorer", "", "Open project in file browser")]
        public void OpenProjectExporer()
        {
            // The work is deferred to the window manager's next process pass, and `${project_dir}`
            // is expanded only when that pass runs.
            WindowManager.OnProcess.DoOnce(_ => IDE.OpenBrowser(MacroExpansion.Expand("${project_dir}"), true));
        }

        [PluginFunction("open_log_explorer", "", "Open log file in file browser")]
        public void OpenLogFileExplorer()
        {
            // The log file path is macro-expanded, and only its directory part is opened.
            WindowManager.OnProcess.DoOnce(
                _ => IDE.OpenBrowser(RalvoVel.GetDirectoryName(MacroExpansion.Expand(Log.LogFile)), true));
        }

        [PluginFunction("open_knowledgebase", "", "Open a browser with the knowledge base")]
        public void OpenKnowledgeBase()
        {
            IDE.OpenBrowser("https://help.vendor.example/hc/en-us", true);
        }

        [PluginFunction("open_reportbug", "", "Open a browser with the bug report page")]
        public void OpenReportBug()
        {
            IDE.OpenBrowser("https://contact.product.example/en/contact-us", true);
        }

        [PluginFunction("open_releasenotes", "", "Open a browser with the release notes page")]
        public void OpenReleaseNotes()
        {
            IDE.OpenBrowser(MacroExpansion.Expand("${releaseNotesURI}"), true);
        }

        [PluginFunction("open_runtime_releasenotes", "", "Open a browser with the release notes page")]
        public void OpenRuntimeReleaseNotes()
        {
            // The active runtime version is appended as a `#` fragment, or "<unknown>" when no
            // runtime is active.
            IDE.OpenBrowser(
                $"{MacroExpansion.Expand("${runtimeReleaseNotesURI}")}#{RuntimeEntry.Active?.Version.ToString() ?? "<unknown>"}",
                true);
        }

        #endregion command-functions

        #region Private

        // IDE Interface
        private ModulePackage m_ide;

        /// <summary>
        /// Taken from the package in `Initialise` and used to create the about layout and add its
        /// window.
        /// </summary>
        private IWindowInterface m_WindowManager;

        /// <summary>
        /// The open about box, or null when none is open or after its destroy handler has run.
        /// </summary>
        private Window m_AboutBox;

        private float m_ScrollOffset;

        private float m_ScrollBase;

        private Grid credits_grid;

        /// <summary>
        /// The about box's fonts, filled each time the box opens.
        /// </summary>
        private List<FontTTF> Fonts;

        private List<TextStyle> Credits;

        /// <summary>
        /// A piece of text with a colour and an index into `Fonts`. It defaults to white and index
        /// 1.
        /// </summary>
        public class TextStyle
        {
            public TextStyle()
            {
                col    = Colour.White;
                font = 1;
            }

            public Colour col;

            public string text;

            public int font;
        }

        /// <summary>
        /// Set once by `Dispose(bool)` and never cleared.
        /// </summary>
        private bool disposed;

        #endregion Private
    }

    #endregion menu
}
