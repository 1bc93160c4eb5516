/*
 * Opens IDE help pages in a browser, either from an online manual or from a downloaded manual zip
 * that a local web server serves. Each public help command passes a callback to CheckManualReady.
 * That method picks online or local mode, may offer a download or update in a dialog, and calls
 * Setup to load the keyword and tag maps before running the callback. The callbacks turn a keyword
 * or help tag into a page path, build a URL with HelpFileToUrl, and open it through
 * ShowBrowserWindow, which starts the shared web server in local mode. Readiness, the maps, the
 * zip path and the per-language download state are shared across these calls, and any change to
 * the two help preferences handled in RestartOnLanguageChange clears readiness so the next request
 * reloads everything.
 */
using CorePlugins.Attributes;
using Core.CoreOS.FileAPI;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.FileAPI;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Resources;
using SolbeTec.Utils;

namespace SolbeTec.Plugins.MiscPlugins
{
    [global::CorePlugins.Attributes.Module("Help Module", "Deals with HELP")]
    class HelpModule : IProvideIDE, IDisposable, IShortcutContext
    {
        /// <summary>
        /// Per-language flags kept only in memory. CheckForUpdate starts true, so the first ready
        /// check for a language in a session compares versions once, and later checks skip that
        /// comparison.
        /// </summary>
        private class ManualState
        {
            public bool UpdateAvailable { get; set; }
            public bool Downloading { get; set; }
            public bool CheckForUpdate { get; set; } = true;
        }

        /// <summary>
        /// Per-language record saved to manual_info.json. ManualUpdateAvailable compares its
        /// Version and Signature with the feed to decide whether an update exists.
        /// </summary>
        [DataContract]
        private class ManualFileEntry
        {
            [DataMember]
            public string LocalFilename { get; set; }
            [DataMember]
            public string UrlFile { get; set; }
            [DataMember]
            public string Signature { get; private set; }
            [DataMember]
            public string Version { get; private set; }

            /// <summary>
            /// Parameter order is local name, remote name, version, signature, and DownloadManual
            /// passes them in that order.
            /// </summary>
            public ManualFileEntry(string _localFilename, string _remoteFilename, string _version, string _sig)
            {
                LocalFilename = _localFilename;
                UrlFile = _remoteFilename;
                Version = _version;
                Signature = _sig;
            }
        }

        /// <summary>
        /// Page path relative to the manual root, used only by ShowIDEQuickStart.
        /// </summary>
        private const string  URL_QUICKSTART_ROBO= @"Quick_Start_Guide/Quick_Start_Guide.htm";
        private bool m_disposed = false;
        private ModulePackage m_ide = null;
        /// <summary>
        /// Maps a keyword to a page path without extension; ShowFunctionHelp appends ".htm". Values
        /// stay as object because they come straight from the parsed JSON.
        /// </summary>
        private Dictionary<string, object> m_keywordMap = null;
        /// <summary>
        /// Built by OnTagsLoaded: the key is the first comma-separated item of a JSON value, and
        /// the value is that JSON entry's key, used as the page file by HelpKeyToFilename.
        /// </summary>
        private Dictionary<string, string> m_tagMap = null;
        /// <summary>
        /// Static, so one server is shared by every instance. It is shut down whenever the manual
        /// is reloaded or replaced.
        /// </summary>
        private static yyWebServer m_webServer = null;
        /// <summary>
        /// Preference port in force when the server was started, so HelpFileToUrl can tell when the
        /// preference has since changed.
        /// </summary>
        private static int m_webServerPrefPort = -1;
        private const string kKeywordsJsonFile = "helpdocs_keywords.json";
        private const string kTagsJsonFile = "helpdocs_tags.json";
        /// <summary>
        /// Replaced with the language-specific URL each time Setup runs in online mode.
        /// </summary>
        private string m_onlineManualUrl = kOnlineManualUrl_English;
        private const string kOnlineManualUrl_English = @"https://manual.example/monthly/en";
        /// <summary>
        /// Keyed by the language part of the Manual_Language preference (the text before " / ").
        /// </summary>
        private Dictionary<string, ManualState> m_manualStates = new Dictionary<string, ManualState>();
        /// <summary>
        /// Loaded in Initialise and rewritten after each successful download; the entry for a
        /// language is replaced as a whole.
        /// </summary>
        private Dictionary<string, ManualFileEntry> m_manualFileInfo = new Dictionary<string, ManualFileEntry>();

        public ModulePackage Package { get { return m_ide; } }

        /// <summary>
        /// Relative folder holding the keyword and tag JSON used in online mode, and the style
        /// sheets checked by GetStyleParam.
        /// </summary>
        private string m_docsFileRoot
        {
            get { return "RoboHelp"; }
        }

