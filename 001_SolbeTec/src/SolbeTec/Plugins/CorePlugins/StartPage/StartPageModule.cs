/*
 * Builds and runs the IDE's start page tab. It holds a home view, a new-project view and lazily
 * built tutorials, demos and licenses views, and moves them in and out of one content area as the
 * user navigates. Initialise prepares cache folders, asks for a remote slide carousel and
 * subscribes once to the static tutorial and demo managers. It also starts async reads of the
 * recent-tutorials file and of the license folder. Most state is static, so it outlives the tab.
 * Closing the tab tears down the views, and the next ShowStartPage rebuilds them and fetches the
 * carousel again.
 */
using Core.CoreOS.FileAPI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.MVC;
using SolbeTec.MVCFormat;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Plugins.CorePlugins.StartPage.Gadgets;
using SolbeTec.Plugins.CorePlugins.StartPage.Misc;
using SolbeTec.User;

namespace SolbeTec.Plugins.CorePlugins.StartPage
{
#region Entrypoint
    //
    //  Entrypoint / the main class
    //
    [ModuleName("Start Page", "The start page")]
    internal class StartPageModule : IModule, IDisposable
    {
        /// <summary>
        /// Serves two roles: the cache subfolder under CACHE, and the layout name that
        /// CreateMainLayout asks the window manager for.
        /// </summary>
        public const string FOLDER = "StartPage";
        public const string CAROUSEL = "Banner";
        public const string TUTORIAL_ICONS = "Tutorials";
        public const string DEMO_ICONS = "Demos";

        /// <summary>
        /// An unexpanded macro. Paths built from it go straight to FileSystem calls, so expansion
        /// is left to the file layer.
        /// </summary>
        public const string CACHE = "${system_cache_directory}";

        /// <summary>
        /// License file paths found under the licenses macro path. It is replaced only when that
        /// search returns at least one file, so an empty or failed search keeps the previous list.
        /// </summary>
        static IList<string> m_licenses = new List<string>(64);

        /// <summary>
        /// Expanded once, when the type is first used. The file holds one rooted project path per
        /// line, joined with Environment.NewLine.
        /// </summary>
        static readonly string m_pathRecentTutorials = MacroExpansion.Expand(RalvoVel.Combine("${user_directory}", "recent_tutorials"));
        /// <summary>
        /// Newest-first list of tutorial project paths. AddRecentTutorialProject and the load
        /// callback in Initialise both cap it at 8 entries.
        /// </summary>
        static IList<string> m_recentTutorials = new List<string>(6);

        // Tutorials
        public static readonly TutorialDataManager TutorialManager = new TutorialDataManager();

        // Demos
        public static readonly DemosDataManager DemoManager = new DemosDataManager();
        /// <summary>
        /// Maps a package id to the button currently shown for it, on whichever of the tutorials or
        /// demos pages was last rebuilt. Each button removes its own entry when it is destroyed,
        /// and the download commands look buttons up here.
        /// </summary>
        public static readonly Dictionary<string, StartPageDemoButton> DemoButtonLookup = new Dictionary<string, StartPageDemoButton>(64);


        /// <summary>
        /// The view now attached to the content area. Update and refresh methods compare against it
        /// by reference so they only touch a view that is on screen.
        /// </summary>
        private GUIBase m_page;
        /// <summary>
        /// Set by Initialise and used by every Show method to reach the window manager.
        /// </summary>
        public static ModulePackage Ide;
        /// <summary>
        /// Null whenever the start page tab is closed. Carousel callbacks use it to tell whether
        /// the UI they would touch still exists.
        /// </summary>
        private static TabItem m_tabItem;

        /// <summary>
        /// Home and new-project are created eagerly by LoadSubLayouts on each tab open. Tutorials,
        /// demos and licenses are created on first show and nulled when the tab closes.
        /// </summary>
        private GUIBase m_pageHome, m_pageTutorials, m_pageDemos, m_pageNewProject, m_pageLicenses;

        private StartPageBanner m_banner;
        private GUIBase m_panelSlideButtons;
        private Carousel m_carousel;
        /// <summary>
        /// Number of carousel slides reported ready in the current pass, compared against
        /// m_carousel.Slides.Count in OnCarouselSlideReady.
        /// </summary>
        private int m_slidesCount;
        /// <summary>
        /// Re-entry guard for OpenProject, so repeated clicks on recent items start only one
        /// close-and-open sequence.
        /// </summary>
        private bool m_loadingProject;

        /// <summary>
        /// Static view settings. Because they are static they survive the tutorials and demos pages
        /// being destroyed and rebuilt, and the Setup methods restore buttons from them.
        /// </summary>
        private static bool m_collapseOfficialTutorials, m_collapseOwnedTutorials, m_collapseOfficialDemos, m_refreshingManifest, m_collapseOwnedDemos, m_installedOnly;

        /// <summary>
        /// True only when the tab exists, is attached to a tab control, and is that control's
        /// active tab.
        /// </summary>
        public static bool IsActiveTab
        {
            get { return m_tabItem != null && m_tabItem.TabControlGadget != null && m_tabItem.TabControlGadget.ActiveTab == m_tabItem; }
        }

        /// <summary>
        /// Called once with the module package. The tab is shown first so that m_tabItem and
        /// m_banner exist before the carousel callbacks run and test them.
        /// </summary>
        public void Initialise(ModulePackage _ide)
        {
            Ide = _ide;
            ShowStartPage();

            // Make sure cached carousel directory is available
            string cachepath = RalvoVel.Combine(CACHE, FOLDER, CAROUSEL);
            // Each of the three cache folders is created only when the existence check does not
            // return OK.
            if (FileSystem.DirectoryExists(cachepath).wait() != FileError.OK)
            {
                FileSystem.CreateDirectory(cachepath).wait();
            }

            string tutorial_icons_cachepath = RalvoVel.Combine(CACHE, FOLDER, TUTORIAL_ICONS);
            if (FileSystem.DirectoryExists(tutorial_icons_cachepath).wait() != FileError.OK)
            {
                FileSystem.CreateDirectory(tutorial_icons_cachepath).wait();
            }

            string demo_icons_cachepath = RalvoVel.Combine(CACHE, FOLDER, DEMO_ICONS);
            if (FileSystem.DirectoryExists(demo_icons_cachepath).wait() != FileError.OK)
            {
                FileSystem.CreateDirectory(demo_icons_cachepath).wait();
            }

            // Get the carousel
            m_getCarousel = false;
            // m_getCarousel is cleared first so that a ShowStartPage during this fetch does not
            // start a second one. ShowStartPage inside this method already ran while the flag was
            // still false.
            CarouselManager.GetCarousel(GetCarouselSuccess, GetCarouselFailure);

            // The managers are static and keep their event lists, so the Initialised check
            // subscribes the page refresh handlers only once per manager.
            if (!TutorialManager.Initialised)
            {
                TutorialManager.Initialise();
                // Both the list-changed and install-state events rebuild the whole tutorials view.
                // UpdateAllTutorials returns at once unless that view is on screen.
                TutorialManager.OnTutorialsUpdated += (TutorialDataManager _man, bool _regen) =>
                {
                    UpdateAllTutorials();
                };

                TutorialManager.OnTutorialInstallStatesUpdated += (TutorialDataManager _man) =>
                {
                    UpdateAllTutorials();
                };
                // Runs after both handlers are attached.
                TutorialManager.NotifyUpdatesAvailable();
            }
            if (!DemoManager.Initialised)
            {
                DemoManager.Initialise();
                DemoManager.OnDemosUpdated += (DemosDataManager _man, bool _regen) =>
                {
                    UpdateAllDemos();
                };

                DemoManager.OnDemoDownloadedStatesUpdated += (DemosDataManager _man) =>
                {
                    UpdateAllDemos();
                };
                DemoManager.NotifyUpdatesAvailable();
            }

            // The callback gets the list in file order with "" in the slots whose projects were
            // invalid or missing. Example: the file lists A, X, B and X no longer exists, so the
            // list is [A, "", B]. Blanks are filtered to give [A, B]. Because X was invalid the
            // file is rewritten without it.
            ReadRecentTutorials(-999, (bool _invalidProject) =>
            {
                var source = m_recentTutorials;
                m_recentTutorials = new List<string>();
                foreach (string path in source)
                {
                    if (string.IsNullOrWhiteSpace(path))
                    {
                        continue;
                    }
                    m_recentTutorials.Add(path);
                    // Stops at 8 entries, the same cap AddRecentTutorialProject keeps.
                    if (m_recentTutorials.Count == 8)
                    {
                        break;
                    }
                }
                // Writes the file back only when some stored entry was unrooted or missing, so
                // stale paths are pruned from disk.
                if (_invalidProject)
                {
                    WriteRecentTutorials(m_recentTutorials);
                }
                // Refreshes the sidebar list only while the tutorials view is shown, since the
                // other views show recent projects in the same panel.
                if (m_page != null && m_page == m_pageTutorials)
                {
                    SetRecentTutorials(m_recentTutorials);
                }
            });

            // Searches all subfolders. The result arrives as an object and is treated as a string
            // array.
            FileSystem.GetFiles("${licenses_path}", "*.*", System.IO.SearchOption.AllDirectories, (object _result, object _data)=>
            {
                string[] issues = _result as string[];
                if (issues == null || issues.Length == 0)
                {
                    return;
                }
                // If the licenses view is already on screen it is rebuilt so the new buttons
                // appear without navigating away.
                m_licenses = issues.ToList();
                if (m_page != null && m_page == m_pageLicenses)
                {
                    SetupLicensesPage();
                }
            }, (FileError _result, string _message, object _data) =>
            {
                Log.WriteLine(eLog.Default, "Start page failed to get licenses");
            });

            // Loading a project records it as a recent tutorial when it is one.
            // AddRecentTutorialProject does that filtering.
            IDE.OnProjectLoaded += ProjectLoaded;
        }

