using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Reflection;

using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Resources;
using SolbeTec.DnD;
using SolbeTec.FileAPI;
using SolbeTec.TextEditor2;

using CorePlugins.Attributes;

namespace SolbeTec.Plugins.TimeLineEditor
{
	/// <summary>
	/// The module class for the TimelineEditor module.
	/// </summary>
	[global::CorePlugins.Attributes.Module("Timeline Editor 2", "Allows you to edit timelines")]
	public sealed class TimelineEditorModule2 : IProvideIDE, IDisposable, IShortcutContext
	{
		#region Properties
		/// <summary>
		/// The copy buffer for moments.
		/// </summary>
		static List<MomentCopy> CopyBuffer = new List<MomentCopy>();
		
		/// <summary>
		/// The timeline that the moments in the copy buffer were from.
		/// </summary>
		static GMTimeline CopyBufferId;

		/// <summary>
		/// Gets the package associated with this IDE module.
		/// </summary>
		public ModulePackage Package { get; private set; }
		#endregion
		#region Static Stuff
		/// <summary>
		/// Shared by every instance, so the commands below are registered only once per process.
		/// </summary>
		static bool initializedTE2Commands = false;
		#endregion


		/// <summary>
		/// Initialises the plugin with the specified package.
		/// </summary>
		/// <param name="_ide">The IDE package.</param>
		public void Initialise(ModulePackage _ide)
		{
			// We need to store this for later
			Package = _ide;
			// The registered handlers are bound to the first instance initialised, so later
			// instances reuse that instance's handlers and its Package.
			if (!initializedTE2Commands)
			{
				Command.add(GMTimeline_CreateNewDocumentCommand, "g_gmtimeline_create_new_document", "gmtimeline_create_new_document", "", "function");
				Command.add(GMTimeline_DeleteDocumentCommand, "g_gmtimeline_delete_document", "gmtimeline_delete_document", "", "function");
				Command.add(GMTimeline_DocumentContextMenu, "g_gmtimeline_document_context_menu", "gmtimeline_document_context_menu", "", "function");
				initializedTE2Commands = true;
			}
			// The script editor is opened only when the first parameter is a list of resources.
			if (_ide.Params.FirstOrDefault() is IReadOnlyList<ResourceBase>)
			{
				Command.execute("open_script_editor", _ide.Params);
			}
		}


		/// <summary>
		/// Handles the creation of a new timeline record.
		/// </summary>
		/// <param name="asset">The asset whose document to create.</param>
		/// <param name="focusParent">The parent gadget, if any.</param>
		public void GMTimeline_CreateNewDocumentCommand(ResourceBase asset, GUIBase focusParent)
		{
			var timeline = (GMTimeline)asset;

			// A new moment goes one step past the highest. For steps 0, 5 and 12 it gets 13; an
			// empty timeline starts at 0.
			int newStep = (timeline.momentList.Count > 0) ? timeline.momentList.Max((m) => m.moment) + 1 : 0;
			var popup = new MomentPopupWindow(timeline, newStep, true);
			popup.OnAccept.DoEveryTime((step) => AddMoment(timeline, ProjectInfo.isDnD, step, ""));

			float scaling = popup.DPIPixelToScreenConversion;
			float width = 200 * scaling;
			float height = 84 * scaling;
			float ySpacing = 2 * scaling;
			var popupSize = new point(width, height);
			if (focusParent == null)
			{
				popup.ActivateAtMouse(popupSize);
			}
			else
			{
				var buttonRect = focusParent.AbsoluteContentRect;
				// Right-aligns the popup with the gadget and places it just below. At a scaling of
				// 1.5 the popup is 300 by 126 screen pixels, with a 3-pixel gap.
				float xpos = buttonRect.right - width;
				float ypos = buttonRect.bottom + ySpacing;

				popup.ActivateAt(new point(xpos, ypos), popupSize);
			}
		}


		/// <summary>
		/// Handles the deleting of a moment.
		/// </summary>
		/// <param name="asset">The moment's event to delete.</param>
		void GMTimeline_DeleteDocumentCommand(ResourceBase asset)
		{
			// Casts throw unless the event's parent is a moment and the moment's parent is a
			// timeline.
			var moment = (GMMoment)((GMEvent)asset).parent;
			var timeline = (GMTimeline)moment.parent;

			timeline.momentList.Remove(moment);
			moment.Delete();

			timeline.Throw_Change("momentList", null, true);		// Set events suppressed; the above removal calls Delete on the individual moment and thus throws changes
		}