        private bool UseOnlineManual
        {
            get
            {
                return PreferencesManager.GetSetting<bool>("machine.General Settings.Help.OnlineManual");
            }
        }

        /// <summary>
        /// Only loads the saved manual records and subscribes to preference changes; the manual
        /// itself is loaded lazily on the first help request.
        /// </summary>
        public void Initialise(ModulePackage _ide)
        {
            m_ide = _ide;

            LoadManualFileInfo();

			PreferencesManager.OnChange.DoEveryTime(new PreferencesManager.PreferenceChangeEvent(RestartOnLanguageChange));
        }

        private void LoadManualFileInfo()
        {
            // Same path that SaveManualFileInfo writes, under ${system_directory}/Manual.
            string f =
                RalvoVel.Combine(MacroExpansion.Expand("${system_directory}"),
                    "Manual", kManualInfoJson);

            string json = null;
            // ReadText reports through callbacks and wait() blocks until one has run, so json is
            // either set or still null when checked below. The error callback is empty, so a
            // missing file leaves the empty dictionary in place.
            FileSystem.ReadText(f, (object a, object b) =>
            {
                json = (string)a;
            }, (FileError a, string b, object c) =>
            {

            }).wait();

            if (!string.IsNullOrEmpty(json))
            {
                try
                {
                    Dictionary<string, ManualFileEntry> fileInfo = 
                        JsonConvert.DeserializeObject<Dictionary<string, ManualFileEntry>>(json);
                    // JSON "null" deserialises to null; keeping the existing dictionary means
                    // later lookups and the indexer in DownloadManual never see null.
                    if (fileInfo != null)
                    {
                        m_manualFileInfo = fileInfo;
                    }
                }
                catch (Exception e)
                {
                    Log.WriteLine(eLog.Developer, "HelpModule:Error loading manual file info: {0}", e.Message);
                }
            }
        }

        /// <summary>
        /// Writes the whole dictionary, replacing the file (eFileMode.Create); called after a
        /// successful download.
        /// </summary>
        private void SaveManualFileInfo()
        {
            if (m_manualFileInfo == null)
                return;

            try
            {
                string json = JsonConvert.SerializeObject(m_manualFileInfo, Formatting.Indented);
                FileSystem.WriteText(RalvoVel.Combine(MacroExpansion.Expand("${system_directory}"),
                    "Manual", kManualInfoJson), json, eFileMode.Create);
            }
            catch (Exception e)
            {
                Log.WriteLine(eLog.Developer, "HelpModule:Error writing manual file info: {0}", e.Message);
            }
        }

        /// <summary>
        /// Creates and stores a fresh state on first use, so the same object is shared by every
        /// later call for that language.
        /// </summary>
        private ManualState GetManualState(string _language)
        {
            ManualState state;
            if (m_manualStates.TryGetValue(_language, out state))
            {
                return state;
            }

            state = new ManualState();
            m_manualStates[_language] = state
                ;
            return state;
        }

        private string GetOnlineManualURL()
        {
            // A value such as "A / B" yields "A"; a value with no " / " is used whole.
            string language = PreferencesManager.GetSetting<string>("machine.General Settings.Help.Manual_Language").Split(new string[] { " / " }, System.StringSplitOptions.None)[0];

            // Falls back to the English URL when the language has no localised URL, and a new beta
            // build overrides both with the preview URL.
            string url = Language.GetExactString(language, "_MANUAL_ONLINE_URL");

            if (string.IsNullOrEmpty(url))
            {
                url = kOnlineManualUrl_English;
            }

            if (IDE.IsNewBeta)
                url = kOnlineManualUrl_English_Preview;

            return url;
        }

