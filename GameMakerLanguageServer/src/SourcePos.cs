using OmniSharp.Extensions.LanguageServer.Protocol.Models;

namespace GameMakerLanguageServer
{
	/// <summary>
	/// Simple record for tracking position in source code.
	/// Line and Column are 1-indexed. AKA if you're going to use them for
	/// indexing an array or string, you'll want to subtract 1 from each of them.
	/// </summary>
	public record struct SourcePos(int Line, int Column);
}
