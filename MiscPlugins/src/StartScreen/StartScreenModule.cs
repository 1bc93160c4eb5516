/*
 * Builds and runs the IDE start screen: a title bar and a root grid of banner, header, content and
 * media cells, resized to the window on each layout change. The banner holds either a carousel of
 * slide images, taken from a local cache or downloaded, or a tour or setup-wizard panel, chosen by
 * SetFlowState, which always exits the old flow before entering the new one. Initialise must run
 * first: it stores the ModulePackage in the static Ide that every layout call goes through, starts
 * the side-panel and licence fetches, then builds the screen. Asynchronous file, HTTP and download
 * callbacks report back through shared fields such as m_carousel, m_slidesCount and
 * m_sidePanelData, and most check that the banner or screen still exists before touching it.
 * CloseStartScreen tears everything down and resets the cached sizes, so a later ShowStartPage
 * rebuilds from scratch.
 */
using Core.CoreOS.FileAPI;
using CorePlugins.Attributes;
using Graphics;
using Newtonsoft.Json;
using QRCoder;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Timers;
using DestroyedCallback = SolbeTec.GUI.DestroyedCallback;

namespace SolbeTec.Plugins.MiscPlugins.StartScreen
{
  /// <summary>
  /// Registered as the "Start Screen" module. Instance state covers one live screen, with
  /// m_bCreated guarding creation and teardown. Ide, the shaders, the dialog and the first-run and
  /// menu flags are static, so all instances share them.
  /// </summary>
  [global::CorePlugins.Attributes.Module("Start Screen", "")]
  internal class StartScreenModule : IProvideIDE, IDisposable, IShortcutContext
  {
    /// <summary>
    /// Root of the banner layout. StartNormal rebuilds it each time, and it stays disabled until
    /// the first slide image is added.
    /// </summary>
    private GUIBase m_bannerRoot;
    private StartScreenBanner m_banner;
    private GUIBase m_panelSlideButtons;
    /// <summary>
    /// Carousel from the last successful fetch. Slides that fail to load are removed from its
    /// Slides list, which lowers the total that OnCarouselSlideReady waits for.
    /// </summary>
    private Carousel m_carousel;
    /// <summary>
    /// Number of slides confirmed ready for the current carousel. DisplayCarousel resets it, and it
    /// is compared against m_carousel.Slides.Count.
    /// </summary>
    private int m_slidesCount;
    public const string FOLDER = "StartPage";
    public const string CAROUSEL = "Banner";
    public const string CACHE = "${system_cache_directory}";
    /// <summary>
    /// Set once in Initialise and used for every layout and window call. Any use of
    /// Ide.WindowManager before that would throw a null reference exception.
    /// </summary>
    public static ModulePackage Ide;

    private void CreateCarousel()
    {
      IList<IGadget> gadgets = Ide.WindowManager.CreateLayout("StartScreenBanner");
      // A missing or empty layout stops here, so no banner is shown and no carousel is fetched.
      if (gadgets == null || gadgets.Count == 0)
      {
        YYDebug.BreakDebugger();
        Log.WriteLine(eLog.Critical, "Start Screen: No layout was found", new object[0]);
      }
      else
      {
        GUIBase bannerRoot = gadgets[0] as GUIBase;
        bannerRoot.ContentColour = Colour.NOALPHA_Black;
        m_bannerRoot = bannerRoot;
        m_banner = bannerRoot.FindGadget<StartScreenBanner>("panel_slides");
        m_panelSlideButtons = bannerRoot.FindGadget("stack_slide_buttons");
        if (m_panelSlideButtons != null)
        {
          // Slide buttons already in the layout are destroyed. AddSlideImage adds one per slide
          // when there is more than one slide.
          RemoveChildGadgets(m_panelSlideButtons, true);
        }
        m_bannerCell.AddChildGadget(m_bannerRoot, -1);
        // Stays hidden until AddSlideImage runs, so an empty banner is not shown while the fetch
        // is pending.
        m_bannerRoot.RequestDisabled = true;
        // The fetch is asynchronous. GetCarouselSuccess or GetCarouselFailure continues the work.
        CarouselManager.GetCarousel(new CarouselManager.GetCarouselCallback(GetCarouselSuccess), new CarouselManager.FailureCallback(GetCarouselFailure));
      }
    }

    /// <summary>
    /// Called once per slide as each slide becomes ready or is dropped. The call that brings the
    /// count up to the slide total adds every image and starts the banner. For example, with three
    /// slides where two files already exist and one is downloaded, the count goes 1, 2, 3 and the
    /// third call adds all three. Calls made after the banner is destroyed do nothing.
    /// </summary>
    private void OnCarouselSlideReady()
    {
      bool destroyed = m_banner.Destroyed;
      if (!destroyed)
      {
        m_slidesCount++;
        if (!(m_slidesCount < m_carousel.Slides.Count))
        {
          // A single slide gets no navigation button; with two or more slides, each one gets a
          // button.
          bool addSlideButton = m_carousel.Slides.Count > 1;
          foreach (CarouselSlide slide in m_carousel.Slides)
          {
            AddSlideImage(slide.LocalFilename, slide, addSlideButton);
          }
          m_banner.Start();
        }
      }
    }

    private void AddSlideImage(string _localpath, CarouselSlide _slide, bool _addSlideButton)
    {
      bool destroyed = m_banner.Destroyed;
      if (!destroyed)
      {
        m_bannerRoot.RequestDisabled = false;
        string link = _slide == null ? "" : _slide.Link;
        if (link != null && link.StartsWith("yystartpage:///Link/"))
        {
          link = link.Substring("yystartpage:///Link/".Length);
        }
        // Stays null when no button is wanted, and AddSlide receives that null.
        StartScreenSlideButton startScreenSlideButton = null;
        if (_addSlideButton)
        {
          startScreenSlideButton = new StartScreenSlideButton();
          startScreenSlideButton.Banner = m_banner;
          m_panelSlideButtons.AddChildGadget(startScreenSlideButton, -1);
        }
        m_banner.AddSlide(_localpath, link, startScreenSlideButton);
      }
    }

    /// <summary>
    /// Starts one existence check per slide. Each check ends in OnCarouselSlideReady, either
    /// directly when the cached file exists or through DownloadCarouselImage otherwise. A carousel
    /// with no slides starts no checks, so the banner keeps its previous children and stays
    /// disabled.
    /// </summary>
    private void DisplayCarousel(Carousel _carousel)
    {
      m_slidesCount = 0;
      if (_carousel.Slides.Count > 0)
      {
        // Old slides are cleared only when there is something to replace them.
        RemoveChildGadgets(m_banner, true);
      }
      foreach (CarouselSlide slide in _carousel.Slides)
      {
        // The callbacks below capture these per-iteration locals, so each check works on its own
        // slide and path.
        CarouselSlide carouselSlide = slide;
        string localpath = carouselSlide.LocalFilename;
        FileSystem.FileExists(localpath, delegate (object _result, object _data)
        {
          if ((FileError)(int)_result == FileError.OK)
          {
            OnCarouselSlideReady();
          }
          else
          {
            DownloadCarouselImage(localpath, carouselSlide);
          }
        }, delegate (FileError _result, string _message, object _data)
        {
          YYDebug.BreakDebugger();
          Log.WriteLine(eLog.Default, "Carousel slide failed file check: " + _message, new object[0]);
        });
      }
    }

    /// <summary>
    /// Fetches the slide's ImageUrl and writes it to the local path, then reports the slide ready.
    /// The slide is dropped instead when the user is offline, when starting the request throws, or
    /// when the download is cancelled, fails or comes back empty. Nothing happens once the banner
    /// is destroyed.
    /// </summary>
    private void DownloadCarouselImage(string _localpath, CarouselSlide _slide)
    {
      bool destroyed = m_banner.Destroyed;
      if (!destroyed)
      {
        bool offline = IDE.CurrentUser.Offline;
        if (!offline)
        {
          try
          {
            using (WebClient webClient = new WebClient())
            {
              // Runs when the download finishes. Both the drop and the file write are deferred to
              // WindowManager.OnPostInput, so they run in the window manager's post-input step
              // rather than inside the download event.
              webClient.DownloadDataCompleted += delegate (object _sender, DownloadDataCompletedEventArgs _args)
              {
                bool cancelled = _args.Cancelled;
                if (cancelled || _args.Error != null || _args.Result == null || _args.Result.Length == 0)
                {
                  WindowManager.OnPostInput.DoOnce(delegate
                  {
                    DropCarouselSlide(_slide);
                  });
                }
                if (!cancelled)
                {
                  if (_args.Error == null)
                  {
                    if (!(_args.Result == null || _args.Result.Length == 0))
                    {
                      WindowManager.OnPostInput.DoOnce(delegate
                      {
                        // After a successful write the slide counts as ready, and DisplayCarousel
                        // finds the cached file on a later run.
                        FileSystem.WriteBinary(_localpath, _args.Result, delegate (object _result, object _data)
                        {
                          OnCarouselSlideReady();
                        }, delegate (FileError a, string b, object c)
                        {
                          m_carousel.Slides.Remove(_slide);
                          OnCarouselSlideReady();
                        });
                      });
                    }
                  }
                }
              };
              // The download starts here and completes later through the handler above.
              webClient.DownloadDataAsync(new Uri(_slide.ImageUrl));
            }
          }
          catch (Exception ex)
          {
            YYDebug.PrintException("Carousel image download failed", ex);
            DropCarouselSlide(_slide);
          }
        }
        else
        {
          DropCarouselSlide(_slide);
        }
      }
    }