        /// <summary>
        /// async void, so callers cannot await it and learn the outcome only through _onComplete.
        /// Downloads to a temporary file, verifies the signature, then swaps the file in on the
        /// next layout pass. The Downloading flag rejects a second request for the same language,
        /// which gets false at once.
        /// </summary>
        private async void DownloadManual(string _language, string _destination, RSSModule _module, System.Action<bool> _onComplete = null)
        {
            ManualState manState = GetManualState(_language);
            if(manState.Downloading)
            {
                _onComplete?.Invoke(false);
                return;
            }
            manState.Downloading = true;

            string downloadUrl = _module.Uri;

            m_ide.WindowManager.UpdateProgressBar("DownloadManual", 0.0f, false, string.Empty);
            string downloadFilename = Path.GetFileName(downloadUrl);
            // The temporary file sits beside the destination and is named after the URL: for URL
            // ".../x.zip" and destination "dir/y.zip" it is "dir/x.zip.tmp".
            string tmpFile = RalvoVel.Combine(RalvoVel.GetDirectoryName(_destination), downloadFilename) + ".tmp";

            // Removes any leftover temporary file before downloading.
            FileIO.DeleteFile(tmpFile);
            bool download = await HttpUtil.DownloadFile(downloadUrl, tmpFile, (long a, long b , object c) =>
            {
                // Progress is applied on a layout pass. With a total of zero the ratio is NaN or
                // infinity, so the f < 1 test skips it; a ratio of 1 is also skipped because
                // CompleteProgressBar closes the bar.
                WindowManager.OnPostLayout.DoOnce(() =>
                {
                    float f = (float)(((double)a)/((double)b));
                    if (f < 1.0f)
                    {
                        m_ide.WindowManager.UpdateProgressBar("DownloadManual", f, false, string.Empty);
                    }
                });
            });

            // The signature is checked even when the download reported failure, and a mismatch
            // turns a successful download into a failure.
            if (!_module.VerifySignature(tmpFile))
            {
                download = false;
            }

            // All completion work, including the success callback, runs on a layout pass after the
            // download.
            WindowManager.OnPostLayout.DoOnce(() => 
            {
                m_ide.WindowManager.CompleteProgressBar("DownloadManual");

                manState.Downloading = false;
                if (!download)
                {
                    MessageDialog.ShowWarning("LocalisedManual_DownloadFailedTitle",
                        "LocalisedManual_DownloadFailed");
                }
                else
                {
                    try
                    {
                        // The server is given the zip path when it is created, so it is shut down
                        // before the file is replaced; clearing it lets StartWebServer create a
                        // new one.
                        m_webServer?.DoShutdown();
                        m_webServer = null;

                        FileIO.DeleteFile(_destination);
                        FileIO.MoveFile(tmpFile, _destination);

                        // Saving the feed's version and signature makes ManualUpdateAvailable
                        // report no update for this file afterwards.
                        m_manualFileInfo[_language] = new ManualFileEntry(RalvoVel.GetFileName(_destination), downloadFilename, _module.Version, _module.Signature);
                        SaveManualFileInfo();
                        // Clearing both flags stops the update prompt from showing again for this
                        // language in this session.
                        manState.CheckForUpdate = false;
                        manState.UpdateAvailable = false;
                    }
                    catch (Exception e)
                    {
                        Log.WriteLine(eLog.Developer, "DownloadManual:{0} exception: {1}", downloadUrl, e.Message);
                        // A failure here reports false to the callback without showing the warning
                        // dialog.
                        download = false;
                    }
                }
                _onComplete?.Invoke(download);
            });
        }

        const string kManualInfoJson = "manual_info.json";

        /// <summary>
        /// Builds ${system_directory}/Manual/GMS2-Robohelp-&lt;country&gt;.zip from the language
        /// preference and returns the feed module for that country through _module;
        /// CheckManualReady treats a null module as no download being offered.
        /// </summary>
        private string GetManualZipFile(out RSSModule _module)
        {
            string countryId = ManualRSSFeed.GetCountryCode(PreferencesManager.GetSetting<string>("machine.General Settings.Help.Manual_Language").Split(new string[] { " / " }, System.StringSplitOptions.None)[0]);
            string zipName = string.Format("GMS2-Robohelp-{0}.zip", countryId);
            string helpZipFile = RalvoVel.Combine(MacroExpansion.Expand("${system_directory}"), "Manual", zipName);
            _module = ManualRSSFeed.GetModule(countryId);
            return helpZipFile;
        }

        /// <summary>
        /// Shared by the download prompt and the update prompt; opening either one destroys any
        /// dialog still held here.
        /// </summary>
        SolbeTec.GUI.Gadgets.ConfirmDialog m_dialog = null;

