/*
 * Adds no overrides, so every visit falls through to the RewriteVisitor base behaviour.
 */
using DalroMex.Feather.GML.Rewriting;

namespace DalroMex.Feather.Rule.Rewriting
{
    internal sealed class DoNothingRewriter : RewriteVisitor
    {
    }
}