        void ProjectLoaded()
        {
            AddRecentTutorialProject();
        }


        /// <summary>
        /// Saving to a new path changes ${project_full_filename}, so the new path is pushed onto
        /// the recent-tutorials list the same way a load is.
        /// </summary>
        [Function("save_project_as_complete", "", "be notified when a project is saved to a new location so we can update the recent projects stack", "command")]
        public void SaveProjectAs()
        {
            AddRecentTutorialProject();
        }

        /// <summary>
        /// Asks the current user to refresh the marketplace manifest with no completion callback.
        /// The view updates later through the managers' update events handled in Initialise.
        /// </summary>
        private void RefreshDemoTutorialManifest()
        {
            IDE.CurrentUser.UpdateMarketplaceManifest(null);
        }

        /// <summary>
        /// Rebuilds the owned and official tutorial stacks from scratch. Both stacks are emptied,
        /// then each item becomes a button placed in one stack by IsOwned and registered in
        /// DemoButtonLookup.
        /// </summary>
        private void UpdateAllTutorials()
        {
            // Skipped unless the tutorials view is attached, because the stacks belong to it and
            // the rebuild would be wasted.
            if (m_page == null || m_page != m_pageTutorials)
            {
                return;
            }
            StackPanel owned = m_pageTutorials.FindGadget<StackPanel>("stack_owned_tutorials");
            StackPanel official = m_pageTutorials.FindGadget<StackPanel>("stack_official_tutorials");
            RemoveChildGadgets(owned);
            RemoveChildGadgets(official);

            // With installed-only on, items whose Status is not Installed get no button, and so no
            // lookup entry either.
            foreach (TutorialAssetItem item in TutorialManager.GetAllItems())
            {
                bool isOwned = item.IsOwned();
                if (m_installedOnly && item.Status != TutorialAssetItem.eStatus.Installed)
                {
                    continue;
                }

                // A local copy for the icon and destroy handlers below to capture.
                var item_ = item;
                var btn = new StartPageDemoButton()
                {
                    PackageId = item.PackageId,
                    IsTutorial = true
                };
                btn.SetState(item.DisplayState);
                btn.Label = item.DisplayName;
                btn.ToolTipCaption = item.DisplayName;
                btn.ToolTipDescription = item.DescriptionUnicode;
                // When the icon file is already cached its path is used at once. Otherwise the
                // button waits for the item's OnIconCached event.
                if (item.CachingIcon == false && !string.IsNullOrEmpty(item.IconFilePath))
                {
                    btn.Icon = item.IconFilePath;
                }
                else
                {
                    // The handler removes itself after its first use. It does nothing if the
                    // button was destroyed by a rebuild before the icon arrived.
                    item.OnIconCached += (TutorialAssetItem _item, string _path) =>
                    {
                        if (btn.Destroyed)
                        {
                            return;
                        }
                        item_.OnIconCached.RemoveThis();
                        btn.Icon = _path;
                    };
                }
                if (isOwned)
                {
                    owned.AddChildGadget(btn);
                }
                else
                {
                    official.AddChildGadget(btn);
                }

                // The indexer overwrites any earlier entry for the same id, so the newest button
                // wins.
                DemoButtonLookup[item.PackageId] = btn;
                // Removal is keyed by the id, not by the button, so the entry goes when this
                // button is destroyed.
                btn.OnDestroyed += (GUIBase _gadget) =>
                {
                    DemoButtonLookup.Remove(item_.PackageId);
                };
            }
        }

        /// <summary>
        /// Same rebuild as UpdateAllTutorials, but for demos. The demos layout reuses the same
        /// stack gadget names, and the installed-only filter tests for Downloaded instead of
        /// Installed.
        /// </summary>
        private void UpdateAllDemos()
        {
            if (m_page == null || m_page != m_pageDemos)
            {
                return;
            }
            StackPanel owned = m_pageDemos.FindGadget<StackPanel>("stack_owned_tutorials");
            StackPanel official = m_pageDemos.FindGadget<StackPanel>("stack_official_tutorials");
            RemoveChildGadgets(owned);
            RemoveChildGadgets(official);

            foreach (DemoAssetItem item in DemoManager.GetAllItems())
            {

                // Decides which stack the button goes into, as on the tutorials page.
                bool isOwned = item.IsOwned();
                if (m_installedOnly && item.Status != DemoAssetItem.eStatus.Downloaded)
                {
                    continue;
                }

                var item_ = item;
                var btn = new StartPageDemoButton()
                {
                    PackageId = item.PackageId,
                    IsTutorial = false
                };
                btn.SetState(item.DisplayState);
                btn.Label = item.DisplayName;
                btn.ToolTipCaption = item.DisplayName;
                btn.ToolTipDescription = item.DescriptionUnicode;
                // Uses the cached icon at once when it exists, or else waits for OnIconCached.
                if (item.CachingIcon == false && !string.IsNullOrEmpty(item.IconFilePath))
                {
                    btn.Icon = item.IconFilePath;
                }
                else
                {
                    // Unsubscribes itself after one run and ignores buttons already destroyed by a
                    // newer rebuild.
                    item.OnIconCached += (DemoAssetItem _item, string _path) =>
                    {
                        if (btn.Destroyed)
                        {
                            return;
                        }
                        item_.OnIconCached.RemoveThis();
                        btn.Icon = _path;
                    };
                }
                if (isOwned)
                {
                    owned.AddChildGadget(btn);
                }
                else
                {
                    official.AddChildGadget(btn);
                }

                // Demo and tutorial buttons share this lookup. Whichever page was last rebuilt
                // owns the entry for an id.
                DemoButtonLookup[item.PackageId] = btn;
                btn.OnDestroyed += (GUIBase _gadget) =>
                {
                    DemoButtonLookup.Remove(item_.PackageId);
                };
            }
        }


        /// <summary>
        /// Counts one finished slide. Only when the count reaches the number of slides still in the
        /// carousel are all slides added and the banner started. Example: with two slides both
        /// cached, the first call makes the count 1 and returns, and the second makes it 2 and
        /// builds the banner.
        /// </summary>
        private void OnCarouselSlideReady()
        {
            // The tab may have closed or the banner may be destroyed while file checks or
            // downloads were pending. In that case nothing is counted.
            if (m_tabItem == null || m_banner.Destroyed)
            {
                return;
            }
            ++m_slidesCount;
            if (m_slidesCount < m_carousel.Slides.Count)
            {
                return;
            }
            // Slides are added in carousel order once all are ready, not in the order their files
            // finished.
            foreach (CarouselSlide slide in m_carousel.Slides)
            {
                AddSlideImage(slide.LocalFilename, slide);
            }
            m_banner.Start();
        }

