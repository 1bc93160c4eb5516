/*
 * Drives the marketplace entry points of the IDE: it opens the marketplace site in the browser
 * with the user's session token appended, rates assets through the web API, and turns purchase and
 * download URLs into library actions. Initialise picks what to show from the first launch
 * parameter. ShowMarketplace postpones itself until the marketplace server check has answered.
 * URLs given to the static SchemaCallback are only queued; the Tick command later drains the queue
 * into the instance SchemaCallback, which starts a purchase or a download. The purchased-asset
 * library, the workspace tab and the wait state are static, so every module instance shares them.
 */
using System;
using System.IO;
using System.Net;
using SolbeTec.Core.Utils;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.GUI.Gadgets;
using SolbeTec.User;
using Microsoft.Win32;
using SolbeTec.GUI;
using static SolbeTec.IDE;
using SolbeTec.Plugins.MiscPlugins.MarketplacePackage;
using SolbeTec.User.Marketplace;
using SolbeTec.FileAPI;
using CorePlugins.Attributes;
using System.Collections.Concurrent;
using SolbeTec.KeyboardShortcuts;

namespace SolbeTec.Plugins.MiscPlugins.Marketplace
{
    [global::CorePlugins.Attributes.Module("Marketplace", "Handle marketplace interface")]
    internal class MarketplaceModule : IProvideIDE, IDisposable, IShortcutContext
    {
        /// <summary>
        /// Macro string, expanded with MacroExpansion.Expand each time it is used.
        /// </summary>
        private string MarketplaceURL = "${marketplaceURI}";
        /// <summary>
        /// Ends with a slash, so RateAsset appends "review?..." directly after it.
        /// </summary>
        private string Api2URL = "${marketplaceAPIURI}/api/2/";

        /// <summary>
        /// Only queues the URL and does no work itself; Tick does the processing on the IDE tick.
        /// The queue is concurrent, so enqueuing from another thread is allowed. It returns -1, the
        /// same value as InvalidCursorId.
        /// </summary>
        private static int SchemaCallback(string _url)
        {
            ms_schemaCallbacks.Enqueue(_url);
            return -1;
        }

        private static ConcurrentQueue<string> ms_schemaCallbacks = new ConcurrentQueue<string>();

        /// <summary>
        /// True while a server-result wait is registered; ShowMarketplace returns at once while it
        /// is set, so repeated calls do not stack waits or dialogs.
        /// </summary>
        private static bool ms_waitingForServer = false;
        private static MessageDialog ms_waitForServerDialog = null;

        /// <summary>
        /// CanProcessUrl compares against this unexpanded string, case-insensitively.
        /// </summary>
        private const string EditProfileURL = "${accountsURI}/dashboard";
        /// <summary>
        /// Expanded in Initialise for the "purchase_history" parameter.
        /// </summary>
        private const string kPurchaseHistoryURL = "${accountsURI}/dashboard";

        /// <summary>
        /// Static, so only one marketplace tab exists for all instances; the OnDestroyed handler in
        /// CreateWorkspace clears it.
        /// </summary>
        private static TabItem m_workspace = null;
		private bool disposed = false;
        /// <summary>
        /// _progress is a percentage from 0 to 100, as produced by the private DownloadAsset.
        /// </summary>
        public delegate void DownloadStatus(string _packageName, eAssetDownloadStatus _status, int _progress);
        /// <summary>
        /// URL scheme used by the public DownloadAsset to build the URL that SchemaCallback parses.
        /// </summary>
        public const string DownloadSchema = "zeus";

        public ModulePackage Package
        {
            get { return Ide; }
        }
        public ModulePackage Ide;
        private static MarketplaceLibrary ms_purchasedLibrary = null;
        internal static MarketplaceLibrary Library
        {
            get { return ms_purchasedLibrary; }
        }

        private static Grid m_marketplaceGrid = null;
        private const int InvalidCursorId = -1;

