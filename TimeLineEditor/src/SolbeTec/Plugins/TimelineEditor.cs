using CorePlugins;
using CorePlugins.Attributes;
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.DnD;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.Resources;
using SolbeTec.Utils;

#pragma warning disable CS0414 

namespace SolbeTec.Plugins
{
	namespace TimeLineEditor
	{
		public sealed class EntryPoint : global::CorePlugins.IPlugin
		{
			public string Name
			{
				get { return "TimelineEditor"; }
			}
			
			public string FeatureFlag
			{
				get { return ""; }
			}

			public void Initialise(out List<global::CorePlugins.Attributes.PluginFunction> pluginCommands)
			{
				pluginCommands = new List<global::CorePlugins.Attributes.PluginFunction>();
				//Function to be called when the menu item is pressed.
				pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("open_yy_timeline_editor", "open_timeline_editor", "Open the time line editor", "create", typeof(TimeLineEditorModule)));
				pluginCommands.Add(new global::CorePlugins.Attributes.PluginFunction("timelineeditor2_initialize", "ide_loaded", "Initialize CE2 Hooks on IDE Load", "create", typeof(TimelineEditorModule2)));
				TimeLineEditorModule.PluginInitialised();
			}

			public void Unload()
			{
				TimeLineEditorModule.Unload();
			}
		}

		/// <summary>
		/// A local copy of an GM Moment used during the merging process. For when timelines need to be merged, this is a halfway house!
		/// </summary>
		class MomentCopy
		{
			private delegate void FilesMerged();
			public delegate void MergeComplete();

			public string FileContents { get; private set; }
			public GMMoment Moment { get; private set; }
			public bool IsDnD { get; private set; }
			public int StepDelta { get; private set; }

			public int TempFileIndex { get; set; }

			private int m_remainingMerges;

			private WeakEventStruct<FilesMerged> OnFilesMerged = new WeakEventStruct<FilesMerged>();
			public WeakEventStruct<MergeComplete> OnMergeComplete = new WeakEventStruct<MergeComplete>();
			
			public MomentCopy(GMMoment _moment, int _deltaStep, int _tempFileIndex)
			{
				IsDnD = _moment.evnt.isDnD;
				Moment = new GMMoment();
				Moment.moment = _moment.moment;
				Moment.evnt = _moment.evnt;
				Moment.parent = _moment.parent;
				// The event is shared with the source moment, not copied, so this re-parents the
				// original event onto the copy.
				Moment.evnt.parent = Moment;
				StepDelta = _deltaStep;
				TempFileIndex = _tempFileIndex;
			}

			public void LoadFileInMemory(GMTimeline _timeline, Action _onComplete)
			{
				var filename = Moment.evnt.GetFullCodePath();
				// Open editor text takes priority over the file on disk, so unsaved edits are
				// included.
				if (DocumentHelper.IsDocumentInMemory(filename))
				{
					FileContents = DocumentHelper.GetDocumentText(filename);

					if (_onComplete != null)
					{
						_onComplete();
					}
				}
				else
				{
					SolbeTec.FileAPI.FileSystem.ReadText(filename, (_result, _data) =>
					{
						FileContents = (string) _result;

						if (_onComplete != null)
						{
							_onComplete();
						}
					});
				}
			}

