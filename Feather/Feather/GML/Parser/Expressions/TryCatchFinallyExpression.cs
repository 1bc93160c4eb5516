/*
 * Node for a try statement. It holds the try body, the catch keyword, capture token and catch
 * body, and then the finally keyword and body. Its own Token doubles as the try keyword. Both
 * constructors take every part explicitly, and the second accepts any Expression as the source of
 * base data.
 */
using System.Diagnostics;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser.Visitors;

namespace DalroMex.Feather.GML.Parser.Expressions
{
	public sealed class TryCatchFinallyExpression : Expression
	{
		/// <summary>
		/// An alias: the try keyword is the node's base Token, so the base comparison covers it.
		/// </summary>
		public Token TryToken => Token;

		public Expression Try { get; }

		public Token CatchToken { get; }

		public Token CatchCaptureToken { get; }

		/// <summary>
		/// Null when there is no capture token.
		/// </summary>
		public string CatchCapture => CatchCaptureToken?.Value;

		public Expression Catch { get; }

		public Token FinallyToken { get; }

		public Expression Finally { get; }

		public TryCatchFinallyExpression(Token token, Expression @try, 
			Token catchToken, Token catchCaptureToken, Expression @catch,
			Token finallyToken, Expression @finally)
			: base(token)
		{
			this.Try = @try;
			this.CatchToken = catchToken;
			this.CatchCaptureToken = catchCaptureToken;
			this.Catch = @catch;
			this.FinallyToken = finallyToken;
			this.Finally = @finally;
		}

		public TryCatchFinallyExpression(Expression expression, Expression @try,
			Token catchToken, Token catchCaptureToken, Expression @catch,
			Token finallyToken, Expression @finally)
			: base(expression)
		{
			this.Try = @try;
			this.CatchToken = catchToken;
			this.CatchCaptureToken = catchCaptureToken;
			this.Catch = @catch;
			this.FinallyToken = finallyToken;
			this.Finally = @finally;
		}

		[DebuggerStepThrough]
		public override T Accept<T>(IExpressionVisitor<T> visitor)
		{
			return visitor.Visit(this);
		}

		public override bool NodeEquals(Expression other)
		{
			if (ReferenceEquals(this, other))
				return true;

			if (other is not TryCatchFinallyExpression tryExpr)
				return false;

			// Compares the three bodies first, then the catch, capture and finally tokens, and
			// only then the base.
			return Equals(this.Try, tryExpr.Try)
				&& Equals(this.Catch, tryExpr.Catch)
				&& Equals(this.Finally, tryExpr.Finally)
				&& Token.Equals(this.CatchToken, tryExpr.CatchToken)
				&& Token.Equals(this.CatchCaptureToken, tryExpr.CatchCaptureToken)
				&& Token.Equals(this.FinallyToken, tryExpr.FinallyToken)
				&& base.NodeEquals(other);
		}
	}
}
