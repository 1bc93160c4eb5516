/*
 * Pairs a lint code and message with a reflected property on a lint database object, so Type reads
 * and writes that property directly instead of keeping its own copy. The constructor rejects null
 * for all four arguments.
 */
using System;
using System.Reflection;

namespace SolbeTec.TextEditor2
{
	public sealed class LintMessageMetadata
	{
		private readonly PropertyInfo typeProperty;
		private readonly object lintDatabase;

		public string Code { get; }

		public string Message { get; }

		/// <summary>
		/// Each get or set goes through reflection on lintDatabase, so changes to that property
		/// elsewhere are seen here.
		/// </summary>
		public LintType Type
		{
			get => (LintType)typeProperty.GetValue(lintDatabase);
			set => typeProperty.SetValue(lintDatabase, value);
		}

		public LintMessageMetadata(string code, string message, PropertyInfo typeProperty, object lintDatabase)
		{
			Code = code ?? throw new ArgumentNullException(nameof(code));
			Message = message ?? throw new ArgumentNullException(nameof(message));
			this.typeProperty = typeProperty ?? throw new ArgumentNullException(nameof(typeProperty));
			this.lintDatabase = lintDatabase ?? throw new ArgumentNullException(nameof(lintDatabase));
		}
	}
}
