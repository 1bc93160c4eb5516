/*
 * Delegate signature passing a DnDComment together with a new text string.
 */
namespace SolbeTec.Plugins.CorePlugins.DnD.Gadgets;

public delegate void CommentChanged(DnDComment _comment, string _text);