        /// <summary>
        /// Adds one image to the banner along with a matching indicator button in the slide-button
        /// stack. _slide is null for images taken from the cache fallback, and those get an empty
        /// link.
        /// </summary>
        private void AddSlideImage(string _localpath, CarouselSlide _slide)
        {
            if (m_tabItem == null || m_banner.Destroyed)
            {
                return;
            }
            string link = _slide == null ? "" : _slide.Link;
            // Strips the start-page link prefix so the banner receives only the part after it.
            // Links without the prefix pass through unchanged.
            if (link != null && link.StartsWith("yystartpage:///Link/"))
            {
                link = link.Substring("yystartpage:///Link/".Length);
            }
            // Each slide gets its own indicator button tied to the banner, added to the stack that
            // CreateMainLayout emptied.
            var btn = new StartPageSlideButton() { Banner = m_banner };
            m_panelSlideButtons.AddChildGadget(btn);

            m_banner.AddSlide(_localpath, link, btn);
        }

        /// <summary>
        /// Resets the ready count, then checks each slide's local file. A cached file counts as
        /// ready at once, and a missing one is downloaded first. Existing banner children are
        /// cleared only when the new carousel has slides, so an empty carousel leaves the current
        /// banner alone.
        /// </summary>
        private void DisplayCarousel(Carousel _carousel)
        {
            m_slidesCount = 0;
            if (_carousel.Slides.Count > 0)
            {
                // Remove any current child slides
                RemoveChildGadgets(m_banner);
            }
            foreach (CarouselSlide slide in _carousel.Slides)
            {
                var slide_ = slide;
                string localpath = slide.LocalFilename;
                // Each check is async. Slide and path are copied into locals so each callback
                // works on its own slide.
                FileSystem.FileExists(localpath, (object _result, object _data) =>
                {
                    if ((FileError)_result == FileError.OK)
                    {
                        OnCarouselSlideReady();
                    }
                    else
                    {
                        DownloadCarouselImage(localpath, slide_);
                    }
                }, (FileError _result, string _message, object _data) =>
                {
                    // A failed check neither counts the slide nor drops it, so that pass waits on
                    // a slide that never reports.
                    YYDebug.BreakDebugger();
                    Log.WriteLine(eLog.Developer, "Carousel slide failed file check: " + _message);
                });
            }
        }

        /// <summary>
        /// True means the next ShowStartPage must fetch the carousel again. It is set when the tab
        /// is destroyed and cleared before each fetch.
        /// </summary>
        private bool m_getCarousel = false;
        /// <summary>
        /// Fetches one slide image into _localpath and then reports it ready. Every outcome ends in
        /// OnCarouselSlideReady, directly or through DropCarouselSlide, so the pass can finish.
        /// </summary>
        private void DownloadCarouselImage(string _localpath, CarouselSlide _slide)
        {
            if (m_tabItem == null || m_banner.Destroyed)
            {
                return;
            }
            // Offline users skip the request, and the slide is dropped at once.
            if (IDE.CurrentUser.Offline)
            {
                DropCarouselSlide(_slide);
                return;
            }
            // Used when writing the downloaded bytes fails. The slide is removed, and the call
            // still counts as a ready report.
            FileOpErrorCallback onFailure = (FileError _, string _message, object _userdata) =>
            {
                m_carousel.Slides.Remove(_slide);
                OnCarouselSlideReady();
            };

            try
            {
                // The download is started with DownloadDataAsync, and the completion handler
                // carries on with the work.
                using (WebClient client = new WebClient())
                {
                    client.DownloadDataCompleted += (object _sender, DownloadDataCompletedEventArgs _args) =>
                    {
                        // Cancelled, failed or empty downloads return here and write nothing.
                        // Cancelled or failed ones drop their slide so the remaining set can complete.
                        if (_args.Cancelled || _args.Error != null)
                        {
                            // Each outcome is handed to WindowManager.OnPostInput. RemoveThis
                            // makes each handler run once and then unsubscribe.
                            WindowManager.OnPostInput += () =>
                            {
                                WindowManager.OnPostInput.RemoveThis();
                                m_carousel.Slides.Remove(_slide);
                                OnCarouselSlideReady();
                            };
                            return;
                        }
                        // An empty body goes through DropCarouselSlide, which lowers the count
                        // before the recheck.
                        if (_args.Result == null || _args.Result.Length == 0)
                        {
                            WindowManager.OnPostInput += () =>
                            {
                                WindowManager.OnPostInput.RemoveThis();
                                DropCarouselSlide(_slide);
                            };
                            return;
                        }
                        WindowManager.OnPostInput += () =>
                        {
                            WindowManager.OnPostInput.RemoveThis();

                            // The image is written to the cache path computed for the slide. Only
                            // after the write succeeds is the slide counted, so the banner never
                            // loads a file that is not yet there.
                            FileSystem.WriteBinary(_localpath, _args.Result, (object _result, object _data) =>
                            {
                                OnCarouselSlideReady();
                            }, onFailure);
                        };
                    };
                    client.DownloadDataAsync(new Uri(_slide.ImageUrl));
                }
            }
            catch (Exception e)
            {
                YYDebug.PrintException("Carousel image download failed", e);
                DropCarouselSlide(_slide);
            }
        }

        /// <summary>
        /// Shares OnCarouselSlideReady's guard, so after the tab closes it only removes the slide.
        /// </summary>
        private void DropCarouselSlide(CarouselSlide _slide)
        {
            // The slide is dropped, which lowers the target; it is checked again without counting
            // it as ready.
            m_carousel.Slides.Remove(_slide);
            --m_slidesCount;
            OnCarouselSlideReady();
        }

        /// <summary>
        /// Cleans the carousel cache by comparing bare file names. Any cached PNG whose name is not
        /// among the current slides' LocalFilename values is deleted.
        /// </summary>
        private void DeleteOldCarouselCache(Carousel _carousel)
        {
            string[] recent = new string[_carousel.Slides.Count];
            for (int i = 0; i < _carousel.Slides.Count; ++i)
            {
                recent[i] = RalvoVel.GetFileName(_carousel.Slides[i].LocalFilename);
            }
            // Runs only if the cache folder exists. GetCarouselCacheFiles does not call back
            // otherwise.
            GetCarouselCacheFiles((string[] _files) =>
            {
                foreach (string path in _files)
                {
                    if (!recent.Contains(RalvoVel.GetFileName(path)))
                    {
                        FileSystem.DeleteFile(path);
                    }
                }
            });
        }

        /// <summary>
        /// Stores the carousel even when the tab has closed. The UI and cache work is skipped then,
        /// and ShowStartPage fetches again on the next open.
        /// </summary>
        private void GetCarouselSuccess(Carousel _carousel)
        {
            m_carousel = _carousel;
            if (m_tabItem == null || m_banner.Destroyed)
            {
                return;
            }
            DisplayCarousel(_carousel);
            DeleteOldCarouselCache(_carousel);
        }

