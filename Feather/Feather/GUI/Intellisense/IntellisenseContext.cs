using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using DalroMex.Feather.GML.Lexer;
using DalroMex.Feather.GML.Parser;
using DalroMex.Feather.GML.Parser.Expressions;
using DalroMex.Feather.Utility;
using FendaRen;

namespace DalroMex.Feather.GUI.Intellisense
{
	/// <summary>
	/// Holds an aggregation of the scopes built by the last parsing of an associated resource. This includes all
	/// resource types: scripts, methods, objects, rooms, ...
	/// </summary>
	/// <remarks>
	/// <para>
	/// A context can also be a 'meta context' for methods that also contain anonymous methods. If this is the case, a
	/// meta context will contain meta information about the anonymous methods. For example, all local variables that
	/// each anonymous method has access to by capturing them.
	/// </para>
	/// <para>
	/// A meta context also holds processed component parts for a resource script, such as the ASTs and their respective
	/// local ResourceContexts.
	/// </para>
	/// </remarks>
	public sealed class IntellisenseContext
	{
		/// <summary>
		/// A mapping from <see cref="ContextType" /> to a number where greater numbers are of higher priority in cases
		/// where multiple contexts are nested together.
		/// </summary>
		private static readonly Dictionary<ContextType, int> ContextPriority = new Dictionary<ContextType, int>
		{
			[ContextType.None]								= -1,
			[ContextType.Script]							= 0,
			[ContextType.Function]							= 2,
			[ContextType.Struct]							= 1,
			[ContextType.Object]							= 0,
			[ContextType.Event]								= 0,
			[ContextType.Timeline]							= -1,
			[ContextType.Moment]							= 0,
			[ContextType.RoomCreationCode]					= 0,
			[ContextType.InstanceCreationCode]				= 0,
			[ContextType.Enum]								= 3
		};

		/// <summary>
		/// Represents a context that was encountered at a particular spot in the script.
		/// </summary>
		public sealed class ScopeCapture
		{
			/// <summary>
			/// Local may be null only when the constructor is not called, because the constructor
			/// reads local.Type and would throw on a null local.
			/// </summary>
			public ResourceContext Local { get; }
			public ResourceContext Self { get; }
			public ResourceContext Other { get; }
			public CursorPos Start { get; }
			public CursorPos End { get; }

			public ScopeCapture(ResourceContext local, ResourceContext self, ResourceContext other,
				Token start, Token end)
			{
				if (start == null)
					throw new ArgumentNullException(nameof(start));

				if (end == null)
					throw new ArgumentNullException(nameof(end));

				// Token lines and columns are one-based and the editor's CursorPos ones are
				// zero-based, so the start and end lines and columns all subtract one.
				int startLine = start.Line - 1;
				int startColumn = start.Column - 1;

				int endLine = end.Line - 1;
				// The end column points past the last character of the end token. A token with no
				// value adds nothing, so the end stays at its column.
				int endColumn = end.Column - 1 + (end.Value?.Length ?? 0);

				// Script and event scopes cover the whole resource, so their end is pushed to the
				// last possible line. A cursor below the last token still resolves to them.
				if (local.Type == ContextType.Event || local.Type == ContextType.Script)
					endLine = Int32.MaxValue;

				this.Local = local;
				this.Self = self;
				this.Other = other;
				this.Start = new CursorPos { Line = startLine, Column = startColumn };

				// A zero-width scope (start equals end) gets its end moved one line down, so the
				// cursor range check in GetScopeAtCursorPos can still match it.
				if (startLine == endLine && startColumn == endColumn)
					this.End = new CursorPos { Line = endLine + 1, Column = endColumn };
				else
					this.End = new CursorPos { Line = endLine, Column = endColumn };
			}

			public override string ToString() => $"{Start.GetPos()} - {End.GetPos()}; " +
				$"Local = {(Local == null ? "(null)" : Local.Name)}; " +
				$"Self = {(Self == null ? "(null)" : Self.Name)}; " +
				$"Other = {(Other == null ? "(null)" : Other.Name)}";
		}

		/// <summary>
		/// The captured contexts of the associated resource.
		/// </summary>
		public List<ScopeCapture> Scopes { get; }

		public IntellisenseContext()
		{
			this.Scopes = new List<ScopeCapture>(4);
		}

		/// <summary>
		/// Resets this context back to the initial state, clearing all held resources for future regeneration.
		/// </summary>
		public void Reset()
		{
			Scopes.Clear();
		}

		/// <summary>
		/// Retrieves a scope that was captured at the given position in the script. When multiple scopes overlap, the
		/// one with the highest priority will be reported.
		/// </summary>
		/// <param name="pos">An editor position.</param>
		public ScopeCapture GetScopeAtCursorPos(int line, int column) => GetScopeAtCursorPos(new CursorPos { Line = line, Column = column });

		public ScopeCapture GetScopeAtCursorPos(CursorPos pos)
		{
			if (pos == null)
				throw new ArgumentNullException(nameof(pos));

			ScopeCapture result = null;

			// This is a linear scan over every capture. Order matters for ties, because a later
			// capture with equal priority and an equal or enclosed span replaces an earlier one.
			for (int i = 0; i < Scopes.Count; i++)
			{
				ScopeCapture capture = Scopes[i];

				// Is position within the scope?
				if (DocumentUtility.CompareCursorPos(capture.Start, pos) <= 0 &&
					DocumentUtility.CompareCursorPos(capture.End, pos) >= 0)
				{
					// A capture only replaces the current result when it lies inside the result's
					// span and has equal or higher priority. An enclosing scope never displaces a
					// nested one found earlier.
					if (result == null)
						result = capture;
					else
					{
						// We need to check which context has a higher priority and is feasibly within the current
						// context we already have (e.g. it is more local or the current scope forms a function that
						// closes off other capture scopes)

						if (DocumentUtility.CompareCursorPos(result.Start, capture.Start) <= 0 &&
							DocumentUtility.CompareCursorPos(result.End, capture.End) >= 0 &&
							ContextPriority[result.Local.Type] <= ContextPriority[capture.Local.Type])
						{
							result = capture;
						}
					}
				}
			}

			// This is null when no capture contains the position, for example when Scopes is empty
			// after Reset.
			return result;
		}

		/// <summary>
		/// Marks a specified expression as a new scope in the meta context that takes the contexts of the scopes given
		/// to this class instance.
		/// </summary>
		/// <param name="expression">The expression to mark as a scope.</param>
		[DebuggerStepThrough]
		public void MarkScope(Expression expression, ResourceContext local, ResourceContext self, ResourceContext other = null)
		{
			if (expression == null)
				throw new ArgumentNullException(nameof(expression));

			// Expressions without both boundary tokens are skipped silently, because a capture
			// cannot be positioned without them.
			if (expression.StartToken != null && expression.EndToken != null)
				Scopes.Add(new ScopeCapture(local, self, other, expression.StartToken, expression.EndToken));
		}

		/// <summary>
		/// This throws KeyNotFoundException for a ContextType that has no entry in ContextPriority.
		/// </summary>
		public static int GetContextPriority(ContextType type) => ContextPriority[type];
	}
}
