/*
 * Holds the ordered slides that CarouselManager builds from the server response.
 */
using System.Collections.Generic;

namespace SolbeTec.Plugins.MiscPlugins.StartScreen
{
    public class Carousel
    {
        public List<CarouselSlide> Slides { get; set; }
    }
}