			public void MergeWith(IList<GMEvent> _controllers, GMTimeline _timeline, IWindowInterface _winManager)
			{
				if (_controllers == null || _controllers.Any() == false)
				{
					return;
				}

				Action begin = () =>
	            {
                    var masterScript = Moment.evnt;
		            var mergeInto = masterScript.GetFullCodePath();

					// Remove file watcher
					ProjectManager.Current.Watcher.IgnoreResource(_timeline);

		            var action = new SourceControlAction("Merged timeline scripts");

		            // One slot for the master script plus one per controller, e.g. 3 controllers
		            // gives 4 slots. Each read completion counts this down, and the merge commits
		            // only when it reaches zero.
		            m_remainingMerges = _controllers.Count + 1;

		            // Every slot is pre-filled with an empty string, so a file that is missing or
		            // fails to read still joins the result as an empty segment, in a fixed order.
		            IList<string> mergedContent = new List<string>(m_remainingMerges);
		            for(int i = 0; i < m_remainingMerges; i++)
		            {
			            mergedContent.Add(string.Empty);
		            }

		            OnFilesMerged.DoOnce(() =>
		            {
                        // Slots are joined in merge order (master first, then controllers in list
                        // order) with newlines, whatever order the asynchronous reads finish in.
                        CommitMerge(mergeInto, mergedContent.Any() == true ? mergedContent.Aggregate((_c, _n) => _c + "\n" + _n) : string.Empty, action);
                        action.OnCompleted.DoOnce((m, x) =>
			            {
				            if(OnMergeComplete.HasListeners)
				            {
					            OnMergeComplete.Throw();
				            }

				            // File watching on the timeline is resumed only on success. The error
				            // path raises completion but leaves the resource ignored.
				            ProjectManager.Current.Watcher.UnignoreResource(_timeline);
			            });
			            action.OnError.DoOnce((m, x) =>
			            {
				            if(OnMergeComplete.HasListeners)
				            {
					            OnMergeComplete.Throw();
				            }
			            });
			            // Ending the action runs the queued deletes and the save as one source
			            // control step, and that in turn fires the completion handlers registered
			            // just above.
			            action.End(false);
		            });

		            // Conversion is needed only when the scripts mix visual and code form, so that
		            // everything merges as one type.
		            bool convert = false;

		            // If any of the resouce types is different
		            bool isDnD1 = Moment.evnt.isDnD;
		            foreach (var evnt in _controllers)
		            {
			            if (evnt.isDnD != isDnD1)
			            {
				            convert = true;
				            break;
			            }
		            }

		            Action @do = () =>
		            {
			            // The master script is never deleted. It is written back through
			            // CommitMerge after the merge.
			            MergeFileAsync(mergeInto, false, convert, Moment.evnt, mergedContent, 0, action);

			            foreach (var controller in _controllers)
			            {
				            var filename = controller.GetFullCodePath();

				            // IndexOf picks the slot, so the same event appearing twice in
				            // _controllers would reuse the first slot and leave the later one
				            // empty.
				            MergeFileAsync(filename, true, convert, controller, mergedContent, _controllers.IndexOf(controller) + 1, action);
			            }
		            };

					// Only ask to convert if there's at least one different type
		            if (convert == false)
		            {
			            @do();
		            }
		            else
		            {
			            // If the user cancels, nothing is read and m_remainingMerges is never
			            // counted down, so the merge never completes.
			            var dialog = ConfirmDialog.ShowDialog("OKCancelDialog", _result =>
			            {
				            if (_result == ConfirmDialog.eResult.Yes)
				            {
					            @do();
				            }
			            }, "TimelineEditor_ConvertMerge", "GMLVisualConvert_WarningTitle", "machine.Timelines.Convert DnD Confirm");

						if(dialog != null)
							_winManager.SetOwner(dialog);
		            }
	            };

				begin();
			}

