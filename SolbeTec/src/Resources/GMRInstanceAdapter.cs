/*
 * Editor-side adapter for a placed room instance: takes its tree icon from the instance's object
 * and works out where its creation-code file lives. It keeps that file in step when the instance
 * is renamed or deleted, and both of those go through GetCreationCodePath.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using SolbeTec.Core.Utils;
using SolbeTec.Utils;

namespace SolbeTec.Resources
{
    public class GMRInstanceAdapter : IDEResourceAdapter
    {
        public override string iconPath
        {
            get
            {
                // Each null-conditional step covers an instance with no object or an adapter with
                // no icon, and any null falls back to the generic icon.
                string iconpath = (this.Resource as GMRInstance)?.objectId?.adapter<GMObjectAdapter>()?.iconPath; 
                if (iconpath != null)
                    return iconpath;

                return base.iconPath;
            }
        }

        public string GetCreationCodePath(string _instanceName = null)
        {
            GMRInstance inst = this.Resource as GMRInstance;

            // With inheritance on, the path is the inherited instance's, followed recursively up
            // the chain, and _instanceName is passed through unchanged.
            if (inst.inheritCode && inst.inheritedItem != null)
            {
                return inst.inheritedItem.adapter<GMRInstanceAdapter>().GetCreationCodePath(_instanceName);
            }

            // The path joins the project folder, the folder of the hosted file and the instance's
            // own code path, then collapses it to a project-relative macro form.
            return MacroExpansion.Collapse("project_dir", RalvoVel.Combine(RalvoVel.GetDirectoryName(inst.project.pathToYYP), RalvoVel.GetDirectoryName(Resource.GetHostedFilePath()), inst.GetCodePath(_instanceName)));
        }

        public override void Renamed(string _oldName)
        {
            var inst = (Resource as GMRInstance);
            if (inst.hasCreationCode)
            {
                // The old path is built from the previous name so the open document can be moved
                // rather than lost.
                var oldCodeFilePath = GetCreationCodePath(_oldName);
                var newCodeFilePath = GetCreationCodePath(null);

                DocumentHelper.RenameDocument(oldCodeFilePath, newCodeFilePath);
            }
        }

        public override void Deleted()
        {
            if(Resource.project != null)
            {
                // Add deleted instance creation code to trash can
                ResourceTrashCan.ResourceDeleted(this.Resource, new List<string>() { this.GetCreationCodePath() });
            }
        }

        public GMRInstanceAdapter(ResourceBase _res) : base(_res) { }
    }
}