    private void DropCarouselSlide(CarouselSlide _slide)
    {
      // The slide is dropped, which lowers the target; it is checked again without counting it as
      // ready.
      m_carousel.Slides.Remove(_slide);
      // Offsets the increment inside OnCarouselSlideReady, so a dropped slide is not counted. For
      // example, with three slides, two ready and one dropped: Slides.Count becomes 2, and the
      // count goes from 2 to 1 and back to 2. That meets the total, so the two remaining slides
      // are shown.
      m_slidesCount--;
      OnCarouselSlideReady();
    }

    /// <summary>
    /// Deletes cached banner PNGs that the current carousel no longer uses. Files are matched by
    /// the name RalvoVel.GetFileName gives, not by full path, so a cached file with the same name
    /// as any slide's LocalFilename is kept.
    /// </summary>
    private void DeleteOldCarouselCache(Carousel _carousel)
    {
      string[] paths = new string[_carousel.Slides.Count];
      for (int i = 0; i < _carousel.Slides.Count; i++)
      {
        paths[i] = RalvoVel.GetFileName(_carousel.Slides[i].LocalFilename);
      }
      // Runs only if the cache directory exists; see GetCarouselCacheFiles.
      GetCarouselCacheFiles(delegate (string[] _files)
      {
        foreach (string text in _files)
        {
          if (!paths.Contains(RalvoVel.GetFileName(text)))
          {
            FileSystem.DeleteFile(text);
          }
        }
      });
    }

    /// <summary>
    /// m_carousel is stored before the destroyed check, so later slide callbacks use the newest
    /// carousel. Display and cache cleanup run only while the banner exists.
    /// </summary>
    private void GetCarouselSuccess(Carousel _carousel)
    {
      m_carousel = _carousel;
      bool destroyed = m_banner.Destroyed;
      if (!destroyed)
      {
        DisplayCarousel(_carousel);
        DeleteOldCarouselCache(_carousel);
      }
    }

    /// <summary>
    /// When any cached banner image exists, falls back to the first one, shown as a single slide
    /// with no button and no link. The failure reason is logged whether or not the banner still
    /// exists.
    /// </summary>
    private void GetCarouselFailure(CarouselManager.eFailureReason _reason, string _message)
    {
      bool destroyed = m_banner.Destroyed;
      if (!destroyed)
      {
        GetCarouselCacheFiles(delegate (string[] _files)
        {
          if (!(_files == null || _files.Length == 0))
          {
            // Deferred to the post-input step, like the download callbacks, before the banner
            // gadgets are changed.
            WindowManager.OnPostInput.DoOnce(delegate
            {
              RemoveChildGadgets(m_banner, true);
              // Only the first file in the list is shown.
              AddSlideImage(_files[0], null, false);
              m_banner.Start();
            });
          }
        });
      }
      switch (_reason)
      {
        case CarouselManager.eFailureReason.NoInternetConnection:
          Log.WriteLine(eLog.Developer, "Start page carousel failed, no internet connection: " + _message, new object[0]);
          break;
        case CarouselManager.eFailureReason.ServerNotResponding:
          Log.WriteLine(eLog.Developer, "Start page carousel failed, server not responding: " + _message, new object[0]);
          break;
        case CarouselManager.eFailureReason.Timeout:
          Log.WriteLine(eLog.Developer, "Start page carousel failed, timeout: " + _message, new object[0]);
          break;
        case CarouselManager.eFailureReason.SerializationError:
          Log.WriteLine(eLog.Developer, "Start page carousel failed, serialization error: " + _message, new object[0]);
          break;
        default:
          Log.WriteLine(eLog.Developer, "Start page carousel failed, unknown reason: " + _message, new object[0]);
          break;
      }
    }

    /// <summary>
    /// Calls _complete with the top-level PNG files in the "Banner" cache directory. If the
    /// directory check does not report OK, _complete is never called, so callers must not depend on
    /// it running. The result is cast with as, so a result that is not a string array arrives as
    /// null.
    /// </summary>
    private static void GetCarouselCacheFiles(Action<string[]> _complete)
    {
      string cacheDir = SSDownloadCache.GetCacheDir(CAROUSEL);
      FileSystem.DirectoryExists(cacheDir, delegate (object _result, object _data)
      {
        if ((FileError)(int)_result == FileError.OK)
        {
          FileSystem.GetFiles(cacheDir, "*.png", SearchOption.TopDirectoryOnly, delegate (object _o, object _userData)
          {
            _complete(_o as string[]);
          }, null);
        }
      }, null);
    }

    /// <summary>
    /// Detaches every child, and also destroys it when _destroy is true. The child list is copied
    /// with ToList first because RemoveFromParent changes the collection being iterated. Any
    /// exception is logged and swallowed, which can leave later children attached.
    /// </summary>
    private static void RemoveChildGadgets(GUIBase _guibase, bool _destroy = true)
    {
      try
      {
        if (_guibase.ChildGadgets != null)
        {
          foreach (GUIBase guibase in _guibase.ChildGadgets.ToList<GUIBase>())
          {
            guibase.RemoveFromParent();
            if (_destroy)
            {
              guibase.Destroy();
            }
          }
        }
      }
      catch (Exception ex)
      {
        YYDebug.PrintException("StartPage RemoveChildGadgets layout error", ex);
      }
    }

    /// <summary>
    /// Gradient colours for BGRender, set from the startscreen_style CSS. bgCol0 goes to the first
    /// two quad corners and bgCol1 to the last two.
    /// </summary>
    [CSS("bgColTop", "bg colour top", eCSSMode.Style)]
    public Colour bgCol0 { get; set; }

    [CSS("bgColBottom", "bg colour bottom", eCSSMode.Style)]
    public Colour bgCol1 { get; set; }

    /// <summary>
    /// Header buttons in a fixed order, filled in by CreateStartScreen: 0 new, 1 open, 2 import, 3
    /// browse. Tour and wizard code index this array directly.
    /// </summary>
    private SSTourButton[] m_buttons = new SSTourButton[4];

    /// <summary>
    /// Background for the element under the mouse during the tour. HighlightElement sets it back to
    /// black when the highlight ends.
    /// </summary>
    [CSS("tour_hi_colour", "highlight colour for tour panels", eCSSMode.Style)]
    public Colour TourHiColour { get; set; } = new Colour(4282071867U);

    public ModulePackage Package
    {
      get
      {
        return StartScreenModule.Ide;
      }
    }

    /// <summary>
    /// Setting a new value shows the offline label when offline and passes the state to the
    /// new-project panel. Setting the same value does nothing.
    /// </summary>
    private bool OfflineMode
    {
      get
      {
        return m_bOfflineMode;
      }
      set
      {
        bool bOfflineMode = m_bOfflineMode;
        if (value != bOfflineMode)
        {
          m_bOfflineMode = value;
          if (m_offlineLabel != null)
          {
            m_offlineLabel.RequestDisabled = !m_bOfflineMode;
          }
          m_newProjectPanel?.SetOffline(m_bOfflineMode, true);
        }
      }
    }

    /// <summary>
    /// Static, so it persists across close and reopen. It shifts the wizard step numbering and
    /// makes the wizard open the new-project panel straight away.
    /// </summary>
    private static bool NewUserFlow { get; set; }

    /// <summary>
    /// Treats the user as offline if the account is offline, the marketplace server is unavailable
    /// or the internet check fails. The checks short-circuit, so the connection test runs only when
    /// the first two pass. s_bTestOffline forces offline regardless.
    /// </summary>
    private void CheckOffline()
    {
      bool offline = IDE.CurrentUser.Offline || !HttpUtil.IsMarketplaceServerAvailable || !HttpUtil.CheckForInternetConnection();
      offline |= s_bTestOffline;
      OfflineMode = offline;
    }

    /// <summary>
    /// Static setup that registers these icon names with their values in IconTTF.Indirection and
    /// registers the StartScreenPrefs preference type.
    /// </summary>
    public static void PluginInitialised()
    {
      IconTTF.Indirection.Add("icon_new_game_strip", 59648U);
      IconTTF.Indirection.Add("icon_new_live_wallpaper", 59649U);
      IconTTF.Indirection.Add("icon_browse_folder", 59650U);
      IconTTF.Indirection.Add("icon_browse_external", 59651U);
      IconTTF.Indirection.Add("icon_templates", 59652U);
      IconTTF.Indirection.Add("icon_platformer_template", 59653U);
      IconTTF.Indirection.Add("icon_newblank_template", 59654U);
      IconTTF.Indirection.Add("icon_grid_view", 59655U);
      IconTTF.Indirection.Add("icon_list_view", 59656U);
      IconTTF.Indirection.Add("icon_tooltip_hex", 59657U);
      IconTTF.Indirection.Add("img_chevron_down", 59681U);
      PreferencesManager.Register(typeof(StartScreenPrefs));
    }

    /// <summary>
    /// Sends the event as flat name/value pairs: location, name and link, in that order.
    /// </summary>
    internal static void Analytics_SendMarketingClick(string _location, string _title, string _url)
    {
      string[] arguments = new string[] { "location", _location, "name", _title, "link", _url };
      IDE.Analytics_Send("start_page_marketing", arguments);
    }