        private void GetCarouselFailure(CarouselManager.eFailureReason _reason, string _message)
        {
            // With no carousel from the server, any PNGs already in the cache are shown instead,
            // as slides without links.
            if (m_tabItem != null && !m_banner.Destroyed)
            {
                // try to use cached images
                GetCarouselCacheFiles((string[] _files) =>
                {
                    if (_files == null || _files.Length == 0)
                    {
                        return;
                    }
                    // The gadget changes are deferred to the window manager's post-input pass, and
                    // the handler removes itself after one run.
                    WindowManager.OnPostInput += () =>
                    {
                        WindowManager.OnPostInput.RemoveThis();
                        // The banner is cleared first so cached images do not stack on top of any
                        // earlier slides.
                        RemoveChildGadgets(m_banner);

                        foreach (string file in _files)
                        {
                            AddSlideImage(file, null);
                        }
                        m_banner.Start();
                    };
                });
            }

            // Logging only. Each known failure reason gets its own message, and the fallback above
            // does not depend on the reason.
            switch (_reason)
            {
                case CarouselManager.eFailureReason.NoInternetConnection:
                    Log.WriteLine(eLog.Default, "Start page carousel failed, no internet connection: " + _message);
                    break;
                case CarouselManager.eFailureReason.ServerNotResponding:
                    Log.WriteLine(eLog.Default, "Start page carousel failed, server not responding: " + _message);
                    break;
                case CarouselManager.eFailureReason.Timeout:
                    Log.WriteLine(eLog.Default, "Start page carousel failed, timeout: " + _message);
                    break;
                case CarouselManager.eFailureReason.SerializationError:
                    Log.WriteLine(eLog.Default, "Start page carousel failed, serialization error: " + _message);
                    break;
                default:
                    Log.WriteLine(eLog.Default, "Start page carousel failed, unknown reason: " + _message);
                    break;
            }
        }

        /// <summary>
        /// Lists the top-level PNGs in the carousel cache folder. _complete runs only when the
        /// folder exists, and it receives whatever array the file listing returned.
        /// </summary>
        private static void GetCarouselCacheFiles(Action<string[]> _complete)
        {
            string dir = RalvoVel.Combine(CACHE, FOLDER, CAROUSEL);

            FileSystem.DirectoryExists(dir, (object _result, object _data) =>
            {
                if ((FileError)_result == FileError.OK)
                {
                    FileSystem.GetFiles(dir, "*.png", System.IO.SearchOption.TopDirectoryOnly, (object _o, object _userData) =>
                    {
                        string[] files = _o as string[];
                        _complete(files);
                    });
                }
            });
        }


        /// <summary>
        /// Focuses the existing tab when there is one, so repeated calls never open a second tab.
        /// Otherwise it opens the tab, wires cleanup for when it closes, and builds the layouts. It
        /// then shows the home view and hooks the recent-projects list. ShowHomeButtons calls back
        /// into this method, which then only sets focus, because m_tabItem is already set.
        /// </summary>
        [Function("show_start_page", "", "show the start page", "command")]
        public void ShowStartPage()
        {
            if (m_tabItem != null)
            {
                Ide.WindowManager.SetFocus(m_tabItem, true);
                return;
            }

            // The -1 is passed through to OpenLocalisedDesktopTab as given. The tab is left out of
            // saved layouts and its title cannot be edited.
            m_tabItem = Ide.WindowManager.OpenLocalisedDesktopTab("StartPage_Title", -1);
            m_tabItem.IgnoreLayoutSerialization = true;
            m_tabItem.AllowEditTitle = false;

            // We need to clear the page
            m_tabItem.OnDestroyed += (GUIBase a) =>
            {
                // Marks the carousel for a fresh fetch on the next open. The recent-projects
                // handler is unhooked because it searches gadgets inside this tab.
                m_getCarousel = true;
                RecentProjects.OnLoadRecentProjects -= SetRecentProjectsList;
                m_page = null;
                m_tabItem = null;

                // Home and new-project are only destroyed here, because LoadSubLayouts replaces
                // both on the next open. The three lazy views are also nulled so their Show
                // methods build them again.
                if (m_pageHome != null && !m_pageHome.Destroyed)
                {
                    m_pageHome.Destroy();
                }
                if (m_pageNewProject != null && !m_pageNewProject.Destroyed)
                {
                    m_pageNewProject.Destroy();
                }
                if (m_pageLicenses != null && !m_pageLicenses.Destroyed)
                {
                    m_pageLicenses.Destroy();
                    m_pageLicenses = null;
                }
                if (m_pageTutorials != null && !m_pageTutorials.Destroyed)
                {
                    m_pageTutorials.Destroy();
                    m_pageTutorials = null;
                }
                if (m_pageDemos != null && !m_pageDemos.Destroyed)
                {
                    m_pageDemos.Destroy();
                    m_pageDemos = null;
                }
            };

            // Load layouts
            LoadSubLayouts();
            // The sub-layouts are loaded first, and the main layout provides content_area and the
            // recent-projects panel that the next calls need.
            CreateMainLayout();

            // Show home buttons
            ShowHomeButtons();

            // Fills the panel from the current list, then keeps it in step with later loads of
            // recent projects.
            SetRecentProjects(RecentProjects.List);
            RecentProjects.OnLoadRecentProjects += SetRecentProjectsList;

            // False on the first open from Initialise, which fetches by itself. True after the tab
            // has been closed and reopened.
            if (m_getCarousel)
            {
                m_getCarousel = false;
                CarouselManager.GetCarousel(GetCarouselSuccess, GetCarouselFailure);
            }
        }

        /// <summary>
        /// Builds the tutorials view on first use. It then swaps it into the content area and
        /// restores the installed-only toggle. The sidebar switches to recent tutorials and the
        /// buttons are rebuilt. If the layout is missing, the checks below still run with a null
        /// view.
        /// </summary>
        [Function("show_tutorials_page", "", "show tutorials page", "command")]
        public void ShowTutorialsPage()
        {
            if (m_pageTutorials == null)
            {
                var layouts = Ide.WindowManager.CreateLayout("StartPageTutorials");
                if (layouts == null || layouts.Count == 0)
                {
                    YYDebug.BreakDebugger();
                    Log.WriteLine(eLog.Critical, "Start Page: No layout was found for tutorials");
                }
                else
                {
                    m_pageTutorials = layouts[0] as GUIBase;
                    SetupTutorialsPage();
                }
            }

            // Already showing: just bring the tab forward without rebuilding.
            if (m_page != null && m_page == m_pageTutorials)
            {
                Ide.WindowManager.SetFocus(m_tabItem, true);
                return;
            }

            // Makes sure the tab exists. GetContentArea then detaches, but does not destroy,
            // whatever view was there, so cached views can be reattached later.
            ShowStartPage();
            GUIBase contentarea = GetContentArea();
            if (contentarea == null)
            {
                return;
            }
            contentarea.AddChildGadget(m_pageTutorials);
            contentarea.EarlyUpdateChildGadget(m_pageTutorials, true, true);
            m_page = m_pageTutorials;

            // The toggle is static and shared with the demos page, so it is synced on every show.
            m_pageTutorials.FindGadget<ToggleButton>("btn_toggle_installed").Pressed = m_installedOnly;

            SetRecentTutorials(m_recentTutorials);

            // Runs after m_page is set, since UpdateAllTutorials does nothing unless this view is
            // current.
            UpdateAllTutorials();
        }

        /// <summary>
        /// Like ShowTutorialsPage, but for demos. The sidebar here shows recent projects, not
        /// recent tutorials.
        /// </summary>
        [Function("show_demos_page", "", "show demos page", "command")]
        public void ShowDemosPage()
        {
            if (m_pageDemos == null)
            {
                var layouts = Ide.WindowManager.CreateLayout("StartPageDemos");
                if (layouts == null || layouts.Count == 0)
                {
                    YYDebug.BreakDebugger();
                    Log.WriteLine(eLog.Critical, "Start Page: No layout was found for demos");
                }
                else
                {
                    m_pageDemos = layouts[0] as GUIBase;
                    SetupDemosPage();
                }
            }

            if (m_page != null && m_page == m_pageDemos)
            {
                Ide.WindowManager.SetFocus(m_tabItem, true);
                return;
            }

            ShowStartPage();
            GUIBase contentarea = GetContentArea();
            if (contentarea == null)
            {
                return;
            }
            contentarea.AddChildGadget(m_pageDemos);
            contentarea.EarlyUpdateChildGadget(m_pageDemos, true, true);
            m_page = m_pageDemos;

            m_pageDemos.FindGadget<ToggleButton>("btn_toggle_installed").Pressed = m_installedOnly;

            SetRecentProjects(RecentProjects.List);

            // Rebuilding here also refreshes DemoButtonLookup, which DownloadAndInstallDemo relies
            // on right after calling this method.
            UpdateAllDemos();
        }

