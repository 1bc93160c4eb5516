/*
 * A marketplace library row that shows one extension and its local asset, with title, author,
 * rating stars, icon and download, import, update, view and remove buttons. The constructor builds
 * the layout and calls RefreshGadgets, which looks up the child gadgets by name, wires handlers
 * and calls Refresh. Refresh works out the asset state from the local filename and version, and
 * SetButtonState turns that state into button visibility and the overview button's label. Download
 * progress arrives through SetDownloadStatus, which moves the row through the same states. Update
 * lets one row be reused for another extension and asset.
 */
#region Using Statements
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Core.Utils;
using SolbeTec.User;
using SolbeTec.User.Marketplace;
using SolbeTec.Plugins.MiscPlugins.MarketplacePackage;
using Core.CoreOS.FileAPI;
#endregion

namespace SolbeTec.Plugins.MiscPlugins.Marketplace
{
	internal class AssetListNode : GUIBase
	{
		/// <summary>
		/// Passed to Do with the first child grid whenever Responsiveness is called.
		/// </summary>
		private MarketplaceResponsiveness m_responsiveness = new MarketplaceResponsiveness( MarketplaceResponsiveness.eArea.AssetList );

		// Gadgets:
		public MarketplaceAsset Asset;
		public LinkLabel		Author;
		public Button			BtnDownload;
		public Button			BtnImport;
		public Button			BtnUpdate;
		public Button			BtnView;
		public Button			BtnRemove;
		public ProgressBar		DownloadProgress;
		public MarketplaceExtension Extension;
		GUIBase					m_iconFrame;
		public Image			Icon;
		public bool				HasIcon = false;
		private MarketplaceLibrary m_library;
		private MarketplaceModule m_marketplace;
		public Button[]			Rating = new Button[5];
		public Label			Title;

		private bool			m_highlight = false;
		
		private Button			m_overviewButton = null;

		public bool				Invalidated { get; set; }
		/// <summary>
		/// Assigning this relabels the external button at once from the current state, so it stays
		/// in step with later SetButtonState calls.
		/// </summary>
		public Button			OverviewButton { get { return m_overviewButton; } set { m_overviewButton = value; UpdateOverviewButton(); } }

		// Style names:
		[CSS( "base_link_style", "the base style used for links." )]
		public string           BaseLinkStyle	{ get; set; }

		/// <summary>
		/// Switches icon, frame and link styles between the highlighted and normal looks. Setting
		/// it to its current value returns before touching any gadget.
		/// </summary>
		public bool Highlight
		{
			get
			{
				return m_highlight;
			}
			set
			{
				if ( value == m_highlight )
					return;

				m_highlight = value;
				List<GUIBase> links = new List<GUIBase>();
				FindGadgets( typeof(LinkLabel), links, true, false, true );

				if ( value )
				{
					if ( HasIcon )
						Icon.StyleName = "marketplace_image_selected";
					m_iconFrame.StyleName = "marketplace_icon_frame_active";
					foreach ( LinkLabel label in links.OfType<LinkLabel>() )
						label.LinkStyle = BaseLinkStyle + "_asset_highlight";

					// An unselected highlight is a hover highlight, so the row's mouse-move
					// handler is registered to clear it once the pointer leaves. Remove comes
					// first so the handler is never added twice.
					if ( !Selected )
					{
						Row.OnMouseMove.Remove( TrackMouseHighlight );
						Row.OnMouseMove.DoEveryTime( TrackMouseHighlight );
					}
				}
				else
				{
					if ( HasIcon )
						Icon.StyleName = "marketplace_image";
					m_iconFrame.StyleName = "marketplace_icon_frame_inactive";
					foreach ( LinkLabel label in links.OfType<LinkLabel>() )
						label.LinkStyle = BaseLinkStyle;

					// Clearing the highlight always clears the selection as well.
					Selected = false;
				}

				RequireRender = true;
			}
		}

		public bool Selected { get; set; }

		public GUIBase Row { get; set; }

		/// <summary>
		/// Default is Downloading, the first member, so m_currentState reads as Downloading until
		/// SetButtonState first runs.
		/// </summary>
		public enum eAssetState
		{
			Downloading,
			NotDownloaded,
			UpdateAvailable,
			AssetReady
		}