        /// <summary>
        /// Gate for every help command. _onReady runs at once when ready or in online mode, and
        /// otherwise only after the user answers a prompt or the update check passes. While a
        /// download for the language is running the request is dropped and _onReady never runs.
        /// After a download finishes only Setup runs, not the original request.
        /// </summary>
        private void CheckManualReady(System.Action _onReady, bool _showUpdateAvailable = false)
        {
            if (m_bManualReady)
            {
                _onReady?.Invoke();
                return;
            }

            if (UseOnlineManual)
            {
                Setup();
                _onReady?.Invoke();
                return;
            }

            RSSModule manModule;
            string helpZipFile = GetManualZipFile(out manModule);

            string zipFilename = Path.GetFileName(helpZipFile);
            string selectedLanguage = PreferencesManager.GetSetting<string>("machine.General Settings.Help.Manual_Language");
            string language = selectedLanguage.Split(new string[] { " / " }, System.StringSplitOptions.None)[0];
            ManualState manState = GetManualState(language);
            if (manState.Downloading)
            {
                Console.WriteLine("ignoring help request for currently downloading manual ({0})", language);
                return;
            }
            if (!FileIO.CheckFileExists(helpZipFile))
            {
                // With no zip and nothing to download for the language, help switches to the
                // online manual instead of prompting.
                if (manModule == null)
                {
                    PreferencesManager.Set<bool>("machine.General Settings.Help.OnlineManual", true);
                    Setup();
                    _onReady?.Invoke();
                    return;
                }
                string[] param = { selectedLanguage };
                
                // Destroy any earlier prompt so only one manual dialog exists.
                m_dialog?.Destroy();
                m_dialog = null;

                m_dialog = ConfirmDialog.ShowDialog("YesNoBigButtonDialog", (_result) =>
                {
                    if (_result == ConfirmDialog.eResult.Yes)
                    {
                        DownloadManual(language, helpZipFile, manModule, (_success) =>
                        {
                            if (_success)
                            {
                                Setup();
                            }
                        });
                    }
                    else if (ConfirmDialog.eResult.No == _result)
                    {
                        // The preference change is wrapped in UpdateBegin/UpdateEnd, saved to the
                        // user directory, then refreshed so the preferences UI shows the new
                        // value.
                        PreferencesManager.UpdateBegin();
                        PreferencesManager.Set<bool>("machine.General Settings.Help.OnlineManual", true);
                        PreferencesManager.UpdateEnd();
                        PreferencesManager.Save("${user_directory}", true);
                        Command.execute("preference_refresh", "machine.General Settings.Help.OnlineManual");
                        Setup();
                        _onReady?.Invoke();
                    }
                    
                }, "LocalisedManual_DownloadMsg",
                    "LocalisedManual_NotInstalledTitle", null, true, -1, param, false);


                if (m_dialog != null)
                {
                    m_dialog.Button_Yes.LocalisedLabel = "Manual_Download";
                    m_dialog.Button_No.LocalisedLabel = "Manual_UseOnline";

                    // Clears the field only if the destroyed gadget is still the current dialog,
                    // so destroying an older dialog does not drop a newer one.
                    m_dialog.OnDestroyed.DoEveryTime((GUIBase _g) =>
                    {
                        if (_g == m_dialog)
                        {
                            m_dialog = null;
                        }
                    });
                }
            }
            else
            {
                // Runs the version comparison only the first time the zip is found for this
                // language in the session.
                if (manState.CheckForUpdate)
                {
                    manState.CheckForUpdate = false;
                    FileInfo fileInfo = new FileInfo(helpZipFile);
                    DateTime modTime = fileInfo.LastWriteTimeUtc;
                    bool updateAvail = ManualUpdateAvailable(language, manModule);

                    if (updateAvail)
                    {
                        Log.WriteLine(eLog.Verbose, "Manual update available for {0}", zipFilename);
                        manState.UpdateAvailable = true;
                        ShowManualUpdateDialog(language, selectedLanguage, manModule, helpZipFile, _onReady);
                    }
                    else
                    {
                        Log.WriteLine(eLog.Verbose, "Manual {0} is up to date", zipFilename);
                        Setup();
                        _onReady?.Invoke();
                    }
                }
                else if (_showUpdateAvailable && manState.UpdateAvailable)
                {
                    ShowManualUpdateDialog(language, selectedLanguage, manModule, helpZipFile, _onReady);
                }
                else
                {
                    Setup();
                    _onReady?.Invoke();
                }
            }
        }

        /// <summary>
        /// No feed module gives false, and no saved record gives true. A differing signature gives
        /// true only if the remote version is at least the local one: local 1.2 with remote 1.3
        /// gives true, remote 1.1 gives false, and equal signatures give false. A version string
        /// that Version cannot parse throws, is logged, and falls through to true.
        /// </summary>
        private bool ManualUpdateAvailable(string _language, RSSModule _module)
        {
            if (_module == null)
            {
                return false;
            }

            ManualFileEntry fileEntry = null;
            m_manualFileInfo.TryGetValue(_language, out fileEntry);
            if (fileEntry != null)
            {
                try
                {
                    Version mod = new Version(_module.Version);
                    Version file = new Version(fileEntry.Version);

                    Console.WriteLine($"Local version:{file} Remote Version:{mod}");


                    if ( fileEntry.Signature != _module.Signature &&
                         mod >= file)
                    {
                        return true;
                    }
                    return false;
                }
                catch (Exception e)
                {
                    Log.WriteLine(eLog.Developer, "ManualUpdateAvailable exception: {0}", e.Message);
                }
            }

            return true;
        }

