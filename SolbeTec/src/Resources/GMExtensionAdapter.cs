/*
 * Builds an extension's folder path by joining the directory of the project's pathToYYP with the
 * extension's own directory.
 */
using SolbeTec.Core.Utils;

namespace SolbeTec.Resources
{
	public class GMExtensionAdapter : IDEResourceAdapter
	{
		public string GetExtensionDirectory()
		{
			GMExtension item = (GMExtension)Resource;
			return RalvoVel.Combine(RalvoVel.GetDirectoryName(item.project.pathToYYP), item.GetDirectory());
		}
		public GMExtensionAdapter(ResourceBase _res)
			: base(_res)
		{
		}
	}
}
