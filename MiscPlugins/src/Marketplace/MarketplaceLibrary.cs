/*
 * Keeps the library view of marketplace extensions. It loads and saves a JSON list of
 * MarketplaceAsset records (download state, local file, local version, icon path), and builds a
 * window that lists the user's manifest extensions by category, search and filter, one page at a
 * time, with an overview pane for the selected extension. EnumerateExtensions is the hub: it
 * rebuilds the category tree and per-category lists and creates missing asset records, then
 * selects a category, which runs SetMaxPage and DisplayAssets. DisplayAssets draws a page from
 * pooled AssetListNode gadgets, and selecting a row fills the overview through UpdateOverview.
 * Icons and screenshots are cached as files and downloaded on demand, and page size follows the
 * row height measured after layout.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.FileAPI;
using static SolbeTec.Core.Utils.FuzzySearch;
using static SolbeTec.Plugins.MiscPlugins.Marketplace.MarketplaceModule;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins.MiscPlugins.MarketplacePackage;
using SolbeTec.User;
using ResponsivenessStyle = SolbeTec.Plugins.MiscPlugins.Marketplace.ResponsivenessStyle;

namespace SolbeTec.Plugins.MiscPlugins.Marketplace
{
    /// <summary>
    /// One instance holds both the persisted asset records and the library window. m_assetsWindow
    /// is null until ShowWindow builds the window and again after the window is destroyed. Methods
    /// that look up gadgets rely on the window existing, and EnumerateExtensions returns early when
    /// it does not.
    /// </summary>
    internal class MarketplaceLibrary
    {
        /// <summary>
        /// Internal keys of the two built-in categories in m_categoryToList and m_categoryToGadget;
        /// real categories use their own names as keys.
        /// </summary>
        private const string CATEGORY_ALL = "All";
        private const string CATEGORY_UPDATES = "Update";
        /// <summary>
        /// Localisation key for the "all" category caption; used both for the gadget caption and
        /// for the title label.
        /// </summary>
        private const string CATEGORY_ALL_LOCALISED = "Marketplace_MyLibrary_AllCategory";
        /// <summary>
        /// Localisation key for the update category; it takes one argument, the number of
        /// extensions whose local version differs from the manifest.
        /// </summary>
        private const string CATEGORY_UPDATES_LOCALISED = "Marketplace_MyLibrary_UpdateCategory";
        /// <summary>
        /// File name, inside the marketplace folder, of the JSON list of MarketplaceAsset records
        /// that is read in the constructor and written by ExportAssetsFile.
        /// </summary>
        private const string ASSETS_FILE_NAME = "Assets.json";

        private readonly ModulePackage m_ide;
        private readonly MarketplaceModule m_marketplace;

        /// <summary>
        /// Extensions from the last EnumerateExtensions pass: sorted by name, filtered by
        /// m_filters, and trimmed to locally stored ones when offline. SearchChanged searches this
        /// list.
        /// </summary>
        private List<MarketplaceExtension> m_extensions;
        private TableListBox m_assetsContainer;
        private Grid m_assetsHeaders;
        private MarketplaceResponsiveness m_responsiveness;
        private MarketplaceResponsiveness m_overviewResponsiveness;
        private Grid m_overviewRespGrid;
        /// <summary>
        /// Null when no search is active. When set, it replaces the current category's list for
        /// paging, overview navigation and the overview index.
        /// </summary>
        private List<MarketplaceExtension> m_currentSearchResults;
        /// <summary>
        /// Rows per page. It starts at 10 and is replaced by AdjustAssetList once a row height has
        /// been measured.
        /// </summary>
        private int m_assetsPerPage = 10;
        private Window m_assetsWindow;
        private StackPanel m_categoryList;
        private string m_currentCategory;
        /// <summary>
        /// Zero-based index of the page shown; kept between 0 and m_maxPage - 1 by the paging
        /// handlers.
        /// </summary>
        private int m_currentPage;
        /// <summary>
        /// Number of pages for the active list; 0 when that list is empty.
        /// </summary>
        private int m_maxPage;
        private Button m_refreshButton;
        private Label m_pageLabel;
        /// <summary>
        /// Five star buttons; the button at index i rates i + 1.
        /// </summary>
        private Button[] m_overviewRating;
        private LinkLabel m_assetDeveloper;
        private bool m_bOfflineMode;
        /// <summary>
        /// Bit set of active filters; at most one of the three version bits is set, because
        /// ApplyVersionFilter clears them all first.
        /// </summary>
        private eFilters m_filters = eFilters.None;
        private Label m_offlineLabel;
        private Label m_loadingLabel;
        private Image m_loadingSpinner;

        /// <summary>
        /// -1 marks that no clip size has been recorded yet, so the first AdjustAssetList pass only
        /// records the size.
        /// </summary>
        private float m_prevWidth = -1;
        private float m_prevHeight = -1;
        /// <summary>
        /// Height of one asset row, -1 until a node reports a non-zero height after layout; page
        /// size is derived from it.
        /// </summary>
        private float m_assetHeight = -1f;

        /// <summary>Mapping of category names to a lists of extensions from the manifest.</summary>
        private IDictionary<string, IList<MarketplaceExtension>> m_categoryToList = new Dictionary<string, IList<MarketplaceExtension>>();

        /// <summary>
        /// Every AssetListNode created so far. Nodes are marked Invalidated before a page is drawn
        /// and recycled for other extensions, so the pool grows only to the largest page shown.
        /// </summary>
        private readonly IList<AssetListNode> m_nodePool = new List<AssetListNode>();
        /// <summary>
        /// Persisted records, one per package name; filled by the constructor and by
        /// CreateLocalAsset.
        /// </summary>
        private List<MarketplaceAsset> m_assets = new List<MarketplaceAsset>();

        /// <summary>
        /// Width thresholds, read by index, that decide which cells the asset rows and headers
        /// collapse.
        /// </summary>
        private ResponsivenessStyle m_responsiveStyle = new ResponsivenessStyle("marketplace_responsive_assets");
        private ResponsivenessStyle m_overviewResponsiveStyle = new ResponsivenessStyle("marketplace_responsive_overview");

        /// <summary>
        /// Category key to its gadget; rebuilt on every enumeration and cleared when the window is
        /// destroyed.
        /// </summary>
        private readonly Dictionary<string, ExpandableCategory> m_categoryToGadget = new Dictionary<string, ExpandableCategory>();

        /// <summary>
        /// Loads the records before the constructor returns, because the read is waited on. The
        /// text goes into a MemoryStream since DataContractJsonSerializer reads from a stream. If
        /// the read fails, or the JSON cannot be parsed, m_assets stays the empty list it was
        /// initialised with.
        /// </summary>
        internal MarketplaceLibrary(ModulePackage _ide, MarketplaceModule _marketplace)
        {
            m_ide = _ide;
            m_marketplace = _marketplace;

            FileSystem.ReadText(AssetsListFilename(), (_res, _userData) =>
            {
                MemoryStream stream = new MemoryStream();
                var writer = new StreamWriter(stream);
                writer.Write((string)_res);
                writer.Flush();
                // The writer leaves the stream at its end, so it is rewound or the serializer
                // would read nothing.
                stream.Seek(0, SeekOrigin.Begin);

                try
                {
                    // The list's own type is passed so the JSON is read back as a
                    // List<MarketplaceAsset>.
                    var serial = new DataContractJsonSerializer(m_assets.GetType());
                    m_assets = (List<MarketplaceAsset>)serial.ReadObject(stream);
                }
                catch (SerializationException) { }
            }, (_res, _message, _userData) => { }).wait();
        }

        private static string AssetsListFilename()
        {
            // Combines the marketplace folder with ASSETS_FILE_NAME through RalvoVel.Combine; the
            // same path is used for reading and writing.
            return RalvoVel.Combine(MarketplaceModule.GetMarketplaceFolder(), ASSETS_FILE_NAME);
        }

        #region Marketplace Assets

        /// <summary>
        /// Searches the whole pool, including nodes marked Invalidated and nodes already destroyed,
        /// so callers check Destroyed before using the result.
        /// </summary>
        public AssetListNode FindAssetNode(string _packageId)
        {
            return m_nodePool.FirstOrDefault(_a => _a.Extension.PackageName == _packageId);
        }

        /// <summary>
        /// Records a finished download in the asset record of that package. Unknown packages are
        /// ignored.
        /// </summary>
        internal void AssetDownloaded(string _packageName, string _versionNumber, string _fileName)
        {
            MarketplaceAsset asset = m_assets.FirstOrDefault(_a => _a.PackageName == _packageName);
            if (asset == null)
                return;

            // Only a change of file or version marks the record downloaded, schedules a save and
            // drops the package from the update category. A repeat call with the same values does
            // nothing.
            if (asset.LocalFilename != _fileName || asset.LocalVersion != _versionNumber)
            {
                asset.IsDownloaded = true;
                asset.LocalFilename = _fileName;
                asset.LocalVersion = _versionNumber;
                DirtyAssetsFile();
                RemoveUpdateAvailableAsset(_packageName);
            }
        }

        /// <summary>
        /// True from the moment an export is scheduled until its write succeeds or fails.
        /// </summary>
        private bool m_bExportingAssets = false;

        /// <summary>
        /// Coalesces saves: the first call schedules one ExportAssetsFile after the next input
        /// pass, and further calls do nothing while the flag is set.
        /// </summary>
        public void DirtyAssetsFile()
        {
            if (!m_bExportingAssets)
            {
                m_bExportingAssets = true;
                WindowManager.OnPostInput.DoOnce(ExportAssetsFile);
            }
        }

        /// <summary>
        /// Serialises m_assets to JSON, indents it with JsonHelper.FormatJson and writes it over
        /// the assets file in Create mode.
        /// </summary>
        private void ExportAssetsFile()
        {
            MemoryStream stream = new MemoryStream();
            var serial = new DataContractJsonSerializer(m_assets.GetType());
            serial.WriteObject(stream, m_assets);

            var reader = new StreamReader(stream);
            // WriteObject leaves the position at the end of the stream, so it is rewound before
            // reading the text back.
            stream.Seek(0, SeekOrigin.Begin);
            string streamString = reader.ReadToEnd();
            streamString = JsonHelper.FormatJson(streamString, true);

            FileSystem.WriteText(AssetsListFilename(), streamString, (_u, _us) =>
            {
                // The flag is cleared on success and on failure alike, so a later DirtyAssetsFile
                // schedules a new save either way.
                m_bExportingAssets = false;
            }, (_e, _m, _u) =>
            {
                m_bExportingAssets = false;
            }, eFileMode.Create);
        }

        /// <summary>
        /// Sets or clears one filter bit. For example, with Downloaded set, a second set of
        /// Downloaded leaves m_filters unchanged and no re-enumeration runs.
        /// </summary>
        private void ApplyFilter(eFilters _filter, bool _set)
        {
            var currentFilter = m_filters;

            if (_set)
                m_filters |= _filter;
            else
                m_filters &= ~_filter;

            // The list is rebuilt only when the bit set actually changed.
            if (m_filters != currentFilter)
            {
                EnumerateExtensions();
            }
        }

        /// <summary>
        /// Keeps the three version filters mutually exclusive. All version bits are cleared and
        /// then _filter is set or left cleared. For example, Gms1 active and Gms2 checked gives
        /// only Gms2; Gms2 unchecked gives no version bit at all.
        /// </summary>
        private void ApplyVersionFilter(eFilters _filter, bool _set)
        {
            var currentFilter = m_filters;

            // Clears Gms1, Gms2 and Gms2_3 before the chosen bit is applied.
            m_filters &= ~(eFilters.Gms1 | eFilters.Gms2 | eFilters.Gms2_3);

            if (_set)
                m_filters |= _filter;
            else
                m_filters &= ~_filter;

            if (m_filters != currentFilter)
            {
                EnumerateExtensions();
            }
        }

        /// <summary>
        /// Fills the filters combo box, in flag mode, with one downloaded checkbox and three
        /// version checkboxes, and wires each to the matching filter bit.
        /// </summary>
        private void AddFilterOptions()
        {
            var combo = m_assetsWindow.FindGadget<ComboBox>("combo_filters");
            combo.IsFlagMode = true;
            CheckBox downloadedFilter = new CheckBox();
            downloadedFilter.LocalisedLabel = "MarketplaceFilter_Downloaded";
            downloadedFilter.OnUpdated.DoEveryTime((_value) =>
            {
                ApplyFilter(eFilters.Downloaded, _value);
            });

            CheckBox gms2filter = new CheckBox();
            gms2filter.LocalisedLabel = "MarketplaceFilter_GMS2Only";

            CheckBox gms1filter = new CheckBox();
            gms1filter.LocalisedLabel = "MarketplaceFilter_GMS1Only";

            CheckBox gms23filter = new CheckBox();
            gms23filter.LocalisedLabel = "MarketplaceFilter_GMS2_3Only";

            // Each version checkbox unchecks the other two before applying its own bit, so the
            // boxes shown match the single version bit ApplyVersionFilter keeps.
            gms23filter.OnUpdated.DoEveryTime((_value) =>
            {
                gms1filter.SetChecked(false);
                gms2filter.SetChecked(false);
                ApplyVersionFilter(eFilters.Gms2_3, _value);
            });

            gms1filter.OnUpdated.DoEveryTime((_value) =>
            {
                gms2filter.SetChecked(false);
                gms23filter.SetChecked(false);
                ApplyVersionFilter(eFilters.Gms1, _value);
            });

            gms2filter.OnUpdated.DoEveryTime((_value) =>
            {
                gms1filter.SetChecked(false);
                gms23filter.SetChecked(false);
                ApplyVersionFilter(eFilters.Gms2, _value);
            });

            combo.AddItem(downloadedFilter);
            combo.AddItem(gms23filter);
            combo.AddItem(gms2filter);
            combo.AddItem(gms1filter);
        }

        #endregion

        #region Asset Library Window

        /// <summary>
        /// Extension shown in the overview. It is set by row selection and restored by package name
        /// after a manifest update.
        /// </summary>
        public MarketplaceExtension CurrentExtension { get; private set; }
        /// <summary>
        /// The setter acts only when the value changes. Going offline disables refresh, shows the
        /// offline label, stops the rating buttons from taking mouse input, and hides the loading
        /// spinner and label. Going online re-enables refresh and rating and hides the offline
        /// label, but leaves the loading indicators to OnManifestLoading.
        /// </summary>
        public bool OfflineMode
        {
            get { return m_bOfflineMode; }
            private set
            {
                if (value != m_bOfflineMode)
                {
                    m_bOfflineMode = value;

                    if (m_refreshButton != null)
                        m_refreshButton.RequestDisabled = OfflineMode;

                    if (m_offlineLabel != null)
                        m_offlineLabel.RequestDisabled = !OfflineMode;

                    if (m_overviewRating != null)
                    {
                        foreach (var item in m_overviewRating)
                            item.HandleMouseEvents = !m_bOfflineMode;
                    }

                    if (m_bOfflineMode)
                    {
                        if (m_loadingSpinner != null)
                            m_loadingSpinner.RequestDisabled = true;

                        if (m_loadingLabel != null)
                            m_loadingLabel.RequestDisabled = true;
                    }
                }
            }
        }

        /// <summary>
        /// Opens the library window, or focuses it if it already exists, optionally re-enumerating.
        /// A new window is wired to its gadgets, events and manifest callbacks before the first
        /// EnumerateExtensions fills it.
        /// </summary>
        internal void ShowWindow(bool _bRefreshAssets = false)
        {
            if (m_assetsWindow != null)
            {
                m_ide.WindowManager.SetFocus(m_assetsWindow);

                if (_bRefreshAssets)
                {
                    EnumerateExtensions();
                }
                return;
            }

            // No overview item exists yet in a new window.
            m_overviewAssetIndex = -1;

            var gadgets = m_ide.WindowManager.CreateLayout("marketplace_library_new");
            // The layout's first gadget must be a Window; otherwise nothing is built and
            // m_assetsWindow stays null.
            if (((m_assetsWindow = gadgets[0] as Window)) == null)
                return;

            m_assetsContainer = m_assetsWindow.FindGadget<TableListBox>("assetlist");
            if (m_assetsContainer == null)
            {
                // Without the asset list the window is abandoned, so later calls to ShowWindow try
                // to build it again.
                m_assetsWindow = null;
                return;
            }

            // The backing field is set directly, bypassing the setter. The OfflineMode assignment
            // in EnumerateExtensions then updates the gadgets only if the state turns out to be
            // offline.
            m_bOfflineMode = false;
            m_assetsContainer.HandleMouseEvents = true;
            m_assetsContainer.OnGadgetSelected.DoEveryTime(OnAssetItemSelected);
            m_assetsContainer.OnSelectionCleared.DoEveryTime(() => { SelectAssetItem(null); });

            // Runs after every layout pass to recompute page size and responsiveness; removed
            // again in OnDestroyed.
            WindowManager.OnPostLayout.DoEveryTime(AdjustAssetList);

            m_responsiveness = new MarketplaceResponsiveness(MarketplaceResponsiveness.eArea.AssetList);
            m_overviewResponsiveness = new MarketplaceResponsiveness(MarketplaceResponsiveness.eArea.Overview);
            m_assetsHeaders = m_assetsWindow.FindGadget<Grid>("grid_headers");

            m_categoryList = m_assetsWindow.FindGadget<StackPanel>("category_list");

            m_overviewRespGrid = m_assetsWindow.FindGadget<Grid>("overview_responsive_grid");

            AddFilterOptions();

            // Sets the initial state of the refresh button and loading indicators for a manifest
            // load already in progress when the window opens.
            bool isLoading = IDE.CurrentUser.ManifestLoading;
            m_refreshButton = m_assetsWindow.FindGadget<Button>("button_refresh");
            if (m_refreshButton != null)
            {
                m_refreshButton.OnButtonClick.DoEveryTime(RefreshButtonClick);
                m_refreshButton.Deactivated = isLoading;
            }

            m_offlineLabel = m_assetsWindow.FindGadget<Label>("offline_label");
            if (m_offlineLabel != null)
                m_offlineLabel.RequestDisabled = true;

            m_loadingLabel = m_assetsWindow.FindGadget<Label>("loading_label");
            if (m_loadingLabel != null)
                m_loadingLabel.RequestDisabled = !isLoading;

            m_loadingSpinner = m_assetsWindow.FindGadget<Image>("loading_spinner");
            if (m_loadingSpinner != null)
                m_loadingSpinner.RequestDisabled = !isLoading;

            // These subscriptions, and the layout subscription above, are removed when the window
            // is destroyed, so a closed window receives no manifest events.
            IDE.CurrentUser.OnMarketplaceManifestLoading.DoEveryTime(OnManifestLoading);
            IDE.CurrentUser.OnMarketplaceManifestUpdated.DoEveryTime(OnManifestUpdated);

            TabItem tabItem = m_ide.WindowManager.OpenLocalisedDesktopTab("Marketplace_MyLibrary_Title", false);
            tabItem.IgnoreLayoutSerialization = true;
            tabItem.AllowEditTitle = false;
            m_ide.WindowManager.AddWindowToWorkspace(m_assetsWindow, tabItem);

            // Destroy handler: clears the category gadgets and the window reference, and
            // unsubscribes from the layout and manifest events.
            m_assetsWindow.OnDestroyed.DoOnce(_g =>
            {
                m_categoryToGadget.Clear();
                m_assetsWindow = null;
                WindowManager.OnPostLayout.Remove(AdjustAssetList);
                IDE.CurrentUser.OnMarketplaceManifestLoading.Remove(OnManifestLoading);
                IDE.CurrentUser.OnMarketplaceManifestUpdated.Remove(OnManifestUpdated);
            });

            m_overviewRating = new Button[]
            {
                m_assetsWindow.FindGadget<Button>("Overview_Rating_1"),
                m_assetsWindow.FindGadget<Button>("Overview_Rating_2"),
                m_assetsWindow.FindGadget<Button>("Overview_Rating_3"),
                m_assetsWindow.FindGadget<Button>("Overview_Rating_4"),
                m_assetsWindow.FindGadget<Button>("Overview_Rating_5"),
            };

            for (int i = 0; i < m_overviewRating.Length; i++)
            {
                // Per-iteration copies, so each closure keeps its own star value and index rather
                // than the loop variable's final value.
                int rating = i + 1;
                int index = i;
                m_overviewRating[i].OnButtonClick.DoEveryTime(() =>
                {
                    RateAsset(rating);
                });

                m_overviewRating[i].OnEnter.DoEveryTime((_x, _y, _b) =>
                {
                    MarketplaceHelper.HoverButton(m_overviewRating, index);
                });

                m_overviewRating[i].OnLeave.DoEveryTime((_x, _y, _b) =>
                {
                    // On leave, the stars go back to the current extension's own rating, or to
                    // zero when nothing is selected.
                    if (CurrentExtension != null)
                        MarketplaceHelper.SetRatingStars(m_overviewRating, CurrentExtension.MyRating);
                    else
                        MarketplaceHelper.SetRatingStars(m_overviewRating, 0.0f);
                });
            }

            m_assetDeveloper = m_assetsWindow.FindGadget<LinkLabel>("overview_author");
            if (m_assetDeveloper != null)
                m_assetDeveloper.OnClick = VisitAuthorPage;

            // The gadget named "page_left" is bound to the previous-page handler and "page_right"
            // to the next-page handler.
            Button nextButton = m_assetsWindow.FindGadget<Button>("page_left");
            Button prevButton = m_assetsWindow.FindGadget<Button>("page_right");

            ButtonClick OnPagePrevious = () =>
            {
                // The page is clamped at 0 and the list is redrawn even when it did not move.
                if (m_currentPage > 0)
                    m_currentPage--;

                DisplayAssets();
            };

            ButtonClick OnPageNext = () =>
            {
                // Clamped at m_maxPage - 1. With 0 pages nothing advances.
                if (m_currentPage < m_maxPage - 1)
                    m_currentPage++;

                DisplayAssets();
            };

            if (nextButton != null)
                nextButton.OnButtonClick.DoEveryTime(OnPagePrevious);

            if (prevButton != null)
                prevButton.OnButtonClick.DoEveryTime(OnPageNext);

            Button overviewNextButton = m_assetsWindow.FindGadget<Button>("overview_next_asset");
            Button overviewPrevButton = m_assetsWindow.FindGadget<Button>("overview_prev_asset");

            if (overviewNextButton != null)
                overviewNextButton.OnButtonClick.DoEveryTime(() =>
                {
                    // GoToAsset wraps past either end, so these buttons cycle through the active
                    // list.
                    GoToAsset(m_overviewAssetIndex + 1);
                });

            if (overviewPrevButton != null)
                overviewPrevButton.OnButtonClick.DoEveryTime(() =>
                {
                    GoToAsset(m_overviewAssetIndex - 1);
                });

            TextBox searchBox = m_assetsWindow.FindGadget<TextBox>("search_box");
            // The delayed text event runs SearchChanged after typing pauses rather than on every
            // keystroke.
            if (searchBox != null)
                searchBox.OnDelayedTextChanged.DoEveryTime(SearchChanged);

            LinkLabel browseStoreLink = m_assetsWindow.FindGadget<LinkLabel>("browse_marketplace_link");
            if (browseStoreLink != null)
                browseStoreLink.OnClick += () => { m_marketplace.ShowMarketplace(); };

            // The overview stays hidden until UpdateOverview has an extension to show.
            var emptyPanel = m_assetsWindow.FindGadget("overview_container");
            if (emptyPanel != null)
                emptyPanel.RequestDisabled = true;

            // First fill of the new window; it selects the "all" category and its first row.
            EnumerateExtensions();
        }

        /// <summary>
        /// Mirrors manifest loading: the spinner and label are shown while loading, and refresh is
        /// deactivated.
        /// </summary>
        private void OnManifestLoading(bool _bLoading)
        {
            if (m_loadingSpinner != null)
                m_loadingSpinner.RequestDisabled = !_bLoading;

            if (m_loadingLabel != null)
                m_loadingLabel.RequestDisabled = !_bLoading;

            if (m_refreshButton != null)
                m_refreshButton.Deactivated = _bLoading;
        }

        /// <summary>
        /// Rebuilds the window after a manifest update, keeping the category, page and selected
        /// extension where possible.
        /// </summary>
        private void OnManifestUpdated(int requestId)
        {
            if (m_assetsWindow != null)
            {
                // Captured first because EnumerateExtensions resets the category and page.
                var category = m_currentCategory;
                var page = m_currentPage;
                var currentExt = CurrentExtension;

                EnumerateExtensions(category, page);

                if (m_extensions != null)
                {
                    // The manifest supplies new extension objects, so the old selection is found
                    // again by package name.
                    if (currentExt != null)
                        CurrentExtension = m_extensions.FirstOrDefault(_ext => _ext.PackageName == currentExt.PackageName);

                    // If the old extension is gone, the first extension becomes current.
                    if (CurrentExtension == null && m_extensions.Any())
                        CurrentExtension = m_extensions.First();
                }

                UpdateOverview();
            }
        }

        /// <summary>
        /// A live list node for the current extension handles the rating itself. Otherwise the
        /// module is called directly, and on success the overview is updated from the new rating.
        /// </summary>
        private void RateAsset(int _rating)
        {
            var assetListNode = FindAssetNode(CurrentExtension.PackageName);
            if (assetListNode != null && !assetListNode.Destroyed)
            {
                assetListNode.RateAsset(_rating);
            }
            else
            {
                m_marketplace.RateAsset(CurrentExtension, _rating,
                    () =>
                    {
                        // The review count grows only on the user's first rating: MyRating 0 rated
                        // 4 adds one review, while 3 changed to 5 adds none.
                        bool firstRating = CurrentExtension.MyRating == 0;
                        CurrentExtension.MyRating = _rating;
                        if (firstRating)
                            CurrentExtension.ReviewCount++;

                        UpdateOverview();
                    },
                    _error =>
                    {
                        // The warning is raised after the next layout pass rather than from inside
                        // the error callback.
                        WindowManager.OnPostLayout.DoOnce(
                            () => MessageDialog.ShowUnlocalisedWarning(Language.GetString("Marketplace_MyLibrary_ErrorTitle"), _error));
                    });
            }
        }

        /// <summary>Navigates the library window to an asset selection in the current page or prearranges a required page change.</summary>
        private void GoToAsset(int _index)
        {
            // Selects the item at _index of the active list (search results, else the current
            // category), changing page when needed. An index equal to Count wraps to 0 and -1
            // wraps to the last item; with 25 items, 25 becomes 0 and -1 becomes 24.
            var exts = (m_currentSearchResults ?? m_categoryToList[m_currentCategory]);
            if (exts == null || !exts.Any())
                return;

            // Ensure index is in bounds.
            if (_index >= exts.Count)
                _index = 0;
            else if (_index == -1) // most likely because by undeflow.
                _index = exts.Count - 1;

            // Starting page, compared below to tell whether the page changed.
            int nextPage = (int)m_currentPage;

            bool bChangePage = false;
            // Steps the page back until it contains _index, wrapping from page 0 to the last page.
            if (_index < m_assetsPerPage * m_currentPage)
            {
                while (_index < m_assetsPerPage * m_currentPage)
                {
                    if (m_currentPage <= 0)
                        m_currentPage = m_maxPage - 1;
                    else
                        m_currentPage--;
                }
            }
            else if (_index >= m_assetsPerPage * (m_currentPage + 1) && _index < m_assetsPerPage * m_maxPage)
            {
                // Steps forward, for an index below the end of the last page, until the page
                // contains it. With 10 per page, page 0 and index 23, the page becomes 1 and then
                // 2.
                while (_index >= m_assetsPerPage * (m_currentPage + 1))
                {
                    if (m_currentPage >= m_maxPage - 1)
                        m_currentPage = 0;
                    else
                        m_currentPage++;
                }
            }

            if (m_currentPage != nextPage)
            {
                bChangePage = true;
                // Keeps the page inside the valid range after the walk.
                if (m_currentPage >= m_maxPage)
                    m_currentPage = m_maxPage - 1;
            }

            if (bChangePage)
            {
                // After the new page is drawn, the list index becomes a row index by finding the
                // row whose node holds the same package. Index 0 needs no lookup, being the first
                // row of page 0.
                DisplayAssets();
                if (_index > 0 && _index < exts.Count)
                {
                    MarketplaceExtension ext = exts[_index];
                    _index = m_assetsContainer.GetRows().FindIndex(_r => ((AssetListNode)_r.GetGadget(0)).Extension.PackageName == ext.PackageName);
                }
            }
            else
            {
                // Same page: the row is the index within the page, so 17 with 10 per page becomes
                // row 7.
                _index = _index % m_assetsPerPage;
            }

            // -1 means the row was not found and nothing is selected.
            if (_index != -1)
                m_assetsContainer.SelectListItem(_index);
        }

        /// <summary>
        /// Fuzzy match of one query against an extension's name, category and publisher, plus
        /// sorting of the scored results.
        /// </summary>
        private struct SearchCriteria
        {
            /// <summary>
            /// Shared settings passed to every StringSimilarity call.
            /// </summary>
            private static readonly SearchSettings SearchSettings = new SearchSettings(true, false, 0, true);

            private readonly string m_query;
            private readonly Search m_sort;

            public SearchCriteria(string _query)
            {
                m_query = _query;
                m_sort = new Search();
            }

            /// <summary>
            /// Returns a result holding the extension with _matches set. A null extension gives
            /// null and no match. A blank query matches everything without scoring.
            /// </summary>
            public AssetSearchResult Matches(MarketplaceExtension _extension, out bool _matches)
            {
                _matches = false;

                if (_extension == null)
                    return null;

                AssetSearchResult result = new AssetSearchResult(_extension, _extension.Name);
                if (string.IsNullOrWhiteSpace(m_query))
                {
                    _matches = true;
                    return result;
                }

                FuzzySearch.Match[] matches;
                // Each field is lowercased to compare against the query, which SearchChanged
                // already lowercased.
                float similarityName = SolbeTec.Core.Utils.FuzzySearch.StringSimilarity(_extension.Name.ToLower(), m_query, SearchSettings, out matches);

                float similarityCat = SolbeTec.Core.Utils.FuzzySearch.StringSimilarity(_extension.Category.ToLower(), m_query, SearchSettings, out matches);
                float similarityAuth = SolbeTec.Core.Utils.FuzzySearch.StringSimilarity(_extension.PublisherName.ToLower(), m_query, SearchSettings, out matches);

                // The name weighs four, the publisher two and the category one. Name 0.5,
                // publisher 0 and category 0.25 give 2.25. Any positive total counts as a match.
                result.SimilarityScore = similarityName * 4 + similarityAuth * 2 + similarityCat;
                _matches = result.SimilarityScore > 0;
                return result;
            }

            /// <summary>
            /// Sorts in place with the Search comparer; an empty list is left as it is.
            /// </summary>
            public void Sort(List<AssetSearchResult> _results)
            {
                if (!_results.Any())
                    return;

                _results.Sort(m_sort);
            }
        }

        /// <summary>
        /// Search result that carries the extension it was scored for, so the sorted results can be
        /// mapped back to extensions.
        /// </summary>
        private class AssetSearchResult : SearchResult
        {
            public AssetSearchResult(MarketplaceExtension _extension, string _text, uint _priority = 0) : base(_text, _priority)
            {
                Extension = _extension;
            }

            public readonly MarketplaceExtension Extension;
        }

        /// <summary>
        /// Applies a search over m_extensions, or ends the search when the text is blank, restoring
        /// the category's paging and title.
        /// </summary>
        private void SearchChanged(string _value)
        {
            m_overviewAssetIndex = -1;

            if (string.IsNullOrWhiteSpace(_value))
            {
                m_currentSearchResults = null;
                m_currentPage = 0;
                SetMaxPage();
                DisplayAssets();
                SetCategoryTitleLabel();
                return;
            }

            IList<MarketplaceExtension> processedResults = new List<MarketplaceExtension>();

            SearchCriteria search = new SearchCriteria(_value.ToLower());
            List<AssetSearchResult> results = new List<AssetSearchResult>();

            // An extension already processed, as judged by List.Contains, is scored only once.
            foreach (MarketplaceExtension _ext in m_extensions)
            {
                if (!processedResults.Contains(_ext))
                {
                    processedResults.Add(_ext);

                    bool matches;
                    AssetSearchResult result = search.Matches(_ext, out matches);
                    if (matches)
                        results.Add(result);
                }
            }

            search.Sort(results);

            // The title shows the search caption with the number of matches.
            var catLabel = m_assetsWindow.FindGadget<Label>("marketplace_category");
            if (catLabel != null)
            {
                catLabel.LocalisationCaption = "Marketplace_MyLibrary_SearchCaption";
                catLabel.LocalisationArguments = new[] { results.Count.ToString() };
            }

            // Same page count as SetMaxPage: 25 results at 10 per page give 3 pages, 20 give 2 and
            // none give 0.
            m_maxPage = results.Count / m_assetsPerPage + 1;
            if (results.Count % m_assetsPerPage == 0)
                m_maxPage--;

            m_currentPage = 0;

            // Only the sorted extensions are kept; the first page of results is then drawn.
            m_currentSearchResults = results.Select(_r => _r.Extension).ToList();
            DisplayAssets();
        }

        #endregion

        #region Asset Library Overview

        /// <summary>
        /// Opens the current extension's author in the module's web view; does nothing without a
        /// selection.
        /// </summary>
        private void VisitAuthorPage()
        {
            if (CurrentExtension == null)
                return;

            m_marketplace.ShowAuthorInWebView(CurrentExtension);
        }

        /// <summary>
        /// Runs after each layout pass. Once a row height is known it fits as many rows as the clip
        /// height allows, and when the clip size changed since the last pass it reapplies
        /// responsiveness.
        /// </summary>
        private void AdjustAssetList()
        {
            float clipWidth = m_assetsContainer.RelativeClipRect.w;
            float clipHeight = m_assetsContainer.RelativeClipRect.h;

            if (m_assetHeight > 0)
            {
                // At least one row per page. Clip height 430 with rows 40 high gives 10, and 30
                // high gives 1.
                int maxEntries = (int)Math.Max(1, clipHeight / m_assetHeight);
                if (maxEntries != m_assetsPerPage)
                {
                    m_assetsPerPage = maxEntries;
                    SetMaxPage();
                    DisplayAssets();

                    // After a page-size change the overview item may sit on another page, so it is
                    // navigated to again.
                    if (m_overviewAssetIndex != -1)
                    {
                        GoToAsset(m_overviewAssetIndex);
                    }
                }
            }

            // The first pass only records the size, since m_prevHeight is still -1.
            if (m_prevHeight != -1)
            {
                if (clipHeight != m_prevHeight || clipWidth != m_prevWidth)
                {
                    DoResponsiveness();
                }
            }

            m_prevHeight = clipHeight;
            m_prevWidth = clipWidth;
        }

        /// <summary>
        /// Applies width-based collapsing to the asset list and then to the overview.
        /// </summary>
        private void DoResponsiveness()
        {
            DoAssetListResponsiveness();
            DoOverviewResponsiveness();
        }

        /// <summary>
        /// Thresholds collapse more cells as the list narrows. With levels 800, 600 and 400, a
        /// width of 500 sets Cell1 and Cell2, and 300 sets Cell1, Cell2 and Cell4. A zero width or
        /// a style without levels leaves everything as it is.
        /// </summary>
        private void DoAssetListResponsiveness()
        {
            var width = m_assetsContainer.RelativeClipRect.w * GUILayout.ScreenToDPIPixelConversion;
            if (width == 0 || m_responsiveStyle.LevelCount == 0)
                return;

            MarketplaceResponsiveness.eListResp responsiveMask = MarketplaceResponsiveness.eListResp.None;
            if (m_responsiveStyle.LevelCount > 0 && width < m_responsiveStyle[0])
            {
                responsiveMask |= MarketplaceResponsiveness.eListResp.Cell1;
                if (m_responsiveStyle.LevelCount > 1 && width < m_responsiveStyle[1])
                {
                    responsiveMask |= MarketplaceResponsiveness.eListResp.Cell2;
                    if (m_responsiveStyle.LevelCount > 2 && width < m_responsiveStyle[2])
                    {
                        responsiveMask |= MarketplaceResponsiveness.eListResp.Cell4;
                    }
                }
            }

            // Applied to every pooled node, invalidated ones included, so recycled nodes already
            // match the current width.
            foreach (var node in m_nodePool)
                node.Responsiveness(responsiveMask);

            m_responsiveness.Do(m_assetsHeaders, responsiveMask);
        }

        private void DoOverviewResponsiveness()
        {
            // The overview uses one threshold: below level 0 it sets Cell1, otherwise None.
            var width = m_overviewRespGrid.RelativeClipRect.w * GUILayout.ScreenToDPIPixelConversion;
            if (width == 0 || m_overviewResponsiveStyle.LevelCount == 0)
                return;

            MarketplaceResponsiveness.eOverviewResp responsiveMask = MarketplaceResponsiveness.eOverviewResp.None;
            if (m_overviewResponsiveStyle.LevelCount > 0 && width < m_overviewResponsiveStyle[0])
            {
                responsiveMask |= MarketplaceResponsiveness.eOverviewResp.Cell1;
            }
            m_overviewResponsiveness.Do(m_overviewRespGrid, responsiveMask);
        }

        /// <summary>
        /// A row's first gadget is its AssetListNode; other gadgets are ignored.
        /// </summary>
        private void OnAssetItemSelected(GUIBase _gadget, int _listIndex)
        {
            TableRow row = _gadget as TableRow;
            if (row != null)
            {
                AssetListNode node = row.GetGadget(0) as AssetListNode;
                if (node != null)
                {
                    SelectAssetItem(node);
                }
            }
        }

        /// <summary>
        /// Clears the highlight and overview button of the previously current node, then makes
        /// _node current and refreshes the overview. A null node, sent when the selection is
        /// cleared, only clears.
        /// </summary>
        private void SelectAssetItem(AssetListNode _node)
        {
            if (CurrentExtension != null)
            {
                var assetListNode = FindAssetNode(CurrentExtension.PackageName);
                if (assetListNode != null && !assetListNode.Destroyed)
                {
                    assetListNode.Highlight = false;
                    assetListNode.OverviewButton = null;
                }
            }

            if (_node == null)
                return;

            CurrentExtension = _node.Extension;

            _node.Selected = true;
            _node.Highlight = true;

            UpdateOverview();
        }

        /// <summary>
        /// Makes the category in the gadget's Tag current and redraws its list, starting at page 0
        /// or at _displayPage when that is positive. A search in progress is dropped.
        /// </summary>
        private void OnAssetCategorySelected(ExpandableCategory _gadgetSelected, int _displayPage = -1)
        {
            m_overviewAssetIndex = -1;
            m_currentSearchResults = null;

            // The previously selected category gadget gets the normal style back.
            if (m_currentCategory != null)
                m_categoryToGadget[m_currentCategory].StyleName = "marketplace_category";

            m_currentCategory = _gadgetSelected.Tag as string;
            if (m_currentCategory == null)
                return;

            // Re-registers the gadget under its key, so the selected style lands on the gadget
            // that was clicked.
            m_categoryToGadget[m_currentCategory] = _gadgetSelected;
            m_categoryToGadget[m_currentCategory].StyleName = "marketplace_category_selected";

            SetCategoryTitleLabel();

            m_currentPage = 0;
            SetMaxPage();
            // The requested page is clamped to the last page: 5 with 3 pages gives 2. Zero or -1
            // keeps page 0.
            if (_displayPage > 0)
            {
                m_currentPage = Math.Min(_displayPage, m_maxPage - 1);
            }

            DisplayAssets();
        }

        /// <summary>
        /// The title shows the localised "all" caption, the update caption with its item count, or
        /// the raw category name.
        /// </summary>
        private void SetCategoryTitleLabel()
        {
            Label categoryLabel = m_assetsWindow.FindGadget<Label>("marketplace_category");
            if (categoryLabel != null)
            {
                if (m_currentCategory == CATEGORY_ALL)
                    categoryLabel.LocalisationCaption = CATEGORY_ALL_LOCALISED;
                else if (m_currentCategory == CATEGORY_UPDATES)
                {
                    categoryLabel.LocalisationCaption = CATEGORY_UPDATES_LOCALISED;

                    var nItems = m_categoryToList[m_currentCategory].Count;
                    categoryLabel.LocalisationArguments = new[] { nItems.ToString() };
                }
                else
                    categoryLabel.Caption = m_currentCategory;
            }
        }

        /// <summary>
        /// Pages for the active list: count / perPage + 1, minus one when it divides evenly. 25
        /// items at 10 per page give 3 pages, 20 give 2 and 0 give 0.
        /// </summary>
        private void SetMaxPage()
        {
            if (m_currentSearchResults == null)
            {
                var cat = m_categoryToList[m_currentCategory];
                var count = cat.Count;
                m_maxPage = count / m_assetsPerPage + 1;
                if (count % m_assetsPerPage == 0)
                    m_maxPage--;
            }
            else
            {
                var res = m_currentSearchResults;
                m_maxPage = res.Count / m_assetsPerPage + 1;
                if (res.Count % m_assetsPerPage == 0)
                    m_maxPage--;
            }
        }

        /// <summary>
        /// Draws the stars for the current extension's own rating.
        /// </summary>
        public void UpdateOverviewRating()
        {
            MarketplaceHelper.SetRatingStars(m_overviewRating, CurrentExtension.MyRating);
        }

        /// <summary>
        /// Uses the node last loaded by UpdateOverview; nothing changes when it has no icon.
        /// </summary>
        public void UpdateOverviewIcon()
        {
            if (!m_currentItem.HasIcon)
                return;

            var overviewImage = m_assetsWindow.FindGadget<Image>("overview_icon");
            if (overviewImage == null)
                return;

            overviewImage.ImagePath = m_currentItem.Asset.IconFilename;
        }

        /// <summary>
        /// Fills the overview pane from CurrentExtension. It reuses the extension's list node,
        /// rebinds the action button to it, and sets the text fields and rating. It then resizes
        /// the screenshot strip to one image per screenshot and loads each image from the cache, or
        /// shows a spinner while it downloads.
        /// </summary>
        private void UpdateOverview()
        {
            if (CurrentExtension == null)
                return;

            // Gets the pooled node for the extension, which also receives the overview button
            // below.
            m_currentItem = LoadExtensionGui(CurrentExtension);
            if (m_currentItem == null)
            {
                return;
            }

            IList<MarketplaceExtension> exts = m_currentSearchResults;
            // Position in the active list, used by the next and previous overview buttons; -1 if
            // the extension is not in it.
            m_overviewAssetIndex = (exts ?? m_categoryToList[m_currentCategory]).IndexOf(CurrentExtension);

            var container = m_assetsWindow.FindGadget("overview_container");
            if (container != null)
                container.RequestDisabled = false;

            Label overviewTitle = m_assetsWindow.FindGadget<Label>("overview_title");
            Label overviewDescription = m_assetsWindow.FindGadget<Label>("overview_description");
            Label overviewVersion = m_assetsWindow.FindGadget<Label>("overview_version");
            Label overviewMadeWith = m_assetsWindow.FindGadget<Label>("overview_madewith");

            Button overviewActionButton = m_assetsWindow.FindGadget<Button>("overview_button");
            // Listeners are cleared first so that repeated updates don't stack several handlers on
            // one button.
            overviewActionButton.OnButtonClick.ClearListeners();
            overviewActionButton.OnButtonClick.DoEveryTime(() =>
            {
                var assetListNode = FindAssetNode(CurrentExtension.PackageName);
                if (assetListNode != null && !assetListNode.Destroyed)
                {
                    assetListNode.DoActionButton();
                }
            });

            // Gives the node the overview button, which SelectAssetItem takes away again when the
            // selection moves.
            m_currentItem.OverviewButton = overviewActionButton;

            var overviewScreenshots = m_assetsWindow.FindGadget<StackPanel>("overview_screenshots");

            UpdateOverviewIcon();

            UpdateOverviewRating();

            if (overviewTitle != null)
                overviewTitle.Caption = CurrentExtension.Name;

            if (m_assetDeveloper != null)
                m_assetDeveloper.Caption = CurrentExtension.PublisherName;

            if (overviewDescription != null)
            {
                if (CurrentExtension.Description != null)
                {
                    overviewDescription.RequestDisabled = false;
                    // The description is HTML-decoded, then every tag is removed with a non-greedy
                    // match, so "<b>Hi</b> there" becomes "Hi there".
                    string plainText = Regex.Replace(EvdaRenHttpUtility.HtmlDecode(CurrentExtension.Description), "<.*?>", string.Empty);
                    overviewDescription.Caption = plainText;
                }
                else
                    overviewDescription.RequestDisabled = true;
            }

            if (overviewVersion != null)
                overviewVersion.LocalisationArguments = new[] { CurrentExtension.Version, CurrentExtension.PublishedDate ?? "in the future" };

            if (overviewMadeWith != null)
            {
                if (CurrentExtension.MadeWithVersion != null)
                {
                    overviewMadeWith.RequestDisabled = false;
                    // The made-with caption is built from MadeWithVersion and GameMakerVersion;
                    // the version number is appended unless GameMakerVersion is "zeus".
                    string gmVer =
                        CurrentExtension.MadeWithVersion == "studio" ? "GameMaker: Studio" : "GameMaker";

                    string version = CurrentExtension.GameMakerVersion != "zeus" ? $"{gmVer} {CurrentExtension.GameMakerVersion}" : gmVer;

                    overviewMadeWith.LocalisationArguments = new[] { version + ".", };

                }
                else
                    overviewMadeWith.RequestDisabled = true;
            }

            // Gadgets minus screenshots. With 5 images and 3 screenshots the offset is 2 and the
            // images at indices 1 and 0 are removed; with 2 images and 4 screenshots, 2 images are
            // added.
            int screenshotOffset = overviewScreenshots.StackedGadgets.Count - m_currentItem.Extension.Screenshots.Length;
            if (screenshotOffset > 0)
            {
                // Removes the surplus gadgets from index screenshotOffset - 1 down to 0.
                for (int i = screenshotOffset - 1; i >= 0; i--)
                {
                    var destroy = overviewScreenshots.StackedGadgets[i];
                    overviewScreenshots.RemoveGadget(destroy);
                    destroy.Destroy();
                }
            }
            else if (screenshotOffset < 0)
            {
                // Each new image opens its cached file on double-click and carries a hidden
                // spinner child named "spinner".
                for (int i = screenshotOffset; i < 0; i++)
                {
                    Image currentScreenshot = new Image() { StyleName = "marketplace_overview_screenshot" };
                    overviewScreenshots.AddGadget(currentScreenshot);

                    currentScreenshot.OnMouseLeftDoubleClick.DoEveryTime((_x, _y, _b) =>
                    {
                        if (currentScreenshot.ImagePath == null)
                            return;

                        FileSystem.OpenFile(currentScreenshot.ImagePath);
                    });

                    Image spinner = new Image();
                    spinner.StyleName = "progress_spinner_anim";
                    spinner.LayoutID = new LayoutID("spinner");
                    spinner.RequestDisabled = true;
                    currentScreenshot.AddChildGadget(spinner);
                }
            }

            // After the reconciliation above, there is one image per screenshot, in order.
            var spinners = overviewScreenshots.StackedGadgets.OfType<Image>().ToList();

            for (int i = 0; i < spinners.Count; i++)
            {
                Image gadget = spinners[i];
                int index = i;
                // Clears the previous extension's picture before the cached or pending one is set.
                gadget.ImagePath = null;
                string screenshot = m_currentItem.Extension.Screenshots[i];

                Image spinner = gadget.FindGadget<Image>("spinner");

                // Returns the cached file path, or null while a download is pending;
                // OnScreenshotDownloaded fills the image later.
                var screenshotImage = RetrieveAssetScreenshot(m_currentItem.Asset.PackageName, index, screenshot);
                if (screenshotImage != null)
                {
                    // A GIF goes through GifImagePath and any other file through ImagePath, and
                    // the spinner is hidden.
                    if (screenshotImage.EndsWith(".gif", StringComparison.OrdinalIgnoreCase))
                    {
                        gadget.GifImagePath = screenshotImage;
                    }
                    else
                    {
                        gadget.ImagePath = screenshotImage;
                    }

                    if (spinner != null)
                        spinner.RequestDisabled = true;
                }
                else
                {
                    // With no cached file yet, the spinner shows until the download finishes.
                    if (spinner != null)
                        spinner.RequestDisabled = false;
                }
            }
        }

        /// <summary>
        /// List node of the extension shown in the overview; read by UpdateOverviewIcon and
        /// OnScreenshotDownloaded.
        /// </summary>
        private AssetListNode m_currentItem;

        #endregion

        /// <summary>
        /// Asks for a fresh manifest unless one is already loading; the window updates through
        /// OnManifestUpdated.
        /// </summary>
        private void RefreshButtonClick()
        {
            if (IDE.CurrentUser.ManifestLoading)
                return;

            IDE.CurrentUser.UpdateMarketplaceManifest();
        }

        /// <summary>
        /// Rebuilds the whole window from the manifest. It clears the list and categories, rebuilds
        /// the filtered extension list, the category gadgets and lists, and the update category,
        /// then selects _displayCategory (or the "all" category) at _displayPage.
        /// </summary>
        internal void EnumerateExtensions(string _displayCategory = null, int _displayPage = -1)
        {
            if (m_assetsWindow == null)
                return;

            // Everything built by the previous pass is dropped before rebuilding.
            m_assetsContainer.RemoveAllListItems();
            m_categoryList.RemoveStackedGadgets();
            m_categoryToGadget.Clear();

            m_categoryToList = new Dictionary<string, IList<MarketplaceExtension>>();
            m_extensions = GetFilteredExtensionsList();

            // Offline, only extensions whose record has a local file are kept.
            OfflineMode = IDE.CurrentUser.Offline || !HttpUtil.IsMarketplaceServerAvailable;
            if (OfflineMode )
                m_extensions = m_extensions.Where(_extension =>
                {
                    MarketplaceAsset asset = m_assets.Find(_a => _a.PackageName == _extension.PackageName);
                    return asset != null && !string.IsNullOrEmpty(asset.LocalFilename);
                }).ToList();

            // Create update category.
            m_categoryToList[CATEGORY_UPDATES] = new List<MarketplaceExtension>();
            m_categoryToList[CATEGORY_ALL] = new List<MarketplaceExtension>();

            // The two built-in categories are created first so they head the category list. The
            // update caption starts at "0" and RefreshUpdateAvailableCount later sets the real
            // count.
            CreateCategoryGadget(null, CATEGORY_ALL, Language.GetString(CATEGORY_ALL_LOCALISED));
            CreateCategoryGadget(null, CATEGORY_UPDATES, Language.GetString(CATEGORY_UPDATES_LOCALISED, "0"));

            // Each extension is placed into its categories and into the "all" list, and gets an
            // asset record; a record with an older local version puts it in the update category.
            foreach (MarketplaceExtension _ext in m_extensions)
            {
                CreateCategoryGadget(_ext, null, _ext.Category);
                CreateLocalAsset(_ext);
            }

            RefreshUpdateAvailableCount();

            // _displayCategory must be a key created in this pass, because the gadget indexer
            // below looks it up directly.
            m_currentCategory = CATEGORY_ALL;
            if (!string.IsNullOrEmpty(_displayCategory))
                m_currentCategory = _displayCategory;

            OnAssetCategorySelected(m_categoryToGadget[m_currentCategory], _displayPage);

            // Show/hide empty panel.
            GUIBase empty = m_assetsWindow.FindGadget("empty_panel");
            // The empty panel follows the unfiltered manifest, so a filter that leaves nothing
            // shows an empty list rather than the panel.
            if (m_allExtensions.Count != 0)
            {
                if (empty != null)
                    empty.RequestDisabled = true;

                // The first row is selected only when no page was requested; a restored page keeps
                // its own selection.
                if (_displayPage < 0)
                {
                    m_assetsContainer.SelectListItem(0);
                }
            }
            else
            {
                if (empty != null)
                    empty.RequestDisabled = false;
            }
        }

        /// <summary>
        /// Every manifest extension, unfiltered, as read by the last GetFilteredExtensionsList;
        /// used to decide whether the empty panel shows.
        /// </summary>
        private ICollection<MarketplaceExtension> m_allExtensions;

        /// <summary>
        /// Reads every manifest extension, sorts by name, and applies m_filters. With no filter the
        /// sorted list is returned as it is.
        /// </summary>
        private List<MarketplaceExtension> GetFilteredExtensionsList()
        {
            m_allExtensions = IDE.CurrentUser.GetMarketplaceExtensions().ToList(); 

            var allExts = m_allExtensions.OrderBy(_e => _e.Name);
            if (m_filters == eFilters.None)
            {
                return allExts.ToList();
            }

            List<MarketplaceExtension> filteredExtensions = new List<MarketplaceExtension>(64);
            foreach (var ext in allExts)
            {
                bool use = true;
                
                // Version filters keep extensions whose MadeWithVersion equals the fixed string
                // for that filter; ApplyVersionFilter allows at most one of these bits.
                if (use && (m_filters & eFilters.Gms2) != eFilters.None)
                    use = ext.MadeWithVersion == "zeus";
                
                if (use && (m_filters & eFilters.Gms1) != eFilters.None)
                    use = ext.MadeWithVersion == "studio";

                if ((m_filters & eFilters.Gms2_3) != eFilters.None)
                    use = ext.MadeWithVersion == "2.3";

                // The downloaded filter keeps only packages whose record is marked downloaded.
                if (use && (m_filters & eFilters.Downloaded) != eFilters.None)
                {
                    if (!m_assets.Any(_a => _a.IsDownloaded && _a.PackageName == ext.PackageName))
                        use = false;
                }

                if (use)
                    filteredExtensions.Add(ext);
            }

            return filteredExtensions;
        }

        #region Asset List

        /// <summary> Creates a local <see cref="Asset"/> representation of a <see cref="MarketplaceExtension"/> if one does not exist.</summary>
        /// <param name="_ext"> The remote extension. </param>
        private void CreateLocalAsset(MarketplaceExtension _ext)
        {

            // A package without a record gets a new one, a scheduled save and an icon path in the
            // icon cache. An existing record whose local version differs from the manifest version
            // puts the extension in the update category, e.g. local "1.0" against manifest "1.1".
            MarketplaceAsset asset = m_assets.FirstOrDefault(_a => _a.PackageName.Equals(_ext.PackageName));
            if (asset == null)
            {
                DirtyAssetsFile();

                asset = new MarketplaceAsset(_ext.PackageName, _ext.Version, String.Empty);
                m_assets.Add(asset);
                // The icon path is the package name followed by "_ICON.png", inside the
                // marketplace icon cache.
                asset.IconFilename = RalvoVel.Combine(MarketplaceModule.GetMarketplaceIconCache(), string.Format("{0}_ICON.png", asset.PackageName));
            }
            else
            {
                if (asset.LocalVersion != _ext.Version)
                {
                    AddUpdateAvailableAsset(_ext);
                }
            }
        }

        /// <summary>
        /// Adds to the update list and refreshes its caption count.
        /// </summary>
        private void AddUpdateAvailableAsset(MarketplaceExtension _ext)
        {
            m_categoryToList[CATEGORY_UPDATES].Add(_ext);
            RefreshUpdateAvailableCount();
        }

        /// <summary>
        /// Removes the package from the update list, if present, and refreshes the count.
        /// </summary>
        private void RemoveUpdateAvailableAsset(string _packageId)
        {
            var updates = m_categoryToList[CATEGORY_UPDATES];
            var res = updates?.FirstOrDefault(_ext => _ext.PackageName == _packageId);
            if (res != null)
            {
                updates.Remove(res);
                RefreshUpdateAvailableCount();
            }
        }

        private void RefreshUpdateAvailableCount()
        {
            // Does nothing until the update gadget exists, for example before the window is built.
            if (!m_categoryToGadget.TryGetValue(CATEGORY_UPDATES, out ExpandableCategory updateGadget))
                return;

            updateGadget.Caption = Language.GetString(CATEGORY_UPDATES_LOCALISED, m_categoryToList[CATEGORY_UPDATES].Count.ToString());
        }
        #endregion

        #region Overview

        /// <summary>
        /// Returns the pooled node for an extension. First throws when the package has no record,
        /// so it relies on CreateLocalAsset having run for every enumerated extension. A blank
        /// category is filled in on the extension itself.
        /// </summary>
        private AssetListNode LoadExtensionGui(MarketplaceExtension _extension)
        {
            MarketplaceAsset asset = m_assets.First(_a => _a.PackageName == _extension.PackageName);

            if (string.IsNullOrWhiteSpace(_extension.Category))
                _extension.Category = "No Category Assigned";

            return GetAssetListItem(_extension, asset);
        }

        //---Highlights a specific asset in the library using PackageName---
        internal void ShowAssetItem(string packageId)
        {
            // Selecting the package already shown does nothing.
            if (CurrentExtension?.PackageName == packageId)
            {
                return;
            }

            // The position is taken from the "all" list, which is why any search is ended and the
            // "all" category is selected before navigating.
            m_categoryToList.TryGetValue(CATEGORY_ALL, out var currentExtensions);
            if (currentExtensions == null)
                return;

            int extIndex = -1;
            for (int i = 0; i < currentExtensions.Count; i++)
            {
                if (currentExtensions[i].PackageName == packageId)
                {
                    extIndex = i;
                    break;
                }
            }

            if (extIndex != -1)
            {
                // Ends the search the same way a cleared search box does, restoring the category's
                // paging.
                if (m_currentSearchResults != null)
                    SearchChanged("");

                m_currentSearchResults = null;

                if (m_currentCategory != CATEGORY_ALL)
                    OnAssetCategorySelected(m_categoryToGadget[CATEGORY_ALL]);

                GoToAsset(extIndex);
            }
        }

        /// <summary>
        /// Draws the current page of the active list. Page 2 at 10 per page with 25 items starts at
        /// index 20 and takes 5. A start index past the end, after the list shrank, falls back to
        /// 0.
        /// </summary>
        private void DisplayAssets()
        {
            // The offline state is refreshed on each draw, which also updates the offline gadgets.
            OfflineMode = IDE.CurrentUser.Offline || !HttpUtil.IsMarketplaceServerAvailable;

            IList<MarketplaceExtension> exts = m_currentSearchResults;
            IList<MarketplaceExtension> currentExtensions = (exts ?? m_categoryToList[m_currentCategory]);
            int assetsPerPage = m_assetsPerPage;
            int index = (int)m_currentPage * assetsPerPage;
            if (index > currentExtensions.Count)
                index = 0;
            if (index + assetsPerPage > currentExtensions.Count)
                assetsPerPage = currentExtensions.Count - index;

            DisplayAssets(currentExtensions.Skip(index).Take(assetsPerPage).ToList());
        }

        private int m_overviewAssetIndex = -1;

        /// <summary>
        /// Marks all pooled nodes reusable, then claims one node per extension, builds one
        /// full-width row per node, and reselects the row of CurrentExtension if it is on this
        /// page.
        /// </summary>
        private void DisplayAssets(IReadOnlyCollection<MarketplaceExtension> _assets)
        {
            // Must come before loading the nodes, so that nodes not claimed for this page can be
            // recycled by GetAssetListItem.
            InvalidateAssetNodes();

            var nodes = _assets.Select(LoadExtensionGui).ToList();
            nodes.RemoveAll(_node => _node == null);

            int selectIndex = -1;
            m_assetsContainer.RemoveAllListItems(false);

            for (int i = 0; i < nodes.Count; i++)
            {
                AssetListNode node = nodes[i];
                var row = m_assetsContainer.AddRow(new GUIBase[] { node }, new GridLayout[] { new GridLayout(100, eGridLayoutMode.Percentage, false) });

                AssetListNode asset1 = node;
                // Hovering a row highlights its node.
                row.OnEnter.DoEveryTime((x, y, b) =>
                {
                    asset1.Highlight = true;
                });

                node.Row = row;

                if (CurrentExtension != null && CurrentExtension.PackageName == node.Extension.PackageName)
                {
                    selectIndex = i;
                }
            }

            m_assetsContainer.UpdateRowColouring();

            if (selectIndex != -1)
                m_assetsContainer.SelectListItem(selectIndex);

            // Newly drawn rows get the current width's collapsing.
            DoAssetListResponsiveness();

            m_pageLabel = m_assetsWindow.FindGadget<Label>("label_page");
            if (m_pageLabel == null)
                return;

            // The page label shows one-based page and page count, or "0" of "0" for an empty page.
            m_pageLabel.LocalisationArguments = _assets.Count > 0 ? new[] { (m_currentPage + 1).ToString(), m_maxPage.ToString() } : new[] { "0", "0" };
            m_pageLabel.DirtyLayout();
        }

        /// <summary>
        /// Splits a comma-separated category into subcategories and finds or creates a gadget and
        /// list for each, keyed by _key when given (the built-in categories) or by the subcategory
        /// name. Any extension passed is also added to the "all" list.
        /// </summary>
        private void CreateCategoryGadget(MarketplaceExtension _ext, string _key, string _category)
        {
            string[] subcats = _category.Split(',');

            ExpandableCategory parent = null;

            int depth = 0;
            foreach (var subcat in subcats)
            {
                if (!m_categoryToGadget.TryGetValue(_key ?? subcat, out ExpandableCategory gadget))
                {
                    // New gadget: the caption is indented three spaces per depth and reads "No
                    // Category Assigned" for a blank category, while the Tag holds the key that
                    // OnAssetCategorySelected reads back.
                    gadget = new ExpandableCategory()
                    {
                        StyleName = "marketplace_category",
                        Caption = $"{new string(' ', depth * 3)}{(string.IsNullOrWhiteSpace(_category) ? "No Category Assigned" : subcat)}",
                        Tag = _key ?? subcat
                    };

                    gadget.OnHeaderMouseDown.DoEveryTime((_x, _y, _b) =>
                    {
                        OnAssetCategorySelected(gadget);
                    });

                    // The first new gadget becomes the top-level parent, and later new
                    // subcategories of the same string are added under it. For "A,B" with neither
                    // present, B goes under A with a three-space indent.
                    if (parent != null)
                    {
                        parent.AddChildGadget(gadget);
                    }
                    else
                    {
                        depth++;
                        parent = gadget;
                        m_categoryList.AddChildGadget(gadget);
                    }

                    // Keys are subcategory names, so the same name under different parents
                    // resolves to one gadget and one list.
                    m_categoryToGadget.Add(_key ?? subcat, gadget);

                    // A new category's list starts with this extension; an existing one has the
                    // extension appended below.
                    if (_ext != null)
                    {
                        IList<MarketplaceExtension> currentList = new List<MarketplaceExtension>();
                        currentList.Add(_ext);
                        m_categoryToList[_key ?? subcat] = currentList;
                    }
                }
                else
                {
                    // An existing gadget becomes the parent for the subcategories that follow it.
                    depth++;
                    parent = gadget;

                    if (_ext != null)
                        m_categoryToList[_key ?? subcat].Add(_ext);
                }
            }

            // The "all" list is created here if it is missing, so every placed extension also
            // appears there.
            if (_ext != null)
            {
                // add to all category as well
                IList<MarketplaceExtension> all;
                if (!m_categoryToList.TryGetValue(CATEGORY_ALL, out all))
                {
                    all = new List<MarketplaceExtension>();
                    m_categoryToList[CATEGORY_ALL] = all;
                }
                all.Add(_ext);
            }
        }

        /// <summary>
        /// Marks every live node reusable and drops destroyed nodes from the pool.
        /// </summary>
        private void InvalidateAssetNodes()
        {
            // Iterates a copy because destroyed nodes are removed from the pool during the loop.
            var copy = m_nodePool.ToList();
            foreach (var node in copy)
            {
                if (node.Destroyed)
                {
                    m_nodePool.Remove(node);
                    continue;
                }

                node.Invalidated = true;
            }
        }

        /// <summary>
        /// Returns the node already bound to the package, else recycles an invalidated node by
        /// updating it, else creates and pools a new one. Either way the node is marked valid and
        /// tagged with the extension.
        /// </summary>
        private AssetListNode GetAssetListItem(MarketplaceExtension _ext, MarketplaceAsset _asset)
        {
            var assetNode = FindAssetNode(_ext.PackageName);
            if (assetNode != null)
            {
                assetNode.Invalidated = false;
                return assetNode;
            }

            // Any invalidated node is recycled, not only one from the same package.
            assetNode = m_nodePool.FirstOrDefault(_n => _n.Invalidated);
            if (assetNode == null)
            {
                assetNode = new AssetListNode(m_marketplace, m_ide.WindowManager, _ext, _asset);
                m_nodePool.Add(assetNode);
            }
            else
            {
                assetNode.Update(_ext, _asset);
                assetNode.Invalidated = false;
            }

            assetNode.Tag = _ext;

            // Until a height is known, the first node with a non-zero height after layout sets
            // m_assetHeight, which AdjustAssetList then uses for page size.
            if (m_assetHeight == -1)
                WindowManager.OnPostLayout.DoOnce(() =>
                {
                    if (assetNode.Destroyed || assetNode.MarginRenderRect.h == 0)
                        return;

                    m_assetHeight = assetNode.MarginRenderRect.h;
                });

            return assetNode;
        }

        /// <summary>
        /// Deletes a downloaded file when the record names one and the file exists. On success the
        /// record's file name is cleared; _onComplete runs whether the deletion succeeds or fails.
        /// </summary>
        internal void DeleteAsset(AssetListNode _asset, System.Action _onComplete)
        {
            if (_asset == null)
                return;

            if (string.IsNullOrEmpty(_asset.Asset.LocalFilename))
                return;

            FileSystem.FileExists(_asset.Asset.LocalFilename, (_result, _us) =>
            {
                if ((global::Core.CoreOS.FileAPI.FileError)_result == global::Core.CoreOS.FileAPI.FileError.NoError)
                {
                    // The record is marked not downloaded before the deletion is attempted.
                    _asset.Asset.IsDownloaded = false;
                    FileSystem.DeleteFile(_asset.Asset.LocalFilename, (a, b) =>
                    {
                        _asset.Asset.LocalFilename = string.Empty;
                        if (_onComplete != null)
                            _onComplete();
                    }, (_e, _m, _u) =>
                    {
                        if (_onComplete != null)
                            _onComplete();
                    }, 0);
                }
            });
        }

        #endregion

        #region Icon Cache

        /// <summary>
        /// Calls _onReady and returns false when a non-empty icon file is cached. Otherwise it
        /// queues _onReady for the package and returns true. The first request per package starts
        /// one download, and every queued callback runs when it completes.
        /// </summary>
        internal bool RetrieveAssetIcon(MarketplaceAsset _asset, System.Action _onReady)
        {
            // A record without an icon path gets the same cache path that CreateLocalAsset
            // assigns.
            if (string.IsNullOrEmpty(_asset.IconFilename))
                _asset.IconFilename = RalvoVel.Combine(MarketplaceModule.GetMarketplaceIconCache(), string.Format("{0}_ICON.png", _asset.PackageName));

            long fileSize = -1;
            try
            {

                var finfo = new FileInfo(_asset.IconFilename);
                if (finfo.Exists)
                {
                    fileSize = finfo.Length;
                }
            }
            catch (Exception)
            {
                /* File doesn't exist? */
            }

            // A zero-length file counts as missing, so it is downloaded again.
            if (fileSize > 0)
            {
                _onReady();
                return false;
            }

            List<System.Action> actions = null;
            string packageId = _asset.PackageName;

            // A download already running for this package just gets another callback.
            if (m_iconDownloads.TryGetValue(packageId, out actions))
            {
                actions.Add(_onReady);
            }
            else
            {
                actions = new List<System.Action>() { _onReady };
                m_iconDownloads[packageId] = actions;

                // The download goes through the module's shared Library instance; once it
                // finishes, the callbacks run and the package entry is removed so a later call can
                // start again.
                MarketplaceModule.Library.DownloadAssetIcon(_asset, () =>
                {
                    foreach (var action in actions)
                        action();

                    m_iconDownloads.Remove(packageId);
                });
            }

            return true;
        }

        /// <summary>
        /// Package name to the callbacks waiting for its icon download.
        /// </summary>
        internal Dictionary<string, List<System.Action>> m_iconDownloads = new Dictionary<string, List<System.Action>>();

        /// <summary>
        /// Looks up the package's manifest extension and downloads its icon URL to the record's
        /// icon path. _onComplete is deferred to the next WindowManager.OnProcess tick instead of
        /// running inside the WebClient completion event.
        /// </summary>
        internal void DownloadAssetIcon(MarketplaceAsset _asset, System.Action _onComplete)
        {
            if (_asset == null)
                return;

            IDE.CurrentUser.FindMarketplaceExtension(_asset.PackageName,
                _res =>
                {
                    if (_res != null)
                    {
                        var iconUrl = _res.IconURL;

                        using (WebClient myWebClient = new WebClient())
                        {
                            myWebClient.DownloadFileCompleted += (_sender, _args) =>
                            {
                                WindowManager.OnProcess.DoOnce(_timeleft => { _onComplete(); });
                            };

                            myWebClient.DownloadFileAsync(new Uri(iconUrl), _asset.IconFilename);
                        }
                    }
                });
        }

        #endregion

        #region Screenshots

        /// <summary>
        /// URLs of screenshot downloads in progress, so each URL is requested once at a time.
        /// </summary>
        private HashSet<string> m_screenShotDownloads = new HashSet<string>();

        /// <summary>
        /// Returns the cached path of screenshot _imageNum of a package, or null after starting its
        /// download. The cache name holds the package name and image number, and its extension is
        /// gif when the URL contains ".gif" in any case, else png.
        /// </summary>
        internal string RetrieveAssetScreenshot(string _packageId, int _imageNum, string _url)
        {
            var extensionIdx = _url.IndexOf(".gif", StringComparison.OrdinalIgnoreCase);
            var extension = extensionIdx != -1 ? ".gif" : ".png";
            string cachepath = RalvoVel.Combine(MarketplaceModule.GetMarketplaceIconCache(),
                $"{_packageId}_SCREENSHOT_{_imageNum}.{extension}");

            long fileSize = -1;
            try
            {
                var finfo = new FileInfo(cachepath);

                if (finfo.Exists)
                {
                    fileSize = finfo.Length;
                }
            }
            catch (Exception)
            {
                /* File doesn't exist? */
            }

            // A non-empty cached file is used without downloading.
            if (fileSize > 0)
            {
                return cachepath;
            }

            if (!m_screenShotDownloads.Contains(_url))
            {
                m_screenShotDownloads.Add(_url);

                // On completion the URL is freed and the image is placed into the overview if that
                // package is still shown.
                DownloadAssetScreenshot(_url, cachepath, () =>
                {
                    m_screenShotDownloads.Remove(_url);
                    OnScreenshotDownloaded(_packageId, _imageNum, cachepath);
                });
            }

            return null;
        }

        /// <summary>
        /// Fills the downloaded screenshot into the overview image at _imageNum and hides its
        /// spinner, but only if the same package is still shown, the index is in range and the
        /// image is not destroyed.
        /// </summary>
        private void OnScreenshotDownloaded(string _packageId, int _imageNum, string _cachepath)
        {
            if (m_currentItem != null && m_currentItem.Asset.PackageName == _packageId)
            {
                var overviewScreenshots = m_assetsWindow.FindGadget<StackPanel>("overview_screenshots");
                IList<Image> spinners = overviewScreenshots.StackedGadgets.OfType<Image>().ToList();
                if (_imageNum < spinners.Count)
                {
                    Image image = spinners[_imageNum];
                    if (!image.Destroyed)
                    {
                        if (_cachepath.EndsWith(".gif", StringComparison.OrdinalIgnoreCase))
                        {
                            image.GifImagePath = _cachepath;
                        }
                        else
                        {
                            image.ImagePath = _cachepath;
                        }
                        var spinner = image.FindGadget<Image>("spinner");
                        if (spinner != null)
                            spinner.RequestDisabled = true;
                    }
                }
            }
        }

        /// <summary>
        /// Downloads are skipped while offline. Otherwise _onComplete is deferred to the next
        /// WindowManager.OnProcess tick instead of running inside the WebClient completion event.
        /// </summary>
        private void DownloadAssetScreenshot(string _url, string _path, System.Action _onComplete)
        {
            if (OfflineMode)
                return;

            using (var myWebClient = new WebClient())
            {
                myWebClient.DownloadFileCompleted += (_sender, _args) =>
                {
                    WindowManager.OnProcess.DoOnce(_timeleft => { _onComplete(); });
                };

                myWebClient.DownloadFileAsync(new Uri(_url), _path);
            }
        }
        #endregion
    }
}
