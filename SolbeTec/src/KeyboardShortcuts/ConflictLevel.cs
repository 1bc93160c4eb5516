/*
 * Scopes of a shortcut conflict; Local is zero, so an unset field reads as Local.
 */
namespace SolbeTec.KeyboardShortcuts
{
	public enum ConflictLevel
	{
		Local,
		Global,
	}		
}
