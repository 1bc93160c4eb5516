/*
 * Opens the welcome page as an HTML file in a web view inside its own desktop tab, and handles the
 * commands and links the page sends back. All state is static, so every module instance shares one
 * tab and view, and a second Initialise while the page exists only focuses it. The view joins the
 * tab only after the page has loaded and its localised strings and startup state have been pushed
 * in by JavaScript. Links using the custom scheme open external URLs, store the show-on-startup
 * preference or close the page. Close defers its teardown to the next layout pass and runs it
 * once.
 */
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.MVC;
using SolbeTec.Core.Utils;
using SolbeTec.Plugins.Attributes;

using System;


namespace SolbeTec.Plugins.CorePlugins.WelcomePage
{
    [ModuleName("Welcomepage", "The new welcome page")]
    class WelcomePageModule : IModule
    {
        private static ModulePackage s_ide;
        private static TabItem s_tabItem;
        private static WebView s_webView;
        private static bool s_pageInitialised;
        private static bool s_disposed;
        private static bool s_isClosed;

        public void Initialise( ModulePackage _ide )
        {
            // s_pageInitialised is cleared when the tab is destroyed or the module is disposed, so
            // a page closed either way is rebuilt next time.
            if (s_pageInitialised)
            {
                s_ide.WindowManager.SetFocus(s_webView);
                return;
            }

            s_ide = _ide;

            if (_ide == null)
                return;

            // Resetting the closed and disposed flags lets Close run again for the new page.
            s_pageInitialised = true;
            s_disposed = false;
            s_isClosed = false;

            Language.OnChange += SetLocalisedStrings;

            // An existing tab is reused; its OnDestroyed handler clears both the tab and the
            // initialised flag.
            if (s_tabItem == null)
            {
                s_tabItem = s_ide.WindowManager.OpenLocalisedDesktopTab("WelcomePage_Title");
                s_tabItem.IgnoreLayoutSerialization = true;
                s_tabItem.AllowEditTitle = false;

                s_tabItem.OnDestroyed += _g =>
                {
                    s_tabItem = null;
                    s_pageInitialised = false;
                };
            }
            
            var root = s_ide.WindowManager.CreateLayout("WelcomePage");

            if (root == null || root.Count == 0)
            {
                return;
            }

            s_webView = root[0] as WebView;

            if (s_webView == null)
                return;

            s_webView.AllowReload = false;
            s_webView.RightClickAttached = false;

            // The handlers below capture this one preferences object, so toggles from the page
            // update the instance that supplies the page's startup state.
            var startupPreferences = Preferences.PreferencesManager.Get<SplashScreenPreferences>();

            s_webView.OnLoadingChange += (_loading, _canGoBack, _canGoForward) =>
            {
                // A non-empty CurrentUrl counts as the page having loaded; the handler then
                // detaches itself so this setup runs once.
                bool pageLoadComplete = !string.IsNullOrEmpty(s_webView.CurrentUrl);

                if (pageLoadComplete)
                {
                    s_webView.OnLoadingChange.RemoveThis();

                    SetLocalisedStrings(Language.Current);

                    string _javascript = string.Format("showOnStartupState('{0}');", startupPreferences.showOnStartup);
                    s_webView.ExecuteJavaScript(_javascript, "", 0);

                    // The view joins the tab only now, after its content is set.
                    s_tabItem.TabPanel.AddChildGadget(s_webView);
                    s_ide.WindowManager.SetFocus(s_webView);
                }
            };

            s_webView.RegisterCustomSchema(@"gms2welcomepage", _url =>
            {
                _url = EvdaRenHttpUtility.HtmlDecode(_url);
                _url = _url.Substring(19); //"gms2welcomepage:/" + 2 slashes 

                if (_url.StartsWith("http"))
                {
                    System.Diagnostics.Process.Start(_url);
                }
                else
                {
                    switch (_url)
                    {
                        case "showOnStartup":
                        case "hideOnStartup":
                            // Both commands share one branch: the preference becomes whether the
                            // command was showOnStartup, and it is then saved to the user
                            // directory.
                            startupPreferences.showOnStartup = (_url == "showOnStartup");
                            Preferences.PreferencesManager.Set<bool>("cloud.General Settings.showOnStartup", startupPreferences.showOnStartup);
                            Preferences.PreferencesManager.Save("${user_directory}");
                            break;
                        case "close":
                            Close();
                            break;
                    }
                }

                return -1;
            });

            // Spawn requests for URLs containing the checked host go to Process.Start and return
            // true; all others return false.
            s_webView.OnBeforeWindowSpawn += _targetUrl =>
            {
                if (_targetUrl.ToLower().Contains("youtube.com"))
                {
                    System.Diagnostics.Process.Start(_targetUrl);
                    return true;
                }

                return false;
            };

            s_webView.OnDestroyed += OnWebViewDestroyed;

            // On a web view initialisation failure, the handler detaches itself, logs a critical
            // error and closes the page.
            WebView.OnInitError += _reason =>
            {
                WebView.OnInitError.RemoveThis();

                Log.WriteLine(eLog.Critical, "Web Error: Page cannot load. Reason: " + _reason );
                Close();
            };

            var htmlPage = RalvoVel.GetFullPath(@"./WelcomePage/newWelcomePage.html");
            s_webView.SetUrl( string.Format("file:///{0}", htmlPage) );
        }

