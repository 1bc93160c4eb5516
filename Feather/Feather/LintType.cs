/*
 * Lists lint message types, from Error (0) through Warn and Suggestion to Ignore (3).
 */
namespace DalroMex.Feather
{
    public enum LintType
    {
        Error = 0,
        Warn = 1,
        Suggestion = 2,
        Ignore = 3,
    }
}
