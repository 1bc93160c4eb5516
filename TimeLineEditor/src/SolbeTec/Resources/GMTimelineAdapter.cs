/*
 * Links a timeline resource to the script files of its moments. It saves each moment's file in the
 * format its event uses, lists those files, reloads open copies on refresh, renames open documents
 * when the timeline is renamed, and switches a moment's event between visual and code form. Every
 * member reads the timeline from the base Resource and walks momentList, with one script file per
 * moment event.
 */
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.Resources.ExecutableCommandFramework;
using SolbeTec.DnD;
using SolbeTec.Utils;

namespace SolbeTec.Resources
{
    public class GMTimelineAdapter : IDEResourceAdapter
    {
        /// <summary>
        /// Yields exactly one command; as an iterator, the cast and name lookup run only when the
        /// sequence is enumerated.
        /// </summary>
        public override IEnumerable<IExecutableCommand> GetSaveCommands()
        {
            GMTimeline self = Resource as GMTimeline;
            yield return ExecutableCommand.Of("GMTimelineAdapter -- save "+self.name, () =>
            {
                // Saving happens inside WhileNotWatchingFilesDo, so the writes below take place
                // under that wrapper rather than as plain file saves.
                self.WhileNotWatchingFilesDo(
                    () =>
                    {
                        foreach (GMMoment moment in self.momentList)
                        {
                            string codePath = moment.evnt.GetFullCodePath();
                            if (!moment.evnt.isDnD)
                            {
                                // Code files also receive the timeline's isModified flag; visual
                                // files are saved without it.
                                SaveHelper.SaveCodeFile(codePath, false, self.isModified);
                            }
                            else
                            {
                                SaveHelper.SaveDnDFile(codePath, false);
                            }
                        }
                    }
                );
            });
        }
        public override List<string> GetAssociatedScriptFiles()
        {
            GMTimeline resource = Resource as GMTimeline;

            List<string> fileList = new List<string>();
            foreach (GMMoment moment in resource.momentList)
            {
                // The entry is built with RalvoVel.Combine from the event's directory and code
                // path, not from GetFullCodePath, so it can differ from the paths used for saving.
                string val = RalvoVel.Combine(moment.evnt.GetDirectory(), moment.evnt.GetCodePath());
                fileList.Add(val);
            }
            return fileList;
        }

        public override void Refresh()
        {
            base.Refresh();
            GMTimeline resource = Resource as GMTimeline;
            foreach (string file in GetAssociatedScriptFiles())
            {
                // Each listed path is collapsed against ${project_dir}, after joining it with the
                // project file's directory, to get the key that open documents are tracked under.
                string filename = MacroExpansion.Collapse("${project_dir}", RalvoVel.Combine(RalvoVel.GetDirectoryName(resource.project.pathToYYP), file));

                // Only documents already open in memory are re-read from disk; a read error is
                // ignored and leaves the open text unchanged.
                if (DocumentHelper.IsDocumentInMemory(filename))
                {
                    FileSystem.ReadText(filename, (_text, _userdata) =>
                    {
                        DocumentHelper.UpdateDocument(filename, (string)_text, false);
                    },
                    (_error, _message, _data) =>
                    {
                    });
                }

                // Reload client editor
                Plugins.Command.execute("ce_refresh_document", file);
            }
        }

        /// <summary>
        /// Rename also the code file of all moments that are getting renamed here.
        /// </summary>
        public override void Renamed(string _oldName)
        {
            base.Renamed(_oldName);

            GMTimeline resource = Resource as GMTimeline;
            
			foreach (GMMoment moment in resource.momentList)
            {
                GMEvent evnt = moment.evnt;

                // The old path comes from the previous name, so each open document of a moment
                // moves to its new path.
                string oldFileName = evnt.GetFullCodePath(_oldName);
                string newFileName = evnt.GetFullCodePath();
				DocumentHelper.RenameDocument(oldFileName, newFileName);
            }
        }

        public GMTimelineAdapter(ResourceBase _res)
            : base(_res)
        {
            
        }

        public void ConvertMomentDndType(GMMoment _moment, System.Action<bool> _onComplete)
        {
            // Each guard returns without calling _onComplete: a null moment, a resource that is
            // not a timeline, or a moment belonging to another timeline.
            if (_moment == null)
            {
                return;
            }

            GMTimeline timeline = Resource as GMTimeline;

            if (timeline == null)
            {
                return;
            }

            if (timeline != _moment.parent)
            {
                return;
            }

            GMEvent _event = _moment.evnt;
            if (_event.isDnD)
            {
                // Visual to code needs confirmation; if the user cancels, nothing changes and
                // _onComplete is never called.
                ConfirmDialog.ShowDialog("OKCancelDialog", _result =>
                {
                    if (_result == ConfirmDialog.eResult.Yes)
                    {
                        // The timeline is saved before the flag flips, and the document is then
                        // converted in memory only.
                        timeline.Save();
                        _event.isDnD = false;
                        DnDManager.ConvertDocument(_event.GetFullCodePath(), eDnDConversionFlags.InMemoryOnly,
                            (_converted) =>
                            {
                                DocumentTabItem.CloseTabs(_event, eDocumentType.TimeLine, (_closedAnyTabs) =>
                                {
                                    _onComplete?.Invoke(_closedAnyTabs);
                                });

                                // The project save is requested right after CloseTabs is called,
                                // not inside its callback.
                                FileIO.RequestProjectSave();
                            }, true, false, false);
                    }
                }, "GMLVisualConvert_Warning", "GMLVisualConvert_WarningTitle", "machine.Object Editor.Confirm Dialogs.convertDnDConfirm");
            }
            else
            {
                // Code to visual does no document conversion; the flag is set only after the
                // editor tabs for this event are closed.
                timeline.Save();
                DocumentTabItem.CloseTabs(_event, eDocumentType.TimeLine, (_closedAnyTabs) =>
                {
                    _event.isDnD = true;
                    FileIO.RequestProjectSave();

                    _onComplete?.Invoke(_closedAnyTabs);
                });
            }
        }
    }
}
