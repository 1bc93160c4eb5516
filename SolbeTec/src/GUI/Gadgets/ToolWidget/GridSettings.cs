using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using System.Collections.Generic;

namespace SolbeTec.GUI.Gadgets.ToolWidget
{
	/// <summary>
	/// Saveable grid settings for the room editor.
    /// </summary>
    public class GridSettings
    {
        /// <summary>
        /// The preference slider limits spacing to 1..1024; values loaded from XML are not clamped
        /// here.
        /// </summary>
        [Prefs( "XSpacing", 1, "Horizontal pixel spacing", "gridsettings_xspacing", ePrefType.slider, 1, 1024 )]
		public int XSpacing { get; set; }

        [Prefs( "YSpacing", 2, "Vertical pixel spacing", "gridsettings_yspacing", ePrefType.slider, 1, 1024 )]
		public int YSpacing { get; set; }

        public const string DisplayGridPref = "DisplayGrid";

        [Prefs( DisplayGridPref, 3, "Display Grid", "gridsettings_displaygrid" )]
        public bool DisplayGrid { get; set; }

        [Prefs( "SnapToGrid", 4, "Snap to Grid", "gridsettings_snaptogrid" )]
        public bool SnapToGrid { get; set; }

        [CSS( "grid_colour", "Colour of the grid in the room editor" )]
        [Prefs( "Colour", 5, "Line Colour", "gridsettings_colour", ePrefType.colour )]
        public Colour GridColour { get; set; }

		/// <summary>
        /// Constructor function.
        /// </summary>
        public GridSettings()
        {
            DisplayGrid = false;
            SnapToGrid = false;
            XSpacing = 16;
            YSpacing = 16;
            // Default opaque black, with alpha in the top byte.
            GridColour = new Colour( 0xff000000 );
        }

        public GridSettings( GridSettings _gs )
        {
            Init( _gs );
        }

        /// <summary>
        /// Inits values with another version of gridsettings - "Copy" constructor.
        /// </summary>
        /// <param name="_gs">Source grid settings</param>
        internal void Init( GridSettings _gs )
        {
            DisplayGrid = _gs.DisplayGrid;
            SnapToGrid = _gs.SnapToGrid;
            XSpacing = _gs.XSpacing;
            YSpacing = _gs.YSpacing;
            // The colour is copied so the two settings never share one Colour instance.
            GridColour = new Colour( _gs.GridColour );
        }
         
        /// <summary>
        /// Save the grid settings to an xml node
        /// </summary>
        /// <param name="_document">The document node</param>
        /// <param name="_node">The parent node of the GridSettings node</param>
        public void SaveXml(XmlDocument _document, XmlElement _node)
        {
            XmlElement gridsettingsnode = _document.CreateElement("GridSettings");
            _node.AppendChild(gridsettingsnode);

            gridsettingsnode.SetAttribute("XSpacing", XSpacing.ToString());
            gridsettingsnode.SetAttribute("YSpacing", YSpacing.ToString());
            gridsettingsnode.SetAttribute( DisplayGridPref, DisplayGrid.ToString());
            gridsettingsnode.SetAttribute("SnapToGrid", SnapToGrid.ToString());
            gridsettingsnode.SetAttribute("GridColour", GridColour.ToString());
        }

        /// <summary>
        /// Load the grid settings from an xml node.
        /// </summary>
        /// <param name="_node">The parent node containing the GridSettings node</param>
		public void LoadXml( XmlNode _node )
        {
            XmlNode gridsettingsnode = _node.SelectSingleNode("GridSettings");
            // Without a GridSettings node every current value is left unchanged.
            if ( gridsettingsnode?.Attributes != null )
            {
                // Read as float and truncated, so a stored "16.7" becomes 16; missing attributes
                // fall back to 16.
                XSpacing = (int) float.Parse(gridsettingsnode.Attributes["XSpacing"]?.Value ?? "16");
                YSpacing = (int) float.Parse(gridsettingsnode.Attributes["YSpacing"]?.Value ?? "16");
                DisplayGrid = bool.Parse(gridsettingsnode.Attributes[DisplayGridPref]?.Value ?? "False");
                SnapToGrid = bool.Parse(gridsettingsnode.Attributes["SnapToGrid"]?.Value ?? "False");
                
                string colourhex = gridsettingsnode.Attributes["GridColour"]?.Value;
                // A missing colour resets to opaque black instead of keeping the current colour.
                GridColour = colourhex != null ? (Colour)colourhex : new Colour(0xFF000000);
            }
        }
    }



    /// <summary>
    /// This class avoids shared references when caching old GridSettings
    /// when switching between a gm81 and gmx project for the same resource tab.
    /// </summary>
    public class GridSettingsCache
    {
        /// <summary>
        /// The static dictionary which stores the cache.
        /// </summary>
        private static Dictionary<string, GridSettings> ms_settings;

        /// <summary>
        /// Stores the settings in the cache.
        /// </summary>
        /// <param name="_key">The identifier to base the storage id on.</param>
        /// <param name="_gs">GridSettings to to store.</param>
        public static void StoreSettings( string _key, GridSettings _gs )
        {
            if ( string.IsNullOrEmpty( _key) || _gs == null ) return;

            if ( ms_settings == null )
            {
                ms_settings = new Dictionary<string, GridSettings>();
            }

            // Keys are scoped by project name, so the same key in different projects stays
            // separate; with no project the prefix is empty, e.g. ":room0".
            string settingKey = ( ProjectManager.Current?.name ?? string.Empty ) + ":" + _key;
            // A copy is stored so later edits to the caller's object do not change the cache.
            ms_settings[ settingKey ] = new GridSettings( _gs );
        }

        /// <summary>
        /// Loads the settings from the cache
        /// </summary>
        /// <param name="_key">The identifier to base the cache retrieval on</param>
        /// <param name="_gs">The grid settings to load into</param>
        /// <returns>True if the settings were found in the cache</returns>
        public static bool LoadSettings( string _key, GridSettings _gs )
        {
            if ( ms_settings == null || _gs == null || string.IsNullOrEmpty( _key ) )
            {
                return false;
            }

            string settingKey = ( ProjectManager.Current?.name ?? string.Empty ) + ":" + _key;
            if ( ms_settings.TryGetValue( settingKey, out GridSettings settings ) )
            {
                // Copies into the caller's instance, so the cached entry stays independent.
                _gs.Init( settings );
                return true;
            }
            return false;
        }
    }
}
