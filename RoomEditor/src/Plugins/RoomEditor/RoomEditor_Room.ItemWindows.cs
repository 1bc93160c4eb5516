/*
 * Finds or creates the windows that edit a room item: a properties window for each item kind, plus
 * a creation-code window and a variables window for instances. All of them sit in one workspace
 * chain inside a floating area tied to the item's properties gadget. The public Open methods
 * select the item, get its properties window through GetItemPropertiesWindow and
 * GetItemPropertiesChain, then create or reuse the code or variables window and link it to the
 * button that opens it. A window that is already closing counts as absent, so a fresh one is
 * built. CentreOnWindow animates zoom and scroll through the shared m_centreAnim and
 * m_centreWindow fields, so only one centring animation runs at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.GUI;
using SolbeTec.GUI.Animation;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.Resources;
using SolbeTec.Utils;
using SolbeTec.Core.Utils;
using SolbeTec;
using SolbeTec.User;
using SolbeTec.Graphics;
using SolbeTec.GUI.Gadgets.Containers;
using SolbeTec.Core;

using DocumentWindow = SolbeTec.GUI.Gadgets.Documents2.DocumentWindow;
namespace SolbeTec.Plugins.RoomEditor
{
	public partial class RoomEditor_Room : PanArea, ISmartGuideClient
	{
		protected WorkspaceChain GetItemPropertiesChain(GMRItem _item, bool _create, SolbeTec.User.UserPrefs.FloatingWorkspaceAreaInfo _createAreaInfo = null)
		{
			// When no properties gadget comes back for the item, the method returns null and no
			// chain or area is created.
			GUIBase properties = GetItemPropertiesGadget(_item, _create);
			if (properties != null)
			{
				List<GUIBase> gadgets = new List<GUIBase>();
				properties.FindGadgets(typeof(WorkspaceChain), gadgets, true, false, true);

				// Only the first chain found under the properties gadget is reused; with none and
				// _create false, the result is null.
				WorkspaceChain chain = gadgets.Count > 0 ? gadgets[0] as WorkspaceChain : null;
				if (chain == null && _create)
				{
					FloatingWorkspaceArea edit_area = CreateEditAreaChain();

					//If this is self-containing, record that it made an edit area
					RoomEditor_OverlayGadget overlay = properties as RoomEditor_OverlayGadget;
					if (overlay != null)
						overlay.AddPropertiesChain(edit_area);

					//Keep these alive together
					edit_area.OnDestroyed.DoEveryTime(_destroy => { properties.Destroy(); });

					chain = edit_area.Chain;
					chain.StyleName = "item_properties_chain";

					// Saved area info is applied only to a newly created area; when a chain
					// already exists, _createAreaInfo is ignored.
					if (_createAreaInfo != null)
						edit_area.RestoreFloatingWorkspaceAreaInfo(_createAreaInfo);
				}

				return chain;
			}

			return null;
		}

		public FloatingWorkspaceArea CreateEditAreaChain()
		{
			// The area is parented to this room editor, and its chain pans to a gadget through
			// CentreOnWindow, so chain navigation zooms and scrolls this view.
			FloatingWorkspaceArea rval = new FloatingWorkspaceArea(RoomEditorModule.RoomEditorSettings);

			rval.WorkspaceAreaCommonParent = this;
			rval.Chain.PanToGadgetMethod = CentreOnWindow;

			return rval;
		}

		protected Window GetItemPropertiesWindow(GMRItem _item, bool _create, SolbeTec.User.UserPrefs.FloatingWorkspaceAreaInfo _createAreaInfo = null)
		{
			GMRInstance instance = _item as GMRInstance;
			GMRGraphic graphic = _item as GMRGraphic;
			GMRSpriteGraphic sprite_graphic = _item as GMRSpriteGraphic;
			GMRSequenceGraphic sequence_graphic = _item as GMRSequenceGraphic;
			GMRParticleSystem particle_system_graphic = _item as GMRParticleSystem;
			GMRTextItem textitem = _item as GMRTextItem;

			string window_name = "";
			string layout_name = "";

			// Each type test is checked in order and the first match wins, so an item that matches
			// more than one cast gets the earliest branch's window and layout.
			if (instance != null)
			{
				window_name = "instance_properties";
				layout_name = "RoomEditor_InstanceProperties";
			}
			else if (graphic != null)
			{
				window_name = "graphic_properties";
				layout_name = "RoomEditor_GraphicProperties";
			}
			else if (sprite_graphic != null)
			{
				window_name = "sprite_graphic_properties";
				layout_name = "RoomEditor_SpriteGraphicProperties";
			}
			else if (sequence_graphic != null)
			{
				window_name = "sequence_graphic_properties";
				layout_name = "RoomEditor_SequenceGraphicProperties_NoScaleRot";
			}
			else if (particle_system_graphic != null)
			{
				window_name = "particle_system_graphic_properties";
				layout_name = "RoomEditor_PSysInstanceProperties";
			}
			else if (textitem != null)
			{
				window_name = "text_graphic_properties";
				layout_name = "RoomEditor_TextItemProperties";
			}
			else
			{
				// Item kinds not listed above get no window, and no chain is requested or created
				// for them.
				return null;
			}

			WorkspaceChain chain = GetItemPropertiesChain(_item, _create, _createAreaInfo);
			if (chain != null)
			{
				// A window found here but already closing is dropped, so a new one is built from
				// the layout when _create is true.
				Window properties = chain.FindGadget<Window>(window_name, true);
				if (properties != null && properties.Closing)
					properties = null;

				if (properties == null && _create)
				{
					List<IGadget> windows = WindowInterface.CreateLayout(layout_name);

					if (windows != null && windows.Count > 0)
					{
						// The first gadget the layout produces is used as the properties window.
						properties = windows[0] as Window;

						// The item name is passed as a localisation argument to the title;
						// ItemPropertiesWindow_UpdateTitle updates it when the name changes.
						properties.WindowTitleBar.LocalisationArguments = new string[] { _item.name };
						properties.BindModelObject(_item);
						// The layout ID carries the same name that is looked up above. It is
						// cleared when closing begins, and focus then returns to the room editor.
						properties.LayoutID = new SolbeTec.GUI.Layout.LayoutID(window_name);
						properties.OnCloseBegin.DoEveryTime(() =>
						{
							properties.LayoutID = null;
							WindowInterface.SetFocus(this);
						});

						// The bookmark uses INSTANCE_PROPERTIES for every item kind, not only
						// instances.
						UpdateBookmark(properties, _item, RoomBookmark.ActiveWindow.INSTANCE_PROPERTIES);

						//Set up the window
						if (instance != null)
						{
							var instance_creationcode = properties.FindGadget<Button>("instance_creationcode", true);
							if (instance_creationcode != null)
							{
								instance_creationcode.OnButtonClick.DoEveryTime(() =>
								{
									OpenInstanceCreationCode(instance, true, true);
								});
							}

							var instance_variables = properties.FindGadget<Button>("btn_variables", true);
							if (instance_variables != null)
							{
								instance_variables.OnButtonClick.DoEveryTime(() =>
								{
									OpenInstanceVariablesWindow(instance, true, true, null, null);
								});

								// The variables button is disabled when the instance has no object
								// resource, which matches GetInstanceVariableWindow returning null
								// in that case.
								instance_variables.Deactivated = instance.ObjectResource == null;
							}
						}
						else if (textitem != null)
						{
							var textbox = properties.FindGadget<TextBox>("text_box", true);
							if (textbox != null)
							{
								textbox.OnTextChanged.DoEveryTime(_text =>
								{
									// Every text change is raised again as a value change, so
									// handlers on OnValueChanged run on each edit.
									textbox.OnValueChanged.Throw(_text);
								});
							}
						}

						chain.AddChainRoot(properties);
					}
				}

				return properties;
			}

			return null;
		}

		protected DocumentWindow GetInstanceCodeWindow(GMRInstance _instance, bool _create, out bool _created)
		{
			if (IDE.IsCodeEditor2Enabled)
			{
				if (_create) //If we couldn't open it, create it
				{
					Command.execute("open_script_editor", new List<ResourceBase>() { _instance },
						new SearchReplace.Result() { subresource = _instance, resource = _instance.OwnerResource, lineNum = 0, charNum = 0 } );
					_created = true;
				}
				else
				{
					_created = false;
				}

				return null;
			}

			//Older editor
			_created = false;
			// Older editor path: the code window lives in the same chain as the properties window.
			WorkspaceChain chain = GetItemPropertiesChain(_instance, _create);

			if (chain != null)
			{
				DocumentWindow instance_code = chain.FindGadget<DocumentWindow>("instance_code_window", true);
				if (instance_code != null && instance_code.Closing)
					instance_code = null;

				if (instance_code == null && _create)
				{
					// _created is set before construction, so it is true for any window built in
					// this branch.
					_created = true;

					// The window gets a close button and resizing on every edge, and it starts
					// with this room editor's content rect.
					instance_code = new DocumentWindow(eWindowFlags.CloseButton | eWindowFlags.ResizeLeft | eWindowFlags.ResizeRight | eWindowFlags.ResizeTop | eWindowFlags.ResizeBottom | eWindowFlags.ResizeButton, AbsoluteContentRect);
					// The window is linked into the chain and watchers are registered before the
					// document tab is opened.
					InitialiseInstanceCodeWindow(_instance, instance_code, chain);

					string expected_creation_code_path = _instance.GetFullCreationCodePath();
					var tab = instance_code.OpenDocumentTab(BoundRoom, _instance, expected_creation_code_path, -1,false,_instance.inheritCode); //should create an empty tab if file does not exist
					// This tab ID is the name that OpenInstanceCreationCode and
					// UpdateInstanceCreationCodeFiles search for.
					tab.LayoutID = new SolbeTec.GUI.Layout.LayoutID("text_editor_tab");

					// When the document closes with empty text, hasCreationCode is cleared. The
					// next open then goes back through the language dialog in
					// InitialiseInstanceCode.
					tab.Document.DocumentClosed.DoOnce(_docRef =>
					{
						if (tab is TextDocumentTabItem)
						{
							TextDocumentTabItem textTab = tab as TextDocumentTabItem;
							FendaRen.Document doc = textTab.GetDocument()?.GetDocument();
							if (doc != null && String.IsNullOrEmpty(doc.GetText()))
							{
								_instance.hasCreationCode = false;
							}
						}
					});

					UpdateBookmark(instance_code, _instance, RoomBookmark.ActiveWindow.INSTANCE_CREATION_CODE);
				}

				return instance_code;
			}

			return null;
		}
		private Window GetInstanceVariableWindow(GMRInstance _instance, bool _create, GMObjectProperty _highlightVariable)
		{
			bool created;
			// This overload discards whether a window was created.
			return GetInstanceVariableWindow(_instance, _create, _highlightVariable, out created);
		}
		private Window GetInstanceVariableWindow(GMRInstance _instance, bool _create, GMObjectProperty _highlightVariable, out bool _created)
		{
			_created = false;
			// An instance with no object resource gets no variables window, and no chain is
			// created for it.
			if (_instance.ObjectResource == null)
				return null;

			WorkspaceChain chain = GetItemPropertiesChain(_instance, _create);

			if (chain != null)
			{
				ObjectVariablesWindow instance_variables = chain.FindGadget<ObjectVariablesWindow>("window_variables", true);
				if (instance_variables != null && instance_variables.Closing)
					instance_variables = null;

				if (instance_variables == null && _create)
				{
					List<IGadget> windows = WindowInterface.CreateLayout("RoomEditor_InstanceVariablesWindow");
					if (windows == null || windows.Count == 0)
						return null;

					// If the layout's first gadget is not an ObjectVariablesWindow, nothing is
					// linked or bookmarked and null is returned.
					instance_variables = windows[0] as ObjectVariablesWindow;
					if (instance_variables == null)
						return null;

					InitialiseInstanceVariablesWindow(_instance, instance_variables, chain);
					UpdateBookmark(instance_variables, _instance, RoomBookmark.ActiveWindow.VARIABLES);
					_created = true;
				}

				// The highlight applies both to a reused window and to a new one.
				if (instance_variables != null && _highlightVariable != null)
					instance_variables.FocusVariableEntry(_highlightVariable, true);

				return instance_variables;
			}

			return null;
		}

		protected DocumentWindow GetInstanceCodeWindow(GMRInstance _instance, bool _create)
		{
			bool created;
			// This overload discards whether a window was created.
			return GetInstanceCodeWindow(_instance, _create, out created);
		}

		protected void InitialiseInstanceCodeWindow(GMRInstance _instance, DocumentWindow _creationcode, WorkspaceChain _workspace)
		{
			_creationcode.LocaliseTitle = "InstanceProperties_CreationCode";
			_creationcode.LayoutID = new SolbeTec.GUI.Layout.LayoutID("instance_code_window");
			_creationcode.OnCloseBegin.DoEveryTime(() =>
			{
				_creationcode.LayoutID = null;
			});
			WindowInterface.SetOwner(_creationcode);

			// The window is linked to the properties window's creation-code button when that
			// button is in the chain; otherwise it becomes a separate root.
			GUIBase anchor = _workspace.FindGadget("instance_creationcode", true);
			if (anchor != null)
				_workspace.AddChainLink(anchor, _creationcode);
			else
				_workspace.AddChainRoot(_creationcode);

			// A change to inheritCode closes this window and reopens the code through
			// OpenInstanceCreationCode without focus or centring. With inheritCode true and no
			// creation code, InitialiseInstanceCode returns first, so nothing reopens.
			ChangedEventCallback instancechange_ce = (_sender, _property) =>
			{
				if (_property == "inheritCode")
				{
					_creationcode.Close(eWindowCloseReason.NotClosed);
					OpenInstanceCreationCode(_instance, false, false);
				}
			};

			_instance.StartWatchingForChange(instancechange_ce);
			// The watcher is removed when the window is destroyed, so later instance changes no
			// longer reach this closed window.
			_creationcode.OnDestroyed.DoEveryTime(_sender =>
			{
				_instance.StopWatchingForChange(instancechange_ce);
			});
		}

		protected void InitialiseInstanceVariablesWindow(GMRInstance _instance, ObjectVariablesWindow _window, WorkspaceChain _workspace)
		{
			WindowInterface.SetOwner(_window);

			// This anchors the window the same way as the code window, but to the properties
			// window's variables button.
			GUIBase anchor = _workspace.FindGadget("btn_variables", true);
			if (anchor != null)
				_workspace.AddChainLink(anchor, _window);
			else
				_workspace.AddChainRoot(_window);

			_window.SetupInstanceEditor(WindowInterface, _instance);
		}

		/// <summary>
		/// When we're about to open a creation code document, check there actually is one
		/// </summary>
		protected void InitialiseInstanceCode(GMRInstance _instance, Action _continue)
		{
			if (!_instance.hasCreationCode)
			{
				// In this case _continue never runs, so the caller opens nothing.
				if (_instance.inheritCode == true) // Do not show UI for Inherit Code (GMS 2.3 code inheritance)
					return;

				//Open language select dialog
				IDE.ScriptLangSelect.ShowDialog(() =>
				{
					_instance.hasCreationCode = true; //NOTE! This flag may be reset later if the file is empty

					//NOTE! Need to turn on isDnd if 2.3.1
					_instance.isDnd = ProjectInfo.isDnD;

					//NOTE! This is needed so the instance order/UI gets a new file
					ResourceBase resource = _instance.OwnerResource;
					// The change notification differs by owner kind: rooms announce
					// instanceCreationOrder, and GMRoomUI owners announce allInstances.
					if (resource is GMRoom)
						resource.Throw_Change("instanceCreationOrder");
					else if (resource is GMRoomUI)
						resource.Throw_Change("allInstances");

					//Recover execution
					_continue();
				}, null, this);
			}
			else
			{
				_continue();
			}
		}

		public void CentreOnWindow(GUIBase _window)
		{
			// The layout is dirtied and the zoom reset first. The animation is set up on the next
			// post-layout update, so offsets are read from refreshed rects.
			DirtyLayout();

			ZoomReset();

			OnPostLayoutUpdate.DoOnce((bool _updated, rect _content, rect _clip) =>
			{
				// A request for a different window aborts the running animation. A repeat request
				// for the same window while it animates is ignored.
				if (m_centreAnim != null && m_centreWindow != _window)
				{
					AnimationManager.Abort(m_centreAnim.AnimSequence);
					m_centreAnim = null;
				}

				if (m_centreAnim == null)
				{
					// A gadget that is not a Window leaves m_centreWindow null, and no animation
					// starts.
					m_centreWindow = _window as Window;

					if (m_centreWindow != null)
					{
						m_centreAnim = new AnimationHelper(InternalContainer);
						m_centreAnim.GetProperties["RoomZoom"] = () => Layout.ClipScale;
						// The target zoom is never below 1.0. For example, a scale of 0.5 animates
						// to 1.0, and 2.0 stays at 2.0.
						m_centreAnim.GetProperties["DestinationRoomZoom"] = () => Math.Max(Layout.ClipScale, 1.0f);
						m_centreAnim.GetProperties["GadgetOffset"] = () =>
						{
							if (m_centreWindow != null && !m_centreWindow.Destroyed)
							{
								point[] gadget_offsets = GetGadgetOffsets(m_centreWindow, AbsoluteContentRect);

								//NOTE: If our gadget is larger than our window, we'll want to align the top-lefts of the two instead of the centres.
								//      This is because the	smart guide does the same, and tweening will be discordant otherwise.

								return gadget_offsets[0] - gadget_offsets[1];
							}

							return new point(0, 0);
						};

						// The zoom setter keeps the window's top-left fixed on screen. It converts
						// that point to child space under the old and new scale, then scrolls by
						// the difference.
						m_centreAnim.SetProperties["RoomZoom"] = _value =>
						{
							if (m_centreWindow != null && !m_centreWindow.Destroyed)
							{
								//NOTE: This is a delta position from the "visible area top-left", which becomes an offset afterwards.
								point posRelative = m_centreWindow.AbsoluteContentRect.position - AbsoluteClipRect.position;

								float originalChildSpaceMouseX, originalChildSpaceMouseY;
								Layout.ConvertRelativePositionToChildSpace(posRelative.x, posRelative.y, out originalChildSpaceMouseX, out originalChildSpaceMouseY);

								// The scale is swapped only to compute the new child-space
								// position. It is restored at once, and the real change is applied
								// in the deferred step.
								float zoom_level_temp = m_layout.ClipScale;
								m_layout.ClipScale = (float)_value;

								float newChildSpaceMouseX, newChildSpaceMouseY;
								Layout.ConvertRelativePositionToChildSpace(posRelative.x, posRelative.y, out newChildSpaceMouseX, out newChildSpaceMouseY);

								m_layout.ClipScale = zoom_level_temp;

								// Scroll and scale are applied together in the next pre-process
								// pass, not during the animation callback.
								WindowManager.OnPreProcess.DoOnce((TimeSpan _delta) =>
								{
									Scroll(eGUIDirection.Vertical, Layout.ClipOffsetY - (newChildSpaceMouseY - originalChildSpaceMouseY));
									Scroll(eGUIDirection.Horizontal, Layout.ClipOffsetX - (newChildSpaceMouseX - originalChildSpaceMouseX));
									m_layout.ClipScale = (float)_value;

									if (OnZoom.HasListeners)
										OnZoom.Throw((float)_value);
								});
							}
						};

						m_centreAnim.SetProperties["GadgetOffset"] = _value =>
						{
							if (m_centreWindow != null && !m_centreWindow.Destroyed)
							{
								point[] gadget_offsets = GetGadgetOffsets(m_centreWindow, AbsoluteContentRect);
								// The remaining screen-space gap is divided by the scale to get
								// scroll units. For example, a 100 px gap at scale 2 scrolls by
								// 50.
								point offset = (gadget_offsets[0] - gadget_offsets[1] - (point)_value) / Layout.ClipScale;

								WindowManager.OnPreProcess.DoOnce((TimeSpan _delta) =>
								{
									Scroll(eGUIDirection.Vertical, Layout.ClipOffsetY + offset.y);
									Scroll(eGUIDirection.Horizontal, Layout.ClipOffsetX + offset.x);
								});
							}
						};

						// On completion m_centreAnim is cleared, so the next call can start a new
						// animation.
						AnimationManager.Begin(m_centreAnim, "room_editor_zoom", () => m_centreAnim = null);
					}
				}
			});
		}

		private static point[] GetGadgetOffsets(Window _gadget, rect _content)
		{
			rect gadget_rect = _gadget.AbsoluteContentRect.Clone();

			// A minimised window is measured at its restore height, so centring targets its full
			// size.
			if (_gadget.Minimized || _gadget.Minimizing)
				gadget_rect.h = _gadget.RestoreHeight;

			// Top-lefts are aligned only when the window is larger than the content in both width
			// and height. For example, 800x600 in 600x400 aligns top-lefts, while 800x300 in
			// 600x400 aligns centres.
			if (gadget_rect.w > _content.w && gadget_rect.h > _content.h)
				return new point[]{new point(gadget_rect.x, gadget_rect.y), new point(_content.x, _content.y)};

			return new point[] { gadget_rect.Centre(), _content.Centre() };
		}

		public Window OpenItemProperties(GMRItem _item, bool _focus, bool _centre)
		{
			SelectItem(_item, false);

			// The properties window is always requested with creation enabled; focus and centring
			// are then applied by InitItemPropertiesWindow.
			Window properties = GetItemPropertiesWindow(_item, true);
			InitItemPropertiesWindow(properties, _focus, _centre);

			return properties;
		}

		public void InitItemPropertiesWindow(Window _window, bool _focus, bool _centre)
		{
			// A null window, such as one returned for an unsupported item kind, is ignored.
			if (_window != null)
			{
				if (_focus)
					WindowInterface.SetFocus(_window);

				if (_centre)
				{
					CentreOnWindow(_window);
				}
			}
		}

		public void OpenInstanceCreationCode(GMRInstance _instance, bool _focus, bool _centre, SearchReplace.Result _searchResult = null, Action _done = null)
		{
			InitialiseInstanceCode(_instance, () =>
			{
				// The properties window is opened without centring; centring, if requested, is
				// applied to the code window instead.
				Window item_properties = OpenItemProperties(_instance, _focus, false);
				if (item_properties != null)
				{
					// While the properties window is minimised, it is restored and the whole open
					// is retried after the restore.
					if (item_properties.Minimized || item_properties.Minimizing)
					{
						item_properties.Minimize(false);
						item_properties.OnRestoreWindow.DoEveryTime(() => OpenInstanceCreationCode(_instance, _focus, _centre, _searchResult, _done));
					}
					else
					{
						bool created;
						Window instance_code = GetInstanceCodeWindow(_instance, true, out created);

						// When no window is returned, as on the newer code editor path, nothing
						// further runs here, including _done.
						if (instance_code != null)
						{
							bool waiting_for_initial_call_stack_restore = false; //used if 2.3.5
							// A new or minimised code window defers _done to its restore event,
							// which Minimize(false) below triggers.
							if (created || instance_code.Minimized || instance_code.Minimizing)
							{
								waiting_for_initial_call_stack_restore = true;
								instance_code.OnRestoreWindow.DoOnce(() =>
								{
									if (_done != null)
										_done();
								});
								instance_code.Minimize(false);
							}
							if (_focus)
								WindowInterface.SetFocus(instance_code);

							// Search results from drag-and-drop code go to the highlight command
							// instead of the text tab.
							if (_searchResult?.isDnd == true)
							{
								Command.execute("highlight_dnd_search_result", _searchResult);
							}
							else
							{
								DocumentTabItem tab = instance_code.FindGadget<DocumentTabItem>("text_editor_tab", true);
								if (tab != null)
								{
									if (_searchResult != null)
									{
										TextDocumentTabItem textTab = tab as TextDocumentTabItem;
										if (textTab != null)
											textTab.GetDocument().GotoPositionInEditor(_searchResult.matched, _searchResult.lineNum, _searchResult.charNum);
									}

									WindowInterface.SetFocus(tab.TabPanel);
								}
							}

							if (_centre)
							{
								CentreOnWindow(instance_code);
							}

							// When _done was not deferred to the restore event, it runs
							// immediately.
							if (!waiting_for_initial_call_stack_restore && _done != null)
								_done();
						}
					}
				}
			});
		}

		public void OpenInstanceVariablesWindow(GMRInstance _instance, bool _focus, bool _centre, GMObjectProperty _highlightVariable, Action _done = null)
		{
			Window item_properties = OpenItemProperties(_instance, _focus, false);
			// No properties window means no variables window is attempted and _done is not called.
			if (item_properties == null)
			{
				return;
			}

			if (item_properties.Minimized || item_properties.Minimizing)
			{
				item_properties.Minimize(false);
				// The whole open is retried after the properties window is restored.
				item_properties.OnRestoreWindow.DoEveryTime(() => OpenInstanceVariablesWindow(_instance, _focus, _centre, _highlightVariable, _done));
				return;
			}

			bool created;
			Window window = GetInstanceVariableWindow(_instance, true, _highlightVariable, out created);
			if (window != null)
			{
				bool waiting_for_initial_call_stack_restore = false; //used if 2.3.5
				// A new or minimised variables window defers _done to its restore event. This
				// handler runs only on the next restore.
				if (created || window.Minimized || window.Minimizing)
				{
					waiting_for_initial_call_stack_restore = true;
					window.OnRestoreWindow.DoOnce(() =>
					{
						if (_done != null)
							_done();
					});
					window.Minimize(false);
				}
				if (_focus)
					WindowInterface.SetFocus(window);

				if (_centre)
				{
					CentreOnWindow(window);
				}

				if (!waiting_for_initial_call_stack_restore && _done != null)
					_done();
			}
		}

		public void UpdateInstanceCreationCodeFiles()
		{
			// Each selected instance's open code document is renamed when its source path no
			// longer matches the instance's current creation-code path, so the editor follows the
			// new file.
			foreach (RoomEditor_SelectedItem item in m_properties)
			{
				GMRInstance instance = item.Tag as GMRInstance;
				if (instance != null)
				{
					Window properties = item.FindGadget<Window>("instance_code_window", true);
					if (properties != null)
					{
						TextDocumentTabItem tab = properties.FindGadget<TextDocumentTabItem>("text_editor_tab", true);
						FendaRen.DocumentView view = tab?.GetDocument();
						if (view != null)
						{
							string script_path = view.GetDocument().SourceFile;
							string renamed_script_path = instance.GetFullCreationCodePath();

							if (script_path != renamed_script_path)
							{
								DocumentHelper.RenameDocument(script_path, renamed_script_path);
							}
						}
					}
				}
			}
		}

		protected void ItemPropertiesWindow_UpdateTitle(object _sender, string _property)
		{
			// Only changes to the name property are handled; other properties are ignored.
			if (_property == "name")
			{
				GMRItem resource = _sender as GMRItem;
				if (resource != null)
				{
					// The lookup passes false, so a rename never creates a properties window or a
					// chain.
					Window properties = GetItemPropertiesWindow(resource, false);
					if (properties != null)
					{
						properties.WindowTitleBar.LocalisationArguments = new string[] { resource.name };
					}
				}
			}
		}

		protected void Room_FocusChange(GUIBase _gadget, GUIBase _window)
		{
			//Keep properties window below any open (dock) properties chain areas
			if (m_properties.Count > 0)
			{
				// The walk climbs parents until it reaches a direct child of this room editor, or
				// null when the gadget is not inside it.
				GUIBase root = _window == null ? _gadget : _window;

				while (root != null && root.parent != this)
					root = root.parent;

				//NOTE: 'root' is now probably RoomEditor's WorkspaceArea container

				if (root != null && root is RoomEditor_OverlayGadget)
				{
					// The overlay is moved to the index just below the zoom widget. For example,
					// with the zoom widget at index 5, the overlay is added at index 4.
					int index = Gadgets.IndexOf(ZoomWidget) - 1;

					if (index != Gadgets.IndexOf(root))
						this.AddGadget(root, index);
				}
			}
		}
	}
}
