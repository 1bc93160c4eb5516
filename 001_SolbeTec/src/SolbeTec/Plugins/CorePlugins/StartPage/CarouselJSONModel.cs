/*
 * Data contracts for carousel JSON: a Carousel carries status fields and a list of slides, and
 * each slide maps the position, image and url keys. Setting a slide's image URL also works out its
 * LocalFilename through StartPageModule.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SolbeTec.Plugins.CorePlugins.StartPage
{
    [DataContract]
    public class CarouselSlide
    {
        private string m_imageUrl;

        [DataMember(Name = "position")]
        public int Index { get; set; }
        [DataMember(Name = "image")]
        public string ImageUrl
        {
            get
            {
                return m_imageUrl;
            }
            set
            {
                // Returning early on an unchanged value avoids recomputing LocalFilename.
                if (m_imageUrl == value)
                    return;
                m_imageUrl = value;
                LocalFilename = StartPageModule.CarouselImageToLocalName(this);
            }
        }
        [DataMember(Name = "url")]
        public string Link { get; set; }

        // Not in JSON Values
        public string LocalFilename { get; set; }
    }

    [DataContract]
    public class Carousel
    {
        [DataMember]
        public string status { get; set; }
        [DataMember]
        public string message { get; set; }
        [DataMember]
        public string code { get; set; }
        [DataMember(Name = "slides")]
        public List<CarouselSlide> Slides { get; set; }
    }
}
