using SolbeTec.Resources;

namespace SolbeTec.GUI
{
	/// <summary>
	/// A layer that can run a filter or effect: which effect, whether it is on, and the values of
	/// the effect's parameters. Room layers and UI effect layers both carry one.
	/// </summary>
	public interface IEffectLayer : IChangeable
	{
		string effectType { get; set; }
		bool effectEnabled { get; }
		ResourceList<GMEffectProp> properties { get; set; }
	}
}