			/// <summary>
			/// Merge a single file into place (if the file exists). The size of _mergedContent and the count of files merged are pre-known.
			/// 
			/// NOTE: When _delete is set, the file is removed upon merge, so prepare for that happening. This works for in editor files too
			/// </summary>
			/// <param name="_filename">The file to merge into or delete</param>
			/// <param name="_delete">Should the file be deleted after merge</param>
			/// <param name="_convert">Should a visual file be converted to code before it is merged?</param>
			/// <param name="_event">The event we are merging from</param>
			/// <param name="_mergedContent">The result content. Always the same size - the index of the content depends on the event order in the merge, its NOT files_merged</param>
			/// <param name="_indexInMerge">The index of the file content inside _mergedContent</param>
			/// <param name="action">The file load action</param>
			private void MergeFileAsync(string _filename, bool _delete, bool _convert, GMEvent _event, IList<string> _mergedContent, int _indexInMerge, SourceControlAction action)
			{
				// Files associated with the script are queued for deletion first, including those
				// of the master script, because after a merge only the script text itself is kept.
				foreach (var vEnumerator in DnDManager.GetAssociatedFiles(_filename, null))
				{
					action.DeleteFile(vEnumerator.Key);
				}

				System.Action begin = () =>
				{
					var file = DocumentHelper.GetDocumentText(_filename);

					// A null result means the document is not open in an editor, so the text is
					// read from disk instead.
					if (file == null)
					{
						FileSystem.FileExists(_filename, (m, x) =>
						{
							FileSystem.ReadText(_filename, (_result, _userData) =>
							{
								if (_delete == true)
								{
									action.DeleteFile(_filename);
								}

								// Deletion is queued before the content is added, because the
								// final AddToMerge may commit and end the action at once.
								AddToMerge(_mergedContent, _result.ToString(), _indexInMerge);
							}, (error, message, data) =>
							{
								if (_delete == true)
								{
									action.DeleteFile(_filename);
								}

								// A failed read still counts as a completed merge, otherwise the
								// countdown would stall.
								AddToMerge(_mergedContent, string.Empty, _indexInMerge);
							});
						});
					}
					else
					{
						if (_delete == true)
						{
							action.DeleteFile(_filename);
						}

						AddToMerge(_mergedContent, file, _indexInMerge);
					}
				};

				Action convertOrNot = () =>
				{
					// Should do the convert now, because we always want to merge files as one visual/code type, so we must convert before its merged
					if (_convert == true && _event.isDnD)
					{
						// Conversion happens in memory only, so only the text merged here changes
						// form.
						DnDManager.ConvertDocument(_filename, eDnDConversionFlags.ToCleanScript, _converted =>
						{
							begin();
						}, true, false, false);
					}
					else
					{
						begin();
					}
				};

				if (_delete == true)
				{
					// Tabs of a script that will be deleted are closed before it is read, so that
					// no open editor holds the file.
					DocumentTabItem.CloseTabs(_filename, _closedAny => convertOrNot());
				}
				else
				{
					convertOrNot();
				}
			}

			/// <summary>
			/// Adds the content to the merge, if the content is not null or empty
			/// </summary>
			/// <param name="_mergedContent">The merge</param>
			/// <param name="_content">The content to merge</param>
			/// <param name="_index">The index inside _mergedContent to place the _content</param>
			private void AddToMerge(IList<string> _mergedContent, string _content, int _index)
	        {
				// Null or empty content leaves the pre-filled empty slot in place, but it still
				// counts toward completion.
				if (string.IsNullOrEmpty(_content) == false)
				{
					_mergedContent[_index] = _content;
				}
				// The counter is shared by all the reads of one merge, so only one MergeWith can
				// be in progress at a time per MomentCopy.
				if (--m_remainingMerges == 0)
				{
					if (OnFilesMerged.HasListeners)
					{
						OnFilesMerged.Throw();
					}
				}
	        }
			
			/// <summary>
			/// Actually saves the merged file
			/// </summary>
			/// <param name="_filename">The file to save into</param>
			/// <param name="_content">The file content</param>
			/// <param name="action">If the file is not in memory, we may want to save the file to disk ourselves</param>
			private void CommitMerge(string _filename, string _content, SourceControlAction action)
			{
				// If the file is open in an editor, the editor buffer is updated. Otherwise the
				// text is saved through the source control action.
				if (DocumentHelper.IsDocumentInMemory(_filename))
				{
					DocumentHelper.UpdateDocument(_filename, _content, true);
				}
				else
				{
					action.SaveTextFile(_filename, _content);
				}
			}
		}
	}
}
#pragma warning restore 414
