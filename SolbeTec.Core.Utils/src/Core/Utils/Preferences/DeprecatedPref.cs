/*
 * Preference attribute flagged Deprecated; its arguments pass straight to Prefs, which still
 * parses any exclusion or search parameter.
 */
namespace SolbeTec.Core.Utils.Preferences
{
    public class DeprecatedPref : Prefs
    {
        public DeprecatedPref(string _name, string _description, string _localised, ePrefType _gadget_type, params object[] _parameters)
            : base(_name, _description, _localised, _gadget_type, _parameters)
        {
            Deprecated = true;
        }
    }
}
