/*
 * Before an event resource is deleted, hands the event and its single code file to
 * ResourceTrashCan so the file goes along with it.
 */
using System.Collections.Generic;

namespace SolbeTec.Resources
{
	public class GMEventAdapter : IDEResourceAdapter
	{
		public GMEventAdapter(ResourceBase _res) : base(_res)
		{
		}

		public override void PreDelete()
		{
			List<string> filesToDelete = new List<string>();
			filesToDelete.Add((Resource as GMEvent).GetFullCodePath());

			ResourceTrashCan.ResourceDeleted(Resource, filesToDelete);
		}
	}
}