        /// <summary>
        /// The first instance creates the shared library. When a library already exists, this
        /// instance is deactivated through the resource editor manager, but the parameter handling
        /// below still runs.
        /// </summary>
        public void Initialise(ModulePackage _ide)
        {
            Ide = _ide;

            if (ms_purchasedLibrary == null)
            {
                ms_purchasedLibrary = new MarketplaceLibrary(_ide, this);
            }
            else
            {
                PluginManager.ResourceEditorManager.DeactivateModule(typeof(MarketplaceModule), this);
            }

            // Only the first parameter is read. "assets" opens the library, "purchase_history"
            // opens the expanded dashboard URL, and any value starting with "http" (any case) is
            // opened as given. Other values do nothing. No parameters opens the default
            // marketplace page.
            if (_ide.Params.Count() > 0)
            {
                string id = _ide.Params.ElementAt(0).ToString();
                if (id == "assets")
                {
                    ms_purchasedLibrary.ShowWindow();
                    Analytics_Send("marketplace_library_open");
                }
                else if (id == "purchase_history")
                {
                    ShowMarketplace(MacroExpansion.Expand(kPurchaseHistoryURL));
                }
                else if (id.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    ShowMarketplace(id);
                }
            } else
            {
                ShowMarketplace();
            }
        }

        /// <summary>
        /// Returns the path with its macro still unexpanded, unlike GetMarketplaceIconCache.
        /// </summary>
        public static string GetMarketplaceFolder()
        {
            return RalvoVel.Combine("${user_directory}", "Marketplace");
        }

        public static string GetMarketplaceIconCache()
        {
            // Expands the macro and creates the directory, waiting for that to finish before the
            // path is returned.
            string cachePath = MacroExpansion.Expand(RalvoVel.Combine("${user_cache_directory}", "Marketplace"));
            FileAPI.FileSystem.CreateDirectory(cachePath).wait();
            return cachePath;
        }