    /// <summary>
    /// Order matters here. Ide must be set before CreateStartScreen builds layouts, and the cache
    /// folders must exist before carousel and media downloads write into them. The side-panel
    /// request starts before the screen is built, so its response can arrive before or after
    /// CreateSidePanel. m_bFirstTime is cleared afterwards, so only the first build can enter the
    /// setup wizard.
    /// </summary>
    public void Initialise(ModulePackage _ide)
    {
      Log.WriteLine(eLog.Developer, "StartScreen Init: Display Size w:{0} h:{1} dpiScale:{2}", new object[]
      {
        SolbeTec.IDE.WindowManager.Width,
        SolbeTec.IDE.WindowManager.Height,
        GUILayout.DPIPixelToScreenConversion
      });
      StartScreenModule.Ide = _ide;
      // Its callback reruns CheckOffline while the screen exists. It is started in
      // CreateStartScreen and stopped in CloseStartScreen.
      m_netCheckTimer = new DranoTor(true, 30000f, new DranoTor.TimerElapsed(OnNetCheckElapsed));
      StyleManager.Set(this, "startscreen_style");
      SSDownloadCache.CreateCacheFolders();
      LoadSidePanelData();
      TemplateMan.Initialise();
      LoadLicences();
      CreateStartScreen();
      StartScreenModule.m_bFirstTime = false;
      // Shaders are loaded once and kept in statics. Only the tour's render callbacks use them.
      if (TintShader == null)
      {
        TintShader = ShaderManager.Get("tint");
      }
      if (TintShader_NoTex == null)
      {
        TintShader_NoTex = ShaderManager.Get("tint_notex");
      }
      // Loading a project closes the start screen. User, licence and language changes refresh it
      // in place.
      IDE.OnProjectLoadBegun.DoEveryTime(new Action(CloseStartScreen));
      IDE.OnUserChanged.DoEveryTime(new Action(UserChanged));
      IDE.OnLicenseChanged.DoEveryTime(new Action(LicenseChanged));
      Language.OnLanguageUpdated.DoEveryTime(new LocalisationStringsUpdatedDelegate(LanguageUpdated));
    }

    /// <summary>
    /// Refreshes the culture and the recent project list only while the screen exists.
    /// LanguageUpdated does the same for language changes.
    /// </summary>
    private void UserChanged()
    {
      bool bCreated = m_bCreated;
      if (bCreated)
      {
        SetUserDetails();
        if (m_recentProjects != null)
        {
          m_recentProjects.Refresh();
        }
      }
    }

    private void LicenseChanged()
    {
      if (m_newProjectPanel != null)
      {
        m_newProjectPanel.RefreshOnLicenseChange();
      }
    }

    private void LanguageUpdated()
    {
      bool bCreated = m_bCreated;
      if (bCreated)
      {
        SetUserDetails();
        if (m_recentProjects != null)
        {
          m_recentProjects.Refresh();
        }
      }
    }

    /// <summary>
    /// Ignored when the screen is closed.
    /// </summary>
    private void OnNetCheckElapsed()
    {
      bool bCreated = m_bCreated;
      if (bCreated)
      {
        CheckOffline();
      }
    }

    private GUIBase m_bannerCell;
    private GUIBase m_contentCell;

    /// <summary>
    /// Builds the whole screen in this order: title bar, root grid with banner, header, content and
    /// media cells, header buttons, background renderer, side panel, recent and new-project panels,
    /// then the initial flow state and layout handlers. m_bCreated is set first.
    /// </summary>
    private void CreateStartScreen()
    {
      m_bCreated = true;
      Desktop desktop = DesktopManager.Get(DesktopManager.PrimaryDesktop);
      if (desktop != null)
      {
        string text = IDE.FormatWindowTitle(Language.GetString("StartPage_Title"));
        desktop.Title = text;
      }
      // m_IDEMenuEnabled is static, so the menu bars are enabled and start_screen_ready is sent
      // only on the first build, not on each reopen.
      if (!m_IDEMenuEnabled)
      {
        m_IDEMenuEnabled = true;
        Ide.WindowManager.EnableIDEMenuBars(true);
        Command.execute("start_screen_ready", Array.Empty<object>());
      }
      StyleManager.Set(this, "startscreen_style");
      GUIBase titleBar = Ide.WindowManager.CreateLayout("StartScreen_TitleBar")[0] as GUIBase;
      titleBar.HandleMouseEvents = true;
      Ide.WindowManager.AddWindow(titleBar, false, false, -1);
      m_titleBar = titleBar;
      // The title bar sits directly under the master toolbar when there is one. RootLayoutUpdate
      // moves it again if the toolbar moves.
      GUIBase masterToolBar = Ide.WindowManager.GetDesktopDetails(IDE.MasterDesktopID)?.MasterToolBar;
      if (masterToolBar != null)
      {
        m_titleBar.Top = new GUIAlignmentInput(masterToolBar.AbsoluteContentRect.top, eGUIAlignmentMode.Pixel, false);
      }
      m_welcomeLabel = m_titleBar.FindGadget<Label>("welcome_label");
      SetUserDetails();
      // Reset so the OfflineMode setter compares against online. CheckOffline then applies the
      // current state.
      m_bOfflineMode = false;
      CheckOffline();
      m_netCheckTimer.Start();
      Grid grid = Ide.WindowManager.CreateLayout("StartScreen_RootGrid2")[0] as Grid;
      m_bannerCell = grid.FindGadget("banner_cell");
      GUIBase headerCell = grid.FindGadget("header_cell");
      m_contentCell = grid.FindGadget("content_cell");
      // The root grid fills the space from the bottom of the title bar to the bottom of the
      // window.
      grid.Top = new GUIAlignmentInput(m_titleBar.Top.value + m_titleBar.Height.value, eGUIAlignmentMode.Pixel, false);
      grid.Bottom = new GUIAlignmentInput(0f, eGUIAlignmentMode.Pixel, false);
      Ide.WindowManager.AddWindow(grid, false, false, -1);
      m_rootGrid = grid;
      m_centreGrid = grid.FindGadget<Grid>("centre_grid");
      // Cloned copy of the initial column layout. RootLayoutUpdate takes default columns from it
      // as the window is resized.
      m_defaultGridLayout = (from _c in m_rootGrid.GridColumnLayout
                             select _c.Clone()).ToArray<GridLayout>();
      GUIBase surrounder = Ide.WindowManager.CreateLayout("StartScreen_ButtonBar")[0] as GUIBase;
      m_buttons[0] = surrounder.FindGadget<SSTourButton>("button_new");
      m_buttons[1] = surrounder.FindGadget<SSTourButton>("button_open");
      m_buttons[2] = surrounder.FindGadget<SSTourButton>("button_import");
      m_buttons[3] = surrounder.FindGadget<SSTourButton>("button_browse");
      headerCell.AddChildGadget(surrounder, -1);
      // Pressed here, then cleared by ShowContentPanel(RecentProjects) below. Showing the
      // NewProject panel sets it again.
      m_buttons[0].m_button.Pressed = true;
      m_buttons[0].m_button.OnButtonClick.DoEveryTime(new ButtonClick(NewProjectClick));
      m_buttons[1].m_button.OnButtonClick.DoEveryTime(new ButtonClick(OpenProjectClick));
      m_buttons[2].m_button.OnButtonClick.DoEveryTime(new ButtonClick(ImportClick));
      m_buttons[3].m_button.OnButtonClick.DoEveryTime(new ButtonClick(BrowseTutorialsClick));
      // BGRender draws this texture on every client render of the grid.
      m_bgTex = TextureManager.Load(GUIStyle.ResolveGUIPath("StartScreen/G_cropped.png"));
      grid.OnClientRender.DoEveryTime(new RenderCallback(BGRender));
      GUIBase mediaCell = grid.FindGadget("media_cell");
      m_mediaGrid = grid.FindGadget<Grid>("media_grid");
      CreateSidePanel(mediaCell);
      m_mediaCell = mediaCell;
      // Both content panels exist from here on. ShowContentPanel swaps their roots in
      // m_contentCell.
      m_recentProjects = new RecentProjectsPanel(Ide.WindowManager, true);
      m_newProjectPanel = new NewProjectPanel(Ide.WindowManager, TemplateMan);
      // Cancelling a new project returns to recent projects and ends the new-user flow. Outside
      // the wizard, SetWizardState only records GetStarted.
      m_newProjectPanel.OnCancel += delegate ()
      {
        ShowContentPanel(eContentPanel.RecentProjects);
        NewUserFlow = false;
        SetWizardState(eWizardState.GetStarted);
      };
      ShowContentPanel(eContentPanel.RecentProjects);
      // Only the first build after Initialise can start the wizard, and only if the
      // ShowSetupWizard preference is on. Every later build starts in the normal carousel flow.
      bool bFirstTime = m_bFirstTime;
      if (bFirstTime)
      {
        NewUserFlow = IDE.CurrentUser.IsNewLocalUser;
        if (PreferencesManager.Get<bool>("cloud.Start Page.ShowSetupWizard", false))
        {
          SetFlowState(eFlowState.Wizard, true);
        }
        else
        {
          SetFlowState(eFlowState.Normal, true);
        }
      }
      else
      {
        SetFlowState(eFlowState.Normal, true);
      }
      m_rootGrid.OnLayoutUpdate.DoEveryTime(new LayoutCallback(RootLayoutUpdate));
      m_mediaCell.OnLayoutUpdate.DoEveryTime(new LayoutCallback(SidePanelLayoutUpdate));
      m_tutorialsPanel.Top = new GUIAlignmentInput(0f, eGUIAlignmentMode.Pixel, false);
      // Hides the tour or wizard text stack when the banner cell is narrower than
      // s_minTourInfoWidth in DPI pixels. For example, a cell 700 pixels wide at a conversion of 1
      // is below 780, so the stack is hidden.
      m_bannerCell.OnLayoutUpdate.DoEveryTime(delegate (bool _updated, rect _contentArea, rect _clipArea)
      {
        if (m_state == eFlowState.Tour || m_state == eFlowState.Wizard)
        {
          if (m_wizLabelStack != null && !m_wizLabelStack.Destroyed)
          {
            bool requestDisabled = _contentArea.w * GUILayout.ScreenToDPIPixelConversion < s_minTourInfoWidth;
            m_wizLabelStack.RequestDisabled = requestDisabled;
          }
        }
      });
    }

