using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets.Documents;

namespace SolbeTec.Resources
{
    /// <summary>
    /// The base class of XXXResourceAdapters (which adapt a resource for the new UI, where appropriate).
    /// These wrappers exist for two reasons:
    /// 1) To avoid getting the new UI (which should be "pure" MVVM) overloaded (and ugly) by old code.
    /// 2) To help out some cases where the new UI needs somewhere to store GUI-related information about
    ///    a resource, which should NOT be part of the resource.
    /// </summary>
    public class IDEResourceAdapter : ResourceAdapter
    {
        private string mIconFile;

        /// <summary>
        /// What saving the resource takes beside its .yy (the resource types' adapters add theirs);
        /// nothing by default.
        /// </summary>
        public virtual IEnumerable<ExecutableCommandFramework.IExecutableCommand> GetSaveCommands()
        {
            yield break;
        }

        public virtual float getAssetDuration()
        {
            return 0;
        }

        /// <summary>
        /// An explicit icon file wins; otherwise the type's font icon is preferred over its image
        /// path.
        /// </summary>
        public virtual string iconPath
        {
            get
            {
                 if (mIconFile != null)
                     return mIconFile;
                 // Asks the icon cache for a sprite icon; iconFile is filled in when it arrives.
                 FireOnRequestedEvent();
                 ResourceBase resource = Resource;
                 if (resource != null)
                 {
                     var data = IDEAssetData.GetData(resource.resourceType);
                     if (data != null)
                         return data.fontIcon ?? data.iconPath;
                 }
                 return null;
            }
        }

        public string iconFile
        {
            get
            {
                if (mIconFile == null)
                {
                    FireOnRequestedEvent();
                }
                return mIconFile;
            }
            set
            {
                if (value != mIconFile)
                {
                    mIconFile = value;
                    ResourceBase resource = Resource;
                    // Raises the change as iconPath because that is the property the UI binds to.
                    resource?.Throw_Change(nameof(iconPath), resource);
                }
            }
        }

        private void FireOnRequestedEvent()
        {
            if (Resource is GMSprite sprite)
            {
                IDE.IconCache?.RequestIcon(sprite);
            }
        }

        public override void Refresh()
        {
            base.Refresh();
            ResourceTrashCan.ResourceRefreshed(Resource);
        }

        public IDEResourceAdapter(ResourceBase _res) : base(_res) {}
    }
}
