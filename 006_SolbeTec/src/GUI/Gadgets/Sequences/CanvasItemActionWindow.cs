/*
 * Provides a sequence canvas tool window where the user picks an event, an action and an optional
 * target item, then adds that action to the chosen event of the selected canvas items. Initialise
 * builds the layout and wires the event menu, the action popup, the target combo, the pick-whip
 * button and the Add button. It also subscribes to sequence changes and toolbox selection changes,
 * and Destroy removes those subscriptions again. Selection changes switch between single-item mode
 * (m_current) and bulk mode (all toolbox targets), and each switch rebuilds the target list.
 * Adding runs as one undoable action that appends either serialized DnD nodes or generated code to
 * each event, then shows a confirmation layout until the user continues. While a separate target
 * is chosen, a bezier chain is drawn on the canvas overlay from the source item or items to that
 * target.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;

using Graphics;
using Core.CoreOS.FileAPI;
using SolbeTec.Core;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Core.Scheduling;
using SolbeTec.FileAPI;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.GUI.Gadgets.Sequences;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;
using SolbeTec.GUI.Gadgets.Sequences.Traits;
using SolbeTec.GUI.Gadgets.Timelines;
using SolbeTec.GUI.Styles;
using SolbeTec.IDE;
using SolbeTec.TextEditor;
using SolbeTec.Resources;
using SolbeTec.Sequences;
using SolbeTec.DnD;
using SolbeTec.Tooltips;
using SolbeTec.Undo;
using SolbeTec.Utils;
using FendaRen;

namespace SolbeTec.GUI.Gadgets.Sequences
{
	
	///////////////////////////////////////////////////////////////////////////////////////////
	/// <summary>
	/// Sequence tool window for adding, editing or removing actions.
	/// </summary>
	public class CanvasItemActionWindow : CanvasWindow
	{
		/// <summary>
		/// Static, so the picked event type and number are shared by every instance of this window
		/// and outlive any one of them. It stays null until an event is chosen from the menu or
		/// restored by LoadLayout, and the Add button stays deactivated while it is null.
		/// </summary>
		private static GMEvent m_staticEvent;

		CanvasItemToolboxWindow		m_toolbox;
		/// <summary>
		/// True once FillTargetList has put the other canvas items into the target combo;
		/// SingleTargetChanged and ApplyToAllTargets reset it to false.
		/// </summary>
		bool						m_showingTargets;
		/// <summary>
		/// True when the action goes to every toolbox target, false when it goes only to m_current.
		/// SingleTargetChanged clears it, and only ApplyToAllTargets sets it again.
		/// </summary>
		bool						m_bulkedit = true;
		/// <summary>
		/// Canvas item the action is applied to. While set it is highlighted and the chain is drawn
		/// to it; null means the edited items act on themselves.
		/// </summary>
		CanvasItem					m_actionTargetItem = null;

		///////////////////////////////////////////////////////////////////////////////////////////
		//IMPLEMENTATION
		IWindowInterface		m_interface;
		/// <summary>
		/// Action chooser popup, created on first use by ShowActionsWindow and destroyed in
		/// Destroy.
		/// </summary>
		CanvasSelectActionWindow m_actionWindows;
		RedirectedComboBox	cEvent;
		RedirectedComboBox	cAction;
		ComboBox				cTarget;
		SequenceCanvas			m_canvas;
		GUIBase					m_eventGadget;
		
		/// <summary>
		/// Item being edited in single-item mode.
		/// </summary>
		CanvasItem					m_current;
		/// <summary>
		/// Track of the chosen target; kept alongside m_actionTargetItem because a pick-whip result
		/// may be a resource without a canvas item.
		/// </summary>
		ResourceBase				m_actionTarget;
		/// <summary>
		/// Owned by this window: it is destroyed when another action replaces it and in Destroy.
		/// </summary>
		DnDNode					m_selectedAction;
		/// <summary>
		/// Hosts either m_layoutRoot or m_confirmationLayoutRoot, never both at once.
		/// </summary>
		GUIBase					m_contentGridCell;

		GUIBase			        m_layoutRoot;		// this is the root control for the default layout
		GUIBase					m_confirmationLayoutRoot; // this is the root control for the confirmation layout
        Button					bAdd;
		/// <summary>
		/// Raised around programmatic selections in cTarget so ApplyToTargetChanged does not treat
		/// them as user choices and re-enter SetActionTarget.
		/// </summary>
		bool							m_ignoreTargetChanged;

		///////////////////////////////////////////////////////////////////////////////////////////
		/// <summary>
		/// Initialise the add action window
		/// </summary>
		///////////////////////////////////////////////////////////////////////////////////////////
		public void Initialise(IWindowInterface _interface, SequenceCanvas _canvas, CanvasItemToolboxWindow _toolbox)
		{
			m_interface = _interface;
			m_canvas = _canvas;
			m_toolbox = _toolbox;

			// The layout must yield exactly one Grid; otherwise the problem is logged and the
			// window stays empty with no handlers wired.
			IList<IGadget> layout = _interface.CreateLayout("CanvasWindow_AddAction");

			if(layout == null || layout.Count != 1 || !(layout[0] is Grid))
			{
				YYDebug.MissingLayout("CanvasWindow_AddAction", "Initialise", "D:\\a\\SolbeTec\\SolbeTec\\SolbeTec\\IDE\\Plugins\\Alice\\Gadgets\\Windows\\CanvasItemActionWindow.cs", 58);
				return;
			}

			GUIBase _layout = (GUIBase)layout[0];

			AddChildGadget(_layout);

			// The content cell is looked up so ShowConfirmationLayout and HideConfirmationLayout
			// can swap its child later.
			m_contentGridCell = _layout.FindGadget("content_grid_cell");
			m_layoutRoot = m_contentGridCell.FindGadget("content_root");
			_interface.SetOwner(this);

			// find comboboxes
			cEvent = _layout.FindGadget<RedirectedComboBox>("combo_event");
			cTarget = _layout.FindGadget<ComboBox>("combo_target");
			cAction = _layout.FindGadget<RedirectedComboBox>("combo_action");
			Button		bPickWhip = _layout.FindGadget<Button>("btn_pickwhip");
			bAdd = _layout.FindGadget<Button>("btn_add");
			// A layout without an Add button is tolerated; ToggleAddActionButtonState checks for
			// null too.
			if(bAdd != null)
			{
				bAdd.OnButtonClick.DoEveryTime(AddActionToItems);
			}
			// Starts deactivated, since no action has been chosen yet.
			ToggleAddActionButtonState();
			
			// The event combo opens a context menu instead of its own dropdown, and the action
			// combo opens the CanvasSelectActionWindow popup.
			cEvent.ToggleExpanded = delegate(bool _toggle) { ShowEventsMenu(); };
			cAction.ToggleExpanded = ShowActionsWindow;

			cTarget.OnSelectionChange.DoEveryTime(ApplyToTargetChanged);
			// Each time the target dropdown opens, the list is filled if it does not yet hold the
			// other canvas items; an already filled list is kept.
			cTarget.PopupWindow.OnActiveStateChange.DoEveryTime(
                delegate(bool _active)
                {
					if (!_active) return;// nothing to do if deactivated
					FillTargetList(false);
                });

			// One gadget is both the single list item and the display gadget of the event combo,
			// and it is re-set up whenever the event changes.
			IList<IGadget> eventlayout = m_interface.CreateLayout("CanvasWindow_EventItem");
			m_eventGadget = eventlayout[0] as GUIBase;
			if(m_eventGadget == null)
			{
				YYDebug.MissingLayout("CanvasWindow_EventItem", "Initialise", "D:\\a\\SolbeTec\\SolbeTec\\SolbeTec\\IDE\\Plugins\\Alice\\Gadgets\\Windows\\CanvasItemActionWindow.cs", 92);
			}
			// Puts the "select action" placeholder into the action combo.
			SetAction(null);

			// set up picker widget
			bPickWhip.OnMouseDown.DoEveryTime(delegate(float a, float b, eMouseButtons c) { if (PickWhip.Initiate(new CanvasTargetEventContext(bPickWhip)))
																		 {
																			 bPickWhip.Deactivated = true;
																			 PickWhipFinalised done = null;
																			 done = delegate (PickWhipContext _context)
																			 {
																				PickWhip.OnCancelled.Remove(done);
																				PickWhip.OnFinalised.Remove(done);
																			 
																				// finalise event
																				CanvasTargetEventContext context = _context as CanvasTargetEventContext;
																				if (context != null)
																				{
																					SetActionTarget(context.TargetId, context);
																				}
                                                                                bPickWhip.Deactivated = false;
																			};
																			PickWhip.OnCancelled.DoEveryTime(done);
																			PickWhip.OnFinalised.DoEveryTime(done);
																		} });

			// update layout
			if (PickWhip.Active)
			{
				bPickWhip.Deactivated = true;
				PickWhipFinalised done = null;
				done = delegate (PickWhipContext _context)
				{
					PickWhip.OnCancelled.Remove(done);
					PickWhip.OnFinalised.Remove(done);
					bPickWhip.Deactivated = false;
				};
				PickWhip.OnCancelled.DoEveryTime(done);
				PickWhip.OnFinalised.DoEveryTime(done);
			}

			// update from canvas
			m_canvas.Sequence.StartWatchingForChange(SequenceChanged);
			// Applies the current toolbox selection straight away, before listening for later
			// changes.
			SelectionChanged(_toolbox.Targets);
			m_canvas.ActiveToolbox.OnSelectionChanged.DoEveryTime(SelectionChanged);
			EarlyUpdateChildGadget(_layout);
			// Sizes the window to its laid-out content, which is why EarlyUpdateChildGadget must
			// run first.
			Height = new GUIMeasurement(_layout.RelativeContentRect.h + 1.0f, eGUIMeasurementMode.MODE_PIXELS); // fudge to avoid scrollbars
			Width = new GUIMeasurement(_layout.RelativeContentRect.w, eGUIMeasurementMode.MODE_PIXELS);
			WindowFlags |= eWindowFlags.WINDOWFLAG_AUTOHIDE | eWindowFlags.WINDOWFLAG_CENTRALUPDATE | eWindowFlags.WINDOWFLAG_INPUT_SMARTDEPTH;
			LayoutCreated();
		}

		void AddActionToItems()
		{
			// Nothing is changed unless the user answers Yes.
			ConfirmDialog.ShowDialog("YesNoDialog", delegate(ConfirmDialog.eResult result)
			{
				if (result != ConfirmDialog.eResult.RESULT_YES) return;

				// Generated once on first need and reused for every item, since the action and
				// target are the same for all of them.
				string	exportedCode = null;

				List<CanvasItem>	items;
				// Single-item mode edits only m_current; bulk mode edits every toolbox target.
				if (!m_bulkedit)
				{
					items = new List<CanvasItem>();
					items.Add(m_current);
				}
				else
				{
					items = m_toolbox.Targets;	// must make sure actual reference NEVER changes in the SequenceCanvas - this is used for Undo/Redo
				}

				// The undo step covers the tracks of all edited items, so one undo reverts the
				// whole batch.
				UndoManager.DoUndoableAction("Add Action", items.Select(i => i.Track), () =>
				{
					foreach (var item in items)
					{
						// set the action
						GMBaseTrack track = item.Track;
						// Looks for an existing event on the track with the picked event type and
						// number.
						var ev = track.adapter<GMTrackAdapter>().FindEvent(m_staticEvent.eventType, m_staticEvent.eventNum, null);
						bool creatingEvent = false;
						// True when the event is, or becomes, a DnD event, so a DnD node is
						// serialized into it. False for an existing code event, which gets
						// generated code through an editor view instead.
						bool inhibitCode = true;
						if (ev == null)
						{
							// create event
							ev = track.adapter<GMTrackAdapter>().AddNewEvent(m_staticEvent.eventType, m_staticEvent.eventNum, null);
							ev.isDnD = true; // force it into the settings before writing the code out
							creatingEvent = true;
						}
						else if (!ev.isDnD)
						{
							inhibitCode = false;
						}

						string path = ev.GetFullCodePath(null);
						DocumentRef docRef = null;
						DocumentView docView = null;
						string eventContent = string.Empty;
						// For an existing event, the current text is read first so the new action
						// is appended rather than replacing it.
						if (!creatingEvent)
						{
							// get the existing code
							if (DocumentHelper.IsDocumentInMemory(path))
							{
								eventContent = DocumentHelper.GetDocumentText(path);
								if (inhibitCode)
								{
									docRef = DocumentRef.Get(path);
								}
								else
								{
									docView = TextEditorManager.RequestDocumentView(path, true);
								}
							}
							else
							{
								if (FileSystem.FileExists(path).wait() != eFileExists.FILE_NOT_FOUND)
								{
									FileSystem.ReadText(path, delegate (object _r, object _userData)
									{
										eventContent = (string)_r;
									}).wait();
								}

								if (inhibitCode)
								{
									docRef = DocumentRef.Create(path, track, ev);
									docRef.ContentType = eContentType.CODE;
								}
								else
								{
									docView = TextEditorManager.RequestDocumentView(path, track, ev, eventContent, TextEditorManager.DefaultEditorSettings, false, true);
								}
							}
							// Existing events raise OnEditEvent before being changed; new events
							// raise it at the end of the loop, after their document has content.
							m_toolbox.m_canvas.OnEditEvent.Throw(item, ev, false);
						}
						else
						{
							// the document is not in memory; let's just create a handler for it
							docRef = DocumentRef.Create(path, track, ev);
							docRef.ContentType = eContentType.CODE;
						}

						if (inhibitCode)
						{
							// don't add code

							// make sure the file/document is up to date with the DnD settings
							DnDNode node;
							// A new node of the same qualified name receives copies of the chosen
							// action's arguments, so the popup's node stays owned by this window.
							if (DnDNode.CreateNew(m_selectedAction.QualifiedName, null, out node))
							{
								// apply arguments
								IList<string> arguments = m_selectedAction.GetArguments();
								node.SetArguments(arguments);	// this shouldn't set the document

								// set the target
								if (m_actionTargetItem != null && node.ActionProperties.HasFlag(eActionProperties.RelativeToSelf))
								{
										node.ApplyTo.Expression = m_actionTargetItem.Track.name;
								}
							}

							// apply
							if (string.IsNullOrEmpty(eventContent))
							{
								eventContent = DnDManager.SaveToString(new DnDNode[] { node }, eDnDConversionFlags.NONE);
							}
							else
							{
								eventContent += "\n" + DnDManager.SaveToString(new DnDNode[] { node }, eDnDConversionFlags.NONE);
							}

							// update document
							docRef.Update(eventContent);
						}
						else
						{
							// export GML
							if (exportedCode == null)
							{
								// we need to generate some GML
								exportedCode = DnDManager.SaveToString(new DnDNode[] { m_selectedAction }, eDnDConversionFlags.EXCLUDE_WITH);

								// With a target, the code is wrapped in a with block. For example,
								// "a = 1;\nb = 2;" with target obj becomes "with(obj) {\na =
								// 1;\n\tb = 2;\n}", because only the inner line breaks gain a tab.
								if (m_actionTargetItem != null)
								{
									exportedCode = "with(" + m_actionTargetItem.Track.name + ") {\n"
												 + exportedCode.Replace("\n", "\n\t") + "\n" + "}";
								}
							}

							// apply
							if (string.IsNullOrEmpty(eventContent))
							{
								docView.GetDocument().SetText(exportedCode);
							}
							else
							{
								docView.GetDocument().AppendText("\n" + exportedCode);
							}
						}

						// finalise event
						if (creatingEvent)
						{
							m_toolbox.m_canvas.OnEditEvent.Throw(item, ev, false);
						}
					}
					// Runs once, after all items have been updated.
					ShowConfirmationLayout();
				});
			}, "SequenceAddAction_AddActionDialog", "Dialog_Confirm", "machine.Sequences.Add Action Dialog");
		}

		void ToggleAddActionButtonState()
		{
			if (bAdd != null)
			{
				// Add is enabled only when both an event and an action are chosen.
				bAdd.Deactivated = m_staticEvent == null || m_selectedAction == null;
			}
		}

		void ShowConfirmationLayout()
		{
			// While the confirmation is already showing, further calls do nothing until
			// HideConfirmationLayout clears it.
			if (m_confirmationLayoutRoot != null) return;

			IList<IGadget> layout = m_interface.CreateLayout("CanvasWindow_AddAction_Success");

			if (layout == null || layout.Count != 1)
			{
				YYDebug.MissingLayout("CanvasWindow_AddAction_Success", "ShowConfirmationLayout", "D:\\a\\SolbeTec\\SolbeTec\\SolbeTec\\IDE\\Plugins\\Alice\\Gadgets\\Windows\\CanvasItemActionWindow.cs", 317);
				return;
			}

			m_confirmationLayoutRoot = (GUIBase)layout[0];
			// Matches the height of the content it replaces so the window does not resize.
			m_confirmationLayoutRoot.Height = new GUIMeasurement(m_contentGridCell.RelativeContentRect.h, eGUIMeasurementMode.MODE_PIXELS);
			m_contentGridCell.AddChildGadget(m_confirmationLayoutRoot);

			Button _confirmationButton = m_confirmationLayoutRoot.FindGadget<Button>("btn_continue");
			if (_confirmationButton != null)
			{
				_confirmationButton.OnButtonClick.DoEveryTime(HideConfirmationLayout);
			}

			Label _confirmationLabel = m_confirmationLayoutRoot.FindGadget<Label>("label_event_action");
			if (_confirmationLabel != null)
			{
				string sheetString = null, subeventIdString = null;
				// The event text is a short name, optionally prefixed with its localized sheet
				// name, and Format inserts the subevent id into it (empty when there is none).
				string resultDialogEventText = m_staticEvent != null ? EventNames.GetShortName(m_staticEvent, out sheetString, out subeventIdString) : "";
				string eventSheet = (String.IsNullOrEmpty(sheetString) ? "" : Language.GetString(sheetString) + " ");
				string resultDialogEventString = String.Format(eventSheet + Language.GetString(resultDialogEventText), subeventIdString ?? string.Empty);
                string resultDialogActionString = Language.GetString(m_selectedAction.Name);

				// The label's localized text takes two arguments: the event text and the action
				// name.
				_confirmationLabel.LocalisationArguments = new string[]{resultDialogEventString, resultDialogActionString};
			}

			Image _eventImage = m_confirmationLayoutRoot.FindGadget<Image>("image_event");
			if (_eventImage != null)
			{
				_eventImage.ImagePath = m_staticEvent == null ? null : EventNames.GetEventIconPath(m_staticEvent.eventType, m_staticEvent.eventNum);
			}

			Image _actionImage = m_confirmationLayoutRoot.FindGadget<Image>("image_action");
			if (_actionImage != null)
			{
				// HACK: combine the base colour of the background image with 50% opacity and lower by 75% opacity to give the correct result in the UI
				if (_actionImage.BackgroundColor != null && m_selectedAction.Styling != null)
				{
					// The result is 25% of the image's own background plus 50% of the action's
					// styling colour.
					_actionImage.BackgroundColor = (_actionImage.BackgroundColor * 0.25f) + (m_selectedAction.Styling.Color * 0.5f);
					
				}
				_actionImage.ImagePath = m_selectedAction.Icon?.ActualTexture?.ImageRef?.filename;
			}

			// The default content is detached, not destroyed, so HideConfirmationLayout can attach
			// it again; Destroy handles the case where it is still detached.
			m_layoutRoot.RemoveFromParent();
		}

		void HideConfirmationLayout()
		{
			if (m_confirmationLayoutRoot == null) return;

			// The confirmation layout is rebuilt every time it is shown, so it is destroyed here
			// instead of being kept.
			m_confirmationLayoutRoot.Destroy();
			m_confirmationLayoutRoot = null;
			m_contentGridCell.AddChildGadget(m_layoutRoot);
		}

		void SelectionChanged(IList<CanvasItem> _items)
		{
			// In single-item mode, or when nothing is selected, the window stays in single-item
			// mode. The edited item changes only when the old one has left the selection; an empty
			// selection clears it.
			if (!m_bulkedit || _items == null || _items.Count == 0)
			{
				// switch back to "single target mode" if we can't find any selections to use
				if (_items != null && _items.Count > 0 && (m_current == null || !_items.Contains(m_current)))
				{
					SingleTargetChanged(_items[0]);
				}
				else if (_items == null || _items.Count == 0)
				{
					SingleTargetChanged(null);
				}
			}
			else
			{
				// In bulk mode with a non-empty selection, the whole selection becomes the target
				// set.
				ApplyToAllTargets();
			}

			// The multi-select strip is shown only when more than one item is selected.
			if (_items != null && _items.Count > 1)
			{
				ShowMultiSelectItems(m_interface, _items, m_current);
			}
			else
			{
				HideMultiSelectLayout();
			}

			// Any selection change returns from the confirmation screen to the editing layout.
			HideConfirmationLayout();

			// Resizes to the child layout again, because the multi-select strip or the
			// confirmation swap may change its height.
			EarlyUpdateChildGadget(ChildGadgets[0]);
			Height = new GUIMeasurement(ChildGadgets[0].RelativeContentRect.h + 1.0f, eGUIMeasurementMode.MODE_PIXELS); // fudge to avoid scrollbars
			Width = new GUIMeasurement(ChildGadgets[0].RelativeContentRect.w, eGUIMeasurementMode.MODE_PIXELS);
		}

		protected override void SingleTargetChanged(CanvasItem _item)
		{
			// Single-item mode is set even when the item is unchanged.
			m_bulkedit = false;
			// Reselecting the same item returns early to avoid rebuilding the combos; LoadLayout
			// clears m_current first to get past this check.
			if (m_current == _item)
			{
				return;	// avoid refilling the target list if not necessary
			}
			m_current = _item;
			if (m_current == null)
			{
				return;	// nothing to do
			}

			// Both combos are rebuilt below, and the event gadget shows a placeholder when no
			// event is picked.
			cTarget.RemoveAllItems();

			CanvasItemEventsWindow.SetupEventGadget(m_eventGadget, m_staticEvent);

			// use add actionresource
			if (m_staticEvent == null)
			{
				Label eventName = m_eventGadget.FindGadget<Label>("event_name");
				Image eventImage = m_eventGadget.FindGadget<Image>("event_image");
				eventName.LocalisationCaption = "SequenceAddAction_SelectEvent";
				eventImage.FontIcon = new IconTTF("Canvas-Icon-Font", "Canvas_icon_events");
			}

			cEvent.AddItem(m_eventGadget);
			cEvent.SetDisplayGadget(m_eventGadget);

			m_showingTargets = false;

			// if the current target is the action target, populate the action target list
			if (m_actionTarget != null && m_actionTarget != m_current.Track)
			{
				FillTargetList();
			}
			else
			{
				// reuse existing list
				ReuseCanvasItemUIPool();
				// and add self target to list
				AddSelfTargetToTargetList(true);
			}

			ToggleAddActionButtonState();
		}

		protected override void ApplyToAllTargets()
		{
			// With no toolbox targets the mode and the UI stay as they were.
			if (m_toolbox.Targets == null || m_toolbox.Targets.Count == 0)
			{
				return;
			}

			m_bulkedit = true;
			cTarget.RemoveAllItems();

			CanvasItemEventsWindow.SetupEventGadget(m_eventGadget, m_staticEvent);

			// use add actionresource
			if (m_staticEvent == null)
			{
				Label eventName = m_eventGadget.FindGadget<Label>("event_name");
				Image eventImage = m_eventGadget.FindGadget<Image>("event_image");
				eventName.LocalisationCaption = "SequenceAddAction_SelectEvent";
				eventImage.FontIcon = new IconTTF("Canvas-Icon-Font", "Canvas_icon_events");
			}

			cEvent.AddItem(m_eventGadget);
			cEvent.SetDisplayGadget(m_eventGadget);

			m_showingTargets = false;

			// if the action target isn't part of the current selection, populate the action target list
			if (m_actionTargetItem != null && !m_toolbox.Targets.Contains(m_actionTargetItem))
			{
				FillTargetList();
			}
			else
			{
				// reuse existing list
				ReuseCanvasItemUIPool();
				// and add self target to list
				AddSelfTargetToTargetList(true);
			}

			ToggleAddActionButtonState();
		}

		void SequenceChanged(object _sender, string _propertyname)
		{
			// Property names the sequence adapter blacklists are ignored.
			if (m_canvas.Sequence.adapter<GMSequenceAdapter>().blacklistProperties.Contains(_propertyname)) return;

			// Both argument values refill the list, because FillTargetList skips only when it is
			// already showing targets and is not forced.
			FillTargetList(m_showingTargets);
		}

		void ApplyToTargetChanged(GUIBase _selection)
		{
			if (m_ignoreTargetChanged)
			{
				return;
			}

			// The self placeholder has no CanvasItem tag, so choosing it passes a null target and
			// clears the target.
			ResourceBase selection = (_selection?.Tag as CanvasItem)?.Track;

			SetActionTarget(selection, new CanvasTargetEventContext(this) { CanvasItem = _selection?.Tag as CanvasItem });
		}

		void SetActionTarget(ResourceBase _item, CanvasTargetEventContext _context)
		{
			m_actionTarget = _item;

			// set rendering in motion for picked item
			m_canvas.RequireRenderEditor = true;
			// The previous target loses its highlight and its chain before a new one is chosen.
			if (m_actionTargetItem != null)
			{
				m_actionTargetItem.IsHighlighted = false;
				m_canvas.OnRenderOverlay.Remove(RenderTargetChain);
			}
			// Prefers the item carried by the context; otherwise it looks up the canvas item for
			// the resource.
			m_actionTargetItem = _context?.CanvasItem ?? (_item == null ? null : m_canvas.FindCanvasItem(_item));
			// A target that is one of the edited items (or any target in bulk mode when the
			// toolbox has no target list) counts as self. It is cleared, and the placeholder at
			// index 0 is selected without re-entering this method.
			if ((m_bulkedit && (m_toolbox.Targets?.Contains(m_actionTargetItem) ?? true)) ||
				(!m_bulkedit && m_current == m_actionTargetItem))
			{
				m_actionTarget = null;
				m_actionTargetItem = null;
				m_ignoreTargetChanged = true;
				cTarget.SelectionListBox.SelectListItem(0);
				m_ignoreTargetChanged = false;
			}
			if (m_actionTargetItem != null)
			{
				m_actionTargetItem.IsHighlighted = true;
				m_canvas.OnRenderOverlay.DoEveryTime(RenderTargetChain);
			}
			if (m_actionTarget != null)
			{
				// When the list was not yet showing targets it is refilled, and the traversal
				// there already selects the matching entry.
				if (FillTargetList(false))
				{
					// list was refilled and the target already selected
					return;
				}

				// now we need to reselect the target from the list
				bool selected = false;
				if (m_actionTargetItem != null)
				{
					// Otherwise the target is looked up among the existing entries by its tag.
					GUIBase g = cTarget.SelectionListBox.Items.FirstOrDefault((i) => { return i.Tag == m_actionTargetItem; });
					if (g != null)
					{
						m_ignoreTargetChanged = true;
						cTarget.SelectionListBox.SelectSingleGadget(g);
						m_ignoreTargetChanged = false;
						selected = true;
					}
				}
				// A target with no entry (for example, a pick-whip result without a canvas item)
				// gets a new entry, built from the context's name, font icon and optional image,
				// which is appended and selected.
				if (!selected && _context != null)
				{
					GUIBase g;
					if (_context.CanvasItem != null)
					{
						g = CreateAndSetCanvasItemUIFromPool(m_interface, _context.CanvasItem);
					}
					else
					{
						g = CreateCanvasItemUIFromPool(m_interface);

						Label name = g.FindGadget<Label>("name");
						if (name != null)
						{
							name.Caption = _context.TargetName;
						}

						Image image = g.FindGadget<Image>("image");
						if (image != null)
						{
							image.FontIcon = _context.TargetFontIcon;
							if(!String.IsNullOrEmpty(_context.TargetImage)) {
							image.ImagePath = _context.TargetImage;
							}
						}
					}

					cTarget.SelectionListBox.AddListItem(g, -1);
					m_ignoreTargetChanged = true;
					cTarget.SelectionListBox.SelectSingleGadget(g);
					m_ignoreTargetChanged = false;
				}
			}
		}

		void SetAction(DnDAction _action)
		{
			// The action combo always holds exactly one item, which is also its display gadget.
			cAction.RemoveAllItems(true);

			GUIBase g = CreateActionItem(_action);
			Label name = g.FindGadget<Label>("name");
			// A null action shows the "select action" prompt.
			if (_action == null && name != null)
			{
				name.LocalisationCaption = "SequenceAddAction_SelectAction";
			}
			cAction.AddItem(g);
			cAction.SetDisplayGadget(g);
		}

		void RenderTargetChain(TimeSpan _deltatime, rect _contentarea)
		{
			// Draws nothing without a target, or when there is no source to start from.
			if (m_actionTargetItem == null) return;

			rect srcArea;
			if (!m_bulkedit)
			{
				if (m_current == null) return;
				// Single-item mode starts from the item's oriented bounding box when it has that
				// trait, otherwise from its global bounds; bulk mode uses the combined bounds of
				// all targets.
				srcArea = (m_current as STraitBoundingBox)?.OrientedBoundingBox.Area() ?? m_current.GlobalBounds;
			}
			else
			{
				if (m_toolbox.Targets == null) return;
				srcArea = SequenceHelper.GetBounds(m_toolbox.Targets);
			}

			rect dstArea = (m_actionTargetItem as STraitBoundingBox)?.OrientedBoundingBox.Area() ?? m_actionTargetItem.GlobalBounds;
			
			eGUIEdge edge;
			// Endpoints are computed in canvas space and then multiplied by the layout's
			// ClipScale.
			Tuple<Vector2, Vector2> pair = GetEdgeAlignment(srcArea, dstArea, out edge);
			Vector2 srcP1 = pair.Item1;
			Vector2 dstP2 = pair.Item2;
			srcP1.X *= m_canvas.Layout.ClipScale;
			srcP1.Y *= m_canvas.Layout.ClipScale;
			dstP2.X *= m_canvas.Layout.ClipScale;
			dstP2.Y *= m_canvas.Layout.ClipScale;

			// Segment count, thickness and colour come from user preferences and are read each
			// frame.
			int segments = PreferencesManager.Get<int>("machine.Sequences.Chain Segments");
			int thickness = PreferencesManager.Get<int>("machine.Sequences.Chain Thickness");
			Colour color = PreferencesManager.Get<Colour>("machine.Sequences.Chain Color");
			// The final flag is true when the alignment edge is TOP or BOTTOM.
			Scene.DrawBezierCurve(srcP1, dstP2, 1.0f, thickness, segments, (edge == eGUIEdge.TOP || edge == eGUIEdge.BOTTOM), color);
		}

		bool FillTargetList(bool _force = true)
		{
			// Returns false without changes when the targets are already listed and no refill is
			// forced; returns true after a refill.
			if (m_showingTargets && !_force)
			{
				return false;	// don't need to refresh the list
			}

			m_showingTargets = true;

			// The list is cleared and the UI pool reset before entries are re-added, with the
			// unselected placeholder at index 0.
			cTarget.RemoveAllItems();
			ReuseCanvasItemUIPool();
			AddSelfTargetToTargetList(false);

			// Stays 0, the self placeholder, unless the current target is found during traversal.
			int selectIndex = 0;
			m_canvas.TraverseItems(
				(CanvasItem _item) =>
				{
					// Deactivated items are never offered as targets.
					if (_item.Deactivated) return false;
					// Items being edited are left out, so an item cannot target itself.
					if ((m_bulkedit && m_toolbox.Targets?.Contains(_item) != true) ||
						(!m_bulkedit && m_current != _item))
					{
						// don't add self because it wouldn't make sense
						int index = cTarget.SelectionListBox.ItemCount;	// index the item will be added at
						GUIBase item = CreateAndSetCanvasItemUIFromPool(m_interface, _item);   // can't remove content container from interface tree, so we need to create a new UI element each time
						cTarget.AddItem(item);

						// if this is the existing target, set it to be selected when adding is finished
						if (_item.Track == m_actionTarget)
						{
							selectIndex = index;
						}
					}

					// Returning false continues the traversal over all items.
					return false;   // keep going, find all the items!
				}, null, true);

			// select appropriate list item
			cTarget.SelectionListBox.SelectListItem(selectIndex);

			return true;
		}

		void AddSelfTargetToTargetList(bool _select)
		{
			GUIBase item = CreateCanvasItemUIFromPool(m_interface);
			Label name = item.FindGadget<Label>("name");
			if (name != null)
			{
				name.LocalisationCaption = "SequenceAddAction_SelectTarget";
			}
			Image image = item.FindGadget<Image>("image");
			if (image != null)
			{
				image.FontIcon = new IconTTF("Canvas-Icon-Font", "Canvas_icon_target");
			}

			// The placeholder is always inserted at index 0, which the other methods rely on when
			// they select index 0 as self.
			cTarget.SelectionListBox.AddListItem(item, 0);
			if (_select)
			{
				cTarget.SelectionListBox.SelectListItem(0);
			}
		}
		
		public GUIBase CreateActionItem(DnDAction _action)
		{
			IList<IGadget> g = m_interface.CreateLayout("CanvasWindow_ActionItem");
			// Returns null when the layout is missing.
			if(g == null || g.Count != 1)
			{
				YYDebug.MissingLayout("CanvasWindow_ActionItem", "CreateActionItem", "D:\\a\\SolbeTec\\SolbeTec\\SolbeTec\\IDE\\Plugins\\Alice\\Gadgets\\Windows\\CanvasItemActionWindow.cs", 685);
				return null;
			}

			GUIBase _layout = (GUIBase)g[0];
			if (_action != null)
			{
				// The tag lets callers get the action back from the gadget.
				_layout.Tag = _action;
				Label name = _layout.FindGadget<Label>("name");
				if (name != null)
				{
					name.LocalisationCaption = _action.Name;
				}

				Image image = _layout.FindGadget<Image>("image");
				if (image != null)
				{
					// HACK: combine the base colour of the background image with 50% opacity and lower by 75% opacity to give the correct result in the UI
					if (image.BackgroundColor != null && _action.Styling != null) {
						// Same blend as the confirmation image: 25% of the background plus 50% of
						// the styling colour.
						image.BackgroundColor = (image.BackgroundColor * 0.25f) + (_action.Styling.Color * 0.5f);
					}
					image.ImagePath = _action.IconTexture?.ActualTexture?.ImageRef?.filename;
				}
			}
			return _layout;
		}

		void EventMenuEntrySelected(int _eventnum, int _subeventnum, GMObject _collisionObjId)
		{
			// Ignored when the event gadget could not be created.
			if (m_eventGadget == null)
			{
				return;		// this may occur if the event window parent has died before the events window
			}

			// Created on first use; because the field is static, this choice also changes the
			// event shown by any other instance.
			m_staticEvent = m_staticEvent ?? new GMEvent();

			if (m_staticEvent == null)
			{
				ToggleAddActionButtonState();
				return;
			}
			m_staticEvent.eventType = _eventnum;
			m_staticEvent.eventNum = _subeventnum;
			ToggleAddActionButtonState();

			// Redraws the event gadget with the new event and marks the combo's layout dirty.
			CanvasItemEventsWindow.SetupEventGadget(m_eventGadget, m_staticEvent);
			cEvent.DirtyLayout();
		}

		void ShowEventsMenu()
		{
			// Choosing a menu entry calls EventMenuEntrySelected with the event type, subevent
			// number and collision object.
			ContextMenu _menu = ResourceMenuHelper.BuildObjectEventsContextMenu(cEvent, EventMenuEntrySelected);
			WindowManager.SetOwner(_menu, cEvent);
			_menu.ActivateMenuAtMousePos(cEvent);
		}

		void ShowActionsWindow(bool _enable)
		{
			// A call with false only closes an open popup.
			if (m_actionWindows != null && !_enable)
			{
				if (!m_actionWindows.Closed)
				{
					m_actionWindows.DeactivatePopup();
				}
				return;
			}

			// The popup is created once and reused; its OnApply copies the chosen action into this
			// window.
			if (m_actionWindows == null)
			{
				m_actionWindows = new CanvasSelectActionWindow(this);
				m_actionWindows.OnApply.DoEveryTime(ApplySelectedAction);
				m_actionWindows.OnActiveStateChange.DoEveryTime(
					delegate(bool _active)
					{
						// the property window can now become non-active if we click on target or action
						// need to test for this and then change the focus state

						GUIBase p = WindowManager.ActiveGadget;
						// Walks up from the active gadget through focus parents. Only when cAction
						// is not among them does the combo's active state follow the popup's, so
						// focus moving to cAction itself is left alone.
						while (p != null && p != cAction)
						{
							// try UI parent
							p = p.FocusParent;
						}

						// deactivate button focus if necessary
						if (p == null)
						{
							cAction.Active = _active;
						}
					});
				WindowManager.SetOwner(m_actionWindows, this);
			}

			// Opens to the right of the action combo, offset by the item margin, and aligned with
			// the top of this window.
			float x = cAction.AbsoluteClipRect.right + MarginToItem.ToPixels(this);
			float y = AbsoluteClipRect.top;
			m_actionWindows.ActivateAt(new point(x, y));

			// update selected action if set
			if (m_selectedAction != null)
			{
				// Preselects the current action in the popup.
				m_actionWindows.SelectedAction = m_selectedAction;
			}
		}

		void ApplySelectedAction()
		{
			// Reapplying the same node does nothing, which also prevents destroying a node that is
			// still in use.
			if (m_selectedAction == m_actionWindows?.SelectedAction)
			{
				return;
			}

			// The old node is destroyed because this window owns the selected node.
			if (m_selectedAction != null && !m_selectedAction.Destroyed)
			{
				m_selectedAction.Destroy();
			}

			m_selectedAction = m_actionWindows?.SelectedAction;
			SetAction(m_selectedAction?.Action);
			ToggleAddActionButtonState();
		}

		public override void SaveLayout(System.Xml.XmlDocument _xmlDoc, System.Xml.XmlElement _parent)
		{
			base.SaveLayout(_xmlDoc, _parent);	// save window stuff

			// The Action element is always written; the event attributes only when an event is
			// set, and the target only by its track name.
			XmlElement event_elem = _xmlDoc.CreateElement("Action");
			_parent.AppendChild(event_elem);

			// save the event selected
			if (m_staticEvent != null)
			{
				event_elem.SetAttribute("EventId", m_staticEvent.eventNum.ToString());
				event_elem.SetAttribute("EventType", m_staticEvent.eventType.ToString());
			}

			// store the target
			if (m_actionTargetItem?.Track != null)
			{
				event_elem.SetAttribute("Target", m_actionTargetItem.Track.name);
			}
		}

		public override void LoadLayout(System.Xml.XmlNode _node)
		{
			base.LoadLayout(_node);	// load window stuff

			XmlNode event_elem = _node.SelectSingleNode("Action");

			// Without an Action element or attributes, only the base window state is restored.
			if(event_elem?.Attributes == null)
			{
				 return;
			}

			XmlAttribute _eventId = event_elem.Attributes["EventId"];
			XmlAttribute _eventType = event_elem.Attributes["EventType"];
			int eventNum, eventType;
			// Both attributes must be present and parse as integers; otherwise the event stays as
			// it was.
			if(!String.IsNullOrEmpty(_eventId?.Value) && !String.IsNullOrEmpty(_eventType?.Value))
			{
				if(int.TryParse(_eventId.Value, out eventNum) && int.TryParse(_eventType.Value, out eventType))
				{
					m_staticEvent = m_staticEvent ?? new GMEvent();
					if(m_staticEvent != null)
					{
						m_staticEvent.eventNum = eventNum;
						m_staticEvent.eventType = eventType;
					}
					ToggleAddActionButtonState();
				}
			}

			// Rebuilds the combos for the restored event. In single-item mode m_current is cleared
			// first so SingleTargetChanged does not return early for the same item.
			if (m_bulkedit)
			{
				ApplyToAllTargets();
			}
			else
			{
				CanvasItem current = m_current;
				m_current = null;
				SingleTargetChanged(current);
			}
		}

		/// <summary>
		/// Chooses the side the chain leaves from by testing, in order: src right of dst, src above
		/// dst, src below dst, then horizontal overlap. For example, src with left 200, top 0 and
		/// height 40 against dst with right 100, y 0 and height 20 gives the points (100, 10) and
		/// (200, 20) and the edge LEFT.
		/// </summary>
		static Tuple<Vector2,Vector2> GetEdgeAlignment(rect src, rect dst, out eGUIEdge edge)
		{
			Vector2 srcP1, dstP2;
			if (src.left > dst.right)
			{
				// align to right edge
				srcP1 = new Vector2(dst.right, dst.y + (dst.h * 0.5f));
				dstP2 = new Vector2(src.left, src.top + (src.h * 0.5f));
				edge = eGUIEdge.LEFT;
			}
			else if (src.bottom < dst.y)
			{
				// align to bottom edge
				dstP2 = new Vector2(dst.x + (dst.w * 0.5f), dst.y);
				srcP1 = new Vector2(src.left + (src.w * 0.5f), src.bottom);
				edge = eGUIEdge.BOTTOM;
			}
			else if (src.top > dst.bottom)
			{
				// align to top edge
				srcP1 = new Vector2(dst.x + (dst.w * 0.5f), dst.bottom);
				dstP2 = new Vector2(src.left + (src.w * 0.5f), src.top);
				edge = eGUIEdge.TOP;
			}
			else
			{
				// When the rectangles overlap vertically, the chain ends at the middle of dst's
				// left side and starts from src's right side if src starts further left, else from
				// src's left side.
				dstP2 = new Vector2(dst.x, dst.y + (dst.h * 0.5f));
				if (src.left < dst.x)
				{
					srcP1 = new Vector2(src.right, src.top + (src.h * 0.5f));
					edge = eGUIEdge.RIGHT;
				}
				else
				{
					// align to left edge
					srcP1 = new Vector2(src.left, src.top + (src.h * 0.5f));
					edge = eGUIEdge.LEFT;
				}
			}

			return new Tuple<Vector2, Vector2>(srcP1, dstP2);
		}

		public override void Destroy()
		{
			base.Destroy();

			// While the confirmation is showing, the default content is detached, so it is
			// destroyed here only when it has no parent and is not yet destroyed.
			if(m_layoutRoot != null && m_layoutRoot.parent == null && m_layoutRoot.Destroyed == false)
			{
				m_layoutRoot.Destroy();
			}

			// The confirmation layout gets the same check.
			if (m_confirmationLayoutRoot != null && m_confirmationLayoutRoot.parent == null && m_confirmationLayoutRoot.Destroyed == false)
			{
				m_confirmationLayoutRoot.Destroy();
			}

			//remove from sequence
			m_canvas.Sequence.StopWatchingForChange(SequenceChanged);

			// Forces a redraw so no highlight or chain is left on the canvas.
			m_canvas.RequireRenderEditor = true;
 			// The owned action node is destroyed once; a node already destroyed at this point
 			// breaks into the debugger instead.
 			if(m_selectedAction != null)
			{
				if(m_selectedAction.Destroyed == false)
				{
					m_selectedAction.Destroy();
					m_selectedAction = null; // can only get here once
				}
				else
				{
					YYDebug.BreakDebugger("Trying to destroy a selection action that is already destroyed");
				}
			}

			// Removes the target highlight and the chain overlay handler.
			if (m_actionTargetItem != null)
			{
				m_actionTargetItem.IsHighlighted = false;
				m_canvas.OnRenderOverlay.Remove(RenderTargetChain);
			}
			if (m_canvas.ActiveToolbox != null)
			{
				// Unsubscribes from toolbox selection changes, but only while the canvas still has
				// an active toolbox.
				m_canvas.ActiveToolbox.OnSelectionChanged.Remove(SelectionChanged);
			}

            // The action popup may never have been created.
            m_actionWindows?.Destroy();
		}
	}
}
