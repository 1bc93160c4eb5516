/*
 * Keeps the alternative-DNS settings gadgets consistent: a checkbox, a text box for the DNS
 * address and a warning label. Add is called once per preference and picks up the checkbox or text
 * box by preference name, and SetEmptyDnsWarningLabel supplies the label. Changes to either gadget
 * re-run UpdateGadgetsRepresentation, which does nothing until all three are known.
 */
using System.Linq;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Settings;

namespace SolbeTec.Runtime;

public class DnsGadgetsMediator : ILayoutMediator
{
    /// <summary>
    /// Single shared mediator, so the gadgets registered through Add and the label set separately
    /// end up on the same object.
    /// </summary>
    public static DnsGadgetsMediator instance { get; } = new DnsGadgetsMediator();
    private CustomCheckbox useDnsFlagGadget;
    private TextBox dnsPathGadget;
    private Label mEmptyDnsWarningLabel;

    /// <summary>
    /// Preference names other than the two below are ignored.
    /// </summary>
    public void Add(GUIBase gui, Preference pref)
    {
        switch (pref.name)
        {
            case "machine.Runtime Feeds.Use alternative DNS":
                InitializeDnsFlagGadget(gui);
                break;
            case "machine.Runtime Feeds.Alternative DNS Ip":
                InitializeDnsPathGadget(gui);
                break;
        }
    }

    public void SetEmptyDnsWarningLabel(Label label)
    {
        mEmptyDnsWarningLabel = label;
    }

    private void InitializeDnsFlagGadget(GUIBase gui)
    {
        useDnsFlagGadget = gui as CustomCheckbox;
        useDnsFlagGadget.OnValueChanged.DoEveryTime(_ => UpdateGadgetsRepresentation());
    }

    private void InitializeDnsPathGadget(GUIBase gui)
    {
        dnsPathGadget = gui as TextBox;
        dnsPathGadget.OnTextChanged.DoEveryTime(_ => UpdateGadgetsRepresentation());
    }

    public void UpdateGadgetsRepresentation()
    {
        // Until all three gadgets are set, this returns without changes, so calls made during
        // partial setup are harmless.
        if (new GUIBase[] { useDnsFlagGadget, dnsPathGadget, mEmptyDnsWarningLabel }.Any(x => x == null))
        {
            return;
        }

        // Example: box checked with empty text gives true, so the label is shown; box checked with
        // text, or unchecked, hides it.
        bool showEmptyDnsWarning = useDnsFlagGadget.Checked && string.IsNullOrEmpty(dnsPathGadget.Text);
        mEmptyDnsWarningLabel.RequestDisabled = !showEmptyDnsWarning;
        // The address box is editable only while the checkbox is checked.
        dnsPathGadget.Deactivated = !useDnsFlagGadget.Checked;
    }

    public void UncheckDnsInternally()
    {
        // Needs the checkbox to have been registered through Add first. Setting Checked is
        // followed by an explicit refresh so the warning and text box follow at once.
        useDnsFlagGadget.Checked = false;
        UpdateGadgetsRepresentation();
    }

    public void InitializeGadgets()
    {
        UpdateGadgetsRepresentation();
    }
}