        /// <summary>
        /// Builds the licenses view on first use, filling it from m_licenses, then attaches it and
        /// shows recent projects in the sidebar.
        /// </summary>
        [Function("show_licenses_page", "", "show licenses page", "command")]
        public void ShowLicensesPage()
        {
            if (m_pageLicenses == null)
            {
                var layouts = Ide.WindowManager.CreateLayout("StartPageLicenses");
                if (layouts == null || layouts.Count == 0)
                {
                    YYDebug.BreakDebugger();
                    Log.WriteLine(eLog.Critical, "Start Page: No layout was found for licenses");
                }
                else
                {
                    m_pageLicenses = layouts[0] as GUIBase;
                    SetupLicensesPage();
                }

                if (m_page != null && m_page == m_pageLicenses)
                {
                    Ide.WindowManager.SetFocus(m_tabItem, true);
                    return;
                }
            }

            // Attaches the view through the same path as the other Show methods.
            ShowStartPage();
            GUIBase contentarea = GetContentArea();
            if (contentarea == null)
            {
                return;
            }
            contentarea.AddChildGadget(m_pageLicenses);
            contentarea.EarlyUpdateChildGadget(m_pageLicenses, true, true);
            m_page = m_pageLicenses;
            SetRecentProjects(RecentProjects.List);
        }

        /// <summary>
        /// Bound to Escape at local input level. Returns to the home view, which LoadSubLayouts
        /// built, and shows recent projects.
        /// </summary>
        [Function("show_home_page", "", "show home page", "command"), InputDefault("Escape", eInputLevel.LOCAL)]
        public void ShowHomeButtons()
        {
            if (m_page != null && m_page == m_pageHome)
            {
                Ide.WindowManager.SetFocus(m_tabItem, true);
                return;
            }

            ShowStartPage();
            GUIBase contentarea = GetContentArea();
            if (contentarea == null)
            {
                return;
            }
            contentarea.AddChildGadget(m_pageHome);
            contentarea.EarlyUpdateChildGadget(m_pageHome, true, true);
            m_page = m_pageHome;
            SetRecentProjects(RecentProjects.List);
        }

        /// <summary>
        /// Bound globally to Ctrl+N, so it can be used from anywhere in the IDE. It opens the tab
        /// if needed and shows the new-project choices.
        /// </summary>
        [Function("show_new_projects_page", "", "show new projects page", "command"), InputDefault("CTRL+N", eInputLevel.GLOBAL)]
        public void ShowNewProjectButtons()
        {
            if (m_page != null && m_page == m_pageNewProject)
            {
                Ide.WindowManager.SetFocus(m_tabItem, true);
                return;
            }

            ShowStartPage();
            GUIBase contentarea = GetContentArea();
            if (contentarea == null)
            {
                return;
            }
            contentarea.AddChildGadget(m_pageNewProject);
            contentarea.EarlyUpdateChildGadget(m_pageNewProject, true, true);
            m_page = m_pageNewProject;
            SetRecentProjects(RecentProjects.List);
        }

        /// <summary>
        /// Shows the demos page, which rebuilds the buttons and the lookup, then asks the button
        /// for this package to download. If the package has no button, for example because
        /// installed-only hid it, nothing happens.
        /// </summary>
        [Function("download_install_demo", "", "download and install tutorial asset", "command")]
        public void DownloadAndInstallDemo(MarketplaceExtension _ext)
        {
            string asset_id = _ext.PackageName;
            ShowDemosPage();

            StartPageDemoButton button;
            if (DemoButtonLookup.TryGetValue(asset_id, out button))
            {
                button.DownloadDemo();
            }
        }

        /// <summary>
        /// Same pattern as DownloadAndInstallDemo, but the tutorials page is rebuilt and
        /// InstallTutorial is called on the button.
        /// </summary>
        [Function("download_install_tutorial", "", "download and install tutorial asset", "command")]
        public void DownloadAndInstallTutorial(MarketplaceExtension _ext)
        {
            string asset_id = _ext.PackageName;
            ShowTutorialsPage();

            StartPageDemoButton button;
            if (DemoButtonLookup.TryGetValue(asset_id, out button))
            {
                button.InstallTutorial();
            }
        }
        /// <summary>
        /// Clears the OpenProject guard when the close is cancelled, so it does not stay set and
        /// block later recent-project clicks.
        /// </summary>
        [Function("request_close_cancelled", "", "OpenProject save prompt was cancelled", "command")]
        public void IDE_RequestCloseCancelled()
        {
            m_loadingProject = false;
        }


        /// <summary>
        /// Sets the shared sidebar heading to recent projects with its separator style, then
        /// refills the list. SetRecentTutorials uses the same label and panel.
        /// </summary>
        private void SetRecentProjects(IList<string> _list)
        {
            var titlelabel = m_tabItem.FindGadget<StartPageTitleLabel>("label_recent_projects");
            if (titlelabel == null)
            {
                YYDebug.BreakDebugger();
                Log.WriteLine(eLog.Critical, "Start Page: No recent projects label was found in layout");
                return;
            }
            // The caption is a localisation key, not display text.
            titlelabel.LocalisedCaption = "StartPage_Web_RecentProjects";
            titlelabel.SeparatorStylename = "sp_title_stack_separator_first";
            SetRecentProjectsList(_list);
        }

        /// <summary>
        /// Same panel as SetRecentProjects, with the recent-tutorials key and a different separator
        /// style, so only one list is shown at a time.
        /// </summary>
        private void SetRecentTutorials(IList<string> _list)
        {
            var titlelabel = m_tabItem.FindGadget<StartPageTitleLabel>("label_recent_projects");
            if (titlelabel == null)
            {
                YYDebug.BreakDebugger();
                Log.WriteLine(eLog.Critical, "Start Page: No recent projects label was found in layout");
                return;
            }
            titlelabel.LocalisedCaption = "StartPage_Web_RecentTutorials";
            titlelabel.SeparatorStylename = "sp_title_stack_red_separator_first";
            SetRecentProjectsList(_list);
        }

        /// <summary>
        /// Replaces every item in the sidebar stack with one item per path. Each title is the file
        /// name without its extension, and clicking an item goes to OpenProject. It is also the
        /// direct handler for RecentProjects.OnLoadRecentProjects.
        /// </summary>
        private void SetRecentProjectsList(IList<string> _list)
        {
            var panel = m_tabItem.FindGadget<StackPanel>("stack_rplist");
            if (panel == null)
            {
                YYDebug.BreakDebugger();
                Log.WriteLine(eLog.Critical, "Start Page: No recent projects area was found in layout");
                return;
            }
            RemoveChildGadgets(panel);
            foreach (string project in _list)
            {
                var item = new StartPageProjectItem()
                {
                    Title = RalvoVel.GetFileNameWithoutExtension(project),
                    Path = project
                };
                item.OnOpenRecentProject += OpenProject;
                panel.AddChildGadget(item);
            }
        }

        /// <summary>
        /// Checks the file exists, then closes the current project and opens the chosen one in the
        /// close callback. If the file is missing or the check fails, the guard is cleared and a
        /// warning is shown instead.
        /// </summary>
        private void OpenProject(string _path)
        {
            // A click while another open is in progress is ignored.
            if (m_loadingProject)
            {
                return;
            }
            m_loadingProject = true;
            FileSystem.FileExists(_path, (object _result, object _data) =>
            {
                if ((FileError)_result == FileError.OK)
                {
                    // The guard is cleared just before OpenProject, once the close has finished.
                    IDE.CloseProject(() =>
                    {
                        m_loadingProject = false;
                        IDE.OpenProject(_path);
                    });
                }
                else
                {
                    m_loadingProject = false;
                    MessageDialog.ShowWarning("StartPage_ProjectNotExistsTitle", "StartPage_ProjectNotExists");
                }
            }, (FileError _err, string _msg, object _data) =>
            {
                m_loadingProject = false;
                MessageDialog.ShowWarning("StartPage_ProjectNotExistsTitle", "StartPage_ProjectNotExists");
            });
        }

