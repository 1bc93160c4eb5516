/*
 * Lists lint profile levels, from None (0) through syntax errors and type errors to All (3).
 */
namespace DalroMex.Feather.Config
{
    public enum LintProfile
    {
        None = 0,
        SyntaxErrors = 1,
        TypeErrors = 2,
        All = 3,
    }
}
