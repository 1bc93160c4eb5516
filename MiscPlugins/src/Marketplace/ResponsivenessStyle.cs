/*
 * Style whose "levels" CSS property holds responsiveness width thresholds, defaulting to four
 * values from 800 down to 300.
 */
using SolbeTec.GUI.Styles;

namespace SolbeTec.Plugins.MiscPlugins.Marketplace
{
    internal class ResponsivenessStyle : GUIStyle
    {
        [CSS("levels", "responsiveness levels")]
        public int[] Levels { get; set; }

        /// <summary>
        /// Returns 0 when Levels has been set to null.
        /// </summary>
        public int LevelCount
        {
            get
            {
                if (Levels != null) 
                {
                    return Levels.Length;
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// No bounds handling here: a null Levels or an out-of-range index throws the usual array
        /// exceptions.
        /// </summary>
        public int this[int _index]
        {
            get
            {
                return Levels[_index];
            }
        }

        public ResponsivenessStyle(string _stylename) : base()
        {
            Levels = new int[4]; //default size
            Levels[3] = 300;
            Levels[2] = 470;
            Levels[1] = 650;
            Levels[0] = 800;

            StyleName = _stylename;
        }
    }
}
