/*
 * Lists lint message sort orders by code, message or resource; each even value is ascending, and
 * the odd value after it is the descending form.
 */
namespace DalroMex.Feather.GUI.Gadgets
{
    public enum LintMessageSortBy
    {
        Code = 0,
        CodeDescending = 1,
        Message = 2,
        MessageDescending = 3,
        Resource = 4,
        ResourceDescending = 5,
    }
}
