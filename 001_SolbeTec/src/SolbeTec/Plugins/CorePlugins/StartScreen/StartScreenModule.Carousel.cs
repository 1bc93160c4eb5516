/*
 * Fills the start screen's slide banner. CreateCarousel builds the banner layout and asks
 * CarouselManager for the carousel. GetCarouselSuccess passes the slides to DisplayCarousel, and
 * each slide is then found in the local cache, downloaded and written there, or dropped. Unless
 * the banner has been destroyed, each of those outcomes ends in OnCarouselSlideReady, which counts
 * reports in m_slidesCount and fills the banner only when the count reaches the current number of
 * slides. If the request fails, GetCarouselFailure shows the first cached PNG instead. Dropping a
 * slide, writing a downloaded image and that fallback all run in one-shot
 * WindowManager.OnPostInput handlers.
 */
using System;
using System.Net;
using System.Linq;
using Core.CoreOS.FileAPI;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Wizards;
using SolbeTec.GUI.DataBinding;
using SolbeTec.Core.Utils;
using SolbeTec.Submission;
using SolbeTec.Plugins;
using SolbeTec.Plugins.Attributes;
using SolbeTec.ProjectManagement;
using SolbeTec.Graphics;
using Debug = SolbeTec.Core.Utils.YYDebug;

namespace SolbeTec.Plugins.CorePlugins.StartScreen
{
    /////////////////
    /// Carousel stuff

    partial class StartScreenModule
    {
        void CreateCarousel()
        {
            // The layout's first gadget becomes the banner root. A missing or empty layout stops
            // here: it breaks into the debugger and logs, and no carousel is requested.
            var widgets = Ide.WindowManager.CreateLayout( "StartScreenBanner" );
            if ( widgets == null || widgets.Count == 0 )
            {
                Debug.BreakDebugger();
                Log.WriteLine( eLog.Critical, "Start Screen: No layout was found" );
                return;
            }

            GUIBase root = widgets[ 0 ] as GUIBase;
            root.ContentColour = Colour.NOALPHA_Black;

            m_bannerRoot = root;
            m_banner = root.FindGadget<StartScreenBanner>( "panel_slides" ,true );

            // The layout's own children are cleared out of the slide-button stack, so it holds
            // only the buttons that AddSlideImage creates.
            m_panelSlideButtons = root.FindGadget( "stack_slide_buttons", true );
            if ( m_panelSlideButtons != null )
            {
                RemoveChildGadgets( m_panelSlideButtons );
            }

            // The banner root is attached now but stays disabled until AddSlideImage enables it,
            // so if every slide is dropped the banner is never shown.
            m_bannerCell.AddChildGadget( m_bannerRoot );

            // disable for now
            m_bannerRoot.RequestDisabled = true;

            // get the latest from the marketplace site
            CarouselManager.GetCarousel( GetCarouselSuccess, GetCarouselFailure );
        }

        /// <summary>
        /// Called once per slide outcome. It returns early until m_slidesCount reaches
        /// m_carousel.Slides.Count, so the banner is filled in a single pass. With three slides,
        /// the first two calls return and the third adds all three and starts the banner.
        /// </summary>
        private void OnCarouselSlideReady()
        {
            if ( m_banner.Destroyed ) { return; }

            m_slidesCount++;

            if ( m_slidesCount < m_carousel.Slides.Count )
            {
                return;
            }

            // A lone slide gets no navigation button; buttons are made only when there are at
            // least two slides.
            bool addSlideButton = m_carousel.Slides.Count > 1;

            foreach ( CarouselSlide carouselSlide in m_carousel.Slides )
            {
                AddSlideImage( carouselSlide.LocalFilename, carouselSlide, addSlideButton );
            }

            m_banner.Start();
        }

        /// <summary>
        /// Enables the banner root, cleans up the slide's link and hands the path, link and
        /// optional button to the banner. _slide is null for the cached-image fallback, which then
        /// gets an empty link.
        /// </summary>
        private void AddSlideImage( string _localpath, CarouselSlide _slide, bool _addSlideButton )
        {
            if ( m_banner.Destroyed ) { return; }

            m_bannerRoot.RequestDisabled = false;

            string link = _slide == null ? "" : _slide.Link;

            const string AppHack = "yystartpage:///Link/";

            // strip out bad prefix
            if ( link?.StartsWith( AppHack ) == true )
            {
                link = link.Substring( AppHack.Length );
            }

            StartScreenSlideButton button = null;

            // The button is tied to m_banner and put in the button stack, then passed to AddSlide
            // together with its slide.
            if ( _addSlideButton )
            {
                button = new StartScreenSlideButton();
                button.Banner = m_banner;
                m_panelSlideButtons.AddChildGadget( button );
            }

            m_banner.AddSlide( _localpath, link, button );
        }

