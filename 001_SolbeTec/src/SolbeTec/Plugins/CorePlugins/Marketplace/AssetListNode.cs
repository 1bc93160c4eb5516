/*
 * Builds and drives one row of the marketplace asset list. The constructor loads the
 * "marketplace_library_item" layout, and RefreshGadgets binds its named gadgets, wires handlers,
 * then calls Refresh and UpdateIcon. Refresh derives a state (not downloaded, update available,
 * ready) from the asset's local filename and version. SetButtonState turns that state into button
 * settings, the asset's IsDownloaded flag and the label of an optional overview button, and
 * download callbacks through SetDownloadStatus feed the same path. Rating clicks show the new
 * values at once and roll them back if the marketplace reports an error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Core.CoreOS.FileAPI;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins.CorePlugins.MarketplacePackage;
using SolbeTec.User;
using SolbeTec.User.Marketplace;

namespace SolbeTec.Plugins.CorePlugins.Marketplace
{
    class AssetListNode : GUIBase
    {
        /// <summary>
        /// States the row can show; m_currentState keeps the last one passed to SetButtonState and
        /// selects both the overview button label and what DoActionButton runs.
        /// </summary>
        public enum eAssetState
        {
            Downloading,
            NotDownloaded,
            UpdateAvailable,
            AssetReady,
        }

        public MarketplaceAsset Asset;
        /// <summary>
        /// Five star buttons with index 0 as one star; RefreshGadgets fills them from Rating_1 to
        /// Rating_5 and ClickRateAsset turns index i into rating i + 1.
        /// </summary>
        public Button[] Rating = new Button[5];
        public bool Invalidated { get; set; }
        public LinkLabel Author;
        public Button BtnDownload, BtnImport, BtnUpdate, BtnView, BtnRemove;
        public ProgressBar DownloadProgress;
        public MarketplaceExtension Extension;
        /// <summary>
        /// Frame around the thumbnail whose style Highlight switches between active and inactive.
        /// </summary>
        GUIBase m_iconFrame;
        public Image Icon;
        /// <summary>
        /// Becomes true only when UpdateIcon's callback has assigned an image path; Highlight
        /// restyles Icon only while it is true, and Update clears it before reloading.
        /// </summary>
        public bool HasIcon;
        /// <summary>
        /// Button kept outside this row; assigning one relabels it at once for the current state,
        /// and SetButtonState keeps it in step afterwards.
        /// </summary>
        public Button OverviewButton
        {
            get => m_overviewButton;
            set
            {
                m_overviewButton = value;
                UpdateOverviewButton();
            }
        }

        readonly MarketplaceLibrary m_library;
        readonly MarketplaceModule m_marketplace;
        public Label Title;
        bool m_highlight;
        Button m_overviewButton;

        [CSS("base_link_style", "the base style used for links.")]
        public string BaseLinkStyle { get; set; }

        /// <summary>
        /// Setting the current value again does nothing. Turning it on restyles icon, frame and
        /// each LinkLabel with the "_asset_highlight" suffix, and for an unselected row watches
        /// Row's mouse moves so leaving the row clears it; turning it off restores the base styles.
        /// </summary>
        public bool Highlight
        {
            get => m_highlight;
            set
            {
                if (value == m_highlight)
                    return;

                m_highlight = value;

                // Collects the LinkLabel gadgets under this node so their link style can follow
                // the highlight.
                List<GUIBase> links = new();
                FindGadgets(typeof(LinkLabel), links, true, false, true);

                if (value)
                {
                    if (HasIcon)
                        Icon.StyleName = "marketplace_image_selected";
                    m_iconFrame.StyleName = "marketplace_icon_frame_active";

                    foreach (LinkLabel link in links.OfType<LinkLabel>())
                        link.LinkStyle = BaseLinkStyle + "_asset_highlight";

                    // Row must already be assigned here, since it is dereferenced whenever an
                    // unselected row is highlighted; removing before adding keeps a single
                    // subscription across repeated highlights.
                    if (!Selected)
                    {
                        Row.OnMouseMove -= TrackMouseHighlight;
                        Row.OnMouseMove += TrackMouseHighlight;
                    }
                }
                else
                {
                    if (HasIcon)
                        Icon.StyleName = "marketplace_image";
                    m_iconFrame.StyleName = "marketplace_icon_frame_inactive";

                    foreach (LinkLabel link in links.OfType<LinkLabel>())
                        link.LinkStyle = BaseLinkStyle;

                    // Un-highlighting also clears Selected, so a row stays selected only while it
                    // is highlighted.
                    Selected = false;
                }

                RequireRender = true;
            }
        }
        public bool Selected { get; set; }
        public GUIBase Row { get; set; }
        public bool UpdateAvailable { get; private set; }
        /// <summary>
        /// Applies the asset-list responsive layout rules to this row's grid when Responsiveness is
        /// called.
        /// </summary>
        private MarketplaceResponsiveness m_responsiveness = new MarketplaceResponsiveness( MarketplaceResponsiveness.eArea.AssetList );

        /// <summary>
        /// Mouse handling is switched off for the node itself, each layout grid and each grid cell;
        /// the buttons, links and images inside keep their own settings.
        /// </summary>
        public AssetListNode( MarketplaceModule _mplace, IWindowInterface _windowMan, MarketplaceExtension _ext, MarketplaceAsset _asset)
        {
            HandleMouseEvents = false;
            m_marketplace = _mplace;
            m_library = MarketplaceModule.Library;
            Extension = _ext;
            Asset = _asset;

            StyleName = "gadget_asset_item";
            IList<IGadget>? layout = _windowMan.CreateLayout("marketplace_library_item");
            // Without a layout the constructor logs, breaks into the debugger and returns before
            // RefreshGadgets, so the gadget fields stay unset.
            if (layout == null)
            {
                Log.WriteLine( eLog.Critical, "Asset list node has no layout!" );
                YYDebug.BreakDebugger();
                return;
            }
            foreach (Grid grid in layout.OfType<Grid>())
            {
                grid.HandleMouseEvents = false;
                foreach (GUIBase cell in grid.GridCells)
                    cell.HandleMouseEvents = false;
                AddChildGadget(grid);
            }

            // true wires event handlers; Update passes false because the handlers are methods of
            // this node or lambdas that read Extension when they run, so they stay valid after the
            // asset changes.
            RefreshGadgets(true);
        }

        /// <summary>
        /// Runs on Row's mouse moves and ignores the event coordinates in favour of the window
        /// manager's current position; once the mouse is outside Row it unsubscribes itself and
        /// clears the highlight unless the row is selected.
        /// </summary>
        void TrackMouseHighlight(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            if (!WindowManager.MouseIsOverGadget(Row, WindowManager.MouseX, WindowManager.MouseY))
            {
                Row.OnMouseMove -= TrackMouseHighlight;
                if (!Selected)
                    Highlight = false;
            }
        }

        public void Update( MarketplaceExtension _ext, MarketplaceAsset _asset)
        {
            // Nothing is rebuilt only when both the asset and the extension are unchanged.
            if (Asset == _asset && Extension == _ext)
                return;

            // Clears highlight styling and Selected before the row shows a different asset.
            Highlight = false;
            Extension = _ext;
            Asset = _asset;
            // Cleared so Highlight will not restyle the old thumbnail until UpdateIcon's callback
            // has set the new image.
            HasIcon = false;
            RefreshGadgets(false);
        }

        /// <summary>
        /// Works on the first child, which the constructor adds as the layout's first grid; with no
        /// children, or a first child that is not a Grid, it does nothing.
        /// </summary>
        public void Responsiveness( MarketplaceResponsiveness.eListResp _areas )
        {
            if (ChildGadgets == null)
                return;

            if (!(ChildGadgets[0] is Grid grid))
                return;

            m_responsiveness.Do( grid, _areas );
        }

        /// <summary>
        /// Gadgets fetched with ! are used without null checks, so the layout must contain them, as
        /// well as Rating_1 to Rating_5; the review link, rating label, rating stars, trash bin and
        /// progress bar are optional and checked before use.
        /// </summary>
        void RefreshGadgets(bool _events)
        {
            Icon = FindGadget<Image>( "image_thumbnail" )!;
            m_iconFrame = FindGadget( "marketplace_icon_frame" )!;
            Title = FindGadget<Label>( "label_title" )!;
            Author = FindGadget<LinkLabel>( "label_author" )!;
            BtnUpdate = FindGadget<Button>( "button_update" )!;
            // Update starts hidden and Download and Import start deactivated; Refresh, through
            // SetButtonState, re-enables whichever ones the asset's state allows.
            BtnUpdate.RequestDisabled = true;
            BtnDownload = FindGadget<Button>( "button_download" )!;
            BtnDownload.Deactivated = true;
            BtnImport = FindGadget<Button>( "button_import" )!;
            BtnImport.Deactivated = true;
            BtnView = FindGadget<Button>( "button_view" )!;
            BtnRemove = FindGadget<Button>("button_trashbin")!;

            LinkLabel reviewLink = FindGadget<LinkLabel>( "label_reviews" );

            // In offline mode each web-backed control (author link, review link, rating label,
            // stars, star buttons) ignores the mouse and View is deactivated.
            Author.HandleMouseEvents = !m_library.OfflineMode;
            BtnView.Deactivated = m_library.OfflineMode;
            if (reviewLink != null)
            {
                reviewLink.HandleMouseEvents = !m_library.OfflineMode;
                // The review count is formatted with the invariant culture, so 12 always becomes
                // the argument "12" whatever the user's locale.
                reviewLink.LocalisationArguments = new[] { Extension.ReviewCount.ToString( CultureInfo.InvariantCulture ) };
                // The lambda reads the Extension field at click time, so it follows any later
                // Update.
                reviewLink.OnClick = () => m_marketplace.ShowAssetReviewsInWebView( Extension );
            }

            LinkLabel ratingsLink = FindGadget<LinkLabel>( "label_rating_all" );
            if (ratingsLink != null)
            {
                ratingsLink.HandleMouseEvents = !m_library.OfflineMode;
                ratingsLink.OnClick = () => m_marketplace.ShowAssetReviewsInWebView( Extension );
            }
            Image ratingsStars = FindGadget<Image>( "image_rating_all" );
            if (ratingsStars != null)
            {
                ratingsStars.HandleMouseEvents = !m_library.OfflineMode;
                if (_events)
                {
                    ratingsStars.OnMouseUp -= ShowAssetReviews;
                    ratingsStars.OnMouseUp += ShowAssetReviews;
                }
            }

            if (BtnRemove != null)
            {
                BtnRemove.RequestDisabled = true;
                if (_events)
                {
                    BtnRemove.OnButtonClick -= ClickRemove;
                    BtnRemove.OnButtonClick += ClickRemove;
                }
            }

            DownloadProgress = FindGadget<ProgressBar>("progress_bar");
            if (DownloadProgress != null)
                DownloadProgress.RequestDisabled = true;

            Title.Caption = Extension.Name;
            Author.Caption = Extension.PublisherName;

            if (_events)
            {
                BtnDownload.OnButtonClick -= DoDownload;
                BtnDownload.OnButtonClick += DoDownload;

                BtnImport.OnButtonClick -= DoImport;
                BtnImport.OnButtonClick += DoImport;

                BtnView.OnButtonClick -= ViewAsset;
                BtnView.OnButtonClick += ViewAsset;

                // The Update button runs the same DoDownload handler as the Download button.
                BtnUpdate.OnButtonClick -= DoDownload;
                BtnUpdate.OnButtonClick += DoDownload;
            }

            Author.OnClick = () => m_marketplace.ShowAuthorInWebView( Extension );
            Rating[0] = FindGadget<Button>( "Rating_1" );
            Rating[1] = FindGadget<Button>( "Rating_2" );
            Rating[2] = FindGadget<Button>( "Rating_3" );
            Rating[3] = FindGadget<Button>( "Rating_4" );
            Rating[4] = FindGadget<Button>( "Rating_5" );

            foreach (Button t in Rating)
                t.HandleMouseEvents = !m_library.OfflineMode;

            if (_events)
            {
                foreach (Button t in Rating)
                {
                    t.OnButtonClick -= ClickRateAsset;
                    t.OnButtonClick += ClickRateAsset;
                    t.OnEnter -= HoverRating;
                    t.OnEnter += HoverRating;
                    t.OnLeave -= MouseLeaveRating;
                    t.OnLeave += MouseLeaveRating;
                }
            }

            // Refresh sets the buttons from the current download state, and UpdateIcon starts
            // fetching the thumbnail.
            Refresh();
            UpdateIcon();
        }


        void ShowAssetReviews(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            m_marketplace.ShowAssetReviewsInWebView( Extension );
        }

        void DoImport()
        {
            MarketplaceHelper.DoImport( Extension, Asset );
        }

        /// <summary>
        /// SetDownloadStatus is handed over as the progress callback, so download progress comes
        /// back into this row's button state.
        /// </summary>
        void DoDownload()
        {
            MarketplaceHelper.DoDownload( m_marketplace, Extension, Asset, SetDownloadStatus );
        }

        /// <summary>
        /// Restores the stars to the user's saved rating after a hover preview.
        /// </summary>
        void MouseLeaveRating(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            MarketplaceHelper.SetRatingStars( Rating, Extension.MyRating );
        }

        /// <summary>
        /// Finds which of the five star buttons has the mouse over it and previews that many stars.
        /// </summary>
        void HoverRating(float _mousex, float _mousey, eMouseButtons _buttons)
        {
            for (int i = 0; i < Rating.Length; i++)
            {
                if (Rating[i].IsMouseOver)
                    MarketplaceHelper.HoverButton( Rating, i );
            }
        }

        /// <summary>
        /// The click handler gets no sender, so the pressed star is found by scanning; Rating[2]
        /// pressed sends a rating of 3.
        /// </summary>
        void ClickRateAsset()
        {
            for (int i = 0; i < Rating.Length; i++)
            {
                if (Rating[i].Pressed)
                    RateAsset( i + 1 );
            }
        }

        void ViewAsset()
        {
            m_marketplace.ShowAssetInWebView( Extension );
        }

        eAssetState m_currentState;

        /// <summary>
        /// Each call first hides the progress bar and hides but reactivates Remove, then each case
        /// enables what its state needs. Buttons a case does not touch keep their previous setting;
        /// for example, AssetReady leaves Download and Update as they were.
        /// </summary>
        void SetButtonState( eAssetState _state )
        {
            m_currentState = _state;

            if (DownloadProgress != null)
                DownloadProgress.RequestDisabled = true;

            if (BtnRemove != null)
            {
                BtnRemove.RequestDisabled = true;
                BtnRemove.Deactivated = false;
            }

            switch (_state)
            {
                case eAssetState.NotDownloaded:
                    BtnDownload.Deactivated = false;
                    BtnImport.Deactivated = true;
                    BtnUpdate.RequestDisabled = true;
                    // Asset.IsDownloaded is a serialized field of the asset record and is kept in
                    // step with the state shown here.
                    Asset.IsDownloaded = false;
                    break;
                case eAssetState.UpdateAvailable:
                    BtnDownload.Deactivated = false;
                    BtnUpdate.RequestDisabled = false;
                    // Update reacts to the mouse only when the library is online.
                    BtnUpdate.HandleMouseEvents = !m_library.OfflineMode;
                    Asset.IsDownloaded = true;

                    BtnImport.Deactivated = false;

                    if (BtnRemove != null)
                        BtnRemove.RequestDisabled = false;
                    break;
                case eAssetState.AssetReady:
                    BtnImport.Deactivated = false;
                    Asset.IsDownloaded = true;

                    if (BtnRemove != null)
                        BtnRemove.RequestDisabled = false;
                    break;
                case eAssetState.Downloading:
                    if (DownloadProgress != null)
                        DownloadProgress.RequestDisabled = false;
                    BtnDownload.Deactivated = true;
                    BtnImport.Deactivated = true;
                    BtnUpdate.RequestDisabled = true;
                    Asset.IsDownloaded = false;
                    break;
            }

            // Applied after the switch so offline mode overrides every state's Download setting.
            if (m_library.OfflineMode)
                BtnDownload.Deactivated = true;

            UpdateOverviewButton();
        }

        /// <summary>
        /// Also called from the OverviewButton setter, so a newly attached button at once gets the
        /// label for m_currentState; during a download it is deactivated rather than relabelled.
        /// </summary>
        void UpdateOverviewButton()
        {
            if (OverviewButton == null)
                return;

            OverviewButton.Deactivated = false;
            switch (m_currentState)
            {
                case eAssetState.NotDownloaded:
                    OverviewButton.LocalisedLabel = "Marketplace_MyLibrary_Download";
                    break;
                case eAssetState.UpdateAvailable:
                    OverviewButton.LocalisedLabel = "Marketplace_MyLibrary_Update";
                    break;
                case eAssetState.AssetReady:
                    OverviewButton.LocalisedLabel = "Marketplace_MyLibrary_Import";
                    break;
                case eAssetState.Downloading:
                    OverviewButton.Deactivated = true;
                    break;
            }
        }


        /// <summary>
        /// Remove stays deactivated until the library's delete callback runs; that callback marks
        /// the row not downloaded, flags the assets file as changed and, when offline, enumerates
        /// the extensions again.
        /// </summary>
        void DoDelete()
        {
            if (BtnRemove != null)
                BtnRemove.Deactivated = true;

            m_library.DeleteAsset( this, () =>
            {
                SetButtonState(eAssetState.NotDownloaded);
                m_library.DirtyAssetsFile();

                if (m_library.OfflineMode)
                    m_library.EnumerateExtensions( null );
            } );
        }

        /// <summary>
        /// Offline deletion asks for confirmation first; online deletion starts immediately.
        /// </summary>
        void ClickRemove()
        {
            if (m_library.OfflineMode)
            {
                string linkString = "cloud.Marketplace.Confirm Dialogs.OfflineDeleteConfirm";
                ConfirmDialog dialog = ConfirmDialog.ShowDialog( "OKCancelDialog", _result =>
                {
                    // The Destroyed check skips deletion if the row was removed while the dialog
                    // was open.
                    if (_result == ConfirmDialog.eResult.OK &&
                        !Destroyed)
                    {
                        DoDelete();
                    }
                }, "Marketplace_MyLibrary_OfflineDelete", "Marketplace_MyLibrary_DeleteContentTitle", linkString, true, -1, new[] { Extension.Name } );

                // The dialog is closed as soon as it loses focus.
                if (dialog != null)
                    dialog.OnFocus += _bFocus =>
                                      {
                                          if (!_bFocus)
                                              dialog.Close();
                                      };
            }
            else
            {
                DoDelete();
            }

        }

        /// <summary>
        /// Shows the new rating before the server answers. A first rating (MyRating of 0) adds one
        /// review, so 12 reviews become 13, while re-rating keeps the count; on error the old
        /// rating and count are restored.
        /// </summary>
        public void RateAsset( int _rating )
        {
            float myOldUserRating = Extension.MyRating;
            float myOldReviewCount = Extension.ReviewCount;

            ReflectRating( _rating, myOldUserRating == 0.0f ? myOldReviewCount + 1.0f : myOldReviewCount );

            m_marketplace.RateAsset( Extension, _rating, null, _error =>
                                                               {
                                                                   // Rollback and warning are deferred to the window
                                                                   // manager's post-layout event instead of running
                                                                   // inside the error callback, and the handler then
                                                                   // calls RemoveThis.
                                                                   WindowManager.OnPostLayout += () =>
                                                                                                 {
                                                                                                     ReflectRating( myOldUserRating, myOldReviewCount );

                                                                                                     MessageDialog.ShowUnlocalisedWarning(
                                                                                                         Language.GetString( "Marketplace_MyLibrary_ErrorTitle" ),
                                                                                                         _error );

                                                                                                     WindowManager.OnPostLayout.RemoveThis();
                                                                                                 };
                                                               } );
        }

        /// <summary>
        /// Writes the rating and count into Extension, updates the review label's argument and
        /// redraws the stars; when this extension is the one shown in the library overview, the
        /// overview rating is updated too.
        /// </summary>
        void ReflectRating( float _rating, float _reviewCount )
        {
            Extension.ReviewCount = _reviewCount;
            Label ratingsLabel = FindGadget<Label>("label_reviews");
            if (ratingsLabel != null)
                ratingsLabel.LocalisationArguments = new[] { _reviewCount.ToString( CultureInfo.InvariantCulture ) };

            Extension.MyRating = _rating;
            Refresh();

            if (m_library != null && Extension.PackageName == m_library.CurrentExtension.PackageName)
                m_library.UpdateOverviewRating();
        }

        /// <summary>
        /// Ignored once the row is destroyed or when the status belongs to another package.
        /// Progress is scaled by 0.01, so 45 shows as 0.45 on the bar.
        /// </summary>
        public void SetDownloadStatus( string _packageName, eAssetDownloadStatus _status, int _progress )
        {
            if (Destroyed)
                return;

            if (_packageName != Extension.PackageName)
                return;

            switch (_status)
            {
                // Cancelled and failed downloads both return the row to the not-downloaded
                // buttons.
                case eAssetDownloadStatus.Cancelled:
                case eAssetDownloadStatus.Failed:
                    SetButtonState( eAssetState.NotDownloaded );
                    break;

                case eAssetDownloadStatus.Downloading:
                    SetButtonState( eAssetState.Downloading );
                    if (DownloadProgress != null)
                        DownloadProgress.ProgressValue = _progress * 0.01f;
                    break;

                case eAssetDownloadStatus.Complete:
                    SetButtonState( eAssetState.AssetReady );
                    break;
            }
        }


        /// <summary>
        /// Returns at once while the extension is verifying or its package is downloading, so
        /// download-state buttons are not overwritten in the meantime.
        /// </summary>
        internal void Refresh()
        {
            if (Extension.State == "verifying")
                return;

            if (MarketplaceDownload.IsAssetDownloading( Extension.PackageName ))
                return;

            MarketplaceHelper.SetRatingStars( Rating, Extension.MyRating );

            // Downloaded means a local filename is recorded. Any difference in version strings
            // counts as an update, whichever version is higher, so local "1.2" against store "1.1"
            // still shows Update.
            bool isDownloaded = !string.IsNullOrEmpty( Asset.LocalFilename );
            bool hasUpdateAvailable = isDownloaded && Extension.Version != Asset.LocalVersion;
            UpdateAvailable = false;

            if (!isDownloaded)
            {
                SetButtonState( eAssetState.NotDownloaded );
            }
            else
            {
                if (hasUpdateAvailable)
                {
                    UpdateAvailable = true;
                    SetButtonState( eAssetState.UpdateAvailable );
                }
                else
                {
                    SetButtonState( eAssetState.AssetReady );
                }

                // The existence check is asynchronous; if the recorded file is gone, the filename
                // is cleared and Refresh runs again, this time landing in NotDownloaded.
                CheckMissingAssetFile( () =>
                                       {
                                           Asset.LocalFilename = string.Empty;
                                           Refresh();
                                       } );
            }

            // The average rating is floored for display, so 3.7 shows as "3"; anything below 1
            // shows "-" with the no-rating tooltip.
            int roundedRating = (int) Math.Floor( Extension.Rating );
            Label? ratingsLabel = FindGadget<Label>("label_rating_all");
            if (ratingsLabel != null)
            {
                if (roundedRating > 0)
                {
                    ratingsLabel.Caption = roundedRating.ToString( CultureInfo.InvariantCulture );
                    ratingsLabel.ToolTipLocalisationCaption = "Marketplace_MyLibrary_AvgRatingTooltip";
                }
                else
                {
                    ratingsLabel.Caption = "-";
                    ratingsLabel.ToolTipLocalisationCaption = "Marketplace_MyLibrary_NoAvgRatingTooltip";
                }
            }


            Image? ratingStars = FindGadget<Image>("image_rating_all");
            if (ratingStars != null)
                ratingStars.ToolTipLocalisationCaption =
                    roundedRating > 0 ? "Marketplace_MyLibrary_AvgRatingTooltip" : "Marketplace_MyLibrary_NoAvgRatingTooltip";
        }

        /// <summary>
        /// Asks the file system whether the local file exists and runs _callback on any result
        /// other than Ok; the error handler is empty, so a failed query runs nothing, and with no
        /// filename nothing is asked.
        /// </summary>
        void CheckMissingAssetFile( Action _callback )
        {
            if (!string.IsNullOrEmpty(Asset.LocalFilename))
            {
                FileSystem.FileExists( Asset.LocalFilename,
                                    ( _result, _us ) =>
                                    {
                                        if ((FileError) _result != FileError.Ok)
                                            _callback();
                                    },
                                    ( _error, _fname, _cb ) => { } );
            }
        }

        /// <summary>
        /// Points the asset at its cached PNG, named after the package with "_ICON.png", and asks
        /// the library for it; when RetrieveAssetIcon returns true, the icon gets the spinner style
        /// until the callback assigns the image.
        /// </summary>
        void UpdateIcon()
        {
            // Asset and Icon are captured so the callback can tell whether Update replaced the
            // asset in the meantime or the icon was destroyed; such a late callback does nothing.
            MarketplaceAsset asset = Asset;
            Image icon = Icon;

            Asset.IconFilename = RalvoVel.Combine(MarketplaceModule.GetMarketplaceIconCache(), $"{Asset.PackageName}_ICON.png");
            if (MarketplaceModule.Library.RetrieveAssetIcon( asset, () =>
                                                                    {
                                                                        if (asset != Asset ||
                                                                            Asset == null ||
                                                                            icon == null ||
                                                                            icon.Destroyed)
                                                                        {
                                                                            return;
                                                                        }

                                                                        icon.StyleName = "marketplace_image";
                                                                        icon.ImagePath = Asset.IconFilename;
                                                                        HasIcon = true;

                                                                        // The library overview icon is refreshed when this
                                                                        // extension is the one currently shown there.
                                                                        if (m_library.CurrentExtension != null &&
                                                                            m_library.CurrentExtension.PackageName == Extension.PackageName)
                                                                        {
                                                                            m_library.UpdateOverviewIcon();
                                                                        }

                                                                    } ))
            {
                icon.StyleName = "progress_spinner_anim";
            }
        }

        /// <summary>
        /// This runs the overview action for the current state. It does nothing for Downloading.
        /// </summary>
        public void DoActionButton()
        {
            switch (m_currentState)
            {
                case eAssetState.NotDownloaded:
                // Update runs the same download as the row's Update button.
                case eAssetState.UpdateAvailable:
                    MarketplaceHelper.DoDownload( m_marketplace, Extension, Asset, SetDownloadStatus );
                    break;
                case eAssetState.AssetReady:
                {
                    // After an import starts, all three row buttons and the overview button are
                    // disabled and stay so until SetButtonState next runs.
                    MarketplaceHelper.DoImport( Extension, Asset );
                        BtnDownload.Deactivated = true;
                        BtnImport.Deactivated = true;
                        BtnUpdate.RequestDisabled = true;
                    if (OverviewButton != null)
                        OverviewButton.Deactivated = true;
                    break;
                }
            }
        }
    }
}