        /// <summary>
        /// Any result other than Yes, including closing the dialog, loads the current manual and
        /// runs _onReady.
        /// </summary>
        private void ShowManualUpdateDialog(string language, string manualLang, RSSModule _module, string destFile, System.Action _onReady)
        {
            string[] param = { manualLang };
            m_dialog?.Destroy();
            m_dialog = null;
            m_dialog = ConfirmDialog.ShowDialog("YesNoBigButtonDialog", (_result) =>
            {
                if (_result == ConfirmDialog.eResult.Yes)
                {
                    DownloadManual(language, destFile, _module, (_success) =>
                    {
                        if (_success)
                        {
                            Setup();
                        }
                    });
                }
                else
                {
                    Setup();
                    _onReady?.Invoke();
                }
            }, "LocaliseManual_UpdateAvailableMsg",
                    "LocaliseManual_UpdateAvailableTitle", null, true, -1, param, false);

            if (m_dialog != null)
            {
                m_dialog.Button_Yes.LocalisedLabel = "Manual_Download";
                m_dialog.Button_No.LocalisedLabel = "Button_No";

                m_dialog.OnDestroyed.DoEveryTime((GUIBase _g) =>
                {
                    if (_g == m_dialog)
                    {
                        m_dialog = null;
                    }
                });
            }
        }

        /// <summary>
        /// Cleared by RestartOnLanguageChange so the next request reloads the manual.
        /// </summary>
        private bool m_bManualReady = false;

        /// <summary>
        /// Does nothing once ready. Online mode always marks the manual ready, even when the JSON
        /// files fail to load. Local mode marks it ready only when the zip exists, so a missing zip
        /// leaves it not ready and the next CheckManualReady goes through the checks again. Any
        /// running web server is shut down first.
        /// </summary>
        private void Setup()
        {
            if (m_bManualReady)
            {
                return;
            }

            Dictionary<string, object> keywords = null;
            Dictionary<string, object> tags = null;
            string failedFilename = string.Empty;


			m_webServer?.DoShutdown();
			m_webServer = null;
            if (UseOnlineManual)
            {
                string root = RalvoVel.GetFullPath(m_docsFileRoot);
                failedFilename = root;
                string filename = RalvoVel.Combine(root, kKeywordsJsonFile);
                keywords = ReadJSONFromFile(filename);
                filename = RalvoVel.Combine(root, kTagsJsonFile);
                tags = ReadJSONFromFile(filename);

                m_onlineManualUrl = GetOnlineManualURL();

                m_bManualReady = true;
            }
            else
            {
                RSSModule manModule;
                string helpZipFile = GetManualZipFile(out manModule);
                failedFilename = helpZipFile;
                // Cleared first so HelpFileExists and StartWebServer cannot use a zip path from a
                // previous language when the new zip is missing.
                m_helpZipFile = null;
                Log.WriteLine(eLog.Developer, $"Reading help tags from zip file {helpZipFile}");
                if (!string.IsNullOrEmpty(helpZipFile) && FileIO.CheckFileExists(helpZipFile))
                {
                    m_helpZipFile = helpZipFile;
                    keywords = ReadJSONFromZip(m_helpZipFile, kKeywordsJsonFile);
                    tags = ReadJSONFromZip(m_helpZipFile, kTagsJsonFile);
                    m_bManualReady = true;
                }
            }

            // On a failed load the previous maps are kept rather than cleared.
            if (keywords != null)
            {
                OnKeywordsLoaded(keywords, null);
            }
            else
            {
                Log.WriteLine(eLog.Developer, $"failed to load help tags file {kKeywordsJsonFile} from {failedFilename}");
            }

			if (tags != null)
			{
				OnTagsLoaded(tags, null);
			}
			else
			{
				Log.WriteLine(eLog.Developer, $"failed to load help tags file {kTagsJsonFile} from {failedFilename}");
			}
		}

        /// <summary>
        /// Returns null when the entry is not in the zip or its UTF-8 text fails to parse; parse
        /// errors are logged, not thrown.
        /// </summary>
        private Dictionary<string, object> ReadJSONFromZip(string _zipFile, string _filename)
        {
			byte[] bytes = ZipUtil.ReadZipFileBytes(_zipFile, _filename);
            if (bytes != null)
            {
				Dictionary<string, object> jsonObj = null;
				try
				{
					jsonObj = JsonHelper.DeserializeObject(Encoding.UTF8.GetString(bytes, 0, bytes.Length));
				}
				catch (Exception e)
                {
                    Log.WriteLine(eLog.Developer, "*** HelpModule:failed to parse {0} ***", _filename);
                    Log.WriteLine(eLog.Developer, e.Message);
                }
                return jsonObj;
            }
            return null;
        }