        /// <summary>
        /// Resets the ready counter and checks each slide's local file. A found file reports ready
        /// at once, a missing one is downloaded, and a failed check drops the slide.
        /// </summary>
        private void DisplayCarousel( Carousel _carousel )
        {
            m_slidesCount = 0;

            // The old banner children are cleared only when there are new slides, so an empty
            // carousel leaves the banner as it was.
            if ( _carousel.Slides.Count > 0 )
            {
                RemoveChildGadgets( m_banner );
            }

            foreach ( CarouselSlide carouselSlide in _carousel.Slides )
            {
                CarouselSlide slide = carouselSlide; // must be local for lambdas

                // images to local
                string localpath = slide.LocalFilename;

                {
                    FileSystem.FileExists( localpath                          , // path / source
                        ( object _result, object _data ) =>                   // success callback
                        {
                            // FileError.OK from the success callback means the cached image is
                            // already present; any other result sends the slide off to be
                            // downloaded.
                            if ( (FileError) _result == FileError.OK ) // if file exists
                            {
                                OnCarouselSlideReady();
                            }
                            else                        // else get from net
                            {
                                DownloadCarouselImage( localpath, slide );
                            }
                        },
                        ( FileError _result, string _message, object _data ) => // file error callback
                        {
                            Debug.BreakDebugger();
                            Log.WriteLine( eLog.Default, "Carousel slide failed file check: " + _message );
                            DropCarouselSlide( slide );
                        } );
                }
            }
        }

        private void DownloadCarouselImage( string _localpath, CarouselSlide _slide )
        {
            // Once the banner is destroyed nothing more is reported for this slide. An offline
            // user drops the slide at once without touching the network.
            if ( m_banner.Destroyed ) { return; }

            if ( IDE.CurrentUser.Offline )
            {
                DropCarouselSlide( _slide );
                return;
            }

            try
            {
                using ( var client = new WebClient() )
                {
                    client.DownloadDataCompleted += ( _sender, _args ) =>
                    {
                        // Cancelled, failed and empty downloads all drop the slide, so the ready
                        // counter still moves forward.
                        if ( _args.Cancelled || _args.Error != null )
                        {
                            DropCarouselSlide( _slide );
                            return;
                        }

                        if ( _args.Result == null || _args.Result.Length == 0 )
                        {
                            DropCarouselSlide( _slide );
                            return;
                        }

                        // The file is written from a self-removing OnPostInput handler, not from
                        // the download callback. On success the slide counts as ready; on failure
                        // it is first removed from m_carousel.Slides and then reported.
                        WindowManager.OnPostInput += () =>
                        {
                            WindowManager.OnPostInput.RemoveThis();

                            FileSystem.WriteBinary( _localpath,
                                _args.Result,
                                (_result, _data) =>
                                {
                                    OnCarouselSlideReady();
                                }, (_result, _message, _data) =>
                                {
                                    m_carousel.Slides.Remove( _slide );
                                    OnCarouselSlideReady();
                                });
                        };
                    };

                    // The download starts here and finishes in the handler above. An exception
                    // thrown while starting it, such as a null or malformed ImageUrl when the Uri
                    // is built, is caught below and drops the slide.
                    client.DownloadDataAsync( new Uri( _slide.ImageUrl ) );
                }
            }
            catch ( Exception e )
            {
                Debug.PrintException( "Carousel image download failed", e );
                DropCarouselSlide( _slide );
            }
        }

        /// <summary>
        /// Drops a slide whose image cannot be fetched, so the banner does not wait for it.
        /// </summary>
        private void DropCarouselSlide( CarouselSlide _slide )
        {
            // Example: with three slides of which two have reported, dropping the third leaves
            // Count at 2 and the counter at 1. The call below raises the counter to 2, which
            // releases the banner with the two remaining slides.
            WindowManager.OnPostInput += () =>
            {
                WindowManager.OnPostInput.RemoveThis();

                // A dropped slide is not a ready one: OnCarouselSlideReady counts it, so the count
                // is taken back here while the total shrinks.
                m_carousel.Slides.Remove( _slide );
                m_slidesCount--;
                OnCarouselSlideReady();
            };
        }

