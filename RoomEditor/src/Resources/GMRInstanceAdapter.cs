/*
 * Adapts a room instance resource for the IDE. Its icon comes from the instance's sprite resource
 * when there is one, otherwise from the base adapter. On rename, the creation-code document is
 * moved from the path built with the old name to the path built without it. On delete, and only
 * when the instance belongs to a project, the creation-code path is handed to the resource trash
 * can as a reference-counted file.
 */
using FileIO;
using System.Collections.Generic;
using SolbeTec.Resources;
using SolbeTec.Utils;

namespace SolbeTec.Resources
{
    public class GMRInstanceAdapter : IDEResourceAdapter
    {
        public override string iconPath
        {
            get
            {
                return (Resource as GMRInstance)?.SpriteResource?.iconFile ?? base.iconPath;
            }
        }

        public override void Renamed(string _oldName)
        {
            GMRInstance real = (Resource) as GMRInstance;
            // Instances without creation code have no document to move.
            if (real.hasCreationCode == true)
            {
                string oldPath = real.GetFullCreationCodePath("${project_dir}", _oldName);
                // Passing null in place of the old name yields the second path, which is the
                // rename's target.
                string newPath = real.GetFullCreationCodePath("${project_dir}", null);
                DocumentHelper.RenameDocument(oldPath, newPath);
            }
        }

        public override void Deleted()
        {
            GMRInstance real = (Resource) as GMRInstance;
            // An instance with no project skips the trash can entirely.
            if (real.project != null)
            {
                List<string> referenceCountedFiles = new List<string>();
                referenceCountedFiles.Add(real.GetFullCreationCodePath("${project_dir}", null));
                ResourceTrashCan.ResourceDeleted(real, referenceCountedFiles);
            }
        }

        public GMRInstanceAdapter(ResourceBase _res)
            : base(_res)
        {
        }
    }
}