        /// <summary>
        /// Reads synchronously like LoadManualFileInfo. A read error or empty file gives null, and
        /// a parse error is logged and also gives null.
        /// </summary>
        private Dictionary<string, object> ReadJSONFromFile(string _filename)
        {
            string json = null;
            Dictionary<string, object> jsonObj = null;
            FileSystem.ReadText(_filename, (object a, object b) =>
            {
                json = (string)a;
            }, (FileError a, string b, object c) =>
            {

            }).wait();
            if (!string.IsNullOrEmpty(json))
            {
                try
                {
                    jsonObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
                }
                catch (Exception e)
                {
                    Log.WriteLine(eLog.Developer, "HelpModule:Error loading manual json file {0}: {1}", _filename, e.Message);
                }
            }
            return jsonObj;
        }

        void OnKeywordsLoaded(object _result, object _userData)
        {
            // A result that is not a dictionary clears the map to null, which ShowFunctionHelp
            // treats as no keywords.
            Dictionary<string, object> keywords = _result as Dictionary<string, object>;
            m_keywordMap = keywords;
        }
        /// <summary>
        /// Only string values are used, and only their first comma-separated item becomes a key.
        /// When several entries share that item, the last one read wins. A non-dictionary result
        /// leaves the previous map in place.
        /// </summary>
        void OnTagsLoaded(object _result, object _userData)
        {
            Dictionary<string, object> tags = _result as Dictionary<string, object>;
            if (tags != null)
            {
                m_tagMap = new Dictionary<string, string>();
                foreach (KeyValuePair<string, object> param in tags)
                {
                    string paramName = param.Key as string;
                    var paramValue = param.Value;
                    string filenames = paramValue as string;
                    if (filenames != null)
                    {
                        string[] filenameArr = filenames.Split(',');
                        if (filenameArr.Length > 0)
                        {
                            string filename = filenameArr[0];
                            m_tagMap[filename] = paramName;
                        }
                    }
                }
            }
        }

        [PluginFunction("show_function_help", "", "show function help", "command", null)]
        public void ShowFunctionHelp(string _keywordName, string _method)
        {
            // The analytic is sent whether or not the page was found. The homepage fallback calls
            // CheckManualReady again, which is immediate because the manual is ready by then.
            CheckManualReady(() => {

				bool helpNotFound = true;
				if (m_keywordMap != null)
				{
					object value;
					if (m_keywordMap.TryGetValue(_keywordName, out value))
					{
						string helpHref = value as string;
						if (helpHref != null)
						{
							string htmlFile = helpHref + ".htm";
							Log.WriteLine(eLog.Default, "got help file for {0} : {1}", _keywordName, htmlFile);
							if (HelpFileExists(htmlFile))
							{
								string url = HelpFileToUrl(htmlFile);
								ShowBrowserWindow(url);
								helpNotFound = false;
							}
							else
							{
								Log.WriteLine(eLog.Developer, "Failed to find help file:{0}", value);
							}
						}
					}
				}
				if (helpNotFound)
				{
					ShowHelpHomepage();
				}
				IDE.SendHelpAnalytic(_method, _keywordName);
			}, false);
        }

        /// <summary>
        /// Any change under General Settings.Help passes the outer test, but only the language and
        /// online-manual settings reset readiness; a change to only WebServerPort does neither.
        /// When both change in one batch, the language branch wins and may show the update prompt.
        /// </summary>
        private void RestartOnLanguageChange(List<string> _changes)
        {
            if (_changes.Any((string _s) => { return _s.Contains("General Settings.Help."); }))
            {
                if (_changes.Contains("machine.General Settings.Help.Manual_Language"))
                {
                    m_bManualReady = false;
                    CheckManualReady(null, true);
                }
                else if (_changes.Contains("machine.General Settings.Help.OnlineManual"))
                {
                    m_bManualReady = false;
                    CheckManualReady(null, false);
                }
            }
        }

        private string m_helpZipFile = null;
        
