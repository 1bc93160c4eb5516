namespace SolbeTec.Plugins.MiscPlugins.StartScreen
{
    /// <summary>
    /// One blank project template: read from the .json beside its .yyz (BlankTemplates), the
    /// button it is offered with on the start screen (caption, icon, title, description and info
    /// are language keys), and where it sorts among the others.
    /// </summary>
    internal class BlankTemplateInfo
    {
        public string Title { get; set; }
        public string ButtonCaption { get; set; }
        public string Description { get; set; }
        public string Info { get; set; }
        public string ButtonIcon { get; set; }
        public int SortOrder { get; set; }
        public string YYZFile { get; set; }
    }
}
