/*
 * Exposes HACK_SetLeft, which hands the implementer an Expression for its left side.
 */
namespace DalroMex.Feather.GML.Parser.Expressions
{
    public interface IBinaryOperatorNewParseletInterop
    {
        void HACK_SetLeft(Expression expr);
    }
}