        /// <summary>
        /// Order of checks: a pending wait, offline user, server check not yet done, server
        /// unavailable. Only after all of them pass is the session token added and the browser
        /// opened.
        /// </summary>
        public void ShowMarketplace(string _marketplaceUrl = null)
        {
            if (ms_waitingForServer) return;
            if (IDE.CurrentUser.Offline)
            {
                MessageDialog.ShowWarning("Dialog_Error", "Marketplace_Offline");
                return;
            }

            // The server check has not answered yet. A "not ready" dialog is shown and a
            // continuation is registered; it closes the dialog, clears the wait flag and calls
            // this method again with the same URL, captured in urlBuffer.
            if (!HttpUtil.HasMarketplaceServerResult)
            {
                string urlBuffer = _marketplaceUrl;
                ms_waitForServerDialog = MessageDialog.ShowWarning("Dialog_NotReady", "Marketplace_WaitForServer");

                HttpUtil.WaitForMarketplaceServerResult(() =>
                {
                    if (ms_waitForServerDialog != null)
                    {
                        ms_waitForServerDialog.Destroy();
                        ms_waitForServerDialog = null;
                    }

                    ms_waitingForServer = false;

                    ShowMarketplace(urlBuffer);
                });

                // Set after registering, so calls made before the continuation runs return at the
                // first check.
                ms_waitingForServer = true;
                return;
            } 

            ms_waitingForServer = false;

            //NOTE: ok we have checked, marketplace may be not available for asset or availability
            if (!HttpUtil.IsMarketplaceServerAvailable)
            {
                MessageDialog.ShowWarning("Dialog_Error", "Marketplace_TryAgainLater");
                return;
            }

            // no url passed so default to marketplace
            if (_marketplaceUrl == null)
            {
                // Default page, e.g. the expanded marketplace URL followed by "?s=TOKEN".
                _marketplaceUrl = MacroExpansion.Expand(MarketplaceURL) + "?s=" + IDE.CurrentUser.SessionToken;
            }
            else // A URL already exists so just needs the session token appending but as a query.
            {
                try
                {
                    var uri = new System.Uri(_marketplaceUrl);
                    var query = uri.Query;
                    var ssParam = string.Format("s={0}", IDE.CurrentUser.SessionToken);

                    if (!query.Contains(ssParam))
                    {
                        var queryValue = string.IsNullOrEmpty(query) ? "?" : "&";
                        _marketplaceUrl = string.Format("{0}{1}{2}", _marketplaceUrl, queryValue, ssParam);
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteLine(eLog.Default, "ShowMarketplace:{0}: {1}", _marketplaceUrl, ex.Message);
                }
            }

            // The token is replaced with "***" in the logged copy only; the browser still receives
            // the full URL.
            if( HttpUtil.ms_logging )
            {
                string sessionToken = Convert.ToString(IDE.CurrentUser.SessionToken);
                string loggedUrl = string.IsNullOrEmpty(sessionToken) ? _marketplaceUrl : _marketplaceUrl.Replace(sessionToken, "***");
                Log.WriteLine(eLog.Developer, "sending browser to MarketplaceURL - {0}", loggedUrl);
            }

            OpenBrowser(_marketplaceUrl);
        }

        /// <summary>
        /// Creates the tab at most once. The destroy handler resets m_workspace so a later call can
        /// open it again.
        /// </summary>
        private void CreateWorkspace()
        {
            if(m_workspace!=null)
            {
                return;
            }

            m_workspace = Ide.WindowManager.OpenLocalisedDesktopTab("Marketplace_WindowTitle", false);
            m_workspace.AllowEditTitle = false;
            m_workspace.IgnoreLayoutSerialization = true;
            m_workspace.OnDestroyed.DoEveryTime((GUIBase a) => { m_workspace = null; });
        }

        /// <summary>
        /// Unsubscribes the destroy handler before dropping the grid reference.
        /// </summary>
        private void ShutdownMarketplaceWindow()
        {
            if (m_marketplaceGrid != null)
            {
                m_marketplaceGrid.OnDestroyed.Remove(MarketplaceWindowDestroyed);
                m_marketplaceGrid = null;
            }
        }

        private void MarketplaceWindowDestroyed(GUIBase _g)
        {
            ShutdownMarketplaceWindow();
        }

        public void ShowAssetInWebView(MarketplaceExtension _ext)
        {
            // go to the marketplace page containing the purchased asset
            ShowMarketplace(_ext.AssetPageUrl);
        }

        /// <summary>
        /// Sends a GET request with session, package id and rating to the v2 review endpoint. The
        /// JSON reply is parsed as MarketplaceErrorResponse. Success or failure is reported on the
        /// next WindowManager.OnProcess tick through DoOnce. A status other than "success" passes
        /// the server message to _failure. A null response or any exception gives the localised
        /// "server not responding" text. Both callbacks may be null.
        /// </summary>
        public void RateAsset(MarketplaceExtension _ext, int _rating, Action _success, Action<string> _failure)
        {
            string webRequest = string.Format("{0}review?session={1}&package_id={2}&rating={3}",
                MacroExpansion.Expand(this.Api2URL), IDE.CurrentUser.SessionToken, _ext.PackageName, _rating);
            using (WebClient client = new WebClient())
            {
                client.DownloadStringCompleted += (object _sender, DownloadStringCompletedEventArgs _e) =>
                {
                    try
                    {
                        // Cancellation or a transport error calls _failure directly inside the
                        // completion handler rather than deferring it to OnProcess.
                        if (_e.Cancelled || _e.Error != null)
                        {
                            if (_failure != null)
                            {
                                _failure(Language.GetString("Marketplace_MyLibrary_RequestCancelled"));
                            }
                            return;
                        }

                        MarketplaceErrorResponse response;
                        // The reply string is written into a memory stream and rewound, because
                        // the serializer reads from a stream starting at position zero.
                        using (Stream stream = new MemoryStream())
                        {
                            using (StreamWriter writer = new StreamWriter(stream))
                            {
                                writer.Write(_e.Result);
                                writer.Flush();
                                stream.Seek(0, SeekOrigin.Begin);
                                var serializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(MarketplaceErrorResponse), new System.Runtime.Serialization.Json.DataContractJsonSerializerSettings());
                                response = serializer.ReadObject(stream) as MarketplaceErrorResponse;
                            }
                        }

                        SolbeTec.GUI.WindowManager.OnProcess.DoOnce((TimeSpan _elapsed) =>
                        {
                            if (response == null)
                            {
                                if (_failure != null)
                                {
                                    _failure(Language.GetString("Marketplace_MyLibrary_ServerNotResponding"));
                                }
                                return;
                            }

                            if (response.status != "success")
                            {
                                if (_failure != null)
                                {
                                    _failure(response.message);
                                }
                                return;
                            }

                            if(_success!=null)
                            {
                                _success();
                            }
                        });
                    }
                    catch
                    {
                        SolbeTec.GUI.WindowManager.OnProcess.DoOnce((TimeSpan _elapsed) =>
                        {
                            if (_failure != null)
                            {
                                _failure(Language.GetString("Marketplace_MyLibrary_ServerNotResponding"));
                            }
                        });
                    }
                };
                client.DownloadStringAsync(new Uri(webRequest));
            }
        }

