using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;
using SolbeTec.Resources;
using SolbeTec.GMLParserLibrary;
using SolbeTec.TextEditor;

namespace SolbeTec.MVCFormat
{
	/// <summary>
	/// Base of the validation attributes that check a name: gives them the variable-name and
	/// keyword tests.
	/// </summary>
	public abstract class ValidationAttributeAndName : ValidationAttribute
	{
		private static readonly Regex ms_variableName = new Regex(@"^[A-Za-z_][A-Za-z0-9_]*$");

		/// <summary>
		/// A letter or underscore, then letters, digits and underscores.
		/// </summary>
		protected bool IsValidVariableName(string _name)
		{
			return !string.IsNullOrEmpty(_name) && ms_variableName.IsMatch(_name);
		}

		/// <summary>
		/// True when the name does not parse as an expression in the project's language (it is a
		/// keyword or reserved); false when no project is open.
		/// </summary>
		protected bool IsValueKeyword(string _value)
		{
			if (ProjectManager.Current == null)
			{
				return false;
			}
			if (ProjectManager.Current.isEcma)
			{
				return new JavaScriptParser().ParseExpression(_value).m_errors.Count != 0;
			}
			return GMLParserFactory.New().ParseExpression(_value, false, false).m_errors.Count != 0;
		}
	}
}