		/// <summary>
		/// Shows the context menu for a given moment.
		/// </summary>
		/// <param name="asset">The moment's event whose context menu to display.</param>
		/// <param name="focusParent">The parent gadget.</param>
		void GMTimeline_DocumentContextMenu(ResourceBase asset, GUIBase focusParent)
		{
			var evnt = (GMEvent)asset;
			var moment = (GMMoment)evnt.parent;
			var timeline = (GMTimeline)moment.parent;

			ContextMenu menu = new ContextMenu();
			menu.AddLocalisedEntry("TE2_TimeLine_ContextMenu_AddMoment", () => { GMTimeline_CreateNewDocumentCommand(timeline, null); }); 
			menu.AddSeparator();
			menu.AddLocalisedEntry("TE2_TimeLine_ContextMenu_CutMoments", () => { CopyMoment(CutMoment); });
			menu.AddLocalisedEntry("TE2_TimeLine_ContextMenu_CopyMoments", () => { CopyMoment(null); });
			var pasteMenu = menu.AddLocalisedEntry("TE2_TimeLine_ContextMenu_PasteMoments", () => PasteMoments());
			menu.AddLocalisedEntry("TE2_TimeLine_ContextMenu_Duplicate", () => 
				{
					// A separate list is needed because CopyMoment clears CopyBuffer in place.
					var copyBuffer = new List<MomentCopy>(CopyBuffer); // Save out moment clipboard
					var copyBufferId = CopyBufferId;				   // And timeline id
					// Duplicating copies to one past the last step, pastes, and then puts back the
					// user's earlier clipboard. So duplicating never replaces what was cut or
					// copied.
					CopyMoment(() => PasteMoments(() =>				   // Restore the moment clipboard once pasted
					{
						CopyBuffer = copyBuffer;
						CopyBufferId = copyBufferId;
					}), true);
					timeline.Throw_Change("momentList", null, true);
				});
			menu.AddSeparator();
			menu.AddLocalisedEntry("TE2_TimeLine_ContextMenu_EditStep", () => 
				{
					int oldStep = moment.moment;
					var popup = new MomentPopupWindow(timeline, oldStep, false, "TE2_TimeLine_ContextMenu_EditStep");
					popup.OnAccept.DoEveryTime(step => ChangeMomentStep(oldStep, step));

					float scaling = popup.DPIPixelToScreenConversion;
					float width = 200 * scaling;
					float height = 84 * scaling;
					var popupSize = new point(width, height);
					popup.ActivateAtMouse(popupSize);
				});

			menu.AddLocalisedEntry("TE2_TimeLine_ConvertType", () => timeline.adapter<GMTimelineAdapter>().ConvertMomentDndType(moment, (closedAnyTabs) =>
			{
				Command.execute("open_object_editor", new List<ResourceBase>() { timeline, moment.evnt });
			})).LocalisationArguments = new string[] { Language.GetString("ObjectEditor_EventTypeGMLVisual") };

			menu.AddSeparator();

			// Removes the moment without putting it in the copy buffer.
			menu.AddLocalisedEntry("TE2_TimeLine_ContextMenu_RemoveMoments", () => CutMoment());

			// Only enable option to paste if there's actually some of the copy buffer left
			pasteMenu.Active = ((CopyBuffer != null) && CopyBuffer.Any());

			menu.ActivateMenuAtMousePos(focusParent);

			// Copies a selection of moments and if a callback is provided, invokes it when copy is complete.
			// isDuplicating: true if the copy should be appended to the end of the timeline
			void CopyMoment(Action _onComplete, bool isDuplicating = false)
			{
				// On a missing timeline or list, the existing copy buffer is left as it was.
				if ((timeline is null) || (timeline.momentList is null))
				{
					return;
				}
				
				// The buffer only ever holds the one moment this menu was opened on.
				CopyBuffer.Clear();
				CopyBufferId = timeline;
				
				int newStep;
				if (isDuplicating)
					newStep = timeline.momentList.Any() ? timeline.momentList.Max((m) => m.moment) + 1 : 0;	// Start appending to end of timeline
				else
					newStep = moment.moment;
				var copy = new MomentCopy(moment, newStep, newStep);
				CopyBuffer.Add(copy);
				
				if (_onComplete != null)
				{
					_onComplete();
				}
			}
			

			// Pastes the selection of moments and if a callback is provided, invokes it when paste is complete.
			void PasteMoments(Action _onComplete = null)
			{
				// Pasting with an empty buffer does nothing.
				if ((timeline is null) || (timeline.momentList is null) || !CopyBuffer.Any())
				{
					return;
				}

				var sca = new SourceControlAction("Copy timeline scripts", null);
				int tmpIndex;
				foreach (MomentCopy copy in CopyBuffer)
				{
					// The copy's StepDelta is used as the target step, or one past the last step if
					// that step is taken. It is kept in TempFileIndex so the deferred add below can use it.
					tmpIndex = copy.StepDelta;
					if (timeline.momentList.Any((m) => m.moment == tmpIndex))
						tmpIndex = timeline.momentList.Max((m) => m.moment) + 1;
					copy.TempFileIndex = tmpIndex;

					var newPath = GetMomentCodePath(tmpIndex);

					// Check whether the copied moment is no longer part of the timeline it was copied from
					bool exists = CopyBufferId.momentList.All((_m) => _m.evnt != copy.Moment.evnt);
					if (exists)
					{
						// Take the content from the document if it is open
						var openCopiedDoc = DocumentManager.FindDocument(newPath);
						if (openCopiedDoc != null)
						{
							var newText = openCopiedDoc.Lines.ToString();
							sca.AddNewTextFile(newPath, newText);
						}
					}
					else
					{
						// The source moment still exists. Copy its associated files, then its
						// code, taking the open document's text so unsaved edits carry over.
						var copiedPath = FileIO.PathCombine(new string[] { ProjectManager.CurrentProjectDir, CopyBufferId.GetDirectory(null), Path.GetFileName(GetMomentCodePath(copy.Moment.moment)) });
						// Copy the associated files
						foreach (var file in DnDManager.GetAssociatedFiles(copiedPath, newPath))
						{
							sca.CopyFile(file.Key, file.Value);
						}

						// Check if it is open in the CE and unsaved
						var openCopiedDoc = DocumentManager.FindDocument(copiedPath);
						if (openCopiedDoc != null)
						{
							sca.AddNewTextFile(newPath, openCopiedDoc.Lines.ToString());
						}
						else
						{
							sca.CopyFile(copiedPath, newPath);
						}
					}
				}

				// Add the moments when filesystem action is complete
				Action addMoments = delegate
					{
						// Runs only once the file operations have completed, so the new moments
						// see their copied files.
						foreach (MomentCopy copy in CopyBuffer)
						{
							// Set the source code if that moment had a document open at the time of copy, if none then it is just saved source
							var pastedPath = GetMomentCodePath(copy.TempFileIndex);
							var lines = DocumentManager.FindDocument(copy.Moment.evnt)?.Lines.ToString() ?? (File.Exists(pastedPath) ? File.ReadAllText(pastedPath) : "");
							AddMoment(timeline, copy.IsDnD, copy.TempFileIndex, lines);
							// Reset so the copy no longer holds a step; -1 is the value AddMoment
							// treats as "append".
							copy.TempFileIndex = -1;
						}

						// Save the Timeline...
						IDE.SaveSelectedResources(new List<ResourceBase>() { timeline }, null);

						if (_onComplete != null)
						{
							_onComplete();
						}

						// The timeline is ignored before sca.End and is only unignored here, after
						// the moments have been added.
						ProjectInfo.Current.Watcher.UnignoreResource(timeline);
					};

				// Call the add moments after the file system event has completed
				sca.OnCompleted.DoEveryTime
				(
					delegate (string _desc, object _data)
					{
						addMoments();
					}
				);

				// Keeps the watcher from reloading the timeline while our own file writes land.
				ProjectInfo.Current.Watcher.IgnoreResource(timeline);
				sca.End(false);  // we are re-routing the write

				// Don't touch the copy Buffer!
				// Invalidate the timeline's moment list
				timeline.Throw_Change("momentList", null, true);
			}


			// Removes the moment from the timeline and deletes it.
			void CutMoment()
			{
				// Delete moments/event file
				timeline.project?.Watcher?.IgnoreResource(timeline);
				var moments = timeline.momentList;
				// Delete is called only if the moment was really in the list.
				if(moments.Remove(moment))
				{
					moment.Delete();
				}
				// Reassigned so the momentList setter runs after the removal.
				timeline.momentList = moments;
				timeline.project?.Watcher?.UnignoreResource(timeline);
			}


			// Gets the full path of the code file for the given step of this timeline.
			string GetMomentCodePath(int _step)
			{
				// For step 7 this gives "moment_7.gml", or "moment_7.js" in an Ecma project.
				string fileName = "moment_" + _step.ToString() + (ProjectManager.Current.isEcma ? ".js" : ".gml");
				return FileIO.PathCombine(new string[] { ProjectManager.CurrentProjectDir, timeline.GetDirectory(null), fileName });
			}


			// Changes a moment's step, offering to merge if the new step is already taken.
			void ChangeMomentStep(int _oldStep, int _newStep)
			{
				// Negative steps are clamped to 0.
				if (_newStep < 0)
				{
					_newStep = 0;
				}

				// Works on a copy, which is assigned back to the timeline only once the change is
				// complete.
				var moments = new ResourceList<GMMoment>(timeline.momentList);
				var currentMoment = moments.FirstOrDefault(m => m.moment == _oldStep);
				var mergeWith = moments.FirstOrDefault(m => m.moment == _newStep);

				// Asks about merging only when a different moment already holds the new step.
				if (mergeWith != null && _oldStep != _newStep)
				{
					// Classic merge options :
					ConfirmDialog.ShowDialog("YesNoDialog",
					(ConfirmDialog.eResult _result) =>  // callback
					{
						if (_result == ConfirmDialog.eResult.OK)
						{
							// The moment already at the new step takes in the moved moment's
							// event, and the moved moment is then dropped.
							var merge = new MomentCopy(mergeWith, 0, 0);
							merge.OnMergeComplete.DoOnce(() =>
							{
								var path = merge.Moment.evnt.GetFullCodePath();
								Command.execute("ce_refresh_document", path);
							});
							merge.MergeWith(new List<GMEvent>() { currentMoment.evnt }, timeline, Package.WindowManager);
							moments.Remove(currentMoment);
							timeline.momentList = moments;
						}
						else
						{
							// Revert the moment step change in the popup.
							currentMoment.moment = _oldStep;
						}
					}
					, "TimeLine_MergeWarning" // args
					, "TimeLine_MergeWarningTitle"
					, "machine.Timelines.Show Warning Dialog"
					, true
					);
					// Merge Options end.
					return;
				}

				ProjectInfo.Current.Watcher.IgnoreResource(timeline);
				currentMoment.moment = _newStep;
				// Keeps the list ordered by step after the change.
				moments = moments.OrderBy((m) => m.moment).ToResourceList();
				// File rename and resource move 
				if (_oldStep != _newStep)
				{
					// Get the old path before we change the step
					var oldFullPath = currentMoment.evnt.GetFullCodePath();
					currentMoment.evnt.eventNum = _newStep;
					var newFullPath = currentMoment.evnt.GetFullCodePath();

					var sca = new SourceControlAction("Change time line script name", null);

					// Rename old file only if it exists
					if (!string.IsNullOrEmpty(oldFullPath))
					{

						// Save the current doc in case of weak references in the CE elsewhere (e.g. breakpoints)
						SaveHelper.SaveCodeFile(oldFullPath);

						// Delete any files associated with the new path
						sca.DeleteFile(newFullPath);
						foreach (var file in DnDManager.GetAssociatedFiles(newFullPath, null))
						{
							sca.DeleteFile(file.Key);
						}

						sca.MoveFile(oldFullPath, newFullPath);

						// Rename the associated files
						foreach (var file in DnDManager.GetAssociatedFiles(oldFullPath, newFullPath))
						{
							sca.MoveFile(file.Key, file.Value);
						}

						sca.End(true);
						// Makes an open code editor follow the renamed file.
						Command.execute("ce_refresh_document", newFullPath);
					}
				}

				timeline.momentList = moments;
				ProjectInfo.Current.Watcher.UnignoreResource(timeline);
			}
		}


