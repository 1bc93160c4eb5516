/*
 * Parameterless void callback; handlers receive nothing identifying which button was selected.
 */
namespace SolbeTec.GUI.Gadgets.Radio
{
    public delegate void RadioButtonSelectedCallback();
}