        /// <summary>
        /// Reads the recent-tutorials file and checks each line as its own async file test. Valid
        /// paths are put back at their original line index, so the final order matches the file
        /// whatever order the checks finish in. _onComplete runs once when every line is accounted
        /// for. Its flag is true if any line was unrooted or pointed to a missing file.
        /// </summary>
        private static void ReadRecentTutorials(int _priority, Action<bool> _onComplete)
        {
            // The list is cleared at once, so until the checks finish it holds only the paths
            // confirmed so far.
            m_recentTutorials.Clear();
            bool invalidProject = false;
            FileSystem.ReadText(m_pathRecentTutorials, (object _result, object _data) =>
            {
                // No text, meaning no file content, completes at once with the flag false.
                if (_result == null)
                {
                    if (_onComplete != null)
                    {
                        _onComplete(invalidProject);
                    }
                    return;
                }
                // Blank lines are removed by the split, so the count only covers non-empty lines.
                IEnumerable<string> projects = _result.ToString().Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                if (!projects.Any())
                {
                    if (_onComplete != null)
                    {
                        _onComplete(invalidProject);
                    }
                    return;
                }
                int count = 0;
                int index = -1;
                // Every line must increase count exactly once, whether it is rejected here or in
                // an async callback. Otherwise count never reaches the total and _onComplete never
                // runs.
                foreach (string project in projects)
                {
                    ++index;
                    // Unrooted lines are rejected without a file check and count as invalid.
                    if (string.IsNullOrEmpty(project) || !RalvoVel.IsPathRooted(project))
                    {
                        ++count;
                        invalidProject = true;
                        if (count == projects.Count())
                        {
                            if (_onComplete != null)
                            {
                                _onComplete(invalidProject);
                            }
                        }
                        continue;
                    }
                    string s1 = project;
                    int ind = index;
                    // The line and its index are copied into locals so each async callback places
                    // its own path.
                    FileSystem.FileExists(project, (object _state, object _userdata) =>
                    {
                        ++count;
                        if ((FileError)_state != FileError.OK)
                        {
                            invalidProject = true;
                            if (count == projects.Count())
                            {
                                if (_onComplete != null)
                                {
                                    _onComplete(invalidProject);
                                }
                            }
                            return;
                        }
                        // Pads with "" up to the slot index, then replaces that slot. Example:
                        // with [A] and index 2 it becomes [A, "", ""], then [A, "", B]. The caller
                        // filters out the blanks.
                        while (m_recentTutorials.Count <= ind)
                        {
                            m_recentTutorials.Add("");
                        }
                        m_recentTutorials.RemoveAt(ind);
                        m_recentTutorials.Insert(ind, s1);
                        if (count == projects.Count())
                        {
                            if (_onComplete != null)
                            {
                                _onComplete(invalidProject);
                            }
                        }
                    }, (FileError _s, string _m, object _userdata) =>
                    {
                        // A failed check counts the line but does not mark it invalid, so it is
                        // not pruned from the file.
                        ++count;
                        if (count == projects.Count())
                        {
                            if (_onComplete != null)
                            {
                                _onComplete(invalidProject);
                            }
                        }
                    });
                }
            }, (FileError _state, string _message, object _userdata) =>
            {
                // A failed read completes with the flag still false, so the caller does not
                // rewrite the file.
                if (_onComplete != null)
                {
                    _onComplete(invalidProject);
                }
            }, _priority);
        }

        /// <summary>
        /// Writes the list to the recent-tutorials file, one path per line, or deletes the file
        /// when the list is empty.
        /// </summary>
        private static void WriteRecentTutorials(IList<string> _tutorials)
        {
            FileSystem.DirectoryExists(RalvoVel.GetDirectoryName(m_pathRecentTutorials), (object _result, object _data) =>
            {
                // Writes only when the folder check reports neither INVALID_TYPE nor NOT_FOUND. If
                // the user folder is absent, nothing is written or deleted.
                if ((FileError)_result != FileError.INVALID_TYPE && (FileError)_result != FileError.NOT_FOUND)
                {
                    // Aggregate without a seed throws on an empty sequence, so the empty case goes
                    // to DeleteFile instead.
                    if (_tutorials.Any())
                    {
                        FileSystem.WriteText(m_pathRecentTutorials, _tutorials.Aggregate((_c, _n) => { return _c + Environment.NewLine + _n; }),
                            (object _res, object _userdata) =>
                            {
                            }, (FileError _err, string _msg, object _userdata) =>
                            {
                            }, eFileMode.BINARY_NON_COMPRESSED);
                    }
                    else
                    {
                        FileSystem.DeleteFile(m_pathRecentTutorials);
                    }
                }
            }, (FileError _state, string _message, object _userdata) =>
            {
                Log.WriteLine(eLog.Critical, "SP:: Write Recent Tutorials Failed");
            });
        }

        /// <summary>
        /// Records the open project as the most recent tutorial. It applies only when the project
        /// has a rooted path and a non-empty tutorial value.
        /// </summary>
        private void AddRecentTutorialProject()
        {
            string projectpath = MacroExpansion.Expand("${project_full_filename}");
            if (string.IsNullOrEmpty(projectpath) || !RalvoVel.IsPathRooted(projectpath))
            {
                return;
            }
            GMProject_Controller project = ResourceManager.ProjectController;
            if (project == null || string.IsNullOrEmpty(project.tutorial))
            {
                return;
            }
            // Moves the path to the front: [A, B, C] with B added becomes [B, A, C], with no
            // duplicate.
            if (m_recentTutorials.Contains(projectpath))
            {
                m_recentTutorials.Remove(projectpath);
            }
            m_recentTutorials.Insert(0, projectpath);
            // Trims from the end, dropping the oldest entries once the list holds more than 8.
            while (m_recentTutorials.Count > 8)
            {
                m_recentTutorials.RemoveAt(m_recentTutorials.Count - 1);
            }

            // Written to disk on every call, not only when the list changed order.
            WriteRecentTutorials(m_recentTutorials);

            if (m_page != null && m_page == m_pageTutorials)
            {
                SetRecentTutorials(m_recentTutorials);
            }
        }

        /// <summary>
        /// Fills the tab from the main layout and grabs the banner, the slide-button stack and the
        /// recent-projects panel. The carousel and sidebar code use these later.
        /// </summary>
        private void CreateMainLayout()
        {
            IList<IGadget> layout = Ide.WindowManager.CreateLayout(FOLDER);
            if (layout == null || layout.Count == 0)
            {
                YYDebug.BreakDebugger();
                Log.WriteLine(eLog.Critical, "Start Page: No layout was found");
                return;
            }
            // Only GUIBase gadgets from the layout are attached. Other IGadget entries are
            // skipped.
            foreach (GUIBase newgadget in layout.OfType<GUIBase>())
            {
                m_tabItem.AddChildGadget(newgadget);
            }

            m_banner = m_tabItem.FindGadget<StartPageBanner>("panel_slides");
            m_panelSlideButtons = m_tabItem.FindGadget("stack_slide_buttons");
            if (m_panelSlideButtons != null)
            {
                // Empties whatever slide buttons the layout provided. AddSlideImage adds one per
                // real slide.
                RemoveChildGadgets(m_panelSlideButtons);
            }
                                
            var linkButton = m_tabItem.FindGadget<StartPageTitleLabel>("link_yyg");
            // Clicking the title link hands a fixed web address to Process.Start, which opens it
            // through the shell. The lookup result is not null-checked, so the layout must define
            // link_yyg.
            linkButton.OnClick += () =>
            {
                Process.Start("http://www.gamestudio.example/");
            };

            // A static field, reset on each tab build, so recent-project items can reach this
            // tab's panel.
            StartPageProjectItem.ParentPanel = m_tabItem.FindGadget("panel_recent_projects");
        }

