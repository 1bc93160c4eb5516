/*
 * Root gadget contract: an expanded state, setters for a plain or localised name and tooltip, and
 * a check for its name gadget.
 */
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.Inspector
{
    public interface IInspectorRootGadget
    {
        bool IsExpanded { get; set; }
        void SetNameAndTooltip(string _name, string _tooltip);
        void SetLocalisedNameAndTooltip(string _name, string _tooltip, params string[] _args);

        bool IsNameGadget(GUIBase _gadget);
    }
}