        /// <summary>
        /// Builds "{marketplace}/publishers/{AuthorId}/{PublisherName}" and opens it through
        /// ShowMarketplace, so the session token is added.
        /// </summary>
        public void ShowAuthorInWebView(MarketplaceExtension _ext)
        {
            string url = string.Format("{0}/publishers/{1}/{2}", MacroExpansion.Expand("${marketplaceURI}"), _ext.AuthorId, _ext.PublisherName);
            ShowMarketplace(url);
        }

        public void ShowAssetReviewsInWebView(MarketplaceExtension _ext)
        {
            // open web display to show _ext.RatingUrl
            ShowMarketplace(_ext.RatingUrl);
        }

        public void DownloadAsset(MarketplaceExtension _ext, DownloadStatus _progressCallback = null)
        {
            SchemaCallback(string.Format("{0}://download?package_id={1}&version={2}", DownloadSchema, _ext.PackageName, _ext.Version), _progressCallback, true);
        }

        /// <summary>
        /// True only for an exact, case-insensitive match with EditProfileURL.
        /// </summary>
        private static bool CanProcessUrl(string _url)
        {
            if (_url.ToLower().Equals(EditProfileURL.ToLower()))
            {
                return true;
            }
            return false;
        }

        private static int ProcessUrl(string _url)
        {
            OpenBrowser(_url);

            return InvalidCursorId;
        }

        /// <summary>
        /// With no callback given, the status setter of the library's node for this package is used
        /// instead. If no node is found, progress goes unreported.
        /// </summary>
        private void DownloadAsset(string _packageId, string _version, DownloadStatus _progressCallback = null)
        {
            // if we have not set a progress callback (i.e. not from the library)
            if (_progressCallback == null)
            {
                AssetListNode asset = ms_purchasedLibrary.FindAssetNode(_packageId);
                if (asset != null)
                {
                    _progressCallback = asset.SetDownloadStatus;
                }
            }

            MarketplaceDownload.DownloadAsset(_packageId, _version,
                (MarketplaceDownload.eResult _result, string _msg) =>
                {
                    // Success reports Complete at 100 and tells the library, so it can offer the
                    // import. Cancelled reports Cancelled at 0 and is only logged. Any other
                    // result shows an error box and reports Failed at 0, so the node can be
                    // downloaded again.
                    if (_result == MarketplaceDownload.eResult.Success)
                    {
                        // if we are in the library view enable the asset node that was in progress of downloading
                        var resultMessage = _msg;

                        if (_progressCallback != null)
                        {
                            _progressCallback(_packageId, eAssetDownloadStatus.Complete, 100);
                        }

                        //Notify library we have dnl'd, this means UI can be updated and shown to be imported
                        ms_purchasedLibrary.AssetDownloaded(_packageId, _version, resultMessage);
                    }
                    else if (_result == MarketplaceDownload.eResult.Cancelled)
                    {
                        if (_progressCallback != null)
                        {
                            _progressCallback(_packageId, eAssetDownloadStatus.Cancelled, 0);
                        }
                        Log.WriteLine(eLog.Default, "Download cancelled");
                    }
                    else
                    {
                        var resultMessage = _msg;
                        ShowInfoBox("_Error", resultMessage);

                        // ok, something failed, need to put asset node back into downloadable state
                        if (_progressCallback != null)
                        {
                            _progressCallback(_packageId, eAssetDownloadStatus.Failed, 0);
                        }
                    }
                },
                (float _progress) =>
                {
                    if (_progressCallback != null)
                    {
                        // The progress fraction is scaled and truncated: 0.456 becomes 45.
                        _progressCallback(_packageId, eAssetDownloadStatus.Downloading, (int)(_progress * 100.0f));
                    }
                });
        }

