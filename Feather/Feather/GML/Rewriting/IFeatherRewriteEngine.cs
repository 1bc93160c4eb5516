namespace DalroMex.Feather.GML.Rewriting
{
	/// <summary>
	/// Applies a rewriter to the project's code: the IDE's <see cref="RewriteEngine"/> writes through its
	/// documents; the language server's also builds workspace edits (an object, since Feather has no
	/// protocol types).
	/// </summary>
	public interface IFeatherRewriteEngine
	{
		void ApplyToAll(RewriteVisitor visitor, bool notifyUser = true);
		bool ApplyTo(ResourceContext context, RewriteVisitor visitor, bool notifyUser = true, bool reparse = true);
		object GenerateWorkspaceEdit(RewriteVisitor visitor, bool notifyUser = true);
	}
}