		/// <summary>
		/// Starts a server only in local mode when a zip was found and none is running; returns
		/// whether a server now exists. The port search starts at the preference, and with
		/// preference P the warning names the range P to P + kPortCheckRange. Its OK button opens
		/// the preference for editing.
		/// </summary>
		public bool StartWebServer()
		{
			if (m_webServer == null && m_helpZipFile != null)
			{
				int listenPort = PreferencesManager.Get<int>("machine.General Settings.Help.WebServerPort");
				int port = yyWebServer.FindOpenPort(listenPort);
				if (port == -1)
				{
					// no port available
					int endPort = listenPort + yyWebServer.kPortCheckRange;
					MessageDialog dialog = MessageDialog.ShowWarning("serverportunavailable_title", "serverportunavailable_message_range", new string[] { listenPort.ToString(), endPort.ToString() });
					if (dialog != null)
					{
						dialog.Button_OK.OnButtonClick.DoEveryTime(() =>
						{
							Command.execute("open_prefs_tree", "machine.General Settings.Help.WebServerPort");
						});
					}
				}
				else
				{
					// The server gets an empty folder path and serves pages from the zip list
					// only.
					string folderPath = string.Empty;
					string[] zipFiles = { m_helpZipFile };
					m_webServer = new yyWebServer(new WebServerParams(folderPath, port, zipFiles));
					m_webServerPrefPort = listenPort;
					m_webServer.DoServer();
				}
			}


			return m_webServer != null;
		}

		[PluginFunction("show_ide_help", "", "show ide help", "command", null)]
        public void CommandShowIDEHelp(string _helpTag)
        {
            CheckManualReady(() => {
				if (!ShowIDEHelp(_helpTag))
				{
					// Falls back to the manual's index page when no tag resolves to an existing
					// page.
					string url = HelpFileToUrl(null);
					ShowBrowserWindow(url);
				}
			}, false);
        }

        /// <summary>
        /// Tries each comma-separated tag in order and opens the first whose page exists; the
        /// analytic carries the full tag string. Returns false when the tag map is not loaded.
        /// </summary>
        private bool ShowIDEHelp(string _helpTag)
        {
            string[] allTags = _helpTag.Split(',');
            foreach (string tag in allTags)
            {
                string anchor;
                string htmlFile = HelpKeyToFilename(tag, out anchor);
                if (htmlFile != null)
                {
                    if (HelpFileExists(htmlFile))
                    {
                        string url = HelpFileToUrl(htmlFile, anchor);
						ShowBrowserWindow(url);
						IDE.SendHelpAnalytic("IDEHelp", _helpTag);
                        return true;
                    }
					Log.WriteLine(eLog.Developer, "Failed to find help file:{0}", htmlFile);
                }
            }
            return false;
        }

        /// <summary>
        /// Online pages cannot be checked locally, so they are assumed to exist; in local mode the
        /// page must be an entry in the zip.
        /// </summary>
        private bool HelpFileExists(string _htmlFile)
        {
            if (UseOnlineManual)
            {
                return true;
            }
            return !string.IsNullOrEmpty(m_helpZipFile) && ZipUtil.ZipFileExists(m_helpZipFile, _htmlFile);
        }

        [PluginFunction("toolbar_show_help", "", "show the help page", "command", null)]
        public void ToolbarShowHelpHomepage()
        {
            ShowHelpHomepage();
            IDE.SendHelpAnalytic("toolbar", "homepage");
        }

        [PluginFunction("show_help", "", "show the help page", "command", null)]
        public void ShowHelpHomepage()
        {
            CheckManualReady(() => {
				string url = HelpFileToUrl(null);
				ShowBrowserWindow(url);
			}, false);
        }

        [PluginFunction("show_quick_start", "", "show the quick start guide", "command", null)]
        public void ShowIDEQuickStart()
        {
            CheckManualReady(() => {
                string htmlFile = URL_QUICKSTART_ROBO;
				if (HelpFileExists(htmlFile))
				{
					string url = HelpFileToUrl(htmlFile, string.Empty);
					ShowBrowserWindow(url);
				}
				else
				{
					Log.WriteLine(eLog.Developer, "Failed to find help file: {0}", htmlFile);
				}
			}, false);
        }

        /// <summary>
        /// For "tag#sec" the anchor is "#sec", including the '#', and the lookup key is "tag". A
        /// '#' at index 0 is not split, so "#sec" is looked up whole. The key is lowercased, so
        /// only lowercase map keys can match.
        /// </summary>
        private string HelpKeyToFilename(string _helpKey, out string _anchor)
        {
            _anchor = string.Empty;

            if (m_tagMap == null)
            {
                return null;
            }
            string tag = _helpKey;
            int markIndex = _helpKey.LastIndexOf('#');
            if (markIndex > 0)
            {
                _anchor = _helpKey.Substring(markIndex);
                tag = _helpKey.Substring(0,markIndex);
            }
            string htmlFile = null;
            m_tagMap.TryGetValue(tag.ToLower(), out htmlFile);
            return htmlFile;
        }

        private const string kOnlineManualUrl_English_Preview = "https://manual.example/beta/en";

