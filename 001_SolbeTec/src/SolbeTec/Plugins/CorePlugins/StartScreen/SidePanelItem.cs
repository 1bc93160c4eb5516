/*
 * Plain data holder for one start screen side panel entry: its position, title, link, modal texts,
 * image URLs, subscription type and free-form metadata, with no behaviour of its own.
 */
namespace SolbeTec.Plugins.CorePlugins.StartScreen
{
    public class SidePanelItem
    {
        #region Accessors
        public int position { get; set; }
        public string title { get; set; }
        public string link { get; set; }
        public string modal_title { get; set; }
        public string modal_description { get; set; }
        public string image_url { get; set; }
        public string modal_image_url { get; set; }
        public string subscription_type { get; set; }
        public object meta_data { get; set; }
        #endregion
    }




}