    /// <summary>
    /// Last side-panel size handled, or -1 when unset. The layout handler recomputes only when the
    /// size changes.
    /// </summary>
    private float m_sideW = -1f;
    private float m_sideH = -1f;

    private void SidePanelLayoutUpdate(bool _updated, rect _contentArea, rect _clipArea)
    {
      if (!(_contentArea.w == m_sideW && _contentArea.h == m_sideH))
      {
        m_sideW = _contentArea.w;
        m_sideH = _contentArea.h;
        float w = _contentArea.w;
        float h = _contentArea.h;
        float imageWidth = 490f;
        float imageHeight = 785f;
        float imageAspect = imageWidth / imageHeight;
        float aspect = w / h;
        if (aspect < imageAspect)
        {
          float targetWidth = h * imageAspect;
          float widthChange = w - targetWidth;
          widthChange = Math.Max(widthChange, -80f * GUILayout.ScreenToDPIPixelConversion);
          float newHeight = (w - widthChange) / imageAspect;
          // The cell is narrower than the 490:785 aspect (about 0.624). Widen it by the shortfall,
          // but by no more than 80 scaled by ScreenToDPIPixelConversion, then shrink the height to
          // keep the aspect. For example, at w=400, h=785 and a conversion of 1, targetWidth=490 and
          // widthChange=-90, clamped to -80. That gives newHeight≈769, so width grows by 80 and height shrinks
          // by about 16.
          m_mediaCell.Layout.AdjustAreaDimensions(GUILayout.DPIPixelToScreenConversion, -widthChange, newHeight - h, true);
          // Moves the area by half the height change to keep it centred vertically; that is -8 in
          // the example above.
          m_mediaCell.Layout.AdjustAreaPositions(0f, (newHeight - h) * 0.5f);
        }
        else
        {
          // A wider cell is cut down to the image aspect instead, with no clamp. For example, at
          // w=600 and h=785, targetWidth=490, so the width is reduced by 110. Equal aspects leave
          // the cell unchanged.
          if (aspect > imageAspect)
          {
            float targetWidth = h * imageAspect;
            m_mediaCell.Layout.AdjustAreaDimensions(GUILayout.DPIPixelToScreenConversion, targetWidth - w, 0f, true);
          }
        }
      }
    }

    /// <summary>
    /// Last root content size. Setting it to -1, as CloseStartScreen does, forces the next layout
    /// pass to recompute.
    /// </summary>
    private float m_width = -1f;
    private float m_height = -1f;

    /// <summary>
    /// Whenever the root grid size changes, adapts its columns and top rows to the size in DPI
    /// pixels and keeps the title bar aligned under the master toolbar. Zero or negative sizes are
    /// recorded but otherwise skipped.
    /// </summary>
    private void RootLayoutUpdate(bool _updated, rect _contentArea, rect _clipArea)
    {
      if (!(_contentArea.w == m_width && _contentArea.h == m_height))
      {
        Desktop desktop = DesktopManager.Get(DesktopManager.PrimaryDesktop);
        m_width = _contentArea.w;
        m_height = _contentArea.h;
        if (!(m_width <= 0f || m_height <= 0f))
        {
          GUIBase masterToolBar = Ide.WindowManager.GetDesktopDetails(IDE.MasterDesktopID)?.MasterToolBar;
          if (masterToolBar != null)
          {
            float? titleBarTop = m_titleBar?.Top?.value;
            float absoluteTop = masterToolBar.AbsoluteContentRect.top;
            // Realigns the title bar and the root grid together, only when the toolbar top has
            // moved.
            if (titleBarTop != absoluteTop)
            {
              m_titleBar.Top = new GUIAlignmentInput(masterToolBar.AbsoluteContentRect.top, eGUIAlignmentMode.Pixel, false);
              m_rootGrid.Top = new GUIAlignmentInput(m_titleBar.Top.value + m_titleBar.Height.value, eGUIAlignmentMode.Pixel, false);
            }
          }
          float w = GUILayout.ScreenToDPIPixelConversion * m_width;
          float h = GUILayout.ScreenToDPIPixelConversion * m_height;
          GridLayout[] columnLayout = (from _gl in m_rootGrid.GridColumnLayout
                                select _gl.Clone()).ToArray<GridLayout>();
          // Below 1920 the left column gets whatever width exceeds 1726 (1920 minus 194), never
          // less than 0. For example, w=1800 gives a left column of 74 pixels, and w=1600 gives 0.
          float leftColumnWidth = 194f;
          if (w < 1920f)
          {
            float value = w - (1920f - leftColumnWidth);
            value = Math.Max(value, 0f);
            columnLayout[0] = new GridLayout(value, eGridLayoutMode.Pixel, true);
            // Under 1080 the right column collapses to zero and the centre takes all remaining
            // space.
            if (w < 1080f)
            {
              columnLayout[1] = new GridLayout(1f, eGridLayoutMode.RemainderProportion, false);
              columnLayout[2] = new GridLayout(0f, eGridLayoutMode.Pixel, false);
            }
            else
            {
              columnLayout[1] = m_defaultGridLayout[1];
              // With no left column, the centre is pinned to minCentreW whenever its default share
              // would be smaller. For example, at w=1200 the share is about 790, below 800, so the
              // centre becomes 800 pixels. From about 1216 upward the default stands.
              if (value == 0f)
              {
                float centreShare = 0.65816915f;
                if (w * centreShare < (float)StartScreenModule.minCentreW)
                {
                  columnLayout[1] = new GridLayout((float)StartScreenModule.minCentreW, eGridLayoutMode.Pixel, true);
                }
              }
              columnLayout[2] = m_defaultGridLayout[2];
            }
          }
          else
          {
            // At 1920 and above, the side columns take their default widths as fixed pixels and
            // the centre takes the remainder.
            columnLayout[0] = new GridLayout(m_defaultGridLayout[0].value, eGridLayoutMode.Pixel, true);
            columnLayout[1] = new GridLayout(1f, eGridLayoutMode.RemainderProportion, false);
            columnLayout[2] = new GridLayout(m_defaultGridLayout[2].value, eGridLayoutMode.Pixel, true);
          }
          // The columns are reassigned only when a mode or value differs from the current ones. An
          // unchanged layout skips the forced relayout below.
          bool columnsChanged = false;
          for (int i = 0; i < columnLayout.Length; i++)
          {
            GridLayout gridLayout = m_rootGrid.GridColumnLayout[i];
            if (columnLayout[i].mode != gridLayout.mode || columnLayout[i].value != gridLayout.value)
            {
              columnsChanged = true;
              break;
            }
          }
          GridLayout[] centreRowLayout = m_centreGrid.GridRowLayout;
          GridLayout[] mediaRowLayout = m_mediaGrid.GridRowLayout;
          // Heights below minH (800 DPI pixels) collapse the top rows of the centre and media
          // grids and leave the wizard after layout. Taller heights restore rows of 124 pixels and
          // may bring the wizard back.
          if (h < (float)StartScreenModule.minH)
          {
            centreRowLayout[0] = new GridLayout(0f, eGridLayoutMode.Pixel, false);
            mediaRowLayout[0] = new GridLayout(0f, eGridLayoutMode.Pixel, false);
            WindowManager.OnPostLayout.DoOnce(new PostLayoutEvent(HideWizardPanel));
          }
          else
          {
            centreRowLayout[0] = new GridLayout(124f, eGridLayoutMode.Pixel, true);
            mediaRowLayout[0] = new GridLayout(124f, eGridLayoutMode.Pixel, true);
            WindowManager.OnPostLayout.DoOnce(new PostLayoutEvent(ShowWizardPanel));
          }
          // The row arrays are assigned back on every size change, whether or not they differ.
          m_centreGrid.GridRowLayout = centreRowLayout;
          m_mediaGrid.GridRowLayout = mediaRowLayout;
          if (columnsChanged)
          {
            // After a column change, the grid is laid out at once against the desktop size and
            // marked dirty, so the new widths take effect.
            m_rootGrid.GridColumnLayout = columnLayout;
            if (desktop != null)
            {
              rect newViewport = new rect(0f, 0f, (float)desktop.Width, (float)desktop.Height, false);
              m_rootGrid.UpdateLayout(true, true, newViewport, newViewport, newViewport, 1f, 0f, 0f);
              m_rootGrid.DirtyLayout();
              m_rootGrid.Layout.DirtyAbsoluteLayout = true;
            }
          }
        }
      }
    }

    /// <summary>
    /// Scheduled after layout when the window is too short. It leaves the tour or wizard for the
    /// normal flow and records that it did so, which lets ShowWizardPanel bring the wizard back.
    /// </summary>
    private void HideWizardPanel()
    {
      if (m_state != eFlowState.Normal)
      {
        SetFlowState(eFlowState.Normal, true);
        m_wizPanelHidden = true;
      }
    }