		/// <summary>
		/// Adds a new moment to a timeline and writes its code file.
		/// </summary>
		/// <param name="timeline">The timeline to add the moment to.</param>
		/// <param name="isDnD">Whether the moment's event is a DnD event.</param>
		/// <param name="_index">The step of the new moment, or -1 to append after the last step.</param>
		/// <param name="_fileContent">The content of the moment's code file.</param>
		/// <returns>The index of the new moment, or -1 if it could not be added.</returns>
		int AddMoment(GMTimeline timeline, bool isDnD, int _index, string _fileContent)
		{
			if ((timeline is null) || (timeline.momentList is null))
			{
				return -1;
			}

			// -1 appends one past the highest step, e.g. after 3 and 8 it gives 9; any other value
			// is used as the step.
			int step = (_index == -1) ? (timeline.momentList.Any() ? timeline.momentList.Max((m) => m.moment) + 1 : 0) : _index;

			var newMoment = new GMMoment()
			{
				project = timeline.project,
				parent = timeline,
				moment = step
			};
			newMoment.evnt = new GMEvent()
			{
				project = timeline.project,
				parent = newMoment,
				eventNum = step,
				isDnD = isDnD
			};

			// A new list is assigned so the momentList setter runs.
			timeline.momentList = new ResourceList<GMMoment>(timeline.momentList) { newMoment };
			// Events stay suppressed, and the watcher ignores the moment, only while the code file
			// is written.
			timeline.EventsSuppressed = true;

			var path = newMoment.evnt.GetFullCodePath();
			var watcher = timeline.project.Watcher;
			watcher.IgnoreResource(newMoment);
			FileIO.WriteTextFile(path, _fileContent);
			watcher.UnignoreResource(newMoment);

			timeline.EventsSuppressed = false;
			// This is the moment's position in the list, not its step.
			return timeline.momentList.Count - 1;
		}