        /// <summary>
        /// Called to load the home and newproject layouts
        /// </summary>
        private void LoadSubLayouts()
        {
            // Each failed layout is logged and skipped. A missing home layout still lets the
            // new-project layout load, but a missing new-project layout returns before its setup.
            var layouts = Ide.WindowManager.CreateLayout("StartPageHome");
            if (layouts == null || layouts.Count == 0)
            {
                YYDebug.BreakDebugger();
                Log.WriteLine(eLog.Critical, "Start Page: No layout was found for home");
            }
            else
            {
                m_pageHome = layouts[0] as GUIBase;
                SetupHomePage();
            }

            layouts = Ide.WindowManager.CreateLayout("StartPageNewProject");
            if (layouts == null || layouts.Count == 0)
            {
                YYDebug.BreakDebugger();
                Log.WriteLine(eLog.Critical, "Start Page: No layout was found for new project");
                return;
            }
            m_pageNewProject = layouts[0] as GUIBase;

            // Internal developers get one more button. It is added before SetupNewProjectPage
            // runs, so the btn_newjs lookup there finds it and wires its click.
            if (IDE.CurrentUser.InternalDeveloper)
            {
                var contentbuttons = m_pageNewProject.FindGadget<Grid>("content_buttons");
                var jsbutton = new StartPageButton()
                {
                    LayoutID = new SolbeTec.GUI.Layout.LayoutID("btn_newjs"), 
                    ImagePath = "StartPage\\New.png", 
                    LocalisedLabel = "StartPage_Web_NewJS"
                };
                // The four numbers are passed to the grid's AddChildGadget as given.
                contentbuttons.AddChildGadget(jsbutton, 0, 2, 1, 1);
            }

            SetupNewProjectPage();
        }

        /// <summary>
        /// Called when the home page is loaded
        /// </summary>
        private void SetupHomePage()
        {
            // Find controls in page
            Button newbtn = m_pageHome.FindGadget<Button>("btn_newproject");
            Button openbtn = m_pageHome.FindGadget<Button>("btn_openproject");
            Button importbtn = m_pageHome.FindGadget<Button>("btn_importproject");
            Button marketplacebtn = m_pageHome.FindGadget<Button>("btn_marketplace");
            Button tutorialsbtn = m_pageHome.FindGadget<Button>("btn_tutorials");
            Button demosbtn = m_pageHome.FindGadget<Button>("btn_demos");
            // Each button is wired only if the layout has it. Navigation buttons call the Show
            // methods, and the others run named IDE commands.
            if (newbtn != null)
            {
                newbtn.OnButtonClick += ShowNewProjectButtons;
            }
            if (openbtn != null)
            {
                openbtn.OnButtonClick += () =>
                {
                    Log.WriteLine(eLog.Critical, "Open Project Button has been clicked...");
                    Command.execute("load_project_dialog");
                };
            }
            if (importbtn != null)
            {
                importbtn.OnButtonClick += () =>
                {
                    Command.execute("import_project_dialog");
                };
            }
            if (marketplacebtn != null)
            {
                marketplacebtn.OnButtonClick += () =>
                {
                    Command.execute("open_marketplace");
                };
            }
            if (tutorialsbtn != null)
            {
                tutorialsbtn.OnButtonClick += ShowTutorialsPage;
            }
            if (demosbtn != null)
            {
                demosbtn.OnButtonClick += ShowDemosPage;
            }
        }

        /// <summary>
        /// Called when the new project page is loaded
        /// </summary>
        private void SetupNewProjectPage()
        {
            Button backbtn = m_pageNewProject.FindGadget<Button>("btn_back");
            if (backbtn != null)
            {
                backbtn.OnButtonClick += ShowHomeButtons;
            }

            Button dndbtn = m_pageNewProject.FindGadget<Button>("btn_newdnd");
            Button gmlbtn = m_pageNewProject.FindGadget<Button>("btn_newgml");
            
            Button jsbtn = m_pageNewProject.FindGadget<Button>("btn_newjs");
            // Each button opens the new-project dialog with a different eNewProjectFlags value.
            // The empty string argument is passed as is.
            if (dndbtn != null)
            {
                dndbtn.OnButtonClick += () =>
                {
                    Command.execute("create_new_project_dialog", "", eNewProjectFlags.DRAG_N_DROP);
                };
            }
            if (gmlbtn != null)
            {
                gmlbtn.OnButtonClick += () =>
                {
                    Command.execute("create_new_project_dialog", "", eNewProjectFlags.GML);
                };
            }
            if (jsbtn != null)
            {
                jsbtn.OnButtonClick += () =>
                {
                    Command.execute("create_new_project_dialog", "", eNewProjectFlags.JS);
                };
            }
        }

        /// <summary>
        /// Wires the tutorials view's back, refresh, installed-only and collapse buttons. Pressed
        /// state and style are set from the static flags first, so a rebuilt view matches the last
        /// settings.
        /// </summary>
        private void SetupTutorialsPage()
        {
            Button backbtn = m_pageTutorials.FindGadget<Button>("btn_back");
            if (backbtn != null)
            {
                backbtn.OnButtonClick += ShowHomeButtons;
            }

            var refreshbtn = m_pageTutorials.FindGadget<Button>("btn_refresh");
            var toggleInstalled = m_pageTutorials.FindGadget<ToggleButton>("btn_toggle_installed");
            var collapseOwned = m_pageTutorials.FindGadget<Button>("btn_owned_expand");
            var collapseOfficial = m_pageTutorials.FindGadget<Button>("btn_official_expand");

            if (refreshbtn != null)
            {
                refreshbtn.OnButtonClick += RefreshDemoTutorialManifest;
            }
            if (toggleInstalled != null)
            {
                // Set before the click handler is attached, so restoring the state does not count
                // as a toggle.
                toggleInstalled.Pressed = m_installedOnly;
                toggleInstalled.OnButtonClick += () =>
                {
                    ToggleInstalledOnly(toggleInstalled.Pressed);
                };
            }

            if (collapseOwned != null)
            {
                collapseOwned.Pressed = m_collapseOwnedTutorials;
                collapseOwned.StyleName = collapseOwned.Pressed ? "sp_menu_button_toggle_on" : "sp_menu_button_toggle_off";
                collapseOwned.OnButtonClick += () =>
                {
                    // The button's Pressed value after the click becomes the stored flag. The
                    // style and grid layout then follow the flag.
                    m_collapseOwnedTutorials = collapseOwned.Pressed;
                    collapseOwned.StyleName = m_collapseOwnedTutorials ? "sp_menu_button_toggle_on" : "sp_menu_button_toggle_off";
                    ExpandCollapse_TutorialsOrDemos(m_pageTutorials, m_collapseOfficialTutorials, m_collapseOwnedTutorials);
                };
            }

            if (collapseOfficial != null)
            {
                collapseOfficial.Pressed = m_collapseOfficialTutorials;
                collapseOfficial.StyleName = collapseOfficial.Pressed ? "sp_menu_button_toggle_on" : "sp_menu_button_toggle_off";
                collapseOfficial.OnButtonClick += () =>
                {
                    m_collapseOfficialTutorials = collapseOfficial.Pressed;
                    collapseOfficial.StyleName = m_collapseOfficialTutorials ? "sp_menu_button_toggle_on" : "sp_menu_button_toggle_off";
                    ExpandCollapse_TutorialsOrDemos(m_pageTutorials, m_collapseOfficialTutorials, m_collapseOwnedTutorials);
                };
            }

            // Applies a stored collapse state at once, so a rebuilt view does not flash fully
            // expanded. With neither flag set, the layout's default style stays.
            if (m_collapseOfficialTutorials || m_collapseOwnedTutorials)
            {
                ExpandCollapse_TutorialsOrDemos(m_pageTutorials, m_collapseOfficialTutorials, m_collapseOwnedTutorials);
            }       
        }

