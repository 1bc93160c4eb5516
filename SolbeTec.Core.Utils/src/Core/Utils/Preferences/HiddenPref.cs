/*
 * Preference attribute flagged Hidden; it takes no gadget parameters, so none are parsed.
 */
namespace SolbeTec.Core.Utils.Preferences
{
    public class HiddenPref : Prefs
    {
        public HiddenPref(string _name, string _description, string _localised, ePrefType _gadget_type)
            : base(_name, _description, _localised, _gadget_type)
        {
            Hidden = true;
        }
    }
}
