/*
 * Manages the floating property workspaces that a room editor opens for placed instances,
 * graphics, sprite graphics and sequence graphics, and saves and restores which of those windows
 * was active as a room bookmark. Each item gets one overlay gadget, kept in m_properties and
 * matched by its Tag, which owns a floating workspace area whose WorkspaceChain links the
 * properties window, the instance creation code window, the variables window and an object editor
 * window. Windows are looked up inside the chain by layout ID. Each getter can either just look a
 * window up or build the missing gadget, chain and window. SetBookmark and GetBookmark walk that
 * same chain in opposite directions, and RestorePropertiesLayouts rebuilds it from saved XML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Buttons;
using SolbeTec.GUI.Gadgets.Menus;
using SolbeTec.GUI.Gadgets.Containers;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.GUI.Layout;
using SolbeTec.Resources;
using SolbeTec.User;
using SolbeTec.GUI.Elements;
using SolbeTec.GUI.Elements.Drawn;
using SolbeTec.GUI.Elements.States;
using SolbeTec.GUI.Templates;
using SolbeTec.GUI.Styles;
using SolbeTec.Core.Utils;
using SolbeTec.Core;
using FendaRen;
using SolbeTec.Utils.History;
using SolbeTec.Plugins.Attributes;
using SolbeTec.Plugins.CorePlugins.ObjectEditor;
using SolbeTec.Utils.Extensions;
using SolbeTec.Plugins.CorePlugins.ObjectEditor.Gadgets;

namespace SolbeTec.Plugins.CorePlugins.RoomEditor
{
	public partial class RoomEditor_Room : PanArea, ISmartGuideClient
	{
		/// <summary>
		/// Rebuilds property workspaces from saved layouts. _ids and _nodes are read in parallel,
		/// so entry i of _nodes must hold the XML for the resource named by entry i of _ids.
		/// Entries whose resource is not found in the current project, or is not a GMRItem, are
		/// skipped.
		/// </summary>
		private void RestorePropertiesLayouts(List<KeyValuePair<string, string>> _ids, List<XmlNode> _nodes)
		{
			for (int i = 0; i < _ids.Count; ++i)
			{
				XmlNode current = _nodes[i];
				GMRItem it = ProjectManager.Current?.FindResource(_ids[i].Key, _ids[i].Value) as GMRItem;
				if (it == null)
					continue;

				// Only instances can have object editor and creation code windows, so only their
				// child nodes are checked for those two kinds; every other item restores just its
				// floating area.
				GMRInstance instance = it as GMRInstance;
				if (instance != null)
				{
					// Opening the properties first makes sure the gadget and chain exist, so the
					// lookup below can pass false for create.
					Window properties = OpenItemProperties(instance, true);
					WorkspaceChain chain = GetItemPropertiesChain(instance, false);
					foreach (XmlNode info_node in current.ChildNodes)
					{
						if (info_node.LocalName == "FloatingWorkspaceArea")
						{
							FloatingWorkspaceAreaInfo info = new FloatingWorkspaceAreaInfo("FloatingWorkspaceArea");
							info.LoadLayout(info_node);
							((chain.parent as FloatingWorkspaceArea)).RestoreFloatingWorkspaceAreaInfo(info);
						}
						else if(info_node.LocalName == "ObjectEditor")
						{
							((properties.FindGadget("instance_editobject", true) as Button)).OnButtonClick.Throw();
							ObjectEditorModule module = (chain.GetChainLinksFrom(properties).FirstOrDefault((g) => g.LayoutID != null && g.LayoutID.Name == "object_properties_window") as Window).Owner as ObjectEditorModule;
							if (module != null)
								module.RestoreLayout(info_node, null, null, null, null);
						}
						else if(info_node.LocalName == "DocumentWindow" && InitialiseInstanceCode(instance))
						{
							DocumentWindow creationcode = DocumentWindow.RestoreFromLayoutXml(info_node);
							InitialiseInstanceCodeWindow(instance, creationcode, chain);
						}
					}

				}
				else
				{
					OpenItemProperties(it, true);
					WorkspaceChain chain = GetItemPropertiesChain(it, false);
					foreach (XmlNode info_node in current.ChildNodes)
					{
						if (info_node.LocalName == "FloatingWorkspaceArea")
						{
							FloatingWorkspaceAreaInfo info = new FloatingWorkspaceAreaInfo("FloatingWorkspaceArea");
							info.LoadLayout(info_node);
							((chain.parent as FloatingWorkspaceArea)).RestoreFloatingWorkspaceAreaInfo(info);
						}
					}
				}
			}
		}
		/// <summary>
		/// An empty list leaves the current selection unchanged. Otherwise the last layer in the
		/// list is passed as the final argument to the select_layers command.
		/// </summary>
		private void SelectLayers(ResourceList<GMRLayer> _layers)
		{
			if (_layers.Count == 0)
				return;

			SelectedLayers = _layers;
			Command.execute("select_layers", BoundRoom, SelectedLayers, _layers.Last());
		}

		/// <summary>
		/// Captures the room id, the pan area state and the room creation code bookmark. When a
		/// window in a selected item's property chain is active, it also records that item and
		/// which of its windows was active.
		/// </summary>
		public RoomBookmark SetBookmark()
		{
			RoomBookmark bookmark = new RoomBookmark();

			// This default is replaced by the active window at the end whenever some active window
			// type was recorded.
			bookmark._gadget = WindowInterface.ActiveGadget ?? WindowInterface.ActiveWindow;
			bookmark._owner = OwnerModule;
			bookmark._roomId = BoundRoom.id;
			bookmark._panArea = new PanAreaInfo(this, "PanArea");
			bookmark._roomCreationCode = OwnerModule.SetRoomCreationCodeGadgetBookmark();
			if (bookmark._roomCreationCode != null)
				bookmark._activeWindow = RoomBookmark.ActiveWindow.ROOM_CREATION_CODE;

			// The loop does not stop at a match, so if more than one selected item qualifies, the
			// last one overwrites _instance and _activeWindow.
			if(WindowInterface.ActiveWindow != null && m_properties.Count > 0)
			{
				foreach (RoomEditor_SelectedItem item in m_properties)
				{
					//are we on a properties window?
					if (item is RoomEditor_SelectedInstance selected_instance)
					{
						// Every lookup here passes false for create, so taking a bookmark never
						// opens windows.
						Window properties = GetItemPropertiesWindow(selected_instance.BoundInstance, false);
						DocumentWindow creationcode = GetInstanceCodeWindow(selected_instance.BoundInstance, false);
						WorkspaceChain chain = GetItemPropertiesChain(selected_instance.BoundInstance, false);

						Window variables = GetInstanceVariableWindow(selected_instance.BoundInstance, false, null);

						// The instance is recorded only when the active window is one of the
						// windows in this instance's chain.
						if (properties != null && chain.Contains(WindowInterface.ActiveWindow))
						{
							bookmark._instance = new RoomBookmark.ObjectInstancePropertiesGadget();
							bookmark._instance._id = (selected_instance.BoundItem as ResourceBase)?.id;
							bookmark._instance._workspaceInfo = new FloatingWorkspaceAreaInfo(chain.parent as FloatingWorkspaceArea, "FloatingWorkspaceArea");
							Button editObject = (properties.FindGadget("instance_editobject", true) as Button);
							// The object properties window is searched for among the links that
							// follow the edit object button, and matched by its layout name.
							Window objectPropertyWindow = chain.GetChainLinksFrom(editObject)
								.FirstOrDefault((g) => g.LayoutID != null && g.LayoutID.Name == "object_properties_window") as Window;

							if(objectPropertyWindow != null)
							{
								var objectEditorModule = (objectPropertyWindow.Owner as ObjectEditorModule);
                                if(objectEditorModule != null && objectEditorModule.ObjectResource != null)
                                    ((bookmark._instance as RoomBookmark.ObjectInstancePropertiesGadget))._objectBookmark = objectEditorModule.SetBookmark() as ObjectEditorModule.ObjectBookmark;
							}

							// Cursor position inside the creation code is kept only when that code
							// window is the active one.
							if(creationcode != null && chain.Contains(creationcode) && WindowInterface.ActiveWindow == creationcode)
							{
								((bookmark._instance as RoomBookmark.ObjectInstancePropertiesGadget))._creationCode = new Utils.DocumentBookmark(OwnerModule.IDEPackage, creationcode, false);
							}

							// The checks run in order: creation code, properties, variables. If
							// the active window is in the chain but is none of these, it is taken
							// to be the object editor window.
							if (creationcode == WindowInterface.ActiveWindow)
								bookmark._activeWindow = RoomBookmark.ActiveWindow.INSTANCE_CREATION_CODE;
							else if (properties == WindowInterface.ActiveWindow)
								bookmark._activeWindow = RoomBookmark.ActiveWindow.INSTANCE_PROPERTIES;
							else if (variables != null && variables == WindowInterface.ActiveWindow)
								bookmark._activeWindow = RoomBookmark.ActiveWindow.VARIABLES;
							else
								bookmark._activeWindow = RoomBookmark.ActiveWindow.INSTANCE_EDIT_OBJECT;
						}
					}
					else if (item is RoomEditor_SelectedGraphic || item is RoomEditor_SelectedSpriteGraphic)
					{
						GMRItem item_item = item is RoomEditor_SelectedGraphic ? (item as RoomEditor_SelectedGraphic).BoundItem : (item as RoomEditor_SelectedSpriteGraphic).BoundItem;
						Window properties = GetItemPropertiesWindow(item_item, false);

						// For graphics the only window that counts is the properties window
						// itself.
						if (properties != null && properties == WindowInterface.ActiveWindow)
						{
							bookmark._instance = new RoomBookmark.InstancePropertiesGadget();
							bookmark._instance._id = item_item.id;
							bookmark._instance._workspaceInfo = new FloatingWorkspaceAreaInfo(GetItemPropertiesChain(item_item, false).parent as FloatingWorkspaceArea, "FloatingWorkspaceArea");
							bookmark._activeWindow = RoomBookmark.ActiveWindow.INSTANCE_PROPERTIES;
						}
					}
				}

				// This test also passes when only ROOM_CREATION_CODE was set above.
				if(bookmark._activeWindow != RoomBookmark.ActiveWindow.NONE)
					bookmark._gadget = WindowInterface.ActiveWindow;
			}
			return bookmark;
		}
		/// <summary>
		/// Reverses SetBookmark. It reopens windows with create set to true, so anything closed
		/// since the bookmark was taken is rebuilt. The room creation code state is handed back to
		/// the owner module first.
		/// </summary>
		public void GetBookmark(RoomBookmark _bookmark)
		{
			OwnerModule.GetRoomCreationCodeGadgetBookmark(_bookmark._roomCreationCode);

			if (_bookmark._instance != null)
			{
				RoomBookmark.ObjectInstancePropertiesGadget o = _bookmark._instance as RoomBookmark.ObjectInstancePropertiesGadget;
				Window activewindow = null;

				if (o != null)
				{
					//reopen the properties window
					Window properties = GetItemPropertiesWindow(_bookmark._instance._id.resource as GMRItem, true, o._workspaceInfo);

					WorkspaceChain chain = GetItemPropertiesChain(_bookmark._instance._id.resource as GMRItem, false);
					if (_bookmark._activeWindow == RoomBookmark.ActiveWindow.INSTANCE_PROPERTIES)
						activewindow = properties;
					else if (_bookmark._activeWindow == RoomBookmark.ActiveWindow.VARIABLES)
						activewindow = GetInstanceVariableWindow(_bookmark._instance._id.resource as GMRInstance, true, null);

					if(o._creationCode != null)
					{
						Window creationcode = GetInstanceCodeWindow(_bookmark._instance._id.resource as GMRInstance, true);

						int column = o._creationCode._column;
						int line = o._creationCode._line;
						// A negative line or column is treated as no saved cursor position.
						if (column >= 0 && line >= 0)
						{
							// The tab is found by the text_editor_tab layout ID that
							// GetInstanceCodeWindow assigns to it.
							TextDocumentTabItem tab = creationcode.FindGadget("text_editor_tab", true) as TextDocumentTabItem;
							DocumentView view = tab != null ? tab.GetDocument() : null;
							if (view != null)
							{
								view.SetCursorToPosition(column, line);
							}
						}
						if (_bookmark._activeWindow == RoomBookmark.ActiveWindow.INSTANCE_CREATION_CODE)
							activewindow = creationcode;
					}

					if (o._objectBookmark != null)
					{
						// When the properties window exists, the object editor is reached by
						// clicking edit object, as in RestorePropertiesLayouts. Otherwise the
						// open_object_editor command is run with the object bookmark.
						if(properties != null)
						{
							(properties.FindGadget("instance_editobject", true) as Button).OnButtonClick.Throw();
							ObjectEditorModule module = (chain.GetChainLinksFrom(properties).FirstOrDefault((g) => g.LayoutID != null && g.LayoutID.Name == "object_properties_window") as Window).Owner as ObjectEditorModule;

							if (module != null)
								module.GetBookmark(o._objectBookmark);
						}
						else
						{
							//Open instance editor chain
							Command.execute("open_object_editor", o._objectBookmark);
						}
					}
				}
				else
				{
					Window properties = GetItemPropertiesWindow(_bookmark._instance._id.resource as GMRItem, true, _bookmark._instance._workspaceInfo);
					if (_bookmark._activeWindow == RoomBookmark.ActiveWindow.INSTANCE_PROPERTIES)
						activewindow = properties;
				}

				// Only the window named by _activeWindow is passed to InitItemPropertiesWindow;
				// every other reopened window is left as it is.
				if (activewindow != null)
					InitItemPropertiesWindow(activewindow, true, true);
			}
			// The pan area is restored only when no window was recorded as active.
			if (_bookmark._activeWindow == RoomBookmark.ActiveWindow.NONE)
			{
				RestorePanAreaInfo(_bookmark._panArea);
			}
			InternalContainer_LayoutUpdated(true);
		}
		/// <summary>
		/// Applies each active RoomBookmark to _window when its predicate holds. The bookmark must
		/// belong to this room and have the same window type, and it must either record no item or
		/// record the same instance id.
		/// </summary>
		internal void UpdateBookmark(Window _window, IdReference _instanceId, RoomBookmark.ActiveWindow _windowType)
		{
			BookmarkManager.ApplyActiveBookmarks<RoomBookmark>(_window, 
				(bm) => 
				{
					RoomBookmark bookmark = bm as RoomBookmark;
					if (bookmark._roomId == BoundRoom.id && ((bookmark._instance == null || bookmark._instance._id == _instanceId) && bookmark._activeWindow == _windowType))
						return true;
					return false;
				});
		}

		/// <summary>
		/// Returns the overlay gadget whose Tag is _item. When _create is true and none exists, it
		/// builds one, styles it and tracks it in m_properties.
		/// </summary>
		protected GUIBase GetItemPropertiesGadget(GMRItem _item, bool _create)
		{
			RoomEditor_SelectedItem propertyGadget = m_properties.FirstOrDefault((x) => x.Tag == _item);
			if (propertyGadget == null && _create)
			{
				propertyGadget = CreateSelectedItem(_item);
				if (propertyGadget != null)
				{
					propertyGadget.EditableColour = RoomEditorModule.RoomEditorSettings.PropertiesColour;
					propertyGadget.FrozenColour = RoomEditorModule.RoomEditorSettings.PropertiesLockedColour;
					propertyGadget.StyleName = "instance_property_selection";
					// The title watch and the list entry are both undone in OnDestroyed, so a
					// destroyed gadget leaves no watcher on the item and no stale entry in
					// m_properties.
					_item.StartWatchingForChange(ItemPropertiesWindow_UpdateTitle, null);
					propertyGadget.OnDestroyed += delegate (GUIBase _sender)
					{
						m_properties.Remove(propertyGadget);
						_item.StopWatchingForChange(ItemPropertiesWindow_UpdateTitle, null);
					};
					m_properties.Add(propertyGadget);
				}
			}
			return propertyGadget;
		}
		/// <summary>
		/// Returns the first WorkspaceChain found under the item's overlay gadget. Without _create
		/// it returns null if either the gadget or the chain is missing.
		/// </summary>
		protected WorkspaceChain GetItemPropertiesChain(GMRItem _item, bool _create, FloatingWorkspaceAreaInfo _createAreaInfo = null)
		{
			GUIBase instanceProperty = GetItemPropertiesGadget(_item, _create);
			if (instanceProperty != null)
			{
				List<GUIBase> chains = new List<GUIBase>();
				instanceProperty.FindGadgets(typeof(WorkspaceChain), chains, true, false, true);
				WorkspaceChain chain = chains.Count > 0 ? chains[0] as WorkspaceChain : null;
				if (chain == null && _create)
				{
					FloatingWorkspaceArea creationArea = CreateEditAreaChain();

					(instanceProperty as RoomEditor_OverlayGadget)?.AddPropertiesChain(creationArea);

					// Destroying the area also destroys the overlay gadget, which in turn removes
					// it from m_properties through the handler set up in GetItemPropertiesGadget.
					creationArea.OnDestroyed += delegate (GUIBase _destroy) { instanceProperty.Destroy(); };
					chain = creationArea.Chain;
					chain.StyleName = "item_properties_chain";
					// Saved area info is applied only when the area is newly built; an existing
					// chain keeps its current placement.
					if(_createAreaInfo != null)
					{
						creationArea.RestoreFloatingWorkspaceAreaInfo(_createAreaInfo);
					}
				}
				return chain;
			}
			return null;
		}

		public FloatingWorkspaceArea CreateEditAreaChain()
		{
			FloatingWorkspaceArea area = new FloatingWorkspaceArea(RoomEditorModule.RoomEditorSettings)
			{
				WorkspaceAreaCommonParent = this
			};
			// Panning to a gadget in this chain centres the room view on that window.
			area.Chain.PanToGadgetMethod = CentreOnWindow;
			return area;
		}

		/// <summary>
		/// Picks the window's layout ID and scheme from the item's runtime type. Items of any other
		/// type return null before a gadget or chain is created. Sequence graphics use the scheme
		/// without scale and rotation.
		/// </summary>
		protected Window GetItemPropertiesWindow(GMRItem _item, bool _create, FloatingWorkspaceAreaInfo _createAreaInfo = null)
		{
			//are we on an instance?
			GMRInstance instance = _item as GMRInstance;
			GMRGraphic graphic = _item as GMRGraphic;
			GMRSpriteGraphic sprite = _item as GMRSpriteGraphic;
			GMRSequenceGraphic sequence = _item as GMRSequenceGraphic;

			string layoutId = "";
			string layoutScheme = "";

			if(instance != null)
			{
				layoutId = "instance_properties";
				layoutScheme = "RoomEditor_InstanceProperties";
			}
			else if(graphic != null)
			{
				layoutId = "graphic_properties";
				layoutScheme = "RoomEditor_GraphicProperties";
			}
			else if(sprite != null)
			{
				layoutId = "sprite_graphic_properties";
				layoutScheme = "RoomEditor_SpriteGraphicProperties";
			}
			else if(sequence != null)
			{
				layoutId = "sequence_graphic_properties";
				layoutScheme = "RoomEditor_SequenceGraphicProperties_NoScaleRot";
			}
			else
			{
				return null;
			}

			WorkspaceChain chain = GetItemPropertiesChain(_item, _create, _createAreaInfo);

			if (chain != null)
			{
				Window properties = chain.FindGadget(layoutId, true) as Window;
				// A window that is still closing counts as absent, so a new one can be built in
				// its place.
				if (properties != null && properties.Closing)
					properties = null;

				if (properties == null && _create)
				{

					var gadgets = WindowInterface.CreateLayout(layoutScheme);
					if (gadgets != null && gadgets.Count > 0)
					{
						properties = gadgets[0] as Window;
						properties.WindowTitleBar.LocalisationArguments = new string[] { _item.name };
						properties.BindModelObject(_item);
						properties.LayoutID = new LayoutID(layoutId);
						// Clearing the LayoutID at close start stops lookups by layout ID from
						// finding this window while it is closing.
						properties.OnCloseBegin += delegate () { properties.LayoutID = null; };

						UpdateBookmark(properties, _item.id, RoomBookmark.ActiveWindow.INSTANCE_PROPERTIES);

						if(instance != null)
						{
							Button editcreationcode = properties.FindGadget("instance_creationcode", true) as Button;
							if (editcreationcode != null)
							{
								editcreationcode.OnButtonClick += delegate ()
								{
									OpenInstanceCreationCode(instance, true, true, "");
								};
							}
							Button editvariables = properties.FindGadget("btn_variables", true) as Button;
							if (editvariables != null)
							{
								editvariables.OnButtonClick += delegate ()
								{
									OpenInstanceVariablesWindow(instance, true, true);
								};
								// Without an object resource there are no object variables, so the
								// variables button is disabled, matching
								// GetInstanceVariableWindow's early null return.
								editvariables.Deactivated = instance.ObjectResource == null;
							}
						}

						// The properties window is added as the root of the chain; the code,
						// variables and object editor windows are added after it.
						chain.AddChainRoot(properties, false);
					}
				}

				return properties;
			}
			return null;
		}
		/// <summary>
		/// Finds or builds the instance's creation code window inside its property chain. _created
		/// is true only when a new window was built on this call.
		/// </summary>
		protected DocumentWindow GetInstanceCodeWindow(GMRInstance _instance, bool _create, out bool _created)
		{
			_created = false;
			WorkspaceChain chain = GetItemPropertiesChain(_instance, _create);
			if(chain != null)
			{
				DocumentWindow creationcode = chain.FindGadget("instance_code_window", true) as DocumentWindow;
				if (creationcode != null && creationcode.Closing)
					creationcode = null;

				if (creationcode == null && _create)
				{
					_created = true;
					creationcode = new DocumentWindow(
						eWindowFlags.eDocumentWindow |
						eWindowFlags.eAllowCloseDoc |
						eWindowFlags.eAllowRedockingDoc,
						AbsoluteContentRect);

					InitialiseInstanceCodeWindow(_instance, creationcode, chain);

					string path = _instance.adapter<GMRInstanceAdapter>().GetCreationCodePath(null);
					// The creation code path comes from the instance adapter, and the instance's
					// inheritCode flag is passed to the tab.
					DocumentTabItem tab = creationcode.OpenDocumentTab(BoundRoom.id, _instance.id, path, -1, false, _instance.inheritCode);
					// GetBookmark finds this tab later by this layout ID.
					tab.LayoutID = new LayoutID("text_editor_tab");
					tab.OnBeginDestroyed += delegate(GUIBase _g)
					{
						if(tab is TextDocumentTabItem t)
						{
							Document d = t.GetDocument()?.GetDocument();
							// When the tab closes with empty or whitespace-only text, the instance
							// is marked as having no creation code.
							if (d != null && String.IsNullOrWhiteSpace(d.GetText()))
								_instance.hasCreationCode = false;
						}
					};

					UpdateBookmark(creationcode, _instance.id, RoomBookmark.ActiveWindow.INSTANCE_CREATION_CODE);
				}

				return creationcode;
			}
			return null;
		}

		/// <summary>
		/// Overload for callers that do not need to know whether a window was built.
		/// </summary>
		Window GetInstanceVariableWindow(GMRInstance _instance, bool _create, IdReference _highlightVariable)
		{
			bool created;
			return GetInstanceVariableWindow(_instance, _create, _highlightVariable, out created);
		}

		/// <summary>
		/// Finds or builds the variables window for an instance. If _highlightVariable is given,
		/// that entry is focused, whether the window already existed or was just built.
		/// </summary>
		Window GetInstanceVariableWindow(GMRInstance _instance, bool _create, IdReference _highlightVariable, out bool _created)
		{
			_created = false;

			// This returns before any chain lookup, so an instance without an object resource
			// never gets a variables window or a new chain from this call.
			if (_instance.ObjectResource == null)
				return null;

			WorkspaceChain chain = GetItemPropertiesChain(_instance, _create);
			if (chain != null)
			{
				ObjectVariablesWindow variables = chain.FindGadget("window_variables", true) as ObjectVariablesWindow;
				if (variables != null && variables.Closing)
					variables = null;

				if(variables == null && _create)
				{
					List<IGadget> gadgets = WindowInterface.CreateLayout("RoomEditor_InstanceVariablesWindow");
					// A layout that yields no window, or whose first gadget is not an
					// ObjectVariablesWindow, gives null and leaves _created false.
					if (gadgets == null || gadgets.Count == 0)
						return null;

					variables = gadgets[0] as ObjectVariablesWindow;
					if (variables == null)
						return null;

					InitialiseInstanceVariablesWindow(_instance, variables, chain);

					UpdateBookmark(variables, _instance.id, RoomBookmark.ActiveWindow.VARIABLES);
					_created = true;
				}

				if (variables != null && _highlightVariable != null)
				{
					variables.FocusVariableEntry(_highlightVariable, true);
				}

				return variables;
			}

			return null;

		}
		

		protected DocumentWindow GetInstanceCodeWindow(GMRInstance _instance, bool _create)
		{
			bool _created;
			return GetInstanceCodeWindow(_instance, _create, out _created);
		}

		/// <summary>
		/// Sets up a creation code window, whether newly built or restored from a layout. It is
		/// linked after the instance's creation code button when that button is in the chain, and
		/// otherwise becomes a chain root.
		/// </summary>
		protected void InitialiseInstanceCodeWindow(GMRInstance _instance, DocumentWindow _creationcode, WorkspaceChain _workspace)
		{
			_creationcode.LocaliseTitle = "InstanceProperties_CreationCode";
			_creationcode.LayoutID = new LayoutID("instance_code_window");
			_creationcode.OnCloseBegin += delegate () { _creationcode.LayoutID = null; };

			WindowInterface.SetOwner(_creationcode);
			GUIBase current_button = _workspace.FindGadget("instance_creationcode", true);
			if (current_button != null)
			{
				_workspace.AddChainLink(current_button, _creationcode);
			}
			else
			{
				_workspace.AddChainRoot(_creationcode, false);
			}

			// A rename or a change to inheritCode closes this window and calls
			// OpenInstanceCreationCode, with false for both flags, to reopen the code window.
			ChangedEventCallback instancechange = delegate (object _sender, string _property)
			{
				if(_property == "name" || _property == "inheritCode")
				{
					_creationcode.Close(eWindowCloseReason.eCloseReason_Explicit);
					OpenInstanceCreationCode(_instance, false, false, "");
				}
			};
			_instance.StartWatchingForChange(instancechange);
			// The watcher is removed when the window is destroyed, so a closed window no longer
			// reacts to instance changes.
			_creationcode.OnDestroyed += delegate (GUIBase _sender)
			{
				_instance.StopWatchingForChange(instancechange);
			};
		}
	}
}
