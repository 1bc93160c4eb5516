/*
 * One carousel banner: image URL, click link, subscription type and title, plus the local file the
 * image is cached under, which the ImageUrl setter derives from the URL.
 */
namespace SolbeTec.Plugins.MiscPlugins.StartScreen
{
    public class CarouselSlide
    {        
        public CarouselSlide(string _imageUrl, string _link, string _subsType, string _title)
        {
            ImageUrl = _imageUrl;
            Link = _link;
            SubscriptionType = _subsType;
            Title = _title;
        }

        private string m_imageUrl = "";
        public string ImageUrl
        {
            get { return m_imageUrl; }
            set 
            {
                // An unchanged value skips the cache lookup, so a slide built with an empty URL
                // keeps LocalFilename null.
                if (m_imageUrl == value)
                {
                    return;
                }

                m_imageUrl = value;
                LocalFilename = SSDownloadCache.UrlToCacheFile(ImageUrl, "Banner", ".png");
            }
        }

        public string Link { get; set; }

        public string LocalFilename { get; set; }

        public string SubscriptionType { get; set; }

        public string Title { get; set; }
    }
}
