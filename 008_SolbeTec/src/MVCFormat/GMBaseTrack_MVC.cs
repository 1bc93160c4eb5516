namespace SolbeTec.MVCFormat
{
	using MVC = SolbeTec.MVC;
	using SolbeTec.MVC.Sequences;

	using SolbeTec.Core.CodeGen;
	using SolbeTec.Inspector;
	using SolbeTec.Resources.InspectorGUI;
	using SolbeTec.GUI.Gadgets.Sequences;
	using Microsoft.Xna.Framework;
}