    /// <summary>
    /// Restores the wizard only if HideWizardPanel removed it and the preference still asks for it.
    /// The step is saved first because entering the wizard resets it to GetStarted; the saved step
    /// is then reapplied.
    /// </summary>
    private void ShowWizardPanel()
    {
      if (m_state == eFlowState.Normal && m_wizPanelHidden && PreferencesManager.GetSetting<bool>("cloud.Start Page.ShowSetupWizard"))
      {
        eWizardState wizardState = m_wizardState;
        SetFlowState(eFlowState.Wizard, true);
        SetWizardState(wizardState);
      }
    }

    /// <summary>
    /// Tears down every window and panel that CreateStartScreen made, plus the import overlay and
    /// the static dialog. The cached sizes are reset to -1 so the next build recomputes both layout
    /// handlers. Calls made while the screen is closed do nothing.
    /// </summary>
    private void CloseStartScreen()
    {
      if (m_bCreated)
      {
        m_netCheckTimer.Stop();
        if (m_titleBar != null)
        {
          Ide.WindowManager.RemoveWindow(m_titleBar);
          m_titleBar.Destroy();
          m_titleBar = null;
        }
        if (m_rootGrid != null)
        {
          Ide.WindowManager.RemoveWindow(m_rootGrid);
          m_rootGrid.Destroy();
          m_rootGrid = null;
        }
        if (m_newProjectFrame != null)
        {
          Ide.WindowManager.RemoveWindow(m_newProjectFrame);
          m_newProjectFrame.Destroy();
          m_newProjectFrame = null;
        }
        if (m_alphaOverlay != null)
        {
          m_alphaOverlay.Destroy();
          m_alphaOverlay = null;
        }
        if (m_newProjectPanel != null)
        {
          m_newProjectPanel.Destroy();
          m_newProjectPanel = null;
        }
        if (m_newProjectFrame != null)
        {
          m_newProjectFrame.Destroy();
          m_newProjectFrame = null;
        }
        if (m_recentProjects != null)
        {
          m_recentProjects.Destroy();
          m_recentProjects = null;
        }
        m_mediaPanels = null;
        m_bCreated = false;
        float unsetSize = -1f;
        m_sideH = unsetSize;
        m_sideW = unsetSize;
        m_height = unsetSize;
        m_width = unsetSize;
        m_dialog?.Destroy();
        StartScreenModule.m_dialog = null;
      }
    }

    private void SetUserDetails()
    {
      // The culture comes from Language.GetLanguageCulture, with the US_Customs machine preference
      // passed in.
      StartScreenModule.UICulture = Language.GetLanguageCulture(PreferencesManager.Get<bool>("machine.General Settings.US_Customs", false));
    }

    /// <summary>
    /// Command entry point; builds the screen only when it is not already open.
    /// </summary>
    [PluginFunction("show_start_page", "", "show the start page", "command", null)]
    public void ShowStartPage()
    {
      bool bCreated = m_bCreated;
      if (!bCreated)
      {
        CreateStartScreen();
      }
    }

    [PluginFunction("close_start_page", "", "close the start page", "command", null)]
    public void CloseStartPage()
    {
      CloseStartScreen();
    }

    /// <summary>
    /// Covers the root grid with a single ScrollPanel overlay that handles mouse events while a
    /// package import runs. Repeated calls reuse it, and nothing is added while the screen is
    /// closed.
    /// </summary>
    [PluginFunction("import_local_package", "", "local package import started", "command", null)]
    public void PackageImportBegin()
    {
      if (m_rootGrid != null)
      {
        if (m_alphaOverlay == null)
        {
          m_alphaOverlay = new ScrollPanel();
          m_alphaOverlay.ContentColour = new Colour(2148007936U);
          m_alphaOverlay.HandleMouseEvents = true;
          m_rootGrid.AddGadget(m_alphaOverlay, -1);
        }
      }
    }

    /// <summary>
    /// Removes the overlay; CloseStartScreen also destroys it.
    /// </summary>
    [PluginFunction("import_complete", "", "package import ended", "command", null)]
    public void PackageImportEnd()
    {
      if (m_alphaOverlay != null)
      {
        m_alphaOverlay.Destroy();
        m_alphaOverlay = null;
      }
    }

    /// <summary>
    /// Opens the screen if needed, then acts as if the New button had been clicked.
    /// </summary>
    [PluginFunction("show_startscreen_newproject", "", "show the start page", "command", null)]
    public void ShowNewProjectPanel()
    {
      if (!m_bCreated)
      {
        CreateStartScreen();
      }
      NewProjectClick();
    }

    private GUIBase m_titleBar;
    private GUIBase m_mediaCell;
    private Label m_offlineLabel;
    private Label m_welcomeLabel;
    private Grid m_rootGrid;
    private Grid m_centreGrid;
    private Grid m_mediaGrid;
    private GridLayout[] m_defaultGridLayout;
    private SSMediaPanel[] m_mediaPanels;
    private RecentProjectsPanel m_recentProjects;
    private NewProjectPanel m_newProjectPanel;
    private ScrollPanel m_newProjectFrame;
    private ScrollPanel m_alphaOverlay;
    private TextureRef m_bgTex;
    private static Shader TintShader;
    private static Shader TintShader_NoTex;
    /// <summary>
    /// Set when HideWizardPanel leaves the tour or wizard for lack of height; cleared when
    /// StartWizard runs.
    /// </summary>
    private bool m_wizPanelHidden;
    /// <summary>
    /// Starts as None, so the first SetFlowState has nothing to exit.
    /// </summary>
    private StartScreenModule.eFlowState m_state;
    /// <summary>
    /// Last wizard step requested. It is kept even outside the wizard so ShowWizardPanel can
    /// restore it.
    /// </summary>
    private StartScreenModule.eWizardState m_wizardState;
    private bool m_bCreated;
    private bool m_bOfflineMode;
    private DranoTor m_netCheckTimer;

    private void OnCloseProjectEvent()
    {
      CloseStartScreen();
    }

    /// <summary>
    /// Swaps the content cell between the two panels and keeps the New button's pressed state in
    /// step. Each time the new-project panel is shown it is initialised with a fresh offline check
    /// and whether the normal flow is active.
    /// </summary>
    private void ShowContentPanel(StartScreenModule.eContentPanel _type)
    {
      switch (_type)
      {
        case eContentPanel.RecentProjects:
          m_newProjectPanel.RootPanel.RemoveFromParent();
          m_contentCell.AddChildGadget(m_recentProjects.RootPanel, -1);
          m_buttons[0].m_button.Pressed = false;
          break;
        case eContentPanel.NewProject:
          CheckOffline();
          m_recentProjects.RootPanel.RemoveFromParent();
          m_contentCell.AddChildGadget(m_newProjectPanel.RootPanel, -1);
          bool inNormalFlow = m_state == eFlowState.Normal;
          m_newProjectPanel.Init(OfflineMode, inNormalFlow);
          m_buttons[0].m_button.Pressed = true;
          break;
      }
    }

    /// <summary>
    /// Always exits the current tour or wizard before switching, then enters the new state.
    /// Entering Normal again recreates the carousel even if the state was already Normal.
    /// _clearTour is passed only to ExitTour.
    /// </summary>
    private void SetFlowState(StartScreenModule.eFlowState _state, bool _clearTour = true)
    {
      switch (m_state)
      {
        case eFlowState.Tour:
          ExitTour(_clearTour);
          break;
        case eFlowState.Wizard:
          ExitWizard();
          break;
      }
      m_state = _state;
      switch (m_state)
      {
        case eFlowState.Tour:
          StartTour();
          break;
        case eFlowState.Wizard:
          StartWizard();
          break;
        case eFlowState.Normal:
          StartNormal();
          break;
      }
    }

    /// <summary>
    /// Restores the header buttons, then destroys any existing banner and builds a new one, which
    /// fetches the carousel again.
    /// </summary>
    private void StartNormal()
    {
      for (int i = 0; i < m_buttons.Length; i++)
      {
        m_buttons[i].m_button.HandleMouseEvents = true;
        m_buttons[i].TourIcon.RequestDisabled = true;
      }
      if (m_bannerRoot != null && !m_bannerRoot.Destroyed)
      {
        m_bannerRoot.RemoveFromParent();
        m_bannerRoot.Destroy();
      }
      CreateCarousel();
    }

    private GUIBase m_tourPanel;
    private GUIBase m_wizardPanel;
    private Label m_tourTitleLabel;

