namespace SolbeTec.MVCFormat
{
	using MVC = SolbeTec.MVC;
	using SolbeTec.MVC.Sequences;

	using SolbeTec.Inspector;
	using SolbeTec.GUI.Gadgets.Sequences;
}
