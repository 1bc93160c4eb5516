/*
 * Before an event resource is deleted, reports it and its full code path to ResourceTrashCan.
 */
using System.Collections.Generic;

namespace SolbeTec.Resources
{
    public class GMEventAdapter : IDEResourceAdapter
    {
        /// <summary>
        /// GetFullCodePath is called with null, and its result is the list's only entry.
        /// </summary>
        public override void PreDelete() => ResourceTrashCan.ResourceDeleted(this.Resource, new List<string>(new string[1]
        {
            (this.Resource as GMEvent).GetFullCodePath(null)
        }));

        public GMEventAdapter(ResourceBase _res)
          : base(_res)
        {
        }
    }
}
