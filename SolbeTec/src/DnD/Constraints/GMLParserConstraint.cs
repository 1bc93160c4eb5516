/*
 * Decides whether text typed into a drag-and-drop input is acceptable by wrapping it in a small
 * probe snippet chosen by the flags and checking that it parses without errors, with the GML
 * parser or, for ECMA projects, a JavaScript parser.
 */
using SolbeTec.GMLParserLibrary;
using SolbeTec.Resources;
using SolbeTec.TextEditor;

namespace SolbeTec.DnD.Constraints
{
	public class GMLParserConstraint : IDnDInputConstraint<string>
	{
		public bool RequireVariable { get; set; }
		public bool AcceptEmpty { get; set; }
		public bool RequireConstant { get; set; }
		public bool RequireObjVarValue { get; set; }
		public bool RequireObjVarName { get; set; }

		/// <summary>
		/// Flags are tested in a fixed order and the first set flag decides, so with
		/// RequireConstant and RequireVariable both set, input "x" is only checked as "x==m".
		/// </summary>
		public bool CanAcceptInput(string _input)
		{
			if (this.AcceptEmpty && string.IsNullOrEmpty(_input))
				return true;
			if (this.RequireConstant)
				return IsValidExpression(_input + "==m", false);
			if (this.RequireVariable)
				return IsValidExpression(_input + "=0", true);
			if (this.RequireObjVarName)
				return CoreValidation.IsValidVariableName(_input);
			if (this.RequireObjVarValue)
			{ //We want to test valid expressions on the right-hand side of variable assignment so strip any trailing character that would cause syntax failure.
				var inputStripped = _input.TrimEnd(' ',';');
				return IsValidExpression("m=(" + inputStripped + ")", true);
			}

			// With no flag set, the raw input must parse as an expression on its own.
			return IsValidExpression(_input, false);
		}

		public bool TryMakeInputAcceptable(string _declinedInput, out string _acceptedInput)
		{
			_acceptedInput = string.Empty;
			return false;
		}
		
		/// <summary>
		/// The GML parser is used when there is no current project; _statement reaches only that
		/// parser, and the JavaScript path ignores it.
		/// </summary>
		private static bool IsValidExpression(string _expr, bool _statement)
		{
			var project = ProjectInfo.Current;
			if(project == null || !project.isEcma)
				return GMLParserFactory.New().ParseExpression(_expr, _statement).m_errors.Count == 0;

			return (new JavaScriptParser()).ParseExpression(_expr).m_errors.Count == 0;
		}
	}
}
