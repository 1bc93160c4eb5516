using System;

namespace SolbeTec.Resources
{
	/// <summary>
	/// One text document a resource provides: the resource it belongs to, the path of its file (worked
	/// out on each read, as it follows the resource), its display name and icon.
	/// </summary>
	public sealed class DocumentLink
	{
		private readonly Func<string> m_pathGetter;
		private readonly bool m_disableNameLocalization;

		public ResourceBase Resource { get; }
		public string Path => m_pathGetter();
		public string Name { get; }
		public object[] NameArguments { get; }
		public string IconPath { get; }
		public bool IsDocumentVisualized { get; init; }

		public DocumentLink(ResourceBase resource, Func<string> path, string name, object[] nameArguments, bool disableNameLocalization, string iconComponent)
		{
			Resource = resource;
			m_pathGetter = path ?? throw new ArgumentNullException(nameof(path));
			Name = name;
			NameArguments = nameArguments;
			m_disableNameLocalization = disableNameLocalization;
			IconPath = iconComponent;
		}
	}
}
