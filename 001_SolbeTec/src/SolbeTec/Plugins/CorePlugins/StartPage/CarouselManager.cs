/*
 * Downloads the start-page carousel asynchronously from the current user's carousel URI and
 * reports the outcome through one of two callbacks. Completion handling is deferred to the next
 * WindowManager post-input pass, and the handler unsubscribes itself there. Network errors,
 * cancellation, unparseable JSON and a server status of "failed" each map to their own failure
 * reason. On success, slides are handed over sorted by Index.
 */
using System;
using System.Linq;
using System.Net;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Components;

namespace SolbeTec.Plugins.CorePlugins.StartPage
{
	internal static class CarouselManager
	{
		public delegate void GetCarouselCallback( Carousel _carousel );
		public delegate void FailureCallback( eFailureReason _reason, string _message );
		public enum eFailureReason
		{
			ServerError,
			NoInternetConnection,
			ServerNotResponding,
			Timeout,
			SerializationError
		}

		public static void GetCarousel( GetCarouselCallback _onComplete, FailureCallback _onFailure )
		{
			string url = MacroExpansion.Expand( IDE.CurrentUser.CarouselURI );
			if ( IDE.CurrentUser.Offline )
			{
				_onFailure( eFailureReason.NoInternetConnection, "User is offline" );
				return;
			}

			try
			{
				using ( WebClient webClient = new WebClient() )
				{
					webClient.DownloadStringCompleted += ( _sender, _args ) =>
						{
							WindowManager.OnPostInput += () =>
								{
									// Detaches this handler first so it runs only once.
									WindowManager.OnPostInput.RemoveThis();
									if ( _args.Error != null )
									{
										_onFailure( eFailureReason.ServerNotResponding, _args.Error.ToString() );
										return;
									}

									if ( _args.Cancelled )
									{
										_onFailure( eFailureReason.Timeout, "Request was cancelled" );
										return;
									}

									try
									{
										string error;
										var carousel = JsonHelper.Deserialize<Carousel>( _args.Result, out error );
										if ( carousel == null )
											_onFailure( eFailureReason.SerializationError, error );
										else if ( carousel.status != "failed" )
										{
											// Null slides become an empty list so consumers need
											// no null check; indices 3, 1, 2 come out as 1, 2, 3.
											carousel.Slides = carousel.Slides == null ? new System.Collections.Generic.List<CarouselSlide>() : carousel.Slides.OrderBy( _s => _s.Index ).ToList();
											_onComplete( carousel );
										}
										else
											_onFailure( eFailureReason.ServerError, carousel.message + "; code " + carousel.code );
									}
									catch ( Exception _e )
									{
										_onFailure( eFailureReason.SerializationError, _e.ToString() );
									}
								};
						};

					webClient.DownloadStringAsync( new Uri( url ) );
				}
			}
			catch ( Exception _e )
			{
				// Failures while starting the request, such as a malformed URI, are also reported
				// as SerializationError.
				_onFailure( eFailureReason.SerializationError, _e.ToString() );
			}
		}
	}
}