        /// <summary>
        /// Same wiring as SetupTutorialsPage, using the demo collapse flags and the shared
        /// installed-only flag.
        /// </summary>
        private void SetupDemosPage()
        {
            Button backbtn = m_pageDemos.FindGadget<Button>("btn_back");
            if (backbtn != null)
            {
                backbtn.OnButtonClick += ShowHomeButtons;
            }
            var refreshbtn = m_pageDemos.FindGadget<Button>("btn_refresh");
            var toggleInstalled = m_pageDemos.FindGadget<ToggleButton>("btn_toggle_installed");
            var collapseOwned = m_pageDemos.FindGadget<Button>("btn_owned_expand");
            var collapseOfficial = m_pageDemos.FindGadget<Button>("btn_official_expand");

            if (refreshbtn != null)
            {
                refreshbtn.OnButtonClick += RefreshDemoTutorialManifest;
            }
            if (toggleInstalled != null)
            {
                toggleInstalled.Pressed = m_installedOnly;
                toggleInstalled.OnButtonClick += () =>
                {
                    ToggleInstalledOnly(toggleInstalled.Pressed);
                };
            }

            if (collapseOwned != null)
            {
                collapseOwned.Pressed = m_collapseOwnedDemos;
                collapseOwned.StyleName = collapseOwned.Pressed ? "sp_menu_button_toggle_on" : "sp_menu_button_toggle_off";
                collapseOwned.OnButtonClick += () =>
                {
                    m_collapseOwnedDemos = collapseOwned.Pressed;
                    collapseOwned.StyleName = m_collapseOwnedDemos ? "sp_menu_button_toggle_on" : "sp_menu_button_toggle_off";
                    ExpandCollapse_TutorialsOrDemos(m_pageDemos, m_collapseOfficialDemos, m_collapseOwnedDemos);
                };
            }

            if (collapseOfficial != null)
            {
                collapseOfficial.Pressed = m_collapseOfficialDemos;
                collapseOfficial.StyleName = collapseOfficial.Pressed ? "sp_menu_button_toggle_on" : "sp_menu_button_toggle_off";
                collapseOfficial.OnButtonClick += () =>
                {
                    m_collapseOfficialDemos = collapseOfficial.Pressed;
                    collapseOfficial.StyleName = m_collapseOfficialDemos ? "sp_menu_button_toggle_on" : "sp_menu_button_toggle_off";
                    ExpandCollapse_TutorialsOrDemos(m_pageDemos, m_collapseOfficialDemos, m_collapseOwnedDemos);
                };
            }
            if (m_collapseOfficialDemos || m_collapseOwnedDemos)
            {
                ExpandCollapse_TutorialsOrDemos(m_pageDemos, m_collapseOfficialDemos, m_collapseOwnedDemos);
            }
        }

        /// <summary>
        /// Rebuilds the licenses container with one button per path in m_licenses. It runs when the
        /// view is first built and again when the async license search finishes while the view is
        /// on screen.
        /// </summary>
        private void SetupLicensesPage()
        {
            Button backbtn = m_pageLicenses.FindGadget<Button>("btn_back");
            if (backbtn != null)
            {
                backbtn.OnButtonClick += ShowHomeButtons;
            }

            GUIBase container = m_pageLicenses.FindGadget("container_licenses");
            if (container == null)
            {
                Log.WriteLine(eLog.Default, "Start page missing licenses contaner 'container_licenses' in layout");
                return;
            }
            // The old buttons are destroyed, not just detached, because this container is always
            // filled again from scratch.
            RemoveChildGadgets(container);
            foreach (string license in m_licenses)
            {
                var licensebutton = new LicenseButton()
                {
                    LicensePath = license
                };
                container.AddChildGadget(licensebutton);
            }
        }

        /// <summary>
        /// Picks one grid style for the four collapse combinations: both set gives collapse_both,
        /// official only gives collapse_last, owned only gives collapse_first, and neither gives
        /// the plain style. DirtyLayout then makes the grid lay itself out again.
        /// </summary>
        private void ExpandCollapse_TutorialsOrDemos(GUIBase _page, bool _official, bool _owned)
        {
            GUIBase content = null;
            if (_page != null)
            {
                content = _page.FindGadget("grid_tutorial_page");
            }
            if (content == null)
            {
                YYDebug.BreakDebugger();
                Log.WriteLine(eLog.Default, "Start Page: Cannot expand / collapse owned tutorials, no grid");
                return;
            }

            if (_owned && _official)
            {
                content.StyleName = "sp_grid_demo_buttons_collapse_both_content";
            }
            else if (_official)
            {
                content.StyleName = "sp_grid_demo_buttons_collapse_last_content";
            }
            else if (_owned)
            {
                content.StyleName = "sp_grid_demo_buttons_collapse_first_content";
            }
            else
            {
                content.StyleName = "sp_grid_demo_buttons";
            }
            content.DirtyLayout();
        }

        /// <summary>
        /// Stores the shared installed-only flag and rebuilds whichever of the tutorials or demos
        /// views is on screen. No other view is touched.
        /// </summary>
        private void ToggleInstalledOnly(bool _toggle)
        {
            m_installedOnly = _toggle;
            if (m_page != null && m_page == m_pageTutorials)
            {
                UpdateAllTutorials();
            }
            else if (m_page != null && m_page == m_pageDemos)
            {
                UpdateAllDemos();
            }
        }

        /// <summary>
        /// Returns the tab's content area after detaching its children without destroying them.
        /// This lets the cached views be reattached later. It returns null, after logging, when the
        /// layout has no content area.
        /// </summary>
        private GUIBase GetContentArea()
        {
            GUIBase contentarea = m_tabItem.FindGadget("content_area");
            if (contentarea == null)
            {
                YYDebug.BreakDebugger();
                Log.WriteLine(eLog.Critical, "Start Page: No content area was found in layout");
                return null;
            }
            RemoveChildGadgets(contentarea, false);
            return contentarea;
        }

        /// <summary>
        /// Derives a cache file name from the image URL. The URL is split on both slash kinds, the
        /// first half plus one part is dropped, and the rest is joined. Example: "a/b/c/d/e.png"
        /// has 5 parts, so 5/2+1 = 3 are skipped, leaving "de.png". At least one part must remain,
        /// as unseeded Aggregate throws on an empty sequence.
        /// </summary>
        public static string CarouselImageToLocalName(CarouselSlide _slide)
        {
            // Convert the url into a local name using last half of url + .png
            string[] parts = _slide.ImageUrl.Split('\\', '/');
            // Parts are joined with no separator, so "d" and "e.png" become "de.png".
            string reformed = parts.Skip((parts.Length / 2) + 1).Aggregate((_c, _n) => { return _c + _n; });

            // Convert text into hexadecimal
            string hextext = BitConverter.ToString(Encoding.UTF8.GetBytes(reformed));
            // Drop the first 32 characters of long names
            hextext = hextext.Replace("-", "");
            // Each UTF-8 byte gives two hex digits once the dashes are removed. Names over 16
            // bytes lose their first 32 hex digits, and shorter ones are kept whole. "de.png" is 6
            // bytes, 12 digits, and is kept.
            if (hextext.Length > 32)
            {
                hextext = hextext.Substring(32);
            }
            // Always a .png under the carousel cache folder, the same folder GetCarouselCacheFiles
            // lists and DeleteOldCarouselCache cleans.
            return RalvoVel.Combine(CACHE, FOLDER, CAROUSEL, hextext + ".png");
        }

        /// <summary>
        /// Detaches every child of _guibase and, by default, destroys it. Passing false only
        /// detaches, which GetContentArea uses to keep cached views alive.
        /// </summary>
        private static void RemoveChildGadgets(GUIBase _guibase, bool _destroy = true)
        {
            // Iterates over a copy, because RemoveFromParent changes ChildGadgets during the loop.
            foreach (GUIBase child in _guibase.ChildGadgets.ToList<GUIBase>())
            {
                child.RemoveFromParent();
                if (_destroy)
                {
                    child.Destroy();
                }
            }
        }

        /// <summary>
        /// Standard dispose pattern. GC.SuppressFinalize skips the finaliser once Dispose has run.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The finaliser goes through the same path with _alsoManaged set to false.
        /// </summary>
        ~StartPageModule()
        {
            Dispose(false);
        }

        private bool m_disposed;
        /// <summary>
        /// Only records that disposal happened, and later calls return early. No handlers, gadgets
        /// or static state are released here.
        /// </summary>
        private void Dispose(bool _alsoManaged)
        {
            if (m_disposed)
            {
                return;
            }
            m_disposed = true;
        }
    }
#endregion
}