        /// <summary>
        /// Calls the page's initialise function with every page text HTML-encoded, using args to
        /// wrap highlighted parts in a span. It also runs on each language change until Close
        /// removes the subscription.
        /// </summary>
        private void SetLocalisedStrings(string _language)
        {
            string titleOne = "WelcomePage_WelcomeTitle";

            string[] args = { @"<span class=""rContentTextHighlighted"">", @"</span>" };

            string welcomeTitle = EvdaRenHttpUtility.HtmlEncode(Language.GetString(titleOne));
            string welcomeTitleSubHeading = EvdaRenHttpUtility.HtmlEncode(Language.GetString("WelcomePage_WelcomeTitle"));
            string welcomePageOne = EvdaRenHttpUtility.HtmlEncode(Language.GetString("WelcomePage_Page1Text", args));
            string welcomePageTwo = EvdaRenHttpUtility.HtmlEncode(Language.GetString("WelcomePage_Page2Text", args));
            string welcomePageThree = EvdaRenHttpUtility.HtmlEncode(Language.GetString("WelcomePage_Page3Text", args));
            string showOnStartup = EvdaRenHttpUtility.HtmlEncode(Language.GetString("Welcome_ShowOnStartup"));
            string close = EvdaRenHttpUtility.HtmlEncode(Language.GetString("WelcomePage_Close"));
            string learn = EvdaRenHttpUtility.HtmlEncode(Language.GetString("WelcomePage_Learn"));
            string mp = EvdaRenHttpUtility.HtmlEncode(Language.GetString("WelcomePage_Marketplace"));
            string support = EvdaRenHttpUtility.HtmlEncode(Language.GetString("WelcomePage_Support"));
            string community = EvdaRenHttpUtility.HtmlEncode(Language.GetString("WelcomePage_Community"));

            string _javascript = string.Format("initialise('{0}','{1}','{2}','{3}','{4}','{5}','{6}','{7}','{8}','{9}','False');", welcomeTitle, 
                welcomePageOne, welcomePageTwo, welcomePageThree, showOnStartup, close, learn, mp, support, community);

            s_webView.ExecuteJavaScript(_javascript, "", 0);
        }

        private void OnWebViewDestroyed( GUIBase _gadget )
        {
            Close();
        }

        /// <summary>
        /// Queues teardown for the next post-layout callback, which detaches itself; s_isClosed
        /// makes any later queued run do nothing until Initialise resets it.
        /// </summary>
        private void Close()
        {
            WindowManager.OnPostLayout += () =>
            {
                WindowManager.OnPostLayout.RemoveThis();

                if (!s_isClosed)
                {
                    if (s_webView != null)
                    {
                        // The page's onClose script runs before the view is destroyed.
                        s_webView.ExecuteJavaScript(@"onClose()", "", 0);

                        // Unhooked first, so destroying the view here does not queue Close again.
                        s_webView.OnDestroyed -= OnWebViewDestroyed;
                        
                        if (!s_webView.Destroyed)
                        {
                            s_webView.Destroy();
                        }
                        s_webView = null;
                        Language.OnChange -= SetLocalisedStrings;
                    }

                    if (s_tabItem != null)
                    {
                        TabControl tabControl = s_tabItem.TabControlGadget;

                        // If this is the last tab and no project is loaded, the start page is
                        // opened before the tab closes.
                        if (tabControl.TabCount == 1 && !ResourceManager.IsProjectLoaded())
                        {
                            Command.execute("open_start_page");
                        }

                        tabControl.CloseTab(s_tabItem);
                        s_tabItem = null;
                    }

                    s_isClosed = true;
                }
            };
        }

        /// <summary>
        /// With _alsoManaged false, as from the finalizer, only the flag is set and Close is not
        /// queued.
        /// </summary>
        private void Dispose(bool _alsoManaged)
        {
            s_disposed = true;

            if (_alsoManaged)
            {
                Close();
            }
        }

        ~WelcomePageModule()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            // Clearing s_pageInitialised lets the next Initialise build a fresh page instead of
            // focusing the closed one.
            if (s_disposed)
                return;

            s_pageInitialised = false;
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
