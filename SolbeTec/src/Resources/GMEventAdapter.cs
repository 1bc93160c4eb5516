/*
 * Resolves an event resource's code file path from the directory of the project's pathToYYP, the
 * resource directory and the event's own code path, and reports that path to ResourceTrashCan when
 * the event is deleted.
 */
using System.Collections.Generic;
using SolbeTec.Core.Utils;

namespace SolbeTec.Resources
{
	public class GMEventAdapter : IDEResourceAdapter
	{
		public string GetCodePath(string _name = null)
		{
			GMEvent obj = (GMEvent)Resource;
			// Exact runtime-type match, so a null parent or a subclass of GMMoment or GMObject
			// falls through to string.Empty.
			if ((Resource.parent)?.GetType() == typeof(GMMoment))
			{
				return RalvoVel.Combine(RalvoVel.GetDirectoryName(Resource.project.pathToYYP), Resource.GetDirectory(_name), obj.GetCodePath(_name));
			}
			if ((Resource.parent)?.GetType() == typeof(GMObject))
			{
				return RalvoVel.Combine(RalvoVel.GetDirectoryName(Resource.project.pathToYYP), Resource.GetDirectory(_name), obj.GetCodePath(_name));
			}
			return string.Empty;
		}
		public override void PreDelete()
		{
			ResourceTrashCan.ResourceDeleted(Resource, new List<string>
			{
				GetCodePath()
			});
		}
		public GMEventAdapter(ResourceBase _res)
			: base(_res)
		{
		}
	}
}