		public bool UpdateAvailable { get; private set; }

		public AssetListNode( MarketplaceModule _mplace, IWindowInterface _windowMan, MarketplaceExtension _ext, MarketplaceAsset _asset )
		{
			// HandleMouseEvents is turned off on the node, its grids and their cells, leaving
			// clicks to the inner buttons and labels.
			HandleMouseEvents = false;

			m_marketplace = _mplace;
			m_library = MarketplaceModule.Library;

			Extension	= _ext;
			Asset		= _asset;

			base.StyleName = "gadget_asset_item";
			IList<IGadget> layout = _windowMan.CreateLayout( "marketplace_library_item" );
			// With no layout the node keeps no children and RefreshGadgets is never called, so the
			// gadget fields stay null.
			if ( layout == null )
			{
				Log.WriteLine( eLog.Developer, "Asset list node has no layout!" );
				YYDebug.BreakDebugger();
				return;
			}
			foreach ( Grid grid in layout.OfType<Grid>() )
			{
				grid.HandleMouseEvents = false;
				foreach ( GUIBase gridCell in grid.GridCells )
					gridCell.HandleMouseEvents = false;
				AddChildGadget( grid );
			}

			RefreshGadgets( true );
		}

		private void TrackMouseHighlight( float _mousex, float _mousey, eMouseButtons _buttons )
		{
			// Runs on every mouse move over Row while it is hover-highlighted. When the pointer
			// leaves, the handler removes itself, and the highlight is dropped only if the row is
			// not selected.
			if ( !WindowManager.MouseIsOverGadget( Row, SolbeTec.IDE.WindowManager.MouseX, SolbeTec.IDE.WindowManager.MouseY ) )
			{
				Row.OnMouseMove.Remove( TrackMouseHighlight );
				if ( !Selected )
					Highlight = false;
			}
		}

		/// <summary>
		/// This reuses the node for another item. It returns early only if both the asset and the
		/// extension are unchanged, so swapping either one refreshes the row. Handlers are not
		/// re-registered because they read the fields when they run.
		/// </summary>
		public void Update( MarketplaceExtension _ext, MarketplaceAsset _asset )
		{
			if ( Asset == _asset && Extension == _ext )
				return;

			Highlight	= false;
			Extension	= _ext;
			Asset		= _asset;
			HasIcon		= false;
			RefreshGadgets( false );
		}

		public void Responsiveness( MarketplaceResponsiveness.eListResp _areas )
		{
			if ( ChildGadgets == null )
				return;

			// Expects the first child to be the layout grid added in the constructor; any other
			// child type is ignored.
			Grid layout = ChildGadgets[0] as Grid;
			if ( layout == null )
				return;

			m_responsiveness.Do( layout, _areas );
		}