    /// <summary>
    /// Builds the tour panel in the banner cell and turns on highlighting. The whole grid is tinted
    /// each frame, while the hovered element, the tour panel and its title icon are drawn untinted.
    /// Hovering a header button or the recent projects panel shows its description; the buttons are
    /// numbered 1 to 4 and the recent projects panel 5.
    /// </summary>
    private void StartTour()
    {
      // Read once here. The skip label leads to the wizard when the preference is on and to the
      // normal flow otherwise; the skip caption is set only in the latter case.
      bool showWizard = PreferencesManager.Get<bool>("cloud.Start Page.ShowSetupWizard", false);
      GUIBase guibase = Ide.WindowManager.CreateLayout("StartScreen_TourPanelB")[0] as GUIBase;
      m_tourPanel = guibase;
      m_bannerCell.AddChildGadget(guibase, -1);
      m_tourTitleLabel = guibase.FindGadget<Label>("title_label");
      m_labelStack = guibase.FindGadget<StackPanel>("label_stack");
      m_tourDescLabel1 = guibase.FindGadget<Label>("desc_label1");
      m_tourDescLabel2 = guibase.FindGadget<Label>("desc_label2");
      m_wizLabelStack = guibase.FindGadget("label_stack");
      SetHighlightMode(guibase, true);
      m_titleTourIcon = guibase.FindGadget<SSTourIcon>("title_tour_icon");
      SetHighlightMode(m_titleTourIcon, true);
      m_tourSkipLabel = guibase.FindGadget<Label>("skip_label");
      m_tourSkipLabel.HandleMouseEvents = true;
      m_tourSkipLabel.OnMouseDown.DoEveryTime(delegate (float a, float b, eMouseButtons c)
      {
        if (showWizard)
        {
          SetFlowState(eFlowState.Wizard, true);
        }
        else
        {
          SetFlowState(eFlowState.Normal, true);
        }
      });
      m_tourSkipLabel.OnEnter.DoEveryTime(delegate (float a, float b, eMouseButtons c)
      {
        m_tourSkipLabel.StyleName = "ss_label_green_over";
      });
      m_tourSkipLabel.OnLeave.DoEveryTime(delegate (float a, float b, eMouseButtons c)
      {
        m_tourSkipLabel.StyleName = "ss_label_green";
      });
      if (!showWizard)
      {
        m_tourSkipLabel.LocalisationCaption = "StartScreen_SkipTour";
      }
      SSTourIcon tourIcon = m_recentProjects.TourIcon;
      tourIcon.RequestDisabled = false;
      tourIcon.IconNumber = 5;
      SetHighlightMode(tourIcon, true);
      // Header buttons stop handling clicks during the tour. ExitTour clears their hover handlers
      // again.
      for (int i = 0; i < m_buttons.Length; i++)
      {
        SSTourButton button = m_buttons[i];
        button.m_button.HandleMouseEvents = false;
        button.IconNumber = i + 1;
        SetHighlightMode(button.TourIcon, true);
        button.OnEnter.DoEveryTime(delegate (float a, float c, eMouseButtons d)
        {
          HighlightElement(button, button.IconNumber, null);
        });
        button.OnLeave.DoEveryTime(delegate (float a, float c, eMouseButtons d)
        {
          HighlightElement(button, -1, null);
        });
      }
      GUIBase surroundPanel = m_recentProjects.SurroundPanel;
      surroundPanel.OnEnter.DoEveryTime(delegate (float a, float b, eMouseButtons c)
      {
        HighlightElement(m_recentProjects.RootPanel, 5, surroundPanel);
      });
      surroundPanel.OnLeave.DoEveryTime(delegate (float a, float b, eMouseButtons c)
      {
        HighlightElement(m_recentProjects.RootPanel, -1, surroundPanel);
      });
      // Each frame starts with the highlight depth at zero and, when s_enableOverlay is set, with
      // the tint shaders installed globally. OnPostRender restores the standard shaders after the
      // grid is drawn.
      WeakEventLazy<RenderCallback> onPreRender = m_rootGrid.OnPreRender;
      onPreRender.DoEveryTime(delegate (TimeSpan _deltatime, rect _r)
      {
        m_highlightCount = 0;
        bool enableOverlay = StartScreenModule.s_enableOverlay;
        if (enableOverlay)
        {
          StartScreenModule.TintShader.SetColour("Tint", StartScreenModule.s_overlayTint);
          StartScreenModule.TintShader_NoTex.SetColour("Tint", StartScreenModule.s_overlayTint);
          ShaderManager.SetGlobalTextureShader(StartScreenModule.TintShader);
          ShaderManager.SetGlobalFlatShader(StartScreenModule.TintShader_NoTex);
        }
      });
      onPreRender = m_rootGrid.OnPostRender;
      onPreRender.DoEveryTime(delegate (TimeSpan _deltatime, rect _r)
      {
        ShaderManager.RestoreStandardShaders();
      });
      // A "#" icon placed inside the second description label. LabelLayoutUpdate moves it onto the
      // '#' marker in the text.
      m_labelTourIcon = new SSTourIcon();
      m_labelTourIcon.IconLabel = "#";
      m_tourDescLabel2.AddGadget(m_labelTourIcon, -1);
      m_tourDescLabel2.OnLayoutUpdate.DoEveryTime(new LayoutCallback(LabelLayoutUpdate));
    }
    /// <summary>
    /// Places the icon where '#' appears in the label's measure string. The text before the marker
    /// is measured. Left is its width plus m_labelIconOffset.x (-6), but at least -2; Top is its
    /// height minus one font height plus the offset y, which puts the icon on the marker's line.
    /// For example, a prefix 120 wide and 40 high with a 20 pixel font gives Left 114 and Top 20.
    /// Nothing moves if the label is detached or has no marker.
    /// </summary>
    private void LabelLayoutUpdate(bool _updated, rect _contentArea, rect _clipArea)
    {
      if (m_tourDescLabel2.parent != null)
      {
        string autoSizeMeasureString = m_tourDescLabel2.GetAutoSizeMeasureString();
        int markerIndex = autoSizeMeasureString.IndexOf('#');
        if (markerIndex >= 0)
        {
          float fontHeight = m_tourDescLabel2.Font.FontHeight;
          string prefix = autoSizeMeasureString.Substring(0, markerIndex);
          float left;
          float height;
          m_tourDescLabel2.MeasureString(prefix, out left, out height);
          m_labelTourIcon.Left = new GUIAlignmentInput(Math.Max(left + StartScreenModule.m_labelIconOffset.x, -2f), eGUIAlignmentMode.Pixel, false);
          m_labelTourIcon.Top = new GUIAlignmentInput(height - fontHeight + StartScreenModule.m_labelIconOffset.y, eGUIAlignmentMode.Pixel, false);
        }
      }
    }

    /// <summary>
    /// Undoes StartTour, clearing render and hover listeners wholesale with ClearListeners. The
    /// highlight set is copied first because SetHighlightMode removes entries from it.
    /// </summary>
    private void ExitTour(bool _clearTourPref)
    {
      ShaderManager.RestoreStandardShaders();
      m_rootGrid.OnPreRender.ClearListeners();
      m_rootGrid.OnPostRender.ClearListeners();
      foreach (GUIBase guibase in m_hilightGadgets.ToList<GUIBase>())
      {
        SetHighlightMode(guibase, false);
      }
      m_tourPanel?.Destroy();
      m_tourPanel = null;
      SSTourButton[] buttons = m_buttons;
      for (int i = 0; i < buttons.Length; i++)
      {
        SSTourButton ssTourButton = buttons[i];
        ssTourButton.m_button.HandleMouseEvents = true;
        ssTourButton.TourIcon.RequestDisabled = true;
        ssTourButton.IconNumber = -1;
        ssTourButton.OnEnter.ClearListeners();
        ssTourButton.OnLeave.ClearListeners();
      }
      m_recentProjects.TourIcon.RequestDisabled = true;
      m_recentProjects.SurroundPanel.OnEnter.ClearListeners();
      m_recentProjects.SurroundPanel.OnLeave.ClearListeners();
    }

    private Label m_wizTitleLabel;
    private Label[] m_wizStepLabels = new Label[3];
    private CheckBox m_wizShowCheck;
    private Label m_wizCloseLabel;
    private GUIBase m_wizLabelStack;

    private bool m_bTemplateSelected;

    /// <summary>
    /// Builds the wizard panel and hooks the new-project panel's template events, so choosing a
    /// type or a template advances the step. The wizard starts at GetStarted. In the new-user flow
    /// it then clicks the New button, which moves it to SelectProjectType.
    /// </summary>
    private void StartWizard()
    {
      GUIBase guibase = Ide.WindowManager.CreateLayout("StartScreen_WizardPanel")[0] as GUIBase;
      m_wizardPanel = guibase;
      m_bannerCell.AddChildGadget(guibase, -1);
      m_wizTitleLabel = guibase.FindGadget<Label>("title_label");
      m_wizStepLabels[0] = guibase.FindGadget<Label>("wiz_label1");
      m_wizStepLabels[1] = guibase.FindGadget<Label>("wiz_label2");
      m_wizStepLabels[2] = guibase.FindGadget<Label>("wiz_label3");
      m_wizShowCheck = guibase.FindGadget<CheckBox>("show_check");
      m_wizLabelStack = guibase.FindGadget("label_stack");
      m_wizShowCheck.LabelGadget.ContentColour = Colour.White;
      m_wizCloseLabel = guibase.FindGadget<Label>("close_label");
      m_wizCloseLabel.HandleMouseEvents = true;
      m_wizCloseLabel.OnMouseDown.DoEveryTime(delegate (float _mousex, float _mousey, eMouseButtons _buttons)
      {
        SetFlowState(eFlowState.Normal, true);
      });
      m_wizCloseLabel.OnEnter.DoEveryTime(delegate (float a, float b, eMouseButtons c)
      {
        m_wizCloseLabel.StyleName = "ss_label_green_over";
      });
      m_wizCloseLabel.OnLeave.DoEveryTime(delegate (float a, float b, eMouseButtons c)
      {
        m_wizCloseLabel.StyleName = "ss_label_green";
      });
      m_newProjectPanel.OnTemplateTypeSelected += delegate ()
      {
        SetWizardState(eWizardState.SelectTemplate);
      };
      m_newProjectPanel.OnTemplateSelect += delegate (bool _templateProj)
      {
        m_bTemplateSelected = _templateProj;
        SetWizardState(eWizardState.EnterDetails);
      };
      m_wizPanelHidden = false;
      SetWizardState(eWizardState.GetStarted);
      bool newUserFlow = NewUserFlow;
      if (newUserFlow)
      {
        m_buttons[0].m_button.ClickButton(false);
      }
    }

