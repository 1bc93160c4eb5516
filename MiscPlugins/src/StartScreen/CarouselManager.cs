/*
 * Requests the start-screen banner slides for the current user and hands them back through
 * callbacks. GetCarousel builds the request URL from the expanded API address and the session
 * token. It fails at once with NoInternetConnection when the user is offline, and otherwise starts
 * an asynchronous download. The completion handler defers its work to the next post-input pass of
 * the window manager, so both callbacks are invoked from that pass. The JSON body is read as an
 * array of CarouselResponse and turned into one CarouselSlide per element, in order.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json;
using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Utils;

namespace SolbeTec.Plugins.MiscPlugins.StartScreen
{
    static class CarouselManager
    {
        const string apiURL = "${marketplaceAPIURI}/api/2/startscreen";
        public delegate void GetCarouselCallback(Carousel _carousel);

        public delegate void FailureCallback(eFailureReason _reason, string _message);

        public enum eFailureReason
        {
            ServerError,
            NoInternetConnection,
            ServerNotResponding,
            Timeout,
            SerializationError
        }

        public static void GetCarousel(GetCarouselCallback _onComplete, FailureCallback _onFailure)
        {
            string uri = MacroExpansion.Expand(IDE.CurrentUser.CarouselURI);

            // Example: a session token abc gives <expanded API
            // URL>?session=abc&component=top_banner.
            uri = string.Format("{0}?session={1}&component={2}", MacroExpansion.Expand(apiURL), IDE.CurrentUser.SessionToken,
                "top_banner");

            if (IDE.CurrentUser.Offline)
            {
                _onFailure(eFailureReason.NoInternetConnection, "User is offline");
                return;
            }

            try
            {
                using (WebClient webClient = new WebClient())
                {
                    webClient.DownloadStringCompleted += (_sender, _args) => 
                    {
                        WindowManager.OnPostInput.DoOnce(() => 
                        {
                            // Errors are checked before Cancelled: a transport error becomes
                            // ServerNotResponding and a cancelled request becomes Timeout.
                            if (_args.Error != null)
                            {
                                _onFailure(eFailureReason.ServerNotResponding, _args.Error.ToString());
                                return;
                            }

                            if (_args.Cancelled)
                            {
                                _onFailure(eFailureReason.Timeout, "Request was cancelled");
                                return;
                            }

                            try
                            {
                                // An empty array yields a Carousel with no slides and still
                                // succeeds. A body of null makes response null, so reading its
                                // Length throws and the catch reports SerializationError.
                                CarouselResponse[] response = JsonConvert.DeserializeObject<CarouselResponse[]>(_args.Result);

                                Carousel carousel = new Carousel();
                                carousel.Slides = new List<CarouselSlide>();
                                for (int i = 0; i < response.Length; i++)
                                {
                                    var resp = response[i];

                                    CarouselSlide slide = new CarouselSlide(resp.image_url, resp.link, resp.subscription_type, resp.title);

                                    carousel.Slides.Add(slide);
                                }

                                _onComplete(carousel);
                            }
                            catch (System.Exception exception)
                            {
                                _onFailure(eFailureReason.SerializationError, exception.ToString());
                            }
                        });
                    };
                    webClient.DownloadStringAsync(new Uri(uri));
                }
            }
            catch(System.Exception exception)
            {
                // Exceptions raised while setting up or starting the request, such as an invalid
                // URI, are also reported as SerializationError.
                _onFailure(eFailureReason.SerializationError, exception.ToString());
                return;
            }
        }
    }
}
