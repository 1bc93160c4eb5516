using System.Collections.Generic;

namespace SolbeTec.Resources
{
	/// <summary>
	/// A resource that holds text documents the code editor can open, with the commands that create,
	/// delete and offer a context menu for them (null where the resource has none).
	/// </summary>
	public interface IProvideText
	{
		IReadOnlyList<DocumentLink> DocumentLinks { get; }
		string? CreateNewDocumentCommand { get; }
		string? DeleteDocumentCommand { get; }
		string? DocumentContextMenuCommand { get; }
		string? DocumentLinksSourceProperty { get; }
	}
}