    /// <summary>
    /// Shows the tour icon only on the button at _index; -1 hides all four.
    /// </summary>
    private void EnableTourButton(int _index)
    {
      for (int i = 0; i < m_buttons.Length; i++)
      {
        m_buttons[i].TourIcon.RequestDisabled = i != _index;
      }
    }

    /// <summary>
    /// Always records the step. While the wizard is active it also updates the step counter and
    /// description and points the tour icons at the matching control. Step numbers come from the
    /// enum: GetStarted is normally 1 of 4. In the new-user flow one is subtracted and the total is
    /// 3, so SelectProjectType shows 1 of 3 and EnterDetails 3 of 3.
    /// </summary>
    private void SetWizardState(StartScreenModule.eWizardState _state)
    {
      m_wizardState = _state;
      if (m_state == eFlowState.Wizard)
      {
        int step = (int)_state;
        int stepCount = 4;
        bool newUserFlow = NewUserFlow;
        if (newUserFlow)
        {
          step = (int)(_state - 1);
          stepCount = 3;
        }
        string[] arguments = new string[] { step.ToString(), stepCount.ToString() };
        m_wizStepLabels[0].LocalisationArguments = arguments;
        m_wizStepLabels[2].Caption = string.Empty;
        switch (_state)
        {
          case eWizardState.GetStarted:
            m_wizStepLabels[1].LocalisationCaption = "SS_Wizard_StepDesc_1";
            EnableTourButton(0);
            m_newProjectPanel.ShowTourIcons(-1);
            break;
          case eWizardState.SelectProjectType:
            m_wizStepLabels[1].LocalisationCaption = "SS_Wizard_StepDesc_2";
            EnableTourButton(-1);
            m_newProjectPanel.ShowTourIcons(0);
            break;
          case eWizardState.SelectTemplate:
            {
              m_wizStepLabels[1].LocalisationCaption = "SS_Wizard_StepDesc_3";
              // The selected template type's caption is localised, its line breaks become spaces,
              // and it is quoted before being filled into the step description.
              string templateCaption = Language.GetString(m_newProjectPanel?.SelectedTemplateTypeInfo?.BlankButtonCaption);
              templateCaption = templateCaption.Replace("\n", " ");
              string[] captionArguments = new string[] { "\"" + templateCaption + "\"" };
              m_wizStepLabels[1].LocalisationArguments = captionArguments;
              EnableTourButton(-1);
              m_newProjectPanel.ShowTourIcons(0);
              break;
            }
          case eWizardState.EnterDetails:
            m_wizStepLabels[1].LocalisationCaption = "SS_Wizard_StepDesc_4";
            EnableTourButton(-1);
            m_newProjectPanel.ShowTourIcons(1);
            break;
        }
      }
    }

    /// <summary>
    /// If the show-setup checkbox is checked on exit, the wizard is turned off in the preferences
    /// and saved to the user directory, so the next first build starts in the normal flow.
    /// </summary>
    private void ExitWizard()
    {
      if (m_wizShowCheck != null && m_wizShowCheck.Checked)
      {
        PreferencesManager.Set<bool>("cloud.Start Page.ShowSetupWizard", false);
        PreferencesManager.Save("${user_directory}", true);
      }
      m_wizardPanel?.Destroy();
      m_wizardPanel = null;
      m_newProjectPanel.ShowTourIcons(-1);
    }

    /// <summary>
    /// Shows the new-project panel and moves the wizard to choosing a project type. Outside the
    /// wizard the step is only recorded.
    /// </summary>
    private void NewProjectClick()
    {
      ShowContentPanel(eContentPanel.NewProject);
      SetWizardState(eWizardState.SelectProjectType);
    }

    private void OpenProjectClick()
    {
      Command.execute("load_project_dialog", Array.Empty<object>());
    }

    private void ImportClick()
    {
      Command.execute("import_project_dialog", Array.Empty<object>());
    }

    private void BrowseTutorialsClick()
    {
      IDE.OpenBrowser(Language.GetString("_TUTORIALS_ONLINE_URL"), true);
    }

    /// <summary>
    /// Fills the grid with a gradient quad, then draws m_bgTex at twice its size in screen units,
    /// anchored to the bottom-left. For example, a 300 by 200 texture at a conversion of 1 is drawn
    /// 600 by 400, with its bottom on _r.bottom. Clearing bgRender turns all of it off.
    /// </summary>
    private void BGRender(TimeSpan _deltatime, rect _r)
    {
      if (bgRender)
      {
        Scene.DrawQuad(_r.x, _r.y, _r.w, _r.h, new Colour[] { bgCol0, bgCol0, bgCol1, bgCol1 }, default(PrimitiveBuilder<VertexFormatXYC>));
        if (m_bgTex != null)
        {
          float dpipixelToScreenConversion = GUILayout.DPIPixelToScreenConversion;
          float width = (float)m_bgTex.width * dpipixelToScreenConversion * 2f;
          float height = (float)m_bgTex.height * dpipixelToScreenConversion * 2f;
          rect destRect = new rect(0f, _r.bottom - height, width, height, true);
          rect sourceRect = new rect(0f, 0f, (float)m_bgTex.width, (float)m_bgTex.height, false);
          Scene.DrawTexturedQuadRegion(m_bgTex, destRect, sourceRect, new Colour(1090519039U));
        }
      }
    }

    /// <summary>
    /// _g gets the render highlight, and _panel (or _g when no panel is given) gets the background
    /// colour. A non-negative index highlights the element and shows that tour description; -1
    /// removes both and shows the intro text.
    /// </summary>
    private void HighlightElement(GUIBase _g, int _tourIndex, GUIBase _panel = null)
    {
      GUIBase guibase = _panel ?? _g;
      if (_tourIndex >= 0)
      {
        SetHighlightMode(_g, true);
        guibase.ContentColour = TourHiColour;
        ShowTourDescription(_tourIndex);
      }
      else
      {
        SetHighlightMode(_g, false);
        guibase.ContentColour = Colour.NOALPHA_Black;
        ShowTourDescription(-1);
      }
    }

    private StackPanel m_labelStack;
    private Label m_tourDescLabel1;
    private Label m_tourDescLabel2;
    private Label m_tourSkipLabel;
    private SSTourIcon m_titleTourIcon;
    private SSTourIcon m_labelTourIcon;
    /// <summary>
    /// Nesting depth of highlighted gadgets in the current frame; the grid's pre-render handler
    /// resets it.
    /// </summary>
    private int m_highlightCount;
    /// <summary>
    /// Gadgets currently highlighted, so ExitTour can switch them all off.
    /// </summary>
    private HashSet<GUIBase> m_hilightGadgets = new HashSet<GUIBase>();

    /// <summary>
    /// Hooks PushHighlight and PopHighlight around the gadget's rendering, or clears its render
    /// listeners to turn the highlight off. Either way it asks for a redraw.
    /// </summary>
    private void SetHighlightMode(GUIBase _g, bool _highlight)
    {
      if (_highlight)
      {
        _g.OnPreRender.DoEveryTime(new RenderCallback(PushHighlight));
        _g.OnPostRender.DoEveryTime(new RenderCallback(PopHighlight));
        m_hilightGadgets.Add(_g);
      }
      else
      {
        _g.OnPreRender.ClearListeners();
        _g.OnPostRender.ClearListeners();
        m_hilightGadgets.Remove(_g);
      }
      _g.RequireRender = true;
    }

    /// <summary>
    /// Entering the outermost highlighted gadget switches back to the standard shaders so it draws
    /// untinted; nested gadgets only deepen the count. For example, the tour panel and its title
    /// icon reach depth 2, and the tint returns only after both pop.
    /// </summary>
    private void PushHighlight(TimeSpan _deltatime, rect _contentArea)
    {
      if (m_highlightCount <= 0)
      {
        ShaderManager.RestoreStandardShaders();
      }
      m_highlightCount++;
    }

    /// <summary>
    /// When the depth falls back to zero, the tint shaders are installed again for the rest of the
    /// grid.
    /// </summary>
    private void PopHighlight(TimeSpan _deltatime, rect _contentArea)
    {
      m_highlightCount--;
      if (m_highlightCount <= 0)
      {
        ShaderManager.SetGlobalTextureShader(StartScreenModule.TintShader);
        ShaderManager.SetGlobalFlatShader(StartScreenModule.TintShader_NoTex);
      }
    }

    /// <summary>
    /// A non-negative index loads the title and description keys with the index appended, such as
    /// StartScreen_TourTitle_3, and detaches the second description label along with its icon. -1
    /// restores the intro texts and reattaches that label. The title icon shows the same number.
    /// </summary>
    private void ShowTourDescription(int _index)
    {
      m_tourDescriptionIndex = _index;
      if (_index >= 0)
      {
        string tourDescriptionIndex = string.Format("StartScreen_TourTitle_{0}", _index);
        string tourDescriptionIndex2 = string.Format("StartScreen_TourDesc_{0}", _index);
        m_tourTitleLabel.LocalisationCaption = tourDescriptionIndex;
        m_tourDescLabel1.LocalisationCaption = tourDescriptionIndex2;
        m_tourDescLabel2.RemoveFromParent();
      }
      else
      {
        m_tourTitleLabel.LocalisationCaption = "StartScreen_TourIntroTitle";
        m_tourDescLabel1.LocalisationCaption = "StartScreen_TourIntro_Desc1";
        m_labelStack.AddChildGadget(m_tourDescLabel2, -1);
        m_tourDescLabel2.LocalisationCaption = "StartScreen_TourIntro_Desc2";
      }
      m_titleTourIcon.IconNumber = _index;
    }

