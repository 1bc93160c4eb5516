/*
 * Declares a visitor over GML expressions with one Visit overload for each of 36 node types, from
 * statement forms such as If, Switch and TryCatchFinally to leaves such as Number, String and
 * Identifier. Each overload returns T, so one implementation can compute any kind of result per
 * node. Adding a node type means adding an overload here, and every implementing visitor must then
 * supply it.
 */
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.GML.Parser.Expressions.Statements;

namespace DalroMex.Feather.GML.Parser.Visitors
{
    /// <summary>
    /// The out modifier makes T covariant, so an IExpressionVisitor&lt;string&gt; can be used where
    /// an IExpressionVisitor&lt;object&gt; is expected.
    /// </summary>
    public interface IExpressionVisitor<out T>
    {
        T Visit(FunctionExpression expression);
        T Visit(NewExpression expression);
        T Visit(DeleteExpression expression);
        T Visit(TryCatchFinallyExpression expression);
        T Visit(ThrowExpression expression);
        T Visit(StructLiteralExpression expression);
        T Visit(BreakExpression expression);
        T Visit(ContinueExpression expression);
        T Visit(DoUntilExpression expression);
        T Visit(ExitExpression expression);
        T Visit(ForExpression expression);
        T Visit(IfExpression expression);
        T Visit(RepeatExpression expression);
        T Visit(ReturnExpression expression);
        T Visit(SwitchExpression expression);
        T Visit(VarExpression expression);
        T Visit(WhileExpression expression);
        T Visit(WithExpression expression);
        T Visit(EnumExpression expression);
        T Visit(EmptyExpression expression);
        T Visit(AccessorExpression expression);
        T Visit(ArrayExpression expression);
        T Visit(ArrayLiteralExpression expression);
        T Visit(BinaryOperatorExpression expression);
        T Visit(BlockExpression expression);
        T Visit(BooleanExpression expression);
        T Visit(CallExpression expression);
        T Visit(IdentifierExpression expression);
        T Visit(MacroExpression expression);
        T Visit(NumberExpression expression);
        T Visit(PostfixOperatorExpression expression);
        T Visit(PrefixOperatorExpression expression);
        T Visit(ScriptExpression expression);
        T Visit(StringExpression expression);
        T Visit(TernaryExpression expression);
        T Visit(EndOfScriptExpression expression);
    }
}
