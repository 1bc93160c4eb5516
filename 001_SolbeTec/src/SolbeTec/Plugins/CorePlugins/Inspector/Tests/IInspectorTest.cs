/*
 * Inspector test contract whose single method produces a Label gadget.
 */
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.Plugins.CorePlugins.Inspector.Tests;

interface IInspectorTest
{
	public Label CreateGadget();
}
