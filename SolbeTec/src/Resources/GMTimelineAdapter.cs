// Represents a Timeline in the IDE.
// Timeline (Container for Moments)

using System;
using System.Collections.Generic;

using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.Plugins;
using SolbeTec.TextEditor;
using SolbeTec.Utils;
using SolbeTec.DnD;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Documents;

namespace SolbeTec.Resources
{
    /// <summary>
    /// Adapter for GMTimeline resources, whose moments each hold an event with its own code or DnD
    /// file.
    /// </summary>
    public class GMTimelineAdapter : IDEResourceAdapter
    {
        #region Moment Stuff
        public override bool Save(ResourceBase.OnProgressBarUpdate _onUpdate = null)
        {
            GMTimeline timeline = (GMTimeline) Resource;

            // True only when a project is open and the watcher isn't already ignoring the
            // timeline, so only this method's own ignore is lifted at the end.
            bool ignoreMoments = ProjectInfo.Current?.Watcher.GetIgnoredResources().Contains(timeline) == false;
            if (ignoreMoments == true)
            {
                ProjectInfo.Current?.Watcher.IgnoreResource(Resource);
            }
            foreach (GMMoment moment in timeline.momentList)
            {
                // The actual moment code file
                String momentPath = moment.evnt.adapter<GMEventAdapter>().GetCodePath();

                // Each moment is saved by its own kind. Code files all receive the timeline's
                // isModified flag.
                if (moment.evnt.isDnD == false)
                {
                    SaveHelper.SaveCodeFile(momentPath, false, timeline.isModified);
                }
                else
                {
                    SaveHelper.SaveDnDFile(momentPath, false);
                }
            }

            if (ignoreMoments == true)
            {
                ProjectInfo.Current?.Watcher.UnignoreResource(Resource);
            }


            return true;
        }


        public override List<string> GetAssociatedScriptFiles()
        {
            GMTimeline timeline = (GMTimeline) Resource;

            List<String> files = new List<string>();
          
            foreach (GMMoment mom in timeline.momentList)
            {
                // The paths are relative to the project folder: the event directory combined with
                // the code path.
                string scriptPath = RalvoVel.Combine(mom.evnt.GetDirectory(), mom.evnt.GetCodePath());
                files.Add(scriptPath);
            }

            return files;
        }

        public override void Refresh()
        {
            base.Refresh();

            GMTimeline timeline = (GMTimeline) Resource;

            foreach (string file in GetAssociatedScriptFiles())
            {
                // The relative path is made absolute under the project folder, then collapsed back
                // to a ${project_dir} form to match documents held in memory.
                string currFile = MacroExpansion.Collapse("${project_dir}", RalvoVel.Combine(RalvoVel.GetDirectoryName(timeline.project.pathToYYP), file));
                // Handle current text document refresh
                if (DocumentHelper.IsDocumentInMemory(currFile) == true)
                {
                    FileSystem.ReadText(currFile,
                        (_text, _userdata) => { SolbeTec.Utils.DocumentHelper.UpdateDocument(currFile, (string) _text); },
                        (_error, _message, _data) => { });
                }

                // Handle custom text document refresh
                SolbeTec.TextEditor2.Document doc = SolbeTec.TextEditor2.DocumentManager.FindDocument(file);
                if (doc != null)
                {
                    doc.LoadFromDisk();
                    doc.Refresh();
                }
            }
        }

        public override void Renamed(string _oldName)
        {
            base.Renamed(_oldName);

            GMTimeline timeline = (GMTimeline) Resource;
            foreach (GMMoment mom in timeline.momentList)
            {
                GMEvent evt = mom.evnt;
                // For each moment, the document at the old-name code path is moved to the
                // current-name path.
                string oldScriptPath = evt.adapter<GMEventAdapter>().GetCodePath(_oldName);
                String newScriptPath = evt.adapter<GMEventAdapter>().GetCodePath();
                SolbeTec.Utils.DocumentHelper.RenameDocument(oldScriptPath, newScriptPath);
            }
        }
        #endregion

        #region Constructor
        public GMTimelineAdapter(ResourceBase _res)
            : base(_res)
        {
        }
        #endregion

        /// <summary>
        /// Toggles a moment between DnD and code. _onComplete receives whether any tabs were
        /// closed, and it is not called on an early return or a declined dialog.
        /// </summary>
        public void ConvertMomentDndType(GMMoment _moment, System.Action<bool> _onComplete)
        {
            if (_moment == null)
            {
                return;
            }

            GMTimeline timeline = Resource as GMTimeline;

            if (timeline == null)
            {
                return;
            }

            // Moments belonging to another timeline are ignored.
            if (timeline != _moment.parent)
            {
                return;
            }

            GMEvent _event = _moment.evnt;
            if (_event.isDnD)
            {
                // Going from DnD to code needs confirmation; the preference key given here can
                // turn the dialog off.
                ConfirmDialog.ShowDialog("OKCancelDialog", _result =>
                {
                    if (_result == ConfirmDialog.eResult.Yes)
                    {
                        // The timeline is saved before the flag changes, so the conversion reads
                        // the DnD file as it stands now.
                        timeline.Save();
                        _event.isDnD = false;
                        DnDManager.ConvertDocument(_event.GetFullCodePath(), eDnDConversionFlags.ToCleanScript,
                            (_converted) =>
                            {
                                // Open tabs for the moment are closed once conversion finishes,
                                // and then a project save is requested.
                                DocumentTabItem.CloseTabs(_event, eDocumentType.TimelineMoment, (_closedAnyTabs) =>
                                {
                                    _onComplete?.Invoke(_closedAnyTabs);
                                });

                                FileIO.RequestProjectSave();
                            }, true, false, false);
                    }
                }, "GMLVisualConvert_Warning", "GMLVisualConvert_WarningTitle", "machine.Object Editor.Confirm Dialogs.convertDnDConfirm");
            }
            else
            {
                timeline.Save();
                DocumentTabItem.CloseTabs(_event, eDocumentType.TimelineMoment, (_closedAnyTabs) =>
                {
                    // Going from code to DnD converts no content: tabs are closed first, then the
                    // flag is set.
                    _event.isDnD = true;
                    FileIO.RequestProjectSave();

                    _onComplete?.Invoke(_closedAnyTabs);
                });
            }
        }
    }
}