		/// <summary>
		/// With _events true (constructor only), handlers are attached using Remove then
		/// DoEveryTime so each is registered once. The OnClick lambdas are reassigned on every call
		/// instead.
		/// </summary>
		private void RefreshGadgets( bool _events )
		{
			Icon			= FindGadget<Image>( "image_thumbnail", true );
			m_iconFrame		= FindGadget( "marketplace_icon_frame", true );
			Title			= FindGadget<Label>( "label_title", true );
			Author			= FindGadget<LinkLabel>( "label_author", true );
			BtnUpdate		= FindGadget<Button>( "button_update", true );
			// The state-driven buttons start hidden or deactivated here; Refresh then calls
			// SetButtonState to show the ones the current state allows.
			BtnUpdate.RequestDisabled = true;
			BtnDownload		= FindGadget<Button>( "button_download", true );
			BtnDownload.Deactivated = true;
			BtnImport		= FindGadget<Button>( "button_import", true );
			BtnImport.Deactivated = true;
			BtnView			= FindGadget<Button>( "button_view", true );
			BtnRemove		= FindGadget<Button>( "button_trashbin", true );
			LinkLabel labelReviews = FindGadget<LinkLabel>( "label_reviews", true );

			// In offline mode the author link, reviews, average rating and stars ignore the mouse
			// and View is deactivated.
			Author.HandleMouseEvents = !m_library.OfflineMode;
			BtnView.Deactivated = m_library.OfflineMode;

			if ( labelReviews != null )
			{
				labelReviews.HandleMouseEvents = !m_library.OfflineMode;
				labelReviews.LocalisationArguments = new[] { Extension.ReviewCount.ToString( CultureInfo.InvariantCulture ) };
				labelReviews.OnClick = () => { m_marketplace.ShowAssetReviewsInWebView( Extension ); };
			}

			LinkLabel labelRatingAll = FindGadget<LinkLabel>( "label_rating_all", true );
			if ( labelRatingAll != null )
			{
				labelRatingAll.HandleMouseEvents = !m_library.OfflineMode;
				labelRatingAll.OnClick = () => { m_marketplace.ShowAssetReviewsInWebView( Extension ); };
			}

			Image imageRatingAll = FindGadget<Image>( "image_rating_all", true );
			if ( imageRatingAll != null )
			{
				imageRatingAll.HandleMouseEvents = !m_library.OfflineMode;
				if ( _events )
				{
					imageRatingAll.OnMouseUp.Remove( ShowAssetReviews );
					imageRatingAll.OnMouseUp.DoEveryTime( ShowAssetReviews );
				}
			}

			if ( BtnRemove != null )
			{
				BtnRemove.RequestDisabled = true;
				if ( _events )
				{
					BtnRemove.OnButtonClick.Remove( ClickRemove );
					BtnRemove.OnButtonClick.DoEveryTime( ClickRemove );
				}
			}

			DownloadProgress = FindGadget<ProgressBar>( "progress_bar", true );
			if ( DownloadProgress != null )
				DownloadProgress.RequestDisabled = true;

			Title.Caption = Extension.Name;
			Author.Caption = Extension.PublisherName;

			if ( _events )
			{
				BtnDownload.OnButtonClick.Remove( DoDownload );
				BtnDownload.OnButtonClick.DoEveryTime( DoDownload );
				BtnImport.OnButtonClick.Remove( DoImport );
				BtnImport.OnButtonClick.DoEveryTime( DoImport );
				BtnView.OnButtonClick.Remove( ViewAsset );
				BtnView.OnButtonClick.DoEveryTime( ViewAsset );
				BtnUpdate.OnButtonClick.Remove( DoDownload );
				BtnUpdate.OnButtonClick.DoEveryTime( DoDownload );
			}
			Author.OnClick = () => { m_marketplace.ShowAuthorInWebView( Extension ); };

			Rating[0] = FindGadget<Button>( "Rating_1", true );
			Rating[1] = FindGadget<Button>( "Rating_2", true );
			Rating[2] = FindGadget<Button>( "Rating_3", true );
			Rating[3] = FindGadget<Button>( "Rating_4", true );
			Rating[4] = FindGadget<Button>( "Rating_5", true );
			foreach ( Button rate in Rating )
				rate.HandleMouseEvents = !m_library.OfflineMode;

			if ( _events )
			{
				foreach ( Button rate in Rating )
				{
					rate.OnButtonClick.Remove( ClickRateAsset );
					rate.OnButtonClick.DoEveryTime( ClickRateAsset );
					rate.OnEnter.Remove( HoverRating );
					rate.OnEnter.DoEveryTime( HoverRating );
					rate.OnLeave.Remove( MouseLeaveRating );
					rate.OnLeave.DoEveryTime( MouseLeaveRating );
				}
			}

			// Refresh must run after every gadget field is assigned, because SetButtonState and
			// the star update read them.
			Refresh();
			UpdateIcon();
		}

		private void ShowAssetReviews( float _mousex, float _mousey, eMouseButtons _buttons )
		{
			m_marketplace.ShowAssetReviewsInWebView( Extension );
		}

		private void DoImport()
		{
			MarketplaceHelper.DoImport( Extension, Asset );
		}

		private void DoDownload()
		{
			MarketplaceHelper.DoDownload( m_marketplace, Extension, Asset, SetDownloadStatus );
		}

		private void MouseLeaveRating( float _mousex, float _mousey, eMouseButtons _buttons )
		{
			MarketplaceHelper.SetRatingStars( Rating, Extension.MyRating );
		}

		private void HoverRating( float _mousex, float _mousey, eMouseButtons _buttons )
		{
			for ( int i = 0; i < Rating.Length; ++i )
			{
				if ( Rating[i].IsMouseOver )
				{
					MarketplaceHelper.HoverButton( Rating, i );
				}
			}
		}

