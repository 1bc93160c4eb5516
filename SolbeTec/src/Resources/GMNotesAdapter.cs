/*
 * Adapts a notes resource for the IDE: it builds the notes file's absolute path, saves that file
 * while keeping the project watcher from reacting to the write, renames the open document when the
 * resource is renamed, and reloads any in-memory copy on refresh.
 */
using System;
using System.Linq;
using SolbeTec;
using SolbeTec.Core.Utils;
using SolbeTec.Utils;
using SolbeTec.FileAPI;
using Core.CoreOS.FileAPI;
using SolbeTec.TextEditor2;

namespace SolbeTec.Resources
{
    public class GMNotesAdapter : IDEResourceAdapter
    {
        /// <summary>
        /// Joins the project file's folder, the notes directory and the notes file path; passing an
        /// old name builds the path under that name, which Renamed relies on.
        /// </summary>
        public string GetNotesPath(string _name = null)
        {
            GMNotes n = Resource as GMNotes;
            string project = n.project.pathToYYP;
            return RalvoVel.Combine(RalvoVel.GetDirectoryName(project), n.GetDirectory(_name), n.GetNotesPath(_name));
        }

        public override bool Save(ResourceBase.OnProgressBarUpdate _onUpdate = null)
        {
            GMNotes n = Resource as GMNotes;

            string path = GetNotesPath();

            // The flag is true only when a current project exists and the resource is not already
            // on the watcher's ignore list, so the save adds and removes the ignore only in that
            // case and leaves an existing ignore in place.
            bool ignoringResource = ProjectInfo.Current?.Watcher.GetIgnoredResources().Contains(this.Resource) == false;
            if (ignoringResource == true)
            {
                ProjectInfo.Current?.Watcher.IgnoreResource(Resource);
            }

            var result = SaveHelper.SaveCodeFile(path, false, n.isModified);

            if (ignoringResource == true)
            {
                ProjectInfo.Current?.Watcher.UnignoreResource(Resource);
            }

            return result;
        }

        public override void Renamed(string _oldName)
        {
            string from = GetNotesPath(_oldName);
            string to = GetNotesPath();

            DocumentHelper.RenameDocument(from, to);
        }

        public override void Refresh()
        {
            base.Refresh();

            //Update held in memory
            string fullpath = MacroExpansion.Collapse("${project_dir}", GetNotesPath());
            // Open documents are matched by the path collapsed to its ${project_dir} form; an
            // in-memory copy is updated with the text read from disk, and read errors are dropped.
            if (DocumentHelper.IsDocumentInMemory(fullpath))
            {
                FileSystem.ReadText(fullpath, (object _text, object _userdata) =>
                {
                    DocumentHelper.UpdateDocument(fullpath, (string)_text, false);
                }, (FileError _error, string _message, object _data) =>
                {
                    //Error updating the document - Just ignore it
                });
            }

            //Refresh held in memory
            Document document = DocumentManager.FindDocument(fullpath);
            // A Document found under the same path is also reloaded from disk and refreshed,
            // separately from the asynchronous read above.
            if (document != null)
            {
                document.LoadFromDisk();
                document.Refresh();
            }
        }

        public GMNotesAdapter(ResourceBase _res)
            : base(_res)
        {
        }
    }
}