        /// <summary>
        /// Deletes cached carousel PNGs that no current slide names. Only the file-name part from
        /// RalvoVel.GetFileName is compared. If the cache holds a.png and b.png and the slides use
        /// only a.png, b.png is deleted.
        /// </summary>
        private void DeleteOldCarouselCache( Carousel _carousel )
        {
            string[] fileNames = new string[ _carousel.Slides.Count ];

            for ( int i = 0; i < _carousel.Slides.Count; i++ )
            {
                fileNames[i] = RalvoVel.GetFileName( _carousel.Slides[ i ].LocalFilename );
            }

            GetCarouselCacheFiles( _files =>
            {
                foreach ( string file in _files )
                {
                    if ( !fileNames.Contains( RalvoVel.GetFileName( file ) ) )
                    {
                        FileSystem.DeleteFile( file );
                    }
                }
            } );
        }

        private void GetCarouselSuccess( Carousel _carousel )
        {
            // m_carousel is stored before the destroyed check, so the latest carousel is kept even
            // when it will not be shown.
            m_carousel = _carousel;

            if ( m_banner.Destroyed ) { return; }

            DisplayCarousel( _carousel );
            // Cache cleanup starts after display has begun. Files named by current slides are
            // kept, so images that are in use are not deleted.
            DeleteOldCarouselCache( _carousel );
        }

        /// <summary>
        /// If the banner is still alive, shows the first cached PNG as a single slide with no link
        /// and no button. The reason is logged whether or not the banner exists.
        /// </summary>
        private void GetCarouselFailure( CarouselManager.eFailureReason _reason, string _message )
        {
            if ( !m_banner.Destroyed)
            {
                GetCarouselCacheFiles( _files =>
                {
                    // A null or empty file list leaves the banner as it is.
                    if ( _files == null || _files.Length == 0 ) { return; }

                    WindowManager.OnPostInput += () =>
                    {
                        WindowManager.OnPostInput.RemoveThis();

                        RemoveChildGadgets( m_banner );

                        AddSlideImage( _files[ 0 ], null, false );
                        m_banner.Start();
                    };
                } );
            }

            // The reason changes only the log text, and every case logs at Developer level.
            switch ( _reason )
            {
                case CarouselManager.eFailureReason.NoInternetConnection:
                {
                    Log.WriteLine( eLog.Developer, "Start page carousel failed, no internet connection: " + _message );
                    break;
                }
                case CarouselManager.eFailureReason.ServerNotResponding:
                {
                    Log.WriteLine( eLog.Developer, "Start page carousel failed, server not responding: " + _message );
                    break;
                }
                case CarouselManager.eFailureReason.Timeout:
                {
                    Log.WriteLine( eLog.Developer, "Start page carousel failed, timeout: " + _message );
                    break;
                }
                case CarouselManager.eFailureReason.SerializationError:
                {
                    Log.WriteLine( eLog.Developer, "Start page carousel failed, serialization error: " + _message );
                    break;
                }
                default:
                {
                    Log.WriteLine( eLog.Developer, "Start page carousel failed, unknown reason: " + _message );
                    break;
                }
            }
        }

        /// <summary>
        /// Lists the top-level PNGs in the carousel cache folder and passes them to _complete. If
        /// the folder check does not return FileError.OK, _complete is never called. The result is
        /// cast with as, so _complete gets null when it is not a string array.
        /// </summary>
        private static void GetCarouselCacheFiles( Action<string[]> _complete )
        {
            string cacheDir = SSDownloadCache.GetCacheDir( CAROUSEL );

            FileSystem.DirectoryExists( cacheDir,
            ( _result, _data ) =>
            {
                if ( (FileError) _result == FileError.OK )
                {
                    FileSystem.GetFiles( cacheDir, "*.png", System.IO.SearchOption.TopDirectoryOnly,
                        ( _o, _userData ) =>
                        {
                            string[] files = _o as string[];
                            _complete( files );
                        } );
                }
            } );
        }

        /// <summary>
        /// Removes every child of _guibase and, by default, destroys it. A ToList copy is looped
        /// over because RemoveFromParent changes ChildGadgets. An exception is logged and
        /// swallowed, so a failure part-way leaves the remaining children in place.
        /// </summary>
        private static void RemoveChildGadgets( GUIBase _guibase, bool _destroy = true )
        {
            try
            {
                if ( _guibase.ChildGadgets != null )
                {
                    foreach ( var g in _guibase.ChildGadgets.ToList() )
                    {
                        g.RemoveFromParent();
                        if ( _destroy )
                        {
                            g.Destroy();
                        }
                    }
                }
            }
            catch ( Exception e )
            {
                Debug.PrintException( "StartPage RemoveChildGadgets layout error", e );
            }
        }
    }
}
