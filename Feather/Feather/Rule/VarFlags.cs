/*
 * Gives variable flags, with NONE as 0 and VISIBLE as 1.
 */
namespace DalroMex.Feather.Rule
{
    internal enum VarFlags
    {
        NONE = 0,
        VISIBLE = 1,
    }
}