		/// <summary>
		/// The pressed star's index i maps to rating i+1, so pressing the third star rates 3.
		/// </summary>
		private void ClickRateAsset()
		{
			for ( int i = 0; i < Rating.Length; ++i )
			{
				if ( Rating[i].Pressed )
				{
					RateAsset( i+1 );
				}
			}
		}

		private void ViewAsset()
		{
			m_marketplace.ShowAssetInWebView( Extension );
		}

		private eAssetState m_currentState;

		/// <summary>
		/// Every call first hides the progress bar and the remove button and re-activates remove,
		/// then the switch shows only what the state needs.
		/// </summary>
		private void SetButtonState( eAssetState _state )
		{
			m_currentState = _state;
			if ( DownloadProgress != null )
				DownloadProgress.RequestDisabled = true;

			if ( BtnRemove != null )
			{
				BtnRemove.RequestDisabled = true;
				BtnRemove.Deactivated = false;
			}

			switch ( _state )
			{
				case eAssetState.NotDownloaded:
					BtnDownload.Deactivated = false;
					BtnImport.Deactivated = true;
					BtnUpdate.RequestDisabled = true;
					Asset.IsDownloaded = false;
					break;
				case eAssetState.UpdateAvailable:
					BtnDownload.Deactivated = false;
					BtnUpdate.RequestDisabled = false;
					BtnUpdate.HandleMouseEvents = !m_library.OfflineMode;
					Asset.IsDownloaded = true;
					BtnImport.Deactivated = false;
					if ( BtnRemove != null )
						BtnRemove.RequestDisabled = false;
					break;
				case eAssetState.AssetReady:
					BtnImport.Deactivated = false;
					Asset.IsDownloaded = true;
					if ( BtnRemove != null )
						BtnRemove.RequestDisabled = false;
					break;
				case eAssetState.Downloading:
					if ( DownloadProgress != null )
						DownloadProgress.RequestDisabled = false;
					BtnDownload.Deactivated = true;
					BtnImport.Deactivated = true;
					BtnUpdate.RequestDisabled = true;
					Asset.IsDownloaded = false;
					break;
			}

			// Applied after the switch, so offline mode keeps Download deactivated even in
			// NotDownloaded and UpdateAvailable.
			if ( m_library.OfflineMode )
			{
				BtnDownload.Deactivated = true;
			}

			UpdateOverviewButton();
		}

		private void UpdateOverviewButton()
		{
			if ( OverviewButton == null )
				return;

			OverviewButton.Deactivated = false;
			switch ( m_currentState )
			{
				case eAssetState.NotDownloaded:
					OverviewButton.LocalisedLabel	= "Marketplace_MyLibrary_Download";
					break;
				case eAssetState.UpdateAvailable:
					OverviewButton.LocalisedLabel	= "Marketplace_MyLibrary_Update";
					break;
				case eAssetState.AssetReady:
					OverviewButton.LocalisedLabel	= "Marketplace_MyLibrary_Import";
					break;
				case eAssetState.Downloading:
					OverviewButton.Deactivated		= true;
					break;
			}
		}

		/// <summary>
		/// Remove is deactivated while the delete runs. The completion callback returns the row to
		/// NotDownloaded, marks the assets file dirty, and in offline mode enumerates the
		/// extensions again.
		/// </summary>
		private void DoDelete()
		{
			if ( null != BtnRemove )
				BtnRemove.Deactivated = true;
			m_library.DeleteAsset( this, () =>
				{
					SetButtonState( eAssetState.NotDownloaded );
					m_library.DirtyAssetsFile();
					if ( m_library.OfflineMode )
						m_library.EnumerateExtensions(null, -1);
				}
			);
		}

		/// <summary>
		/// Offline deletes need confirmation in a dialog that closes when it loses focus. The
		/// result callback checks Destroyed because the row may be gone by the time OK is pressed.
		/// </summary>
		private void ClickRemove()
		{
			if ( m_library.OfflineMode )
			{
				const string CONFIRM_TEXT = "cloud.Marketplace.Confirm Dialogs.OfflineDeleteConfirm";
				ConfirmDialog dialog = ConfirmDialog.ShowDialog( "OKCancelDialog", ( ConfirmDialog.eResult _result ) =>
					{
						if ( _result == ConfirmDialog.eResult.OK && !Destroyed )
						{
							DoDelete();
						}
					}, "Marketplace_MyLibrary_OfflineDelete", "Marketplace_MyLibrary_DeleteContentTitle", CONFIRM_TEXT, true, -1, new[] { Extension.Name } );
				if ( dialog != null )
				{
					dialog.OnFocus.DoEveryTime( ( _bFocus ) => { if ( !_bFocus ) dialog.Close(); } );
				}
			}
			else
			{
				DoDelete();
			}
		}

