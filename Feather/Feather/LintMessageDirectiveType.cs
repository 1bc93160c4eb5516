/*
 * Lists lint directive kinds: none, disable, restore, disable once and use profile, numbered 0 to
 * 4.
 */
namespace DalroMex.Feather
{
    public enum LintMessageDirectiveType
    {
        None = 0,
        Disable = 1,
        Restore = 2,
        DisableOnce = 3,
        UseProfile = 4,
    }
}
