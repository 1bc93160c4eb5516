/*
 * Rule-disabling modes, with None as the zero default.
 */
namespace DalroMex.Feather.Rule.Feather;

public enum DisableRuleMode
{
	None,
	Once,
	Script,
	Scoped
}
