/*
 * Adapts the room UI resource, whose instances go first in the creation order of the project's
 * first room. It saves those instances' creation-code files and pushes changed files into open
 * documents. It also tracks which room is first: changes to the UI instance list force that room
 * to rebuild its order. When the project's room order changes, the old first room rebuilds without
 * UI instances and the new one receives them. Tracking starts in Initialise, after deserialisation
 * or when added to a project, and stops on deletion.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Core.CoreOS.FileAPI;
using SolbeTec.GUI.Gadgets;

using SolbeTec.Resources.ExecutableCommandFramework;
using SolbeTec.Utils;
using SolbeTec.Resources;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;

namespace SolbeTec.Resources
{
    public class GMRoomUIAdapter : IDEResourceAdapter
    {
        /// <summary>
        /// The room that currently takes the UI instances; compared with the project's first room
        /// to detect a change.
        /// </summary>
        private GMRoom mFirstRoom;
        private GMProject mProject;

        private GMRoomUI RoomUI { get { return Resource as GMRoomUI; } }

        public override void Refresh()
        {
            base.Refresh();
            var room = Resource as GMRoom;
            foreach (string codePath in GetAssociatedScriptFiles())
            {
                // An open document gets the file's current text; read errors are ignored.
                string absPath = Core.Utils.MacroExpansion.Collapse("${project_dir}",
                    Core.Utils.RalvoVel.Combine(Core.Utils.RalvoVel.GetDirectoryName(room.project.pathToYYP), codePath));
                // if this code is currently being edited, push the result of the changes now.
                if (DocumentHelper.IsDocumentInMemory(absPath))
                {
                    FileSystem.ReadText(absPath,
                        delegate (object _text, object _userdata)
                        {
                            DocumentHelper.UpdateDocument(absPath, (string)_text);
                        },
                        delegate (FileError _error, string _message, object _data)
                        {
                            // do nothing really. assume the file is actively being edited and will sort itself out later.
                        }
                    );
                }
            }
        }

        /// <summary>
        /// Lists one file per UI instance with creation code, relative to the project directory;
        /// there is no room-level creation-code file.
        /// </summary>
        public override List<string> GetAssociatedScriptFiles()
        {
            List<string> scriptFiles = new List<string>();

            var room = RoomUI;

            var instances = room.allInstances.Where((GMRInstance _inst) => _inst.hasCreationCode == true);
            foreach (var inst in instances)
            {
                string fullpath = Core.Utils.RalvoVel.Combine(room.GetDirectory(), inst.GetCodePath(null));
                scriptFiles.Add(fullpath);
            }

            return scriptFiles;
        }

        /// <summary>
        /// Combines the project file's directory, this resource's directory and the instance's code
        /// file name into one path.
        /// </summary>
        public string GetInstanceCreationCodePath(GMRInstance _inst)
        {
            var room = RoomUI;

            string creationCodePath = Core.Utils.MacroExpansion.Collapse("project_dir",
                Core.Utils.RalvoVel.Combine(
                    Core.Utils.RalvoVel.GetDirectoryName(room.project.pathToYYP),
                    room.GetDirectory(),
                    _inst.GetCodePath(null)
                )
            );

            return creationCodePath;
        }

        /// <summary>
        /// Yields one command that, when run inside WhileNotWatchingFilesDo, writes each UI
        /// instance's own creation code as a plain code or drag-and-drop file.
        /// </summary>
        public override IEnumerable<IExecutableCommand> GetSaveCommands()
        {
            yield return ExecutableCommand.Of("GMRoomUIAdapter save", () =>
            {
            Resource.WhileNotWatchingFilesDo(() =>
            {
                foreach (var inst in RoomUI.allInstances)
                {
                    if (inst.hasCreationCode)
                    {
                        var fileName = inst.GetFullCreationCodePath("${project_dir}", null);

                        if (!inst.isDnd) SaveHelper.SaveCodeFile(fileName, true, inst.isModified); else SaveHelper.SaveDnDFile(fileName, true);
                    }
                }
            });});
        }

        private void RoomUI_InstancesChanged(object _sender, string _property)
        {
            // Forced so the first room reassigns its order even when the set of entries is
            // unchanged.
            mFirstRoom?.adapter<GMRoomAdapter>()?.UpdateInstanceCreationOrder(null, true);
        }

        private void Project_RoomOrderChanged(object _sender, string _property)
        {
            UpdateFirstRoom();
        }

        /// <summary>
        /// The old first room's UI entries are captured in their current order before it rebuilds.
        /// Because it is no longer the project's first room, that rebuild removes them. The new
        /// first room then appends them in the same relative order.
        /// </summary>
        private void UpdateFirstRoom()
        {
            GMRoom newFirstRoom = mProject.FirstRoom;

            if (newFirstRoom != mFirstRoom)
            {
                // Update old list
                List<GMRInstance> oldInstances = null;
                if (mFirstRoom != null)
                {
                    oldInstances = mFirstRoom.instanceCreationOrder.Where((GMRInstance _inst) => _inst.OwnerResource == Resource).ToList();
                    mFirstRoom?.adapter<GMRoomAdapter>()?.UpdateInstanceCreationOrder();
                }

                // Update new list
                mFirstRoom = newFirstRoom;
                mFirstRoom?.adapter<GMRoomAdapter>()?.UpdateInstanceCreationOrder(oldInstances);
            }
        }

        /// <summary>
        /// Watches only the allInstances property of this resource.
        /// </summary>
        public GMRoomUIAdapter(ResourceBase _res) : base(_res)
        {
            Resource.StartWatchingForChange(RoomUI_InstancesChanged, "allInstances");
        }

        public override void PostDeserialise(GMProject _project)
        {
            base.PostDeserialise(_project);
            Initialise();
            // Rebuilds the first room's order once, after the whole project has loaded.
            IDE.OnProjectLoaded.DoOnce(projectLoadedMessage => mFirstRoom?.adapter<GMRoomAdapter>()?.UpdateInstanceCreationOrder());
        }

        public override void AddedToProject(GMProject _project)
        {
            base.AddedToProject(_project);
            Initialise();
        }

        /// <summary>
        /// Stops both subscriptions, then has the first room rebuild; UpdateInstanceCreationOrder
        /// leaves UI instances out once the first UI resource's state is Deleted.
        /// </summary>
        public override void Deleted()
        {
            base.Deleted();
            Resource?.StopWatchingForChange(RoomUI_InstancesChanged, "allInstances");
            mProject?.StopWatchingForChange(Project_RoomOrderChanged, "RoomOrder");

            mFirstRoom?.adapter<GMRoomAdapter>()?.UpdateInstanceCreationOrder();
        }

        private void Initialise()
        {
            // Runs once per adapter and only after the resource belongs to a project, so the two
            // callers cannot subscribe to the room order twice.
            if (mProject == null && Resource.project != null)
            {
                mProject = Resource.project as GMProject;

                mFirstRoom = mProject.FirstRoom;
                mProject.StartWatchingForChange(Project_RoomOrderChanged, "RoomOrder");
            }
        }
    }
}