		/// <summary>
		/// Releases the module.
		/// </summary>
		public void Dispose()
		{
		}


		/// <summary>
		/// A window for editing or setting a timeline moment's step value.
		/// </summary>
		sealed class MomentPopupWindow : PopupWindow
		{
			public delegate void OnAcceptDel(int step);
			/// <summary>
			/// Listeners are held weakly.
			/// </summary>
			public WeakEventStruct<OnAcceptDel> OnAccept = new();

			public MomentPopupWindow(GMTimeline timeline, int step, bool enforceUniqueStep, string locTitle="TimelineEditorModule_AddMoment")
			{
				this.StyleName = "ab_drop_shadow";
				this.DestroyOnClose = true;

				var frame = LayoutManager.CreateLayout("ABPopupFrame")[0] as GUIBase;
				var tb = frame.FindGadget<TitleBar>("title_bar");
				tb.LocaliseTitle = locTitle;

				var clientPanel = frame.FindGadget<ScrollPanel>("client_panel");
				clientPanel.ScrollPanelFlags = eScrollPanelFlags.None;

				var closeBtn = frame.FindGadget<Button>("close_button");
				closeBtn.RequestDisabled = true;

				var stackPanel = new StackPanel()
				{
					Width = GUIMeasurement.Percentage(100), 
					Height = GUIMeasurement.Percentage(100),
					StackOrder = eStackOrder.TopToBottom
				};

				var ntbMoment = new NumericTextBox()
				{
					Left = GUIMeasurement.DpiPixels(4), 
					Right = GUIMeasurement.NativePixels(0), 
					MarginTop = GUIMeasurement.DpiPixels(4), 
					MarginBottom = GUIMeasurement.DpiPixels(4),
					Width = GUIMeasurement.Percentage(100),
					InputType = eNumericInputType.Integer,
					MinValue = 0,
					MaxValue = float.MaxValue,
					TextBoxHasButtons = true,
					Value = (float)step,
				};

				var btnCreate = new Button
				{
					Left = GUIMeasurement.DpiPixels(4),
					Right = GUIMeasurement.NativePixels(0),
					Label = enforceUniqueStep ? "Create" : "Update",
					Width = GUIMeasurement.Percentage(100)
				};

				// Uniqueness is checked only when adding. The edit popup allows an occupied step
				// so that ChangeMomentStep can offer a merge.
				ntbMoment.OnTextChanged.DoEveryTime((sValue) =>
				{
					if (!enforceUniqueStep)
						return;
					// Text that is not an int, or a step already in use, turns red and disables
					// the button.
					if (!int.TryParse(sValue, out var value) || timeline.momentList.Any(x => x.moment == value))
					{
						ntbMoment.TextBox.TextColour = Colour.Red;
						btnCreate.Deactivated = true;
					}
					else
					{
						ntbMoment.TextBox.TextColour = Colour.White;
						btnCreate.Deactivated = false;
					}
				});

				// Lets Enter reach the key handler below, which returns false so the key is not
				// marked as handled.
				ntbMoment.TextBox.ConsumeEnter = false;
				ntbMoment.TextBox.OnKeyDown.DoEveryTime((key, code, modifiers, repeat) =>
				{
					if (key == global::Core.CoreOS.Input.Key.Enter)
					{
						if (!btnCreate.Deactivated)
						{
							btnCreate.ClickButton();
						}
					}
					return false;
				});

				btnCreate.OnButtonClick.DoEveryTime(() =>
				{
					if (!btnCreate.Deactivated)
					{
						// The numeric value is a float and is truncated to an int step.
						OnAccept.Throw((int)ntbMoment.Value);
						DeactivatePopup();
					}
				});

				stackPanel.AddChildGadget(ntbMoment);
				stackPanel.AddChildGadget(btnCreate);
				clientPanel.AddChildGadget(stackPanel);

				AddChildGadget(frame);
				ClientPanel = clientPanel;

				// set focus to our numeric input
				WindowManager.OnPostLayout.DoOnce(() => IDE.WindowManager.SetFocus(ntbMoment));
			}
		}
	}
}