		/// <summary>
		/// Shows the new rating at once and restores the saved values if the server reports an
		/// error. For example, with MyRating 0 and ReviewCount 12, rating 4 shows 4 and 13 reviews;
		/// on error it returns to 0 and 12. A previous nonzero rating leaves the count unchanged.
		/// </summary>
		public void RateAsset( int _rating )
		{
			float myRating = Extension.MyRating;
			float reviewCount = Extension.ReviewCount;
			ReflectRating( _rating, ( myRating == 0 ) ? reviewCount + 1 : reviewCount );

			m_marketplace.RateAsset( Extension, _rating, null, _error =>
				{
					// The rollback and warning are put off until the window manager's next
					// post-layout pass.
					WindowManager.OnPostLayout.DoOnce( () =>
					{
						ReflectRating( myRating, reviewCount );
						MessageDialog.ShowUnlocalisedWarning( Language.GetString( "Marketplace_MyLibrary_ErrorTitle" ), _error );
					} );
				} );
		}

		/// <summary>
		/// Writes the rating and review count back into Extension, then Refresh redraws the stars.
		/// The library overview is updated too when it shows this same package.
		/// </summary>
		private void ReflectRating( float _rating, float _reviewCount )
		{
			Extension.ReviewCount = _reviewCount;
			Label labelReviews = FindGadget<Label>( "label_reviews", true );
			if ( labelReviews != null )
				labelReviews.LocalisationArguments = new[] { _reviewCount.ToString( CultureInfo.InvariantCulture ) };

			Extension.MyRating = _rating;
			Refresh();
			if ( m_library != null && m_library.CurrentExtension != null && Extension.PackageName == m_library.CurrentExtension.PackageName )
				m_library.UpdateOverviewRating();
		}

		/// <summary>
		/// Ignores calls after the node is destroyed and calls for other packages, which lets the
		/// same callback run safely while the row shows another extension.
		/// </summary>
		public void SetDownloadStatus( string _packageName, eAssetDownloadStatus _status, int _progress )
		{
			if ( Destroyed )
				return;

			if ( _packageName != Extension.PackageName )
				return;

			switch ( _status )
			{
				case eAssetDownloadStatus.Pending:
				case eAssetDownloadStatus.Verifying:
					break;

				case eAssetDownloadStatus.Downloading:
					SetButtonState( eAssetState.Downloading );
					if ( null != DownloadProgress )
						DownloadProgress.ProgressValue = _progress * 0.01f;
					break;

				case eAssetDownloadStatus.Complete:
					SetButtonState( eAssetState.AssetReady );
					break;

				case eAssetDownloadStatus.Cancelled:
				case eAssetDownloadStatus.Failed:
					SetButtonState( eAssetState.NotDownloaded );
					break;
			}
		}

