/*
 * Declares an inspector test that creates its gadget as a Label.
 */
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.Plugins.MiscPlugins.Inspector.Tests
{
    interface IInspectorTest
    {
        Label CreateGadget();
    }
}
