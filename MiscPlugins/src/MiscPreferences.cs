using SolbeTec.Core;
using SolbeTec.Core.Utils.Preferences;
using System.Runtime.Serialization;

namespace SolbeTec.Plugins.MiscPlugins
{
    [DataContract]
    class MiscPreferences
    {
        /// <summary>
        /// Not a DataMember, so data-contract serialization leaves it out; it starts false from the
        /// constructor. A button: its change opens the platform image generator (InitMiscPreferences).
        /// </summary>
        [Prefs("game.Main Options.General.Generate Images", -1, "Generate Project Images", "Views_Menu_ImageGenerator", ePrefType.button, new object[] { })]
        public bool generate_images { get; set; }

        public MiscPreferences()
        {
            generate_images = false;
        }
    }
}