		/// <summary>
		/// Returns early while the extension is verifying or its download is running, so it leaves
		/// the state set by SetDownloadStatus in place.
		/// </summary>
		internal void Refresh()
		{
			if ( Extension.State == "verifying" )
				return;

			if ( MarketplaceDownload.IsAssetDownloading( Extension.PackageName ) )
				return;

			MarketplaceHelper.SetRatingStars( Rating, Extension.MyRating );

			bool alreadyDownloaded = !string.IsNullOrEmpty( Asset.LocalFilename );
			// Any difference between the extension version and the local version counts as an
			// update, whether it is newer or older.
			bool updateNeeded = ( alreadyDownloaded && Extension.Version != Asset.LocalVersion );
			UpdateAvailable = false;
			if ( alreadyDownloaded == false )
			{
				SetButtonState( eAssetState.NotDownloaded );
			}
			else
			{
				if ( updateNeeded )
				{
					UpdateAvailable = true;
					SetButtonState( eAssetState.UpdateAvailable );
				}
				else
				{
					SetButtonState( eAssetState.AssetReady );
				}
				// When the downloaded file has gone missing from disk, the filename is cleared and
				// Refresh runs again. That second pass sees no local file and ends in
				// NotDownloaded without checking again.
				CheckMissingAssetFile(
					() =>
					{
						Asset.LocalFilename = string.Empty;
						Refresh();
					} );
			}

			// The average is rounded down, so 3.7 shows 3 and anything below 1 shows "-" with the
			// no-rating tooltip.
			int MyRating = (int) Math.Floor( Extension.Rating );

			Label LabelTotalRating = FindGadget<Label>( "label_rating_all", true );
			if ( LabelTotalRating != null )
			{
				if ( MyRating > 0 )
				{
					LabelTotalRating.Caption = MyRating.ToString( CultureInfo.InvariantCulture );
					LabelTotalRating.ToolTipLocalisationCaption = "Marketplace_MyLibrary_AvgRatingTooltip";
				}
				else
				{
					LabelTotalRating.Caption = "-";
					LabelTotalRating.ToolTipLocalisationCaption = "Marketplace_MyLibrary_NoAvgRatingTooltip";
				}
			}

			Image ImageTotalRating = FindGadget<Image>( "image_rating_all", true );
			if ( ImageTotalRating != null )
			{
				ImageTotalRating.ToolTipLocalisationCaption = MyRating > 0 ? "Marketplace_MyLibrary_AvgRatingTooltip" : "Marketplace_MyLibrary_NoAvgRatingTooltip";
			}
		}

		/// <summary>
		/// Asynchronous: the callback runs only when FileExists reports an error code other than
		/// NoError. File API errors are ignored, and nothing happens when the filename is empty.
		/// </summary>
		private void CheckMissingAssetFile( Action _callback )
		{
			if ( string.IsNullOrEmpty( Asset.LocalFilename ) == false )
			{
				FileAPI.FileSystem.FileExists( Asset.LocalFilename,
					( result, _us ) =>
					{
						if ( FileError.NoError != ( FileError )result )
						{
							_callback();
						}
					},
					( _error, _message, _userState ) =>
					{
					}
				);
			}
		}

		private void UpdateIcon()
		{
			// asset and icon are captured so the callback can detect that Update reused this row
			// for another asset, or that the icon was destroyed, and then do nothing.
			MarketplaceAsset asset		= Asset;
			Image icon					= Icon;
			Asset.IconFilename = RalvoVel.Combine( MarketplaceModule.GetMarketplaceIconCache(), string.Format( "{0}_ICON.png", Asset.PackageName ) );
			if ( MarketplaceModule.Library.RetrieveAssetIcon( asset, () =>
				{
					if ( asset != Asset || Asset == null || icon == null || icon.Destroyed )
						return;

					icon.StyleName = "marketplace_image";
					icon.ImagePath = Asset.IconFilename;
					HasIcon = true;

					if ( m_library.CurrentExtension != null &&
						 m_library.CurrentExtension.PackageName == Extension.PackageName )
						m_library.UpdateOverviewIcon();
				} ) )
			{
				// When RetrieveAssetIcon returns true the icon gets the spinner style; the
				// callback sets it back to the image style once it runs.
				icon.StyleName = "progress_spinner_anim";
			}
		}

		/// <summary>
		/// Gives the overview button one action for the current state: download, update or import.
		/// Import also deactivates every action button, including the overview button; while
		/// downloading it does nothing.
		/// </summary>
		public void DoActionButton()
		{
			switch ( m_currentState )
			{
				case eAssetState.NotDownloaded:
				// Update runs the same download as the row's Update button.
				case eAssetState.UpdateAvailable:
					MarketplaceHelper.DoDownload( m_marketplace, Extension, Asset, SetDownloadStatus );
					break;
				case eAssetState.AssetReady:
					MarketplaceHelper.DoImport( Extension, Asset );
					BtnDownload.Deactivated = true;
					BtnImport.Deactivated = true;
					BtnUpdate.RequestDisabled = true;
					if ( OverviewButton != null )
						OverviewButton.Deactivated = true;
					break;
				case eAssetState.Downloading:
				default:
					break;
			}
		}
	}
}
