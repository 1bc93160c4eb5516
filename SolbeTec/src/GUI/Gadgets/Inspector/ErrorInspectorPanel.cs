/*
 * Shows an error message as an inspector row: a label whose localised caption takes one argument,
 * which is the error text. Both name setters replace that argument and ignore the tooltip, and
 * only the label itself counts as its name gadget.
 */
using SolbeTec;
using SolbeTec.Inspector;

namespace SolbeTec.GUI.Gadgets.Inspector
{
    public class ErrorInspectorPanel : Label, IInspectorRootGadget
    {
        public bool IsExpanded
        {
            get; set;
        } = true;

        public ErrorInspectorPanel()
        {
            Left = GUIMeasurement.NativePixels(0);
            AutoSize = true;
            LocalisationCaption = "InspectorGadget_ErrorLabel";
            StyleName = "inspector_error_label";
        }

        public ErrorInspectorPanel(string _error, bool _localised) : this()
        {
            // When _localised is true, _error is a language key and its translated string becomes
            // the argument; otherwise the text is used as is.
            LocalisationArguments = new string[] { _localised ? Core.Utils.Language.GetString(_error) : _error };
        }

        public void SetNameAndTooltip(string _name, string _tooltip)
        {
            LocalisationArguments = new string[] { _name };
        }

        public void SetLocalisedNameAndTooltip(string _name, string _tooltip, params string[] _args)
        {
            LocalisationArguments = new string[] { Core.Utils.Language.GetString(_name) };
        }

        public bool IsNameGadget(GUIBase _gadget)
        {
            return _gadget == this;
        }
    }
}