        private int SchemaCallback(string _url, DownloadStatus _progressCallback = null, bool _bLibraryDownload = false)
        {
            bool mainThread = IsMainThread;
            string path = _url.Substring(0, _url.IndexOf('?'));
            Dictionary<string, string> args = EvdaRenHttpUtility.ParseQueryString(_url.Substring(_url.IndexOf('?')).Split('#')[0]);

            var packageId = args["package_id"];

            // m_inProgressPurchases blocks a second purchase of the same package while one is
            // running. The id is removed when the purchase callback fires, whatever the outcome.
            if (path.EndsWith(kPurchaseLink))
            {
                if (!m_inProgressPurchases.Contains(packageId))
                {
                    m_inProgressPurchases.Add(packageId);
                    Log.WriteLine(eLog.Default, "Purchase: {0}", _url);
                    MarketplacePurchase.PurchaseAsset(packageId, (MarketplacePurchaseResponse result, string _errorMsg) =>
                    {
                        m_inProgressPurchases.Remove(packageId);
                        if (result != null)
                        {
                            // After a successful purchase, the library window and the item are
                            // shown only if the extension can be found for the current user.
                            IDE.CurrentUser.FindMarketplaceExtension(packageId, (MarketplaceExtension _ext) =>
                            {
                                if (_ext != null)
                                {
                                    ms_purchasedLibrary.ShowWindow(true);
                                    ms_purchasedLibrary.ShowAssetItem(packageId);
                                }
                            });
                        }
                        else
                        {
                            ShowInfoBox("_Error", _errorMsg);
                        }
                    });
                }
            }
            else if (path.EndsWith(kDownloadLink))
            {
                Log.WriteLine(eLog.Default, "Download: {0}", _url);

                IDE.CurrentUser.FindMarketplaceExtension(packageId, (MarketplaceExtension _ext) =>
                {
                    if (_ext != null)
                    {
                        ms_purchasedLibrary.ShowWindow();
                        ms_purchasedLibrary.ShowAssetItem(packageId);
                        DownloadAsset(_ext.PackageName, _ext.Version, _progressCallback);
                    }
                    else
                    {
                        Log.WriteLine(eLog.Developer, "Marketplace asset to download NOT FOUND: {0}", packageId);
                    }
                });
            }

            // Paths matching neither link are ignored, with the same return value.
            return InvalidCursorId;
        }

        /// <summary>
        /// The caption key is fixed, _localiseCaption becomes the dialog message, and _arguments
        /// are passed through for it.
        /// </summary>
        private static void ShowInfoBox(string _localiseCaption, params string[] _arguments)
        {
            string caption = "ErrorDialog";
            ConfirmDialog.ShowDialog(caption, null, _localiseCaption, "DialogEditor_Error", null, true, -1, _arguments);
        }

        /// <summary>
        /// Registered as a plugin function on the IDE tick. Each tick drains every queued URL, and
        /// passes a null progress callback so downloads fall back to the library node's status
        /// setter.
        /// </summary>
        [PluginFunction("marketplace_module_tick", "ide_tick", "marketplace module tick", "command")]
        public void Tick()
        {
            string url;
            while (ms_schemaCallbacks.TryDequeue(out url))
            {
                SchemaCallback(url, null, false);
            }
        }
        internal const string kPackageExtension = ".yymp";
        private const string kPurchaseLink = "purchase";
        private const string kDownloadLink = "download";

        #region Dispose
        /// <summary>
        /// Per instance, unlike the static state above, so duplicate-purchase blocking applies only
        /// within one module instance.
        /// </summary>
        private HashSet<string> m_inProgressPurchases = new HashSet<string>();

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only records that disposal happened; no resources are released here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if ( !disposed )
            {
                disposed = true;
            }
        }

        ~MarketplaceModule()
        {
            Dispose(false);
        }     
        #endregion // Dispose
    }
}