    private int m_tourDescriptionIndex = -1;

    private static GUIBase m_dialog;

    /// <summary>
    /// Keeps at most one start screen dialog: the previous one is destroyed before the factory
    /// runs. The destroy handler clears the field only if it still refers to that dialog, so
    /// destroying an older dialog cannot clear a newer reference. A null result leaves no dialog.
    /// </summary>
    public static void ShowDialog(StartScreenModule.CreateDialogFunc _dialogFunc)
    {
      m_dialog?.Destroy();
      StartScreenModule.m_dialog = _dialogFunc();
      if (m_dialog != null)
      {
        var onDestroyed = m_dialog.OnDestroyed;
        onDestroyed.DoEveryTime(delegate (GUIBase _g)
        {
          if (_g == m_dialog)
          {
            m_dialog = null;
          }
        });
      }
    }

    /// <summary>
    /// Shared template manager. It is initialised in Initialise and handed to each new-project
    /// panel.
    /// </summary>
    private static readonly ProjectTemplateManager TemplateMan = new ProjectTemplateManager();

    private static bool m_bFirstTime = true;

    /// <summary>
    /// Set by SetUserDetails; starts as the current culture at type initialisation.
    /// </summary>
    public static CultureInfo UICulture { get; private set; } = CultureInfo.CurrentCulture;

    private static Colour s_overlayTint = new Colour(4284900966U);

    private static bool s_enableOverlay = true;

    private bool m_disposed;

    private Window m_licenceWin;

    /// <summary>
    /// Dispose(true) and the finalizer both reach Dispose(bool), which only records the first call
    /// in m_disposed.
    /// </summary>
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    ~StartScreenModule()
    {
      Dispose(false);
    }

    private void Dispose(bool _alsoManaged)
    {
      bool disposed = m_disposed;
      if (!disposed)
      {
        m_disposed = true;
      }
    }

    private static StartScreenModule.eFlowState ms_testState = StartScreenModule.eFlowState.Wizard;

    private static bool m_IDEMenuEnabled = false;

    private static bool s_bTestOffline = false;

    /// <summary>
    /// Minimum root height in DPI pixels for the top grid rows and the wizard; see
    /// RootLayoutUpdate.
    /// </summary>
    private static int minH = 800;

    /// <summary>
    /// Centre column width in pixels, used when the default share would be narrower.
    /// </summary>
    private static int minCentreW = 800;

    private static point m_labelIconOffset = new point(-6f, 0f);

    private static float s_minTourInfoWidth = 780f;
    private static bool bgRender = true;
    /// <summary>
    /// Empty until LoadLicences replaces it with the files it finds.
    /// </summary>
    private static IList<string> m_licenses = new List<string>(64);

    /// <summary>
    /// Opens the licence window, or focuses it if it is already open. When the window is built, one
    /// LicenseButton is added per path in m_licenses at that moment. The OnDestroyed handler clears
    /// m_licenceWin so the next call builds the window again.
    /// </summary>
    [PluginFunction("show_licenses_page", "", "show licenses page", "command", null)]
    public void ShowLicensesPage()
    {
      if (m_licenceWin == null)
      {
        IList<IGadget> gadgets = Ide.WindowManager.CreateLayout("Startscreen_Licences");
        Window window = gadgets != null && gadgets.Count > 0 ? gadgets[0] as Window : null;
        GUIBase guibase = window?.FindGadget("container_licenses");
        if (window == null || guibase == null)
        {
          YYDebug.BreakDebugger();
          Log.WriteLine(eLog.Critical, "Start Page: No layout was found for licenses", new object[0]);
        }
        else
        {
          m_licenceWin = window;
          foreach (string text in m_licenses)
          {
            LicenseButton licenseButton = new LicenseButton();
            licenseButton.LicensePath = text;
            guibase.AddChildGadget(licenseButton, -1);
          }
          window.OnDestroyed.DoEveryTime(delegate (GUIBase _g)
          {
            if (_g == m_licenceWin)
            {
              m_licenceWin = null;
            }
          });
          Ide.WindowManager.AddWindow(window, false, false, -1);
        }
      }
      Ide.WindowManager.SetFocus(m_licenceWin, true, false, false);
    }

    /// <summary>
    /// Lists every file under the licenses path recursively. An empty or failed result leaves the
    /// previous list in place.
    /// </summary>
    private void LoadLicences()
    {
      FileSystem.GetFiles("${licenses_path}", "*.*", SearchOption.AllDirectories, delegate (object _result, object _data)
      {
        string[] array = _result as string[];
        if (!(array == null || array.Length == 0))
        {
          m_licenses = array.ToList<string>();
        }
      }, delegate (FileError _result, string _message, object _data)
      {
        Log.WriteLine(eLog.Developer, "Start screen failed to get licenses", new object[0]);
      });
    }

    private List<SidePanelItem> m_sidePanelData;

    /// <summary>
    /// Posts the session token and component name to the marketplace start screen API. The JSON
    /// response is an object whose values become SidePanelItem entries; its keys are discarded. The
    /// media cells are then filled, and cached Media images not named by any item are removed.
    /// Parse errors are logged and leave the previous data in place.
    /// </summary>
    private void LoadSidePanelData()
    {
      string url = MacroExpansion.Expand("${marketplaceAPIURI}/api/2/startscreen");
      string postString = string.Format("session={0}&component={1}", IDE.CurrentUser.SessionToken, "side_panel");
      // The form body is encoded as ASCII.
      byte[] byteBuffer = Encoding.ASCII.GetBytes(postString);
      HttpUtil.Post(url, byteBuffer, delegate (bool _bSuccess, string _response)
      {
        Console.WriteLine(_response);
        if (_bSuccess)
        {
          try
          {
            Dictionary<string, SidePanelItem> dictionary = JsonConvert.DeserializeObject<Dictionary<string, SidePanelItem>>(_response);
            m_sidePanelData = new List<SidePanelItem>(dictionary.Values);
            // Fills the cells now if CreateSidePanel has already run; otherwise CreateSidePanel
            // fills them from this data.
            PopulateMediaCells();
            List<string> usedFiles = new List<string>();
            foreach (SidePanelItem item in m_sidePanelData)
            {
              if (!string.IsNullOrEmpty(item.image_url))
              {
                usedFiles.Add(SSDownloadCache.UrlToFilename(item.image_url, ".png"));
              }
              if (!string.IsNullOrEmpty(item.modal_image_url))
              {
                usedFiles.Add(SSDownloadCache.UrlToFilename(item.modal_image_url, ".png"));
              }
            }
            SSDownloadCache.RemovedUnusedFiles("Media", usedFiles);
          }
          catch (Exception ex)
          {
            Log.WriteLine(eLog.Developer, "StartScreen:Error deserialising for url:{0} :'{1}'", new object[]
            {
              url,
              ex.Message
            });
          }
        }
      });
    }

    /// <summary>
    /// Loads the tutorials panel into the media cell and creates an SSMediaPanel for each of the
    /// cells media_cell0 to media_cell4 that exists. A missing cell leaves a null slot.
    /// </summary>
    private void CreateSidePanel(GUIBase _container)
    {
      List<IGadget> layout = Ide.WindowManager.CreateLayout("SS_TutorialsPanel");
      m_tutorialsPanel = layout[0] as Grid;
      _container.AddChildGadget(m_tutorialsPanel, -1);
      m_mediaPanels = new SSMediaPanel[5];
      for (int i = 0; i < 5; i++)
      {
        GUIBase guibase = m_tutorialsPanel.FindGadget("media_cell" + i.ToString());
        if (guibase != null)
        {
          SSMediaPanel ssmediaPanel = new SSMediaPanel(i);
          m_mediaPanels[i] = ssmediaPanel;
          guibase.AddChildGadget(ssmediaPanel, -1);
        }
      }
      PopulateMediaCells();
    }

    /// <summary>
    /// Does nothing until both the panels and the side-panel data exist, so either side can call it
    /// whichever finishes first. Each item goes to the panel at its position. Positions outside 0
    /// to 4, or pointing at a missing cell, are ignored.
    /// </summary>
    private void PopulateMediaCells()
    {
      if (!(m_mediaPanels == null || m_sidePanelData == null))
      {
        foreach (SidePanelItem sidePanelItem in m_sidePanelData)
        {
          if (sidePanelItem.position >= 0 && sidePanelItem.position < m_mediaPanels.Length)
          {
            SSMediaPanel ssmediaPanel = m_mediaPanels[sidePanelItem.position];
            if (ssmediaPanel != null)
            {
              ssmediaPanel.Init(sidePanelItem);
            }
          }
        }
      }
    }

    private const int kNumMediaCells = 5;
    private Grid m_tutorialsPanel;

    public delegate GUIBase CreateDialogFunc();

    private enum eContentPanel
    {
      RecentProjects,
      NewProject
    }

    /// <summary>
    /// None is the default before any flow is entered.
    /// </summary>
    private enum eFlowState
    {
      None,
      Tour,
      Wizard,
      Normal
    }

    /// <summary>
    /// Values 1 to 4 also serve as the step numbers shown in the wizard. Count equals EnterDetails,
    /// which matches the normal step total of 4.
    /// </summary>
    private enum eWizardState
    {
      None,
      GetStarted,
      SelectProjectType,
      SelectTemplate,
      EnterDetails,
      Count = EnterDetails
    }
  }
}
