/*
 * Nests the choice between legacy and new node mouse-down handling inside a static DataTree class.
 */
namespace SolbeTec.GUI.Gadgets
{
    public static class DataTree
    {
        public enum eNodeMouseDownHandling : int
        {
            Legacy = 0,
            New = 1,
        }
    }
}
