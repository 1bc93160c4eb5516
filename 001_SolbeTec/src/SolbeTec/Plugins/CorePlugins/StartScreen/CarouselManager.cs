/*
 * Fetches the start-screen carousel slides from the marketplace API and turns them into Carousel
 * objects. GetCarousel builds the request URL from the expanded macro, the user's session token
 * and a fixed component parameter. It fails at once when the user is offline; otherwise it starts
 * an asynchronous download. The completion handler does not handle the result where the download
 * finishes. It queues a one-shot handler on WindowManager.OnPostInput, so both callbacks run from
 * that later input pass. The JSON array of CarouselResponse records is mapped one-to-one into
 * CarouselSlide objects, and each slide's image URL setter also derives a local cache filename.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json;
using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;

namespace SolbeTec.Plugins.CorePlugins.StartScreen
{
    internal static class CarouselManager
    {
        private const string apiURL = "${marketplaceAPIURI}/api/2/startscreen";

        /// <summary>
        /// Reasons passed to FailureCallback; the message that goes with each is either a fixed
        /// text or an exception's ToString output.
        /// </summary>
        public enum eFailureReason
        {
            ServerError,
            NoInternetConnection,
            ServerNotResponding,
            Timeout,
            SerializationError
        }

        public delegate void GetCarouselCallback(Carousel _carousel);
        public delegate void FailureCallback(eFailureReason _reason, string _message);
        
        /// <summary>
        /// Results never come back as a return value; they arrive later through _onComplete or
        /// _onFailure.
        /// </summary>
        public static void GetCarousel(GetCarouselCallback _onComplete, FailureCallback _onFailure)
        {
            // The session token travels as a query parameter next to the fixed
            // component=top_banner selector.
            var callURI = $"{MacroExpansion.Expand(apiURL)}?session={IDE.CurrentUser.SessionToken}&component=top_banner";

            // Offline users are rejected before any WebClient is created, and the failure callback
            // runs synchronously on the caller's thread.
            if (IDE.CurrentUser.Offline)
            {
                _onFailure(eFailureReason.NoInternetConnection, "User is offline");
                return;
            }

            try
            {
                using (WebClient client = new WebClient())
                {
                    client.DownloadStringCompleted += (_sender, _args) =>
                    {                        
                        WindowManager.OnPostInput += () =>
                        {
                            // Unsubscribes this closure at once; without it the same result would
                            // be delivered again on every later input pass.
                            WindowManager.OnPostInput.RemoveThis();

                            // Error is checked before Cancelled, so any transport failure is
                            // reported as ServerNotResponding, whatever its actual cause.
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
                                // Malformed JSON throws here, and a literal null body yields a
                                // null array whose Length access throws; both end as
                                // SerializationError. An empty array still reaches _onComplete,
                                // with zero slides.
                                var carouselResponses = JsonConvert.DeserializeObject<CarouselResponse[]>(_args.Result);
                                Carousel carousel = new Carousel();
                                carousel.Slides = new List<CarouselSlide>();

                                for (int i = 0; i < carouselResponses.Length; i++)
                                {
                                    var slide = carouselResponses[i];
                                    // Response fields map positionally to the constructor:
                                    // image_url, link, subscription_type, title.
                                    var carouselSlide = new CarouselSlide(slide.image_url, slide.link, slide.subscription_type, slide.title);
                                    carousel.Slides.Add(carouselSlide);
                                }

                                _onComplete(carousel);
                            }
                            catch (Exception _exception)
                            {
                                _onFailure(eFailureReason.SerializationError, _exception.ToString());
                            }
                        };
                    };
                    client.DownloadStringAsync(new Uri(callURI));
                }
            }
            catch (Exception _exception)
            {
                // Exceptions raised while creating the client or starting the request, such as a
                // malformed URI, are also reported under SerializationError.
                _onFailure(eFailureReason.SerializationError, _exception.ToString());
            }
        }
    }

    public class CarouselSlide
    {
        private string m_imageUrl;
        public string ImageUrl
        {
            get { return m_imageUrl; }
            set
            {
                // Assigning the current URL again does not recompute LocalFilename. Because the
                // field starts as null, a null URL also returns here and leaves LocalFilename
                // null.
                if (m_imageUrl == value)
                {
                    return;
                }

                m_imageUrl = value;
                // Reads back through the getter, which already returns the new URL, and files the
                // image under the "Banner" group with a .png extension.
                LocalFilename = SSDownloadCache.UrlToCacheFile(ImageUrl, "Banner", ".png");
            }
        }

        public string Link { get; set; }
        public string LocalFilename { get; set; }
        public string SubscriptionType { get; set; }
        public string Title { get; set; }

        public CarouselSlide(string _imageUrl, string _link, string _subsType, string _title)
        {
            // Goes through the property rather than the field, so construction also fills
            // LocalFilename.
            ImageUrl = _imageUrl;
            Link = _link;
            SubscriptionType = _subsType;
            Title = _title;
        }
    }

    public class Carousel
    {
        /// <summary>
        /// Null until assigned; GetCarousel always assigns a fresh list before adding slides.
        /// </summary>
        public List<CarouselSlide> Slides { get; set; }
    }

    // Internal use only, do not change data structure without coordinating with Marketplace team
    [System.Runtime.Serialization.DataContract]
    public class CarouselResponse
    {
        /// <summary>
        /// Lowercase, underscored names match the JSON keys directly. With DataContract present,
        /// Json.NET maps only members marked DataMember.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string image_url { get; set; }

        [System.Runtime.Serialization.DataMember]
        public string link { get; set; }

        [System.Runtime.Serialization.DataMember]
        public string subscription_type { get; set; }

        [System.Runtime.Serialization.DataMember]
        public string title { get; set; }
    }

   
}
