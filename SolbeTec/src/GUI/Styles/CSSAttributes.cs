/*
 * Two attributes carry style metadata: CSS holds a name, an optional description and a mode that
 * defaults to eCSSMode.Style, and CSSFlags holds a value of eCSSFlags.
 */
using Newtonsoft.Json;
using System;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;
using SolbeTec.FileAPI;
using SolbeTec.GUI.Themes;

namespace SolbeTec.GUI.Styles
{
    public class CSS : Attribute
    {
        public string name;
        public string description;
        public eCSSMode mode;

        /// <summary>
        /// Only _name is required; when the description is omitted it is stored as an empty string,
        /// not null.
        /// </summary>
        public CSS(string _name, string _description = "", eCSSMode _mode = eCSSMode.Style)
        {
            name = _name;
            description = _description;
            mode = _mode;
        }
    }
    
    public class CSSFlags : Attribute
    {
        public eCSSFlags Flags;

        public CSSFlags(eCSSFlags _flags)
        {
            Flags = _flags;
        }
    }
}