		private string HelpFileToUrl(string _htmlFile, string _anchorTag = null)
		{
            if (!string.IsNullOrEmpty(_htmlFile))
            {
                // Rewrites that path segment before the page is looked up in the URL.
                _htmlFile = _htmlFile.Replace("The_Game_WIndow", "The_Game_Window");
            }

			if (UseOnlineManual)
			{
                string url = m_onlineManualUrl;
                if (!string.IsNullOrEmpty(_htmlFile))
                {
                    // For example "Quick_Start_Guide/Quick_Start_Guide.htm" becomes
                    // "/#t=Quick_Start_Guide%2FQuick_Start_Guide.htm".
                    url += String.Format("/#t={0}",UrlConvert(_htmlFile)); 
                    return url;
                }

                return url;
			}
            else
            {
                int webServerPort = PreferencesManager.Get<int>("machine.General Settings.Help.WebServerPort");
                // If the preference port changed since the server started, the server is stopped
                // here; ShowBrowserWindow then starts a new one through StartWebServer.
                if (m_webServer != null && webServerPort != m_webServerPrefPort)
				{
					// restart with new port number
					m_webServer.DoShutdown();
					m_webServer = null;
				}
				// The server listens on the first free port from the preferred one.
				int servePort = m_webServer != null ? yyWebServer.Params.Port : yyWebServer.FindOpenPort(webServerPort);
				string url1 = String.Format("http://{0}:{1}/index.htm", "127.0.0.1", servePort);

				if (!String.IsNullOrEmpty(_htmlFile))
				{
					url1 += String.Format("#t={0}", UrlConvert(_htmlFile));
				}

				return url1;
			}
		}

		/// <summary>
		/// Returns "style=&lt;skin folder name&gt;" when a style sheet with that name exists in the
		/// docs folder, otherwise null.
		/// </summary>
		private string GetStyleParam()
		{
			string styleFolder = RalvoVel.GetFileName(MacroExpansion.Expand("${current_skin}"));
			if (FileSystem.FileExists(RalvoVel.Combine(m_docsFileRoot, styleFolder + ".css")).wait() == FileError.OK)
            {
                return string.Format("style={0}", styleFolder);
            }
            return null;
		}

		private string UrlConvert(string _string)
		{
			// Encodes only spaces and slashes: "a b/c" becomes "a%20b%2Fc".
			return _string.Replace(" ", "%20").Replace("/", "%2F");
		}

		/// <summary>
		/// In local mode the browser opens only if a web server is running or can be started;
		/// otherwise StartWebServer has already warned the user.
		/// </summary>
		private void ShowBrowserWindow(string _url)
		{
			if (HttpUtil.ms_logging)
			{
				Log.WriteLine(eLog.Default, "Requesting help url:\n{0}", _url);
			}
			bool showBrowser = true;
			if (!UseOnlineManual)
			{
				if (!StartWebServer())
				{
					showBrowser = false;    // error will be displayed by StartWebServer function if failed
				}
			}
			if (showBrowser)
			{
				IDE.OpenBrowser(_url,false);
			}
		}

		[PluginFunction("find_gadget_help", "", "display help for active gadget", "command", null)]
        public void FindGadgetHelp()
        {
            // Tries the tag from the get_help_tag command first, then walks up from the active
            // gadget, or the active window if none, through FocusParent, trying each HelpTag. The
            // first Owner that is an IProvideIDE is recorded, and its type name is sent as the
            // analytic only when the search falls back to the homepage.
            CheckManualReady(() => {
				string helpTag = Command.execute("get_help_tag") as string;
				if (!string.IsNullOrEmpty(helpTag))
				{
					if (ShowIDEHelp(helpTag))
					{
						return;
					}
				}

				IProvideIDE clientTag = null;
				GUIBase gadget = m_ide.WindowManager.ActiveGadget;
				if (gadget == null)
				{
					gadget = m_ide.WindowManager.ActiveWindow;
				}

				while (gadget != null)
				{
					if (clientTag == null)
					{
						clientTag = gadget.Owner as IProvideIDE;
					}
					if (!String.IsNullOrEmpty(gadget.HelpTag))
					{
						if (ShowIDEHelp(gadget.HelpTag))
						{
							return;
						}
					}
					gadget = gadget.FocusParent;
				}

				ShowHelpHomepage();
				if (clientTag != null)
				{
					var typeName = clientTag.GetType().Name;
					IDE.SendHelpAnalytic("IDEHelp", typeName);
				}
			}, false);
        }



        #region IDisposable Support

        /// <summary>
        /// Only records that disposal has happened; the static web server is left running.
        /// </summary>
        protected virtual void Dispose(bool disposing)
		{
			if (!m_disposed)
			{
				m_disposed = true;
			}
		}

		/// <summary>
		/// Finalizer path calls Dispose(false); Dispose() suppresses it after disposing.
		/// </summary>
		~HelpModule()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion
	}
}
