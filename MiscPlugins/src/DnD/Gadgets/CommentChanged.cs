/*
 * Declares a callback type that receives a DnD comment together with its text.
 */
namespace SolbeTec.Plugins.MiscPlugins.DnD.Gadgets
{
    public delegate void CommentChanged(DnDComment _comment, string _text);
}
