/*
 * Shows a table of variables for an object resource or for a room instance, with rows for the
 * object's own properties and rows for properties inherited from its parent objects along with
 * their overrides. One of the two Setup methods must run first: it stores the target and calls
 * PostSetup, which builds the table headings, removes overrides that have no id, fills the rows
 * through Update and subscribes ObjectChanged to the object, the instance and each ancestor
 * object. ObjectChanged re-runs Update when property lists, the parent link or the instance's
 * object change, and Destroy removes all of those subscriptions. Update reconciles the existing
 * rows with the current data, then sorts them by where each property sits in the inheritance
 * chain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Serialisation;
using SolbeTec.DnD.Arguments;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.User.UserPrefs;
using SolbeTec.Utils;

namespace SolbeTec.Plugins.CorePlugins.ObjectEditor.Gadgets {
	//-----------------------------------------------------------------------------------------

	/// <summary>
	/// A window for showing (and possibly editing)  the variables for an object and/or its inheritance chain.
	/// </summary>
	public class ObjectVariablesWindow : Window {
		/// <summary>
		/// True only after SetupObjectEditor; when false the window is an instance editor and
		/// relies on m_instance being set.
		/// </summary>
		private bool m_objectEditor;
		private IWindowInterface m_interface;
		private TableGadget m_table = null;

		/// <summary>
		/// Static flag: while set, ObjectChanged drops every event whose sender is the edited
		/// object (object mode) or the instance, though events from ancestors still pass; nothing
		/// in this class clears it.
		/// </summary>
		internal static bool IgnoreNextEventFromThisObject = false;

		/// <summary>
		/// Static, so it is shared by every window; Update sets it around its own writes to the
		/// override lists so the resulting change notifications don't re-enter Update.
		/// </summary>
		private static bool ms_ignoreEvent = false;
		/// <summary>
		/// Set while Update adds and moves rows itself, so those programmatic moves are not written
		/// back as a user reorder by ListBoxReordered.
		/// </summary>
		private bool m_ignoreMovedEvent = false;

		/// <summary>
		/// Ancestor objects currently subscribed to ObjectChanged, kept so they can be unsubscribed
		/// when the parent chain changes or the window is destroyed.
		/// </summary>
		private IList<GMObject> m_currentCallbacks = null;

		private GMObject m_object = null;
		private GMRInstance m_instance = null;

		//-------------------------------------------------------------------------------------

		private void Callback_LayoutCreated() {
			// Headings are only built when the table gadget exists in the layout.
			m_table = FindGadget<TableGadget>("table_properties");
			if (m_table != null) {
				m_table.ListBox.HighlightSelected = false;
				
				if (m_objectEditor) {
					ObjectEditor_CreateLayout();
				} else {
					InstanceEditor_CreateLayout();
				}
			}
		}

		private void ObjectEditor_CreateLayout() {
			HelpTag = "object_editor#object_variables";

			// Localisation keys for the four column headings; the same key plus "_Tooltip" is
			// looked up for the help icon.
			string[] columns = {"ObjectEditor_PropName",
		                "ObjectEditor_PropDefault",
		                "ObjectEditor_PropType",
		                "ObjectEditor_PropParams",
		               };

			GUIBase[] headers = new GUIBase[columns.Length];

			for (int i = 0; i < columns.Length; i++) {
				GUIBase c = new GUIBase();

				Label label = new Label();
				label.StyleName = "object_properties_header_label";
				label.LocalisationCaption = columns[i];

				Image image = null;
				// A help icon is added only for columns whose tooltip string exists in the
				// language data.
				if (Language.HasString(columns[i] + "_Tooltip")) {
					image = new Image();
					image.StyleName = "help_icon";
					image.StyleName = "object_properties_header_icon";
					image.ToolTipLocalisationCaption = columns[i] + "_Tooltip";

					// Hides the icon when the column gets narrow: with a 60-wide label and a
					// 16-wide icon the limit is (60+16)*1.5 = 114, so a 100-wide column disables
					// the icon.
					c.OnLayoutUpdate += delegate(bool _upd, rect _rect, rect _clip) {
						image.RequestDisabled = _rect.w < (label.RelativeContentRect.w + image.RelativeContentRect.w) * 1.5f;
					};
				}

				c.AddChildGadget(label);
				if (image != null) {
					c.AddChildGadget(image);
				}

				headers[i] = c;
			}

			m_table.SetHeadings(headers);
			m_table.SetHeaderStyle("object_properties_table_header");

			// Only the object editor writes drag reordering back to the resource; the instance
			// editor never hooks this.
			m_table.ListBox.OnGadgetMoved += ListBoxReordered;

			// The splitter found at (0, 3) stops handling mouse events, so it cannot be dragged.
			GridSplitter lastsplitter = m_table.Header.FindSplitter(0, 3);
			if (lastsplitter != null) {
				lastsplitter.HandleMouseEvents = false;
			}

			Button addButton = FindGadget<Button>("btn_add_property");
			if (addButton != null) {
				addButton.OnButtonClick += delegate() {
					// FocusVariableEntry only finds the new row if the table already holds it by
					// the time it runs; otherwise nothing is focused.
					var prop = m_object.adapter<GMObjectAdapter>().AddNewProperty();
					FocusVariableEntry(prop.id, false);
				};
				
				// Registers the add button under the "Object Editor" shortcut group so the
				// shortcut triggers the same click handler.
				KeyboardShortcutManager.RegisterButton("Object Editor", "add_variable", addButton, Owner);
			}
		}
		
		private void InstanceEditor_CreateLayout() {
			HelpTag = "room_editor#room_instance_variables";

			string[] columns = {
				"ObjectEditor_PropName",
				"ObjectEditor_PropType",
				"InstanceEditor_PropValue",
				"ObjectEditor_PropParams",
			};

			GUIBase[] headers = new GUIBase[columns.Length];
			for (int i = 0; i < columns.Length; i++) {
				GUIBase c = new GUIBase();

				Label label = new Label();
				label.StyleName = "object_properties_header_label";
				label.LocalisationCaption = columns[i];

				Image image = null;
				// Unlike the object editor, each column but the last gets an icon whether or not a
				// tooltip string exists, and there is no width-based hiding.
				if (i < columns.Length - 1) {
					image = new Image();
					image.StyleName = "object_properties_header_icon";
					image.ToolTipLocalisationCaption = columns[i] + "_Tooltip";
				}

				c.AddChildGadget(label);
				if (image != null) {
					c.AddChildGadget(image);
				}

				headers[i] = c;
			}

			m_table.SetHeadings(headers);
			m_table.SetHeaderStyle("instance_properties_table_header");

			GridSplitter lastsplitter = m_table.Header.FindSplitter(0, 3);
			if (lastsplitter != null) {
				lastsplitter.HandleMouseEvents = false;
			}
		}

		//-------------------------------------------------------------------------------------

		/// <summary>
		/// Initialise the window as an object (resource) editor. This currently opens with no urrent variables available.
		/// </summary>
		/// <param name="_interface">The interface for panning/resizing functions.</param>
		/// <param name="_obj">The object resource to set up the editor for.</param>
		public void SetupObjectEditor(IWindowInterface _interface, GMObject _obj) {
			m_objectEditor = true;
			m_interface = _interface;
			m_object = _obj;

			PostSetup();
		}
		
		/// <summary>
		/// Initialise the window as an instance editor, pull in values from the instance.
		/// </summary>
		/// <param name="_interface">The interface for panning/resizing functions.</param>
		/// <param name="_inst">The instance in the room to inspect/change.</param>
		public void SetupInstanceEditor(IWindowInterface _interface, GMRInstance _inst) {
			// m_objectEditor stays false; the object shown is the instance's object resource,
			// whose properties supply the rows.
			m_interface = _interface;
			m_object = _inst.ObjectResource;
			m_instance = _inst;

			PostSetup();
		}

		/// <summary>
		/// Focus the variable entry that matches the provided ID and start editing the name.
		/// </summary>
		/// <param name="_id">The ID of the variable to focus.</param>
		/// <param name="_dopan">Whether to pan to the window or not.</param>
		public void FocusVariableEntry(IdReference _id, bool _dopan = true) {
			// Linear search over every row; GetTableProperty lets it match both own-property rows
			// and inherited rows, the latter by the inherited property's id.
			TableRow row = m_table.GetRows().ToList().Find(delegate (TableRow _row) {
				GMObjectProperty prop = GetTableProperty(_row);
				if (prop != null && prop.id == _id) {
					return true;
				}
				return false;
			});

			if (row != null) {
				m_table.ListBox.ScrollToItem(row);

				// Focus happens only when the row holds an "expr_name" input; selecting all its
				// text lets typing replace the name.
				var name = row.FindGadget<DnDExpressionInput>("expr_name");
				if (name != null) {
					name.TextBox.SelectAll();
					m_interface.SetFocus(name.TextBox, true, false, true);

					if (_dopan) {
						m_interface.PanToGadget(this);
					}
				}
			}
		}

		//-------------------------------------------------------------------------------------

		private void ListBoxReordered(int _oldindex, int _newindex) {
			if (m_ignoreMovedEvent) {
				return;
			}

			if (m_object != null) {
				// Rebuilds the object's property list from the current row order as one undoable
				// action; only VariableTableRow rows count, so inherited rows are left out.
				// Dragging rows A,B into B,A makes properties [B,A].
				UndoManager.DoUndoableAction("Moved variable", m_object, delegate() {
					m_object.properties = (from r in m_table.GetRows().OfType<VariableTableRow>()
										   select r.Property)
						.ToResourceList();
				}, null);
			}
		}

		//-------------------------------------------------------------------------------------

		private void PostSetup() {
			// Order matters: the layout must exist before Update touches m_table, and id-less
			// overrides are removed before Update reads the override lists.
			Callback_LayoutCreated();
			RemoveOldOverridingProperties();
			this.Update();
			
			RefreshParentCallbacks(false);
			
			if (m_object != null) {
				m_object.StartWatchingForChange(ObjectChanged);
			}
			
			if (m_instance != null) {
				m_instance.StartWatchingForChange(ObjectChanged);
			}
		}

		private void RefreshParentCallbacks(bool _removeOnly) {
			// Unsubscribes every ancestor currently held, then, unless only removing, walks the
			// parentObjectId chain from m_object and subscribes each ancestor found.
			if (m_currentCallbacks != null && m_currentCallbacks.Any()) {
				foreach (GMObject o in m_currentCallbacks) {
					o.StopWatchingForChange(ObjectChanged);
				}

				// The list is only reset when it held entries; otherwise the walk below creates it
				// on the first ancestor.
				m_currentCallbacks = _removeOnly ? null : new List<GMObject>();
			}

			if (_removeOnly) {
				return;
			}

			var current = m_object.parentObjectId?.resource as GMObject;

			while (current != null) {
				if (m_currentCallbacks == null) {
					m_currentCallbacks = new List<GMObject>();
				}

				current.StartWatchingForChange(ObjectChanged);
				m_currentCallbacks.Add(current);

				current = current.parentObjectId?.resource as GMObject;
			}
		}

		private void ObjectChanged(object _sender, string _propertyname) {
			if (ms_ignoreEvent) {
				return;
			}

			// The ignore flag applies only to events from the edited object or instance, never to
			// events from ancestors.
			if ((m_instance == null && _sender == m_object) || _sender == m_instance) {
				if (IgnoreNextEventFromThisObject) {
					return;
				}
			}

			// Any other property name is ignored and leaves the table as it is.
			if (_propertyname == "properties" || _propertyname == "inheritedProperties" || _propertyname == "overriddenProperties") {
				Update();
			} else if (_propertyname == "parentObjectId") {
				RefreshParentCallbacks(false);
				Update();
			} else if (_propertyname == "objectId" && _sender == m_instance) {
				// Update from the parent object of the instance when the IdRef has changed.
				m_object?.StopWatchingForChange(ObjectChanged);
				m_object = m_instance.objectId.resource as GMObject;
				m_object?.StartWatchingForChange(ObjectChanged);

				RefreshParentCallbacks(false);
				m_table.ClearContents(true);
				Update();
			}
		}

		// This is necessary as older versions of the format could have overrides for properties that the object doesn't have.
		// Additionally, undo/redo can lead to odd-looking overrides being serialised.
		private void RemoveOldOverridingProperties() {
			// Object mode cleans the object's overriddenProperties; instance mode cleans the
			// instance's own override list. Entries whose id is null are removed, working on a
			// ToList copy so removal inside the loop is allowed.
			var toclean = m_objectEditor ? m_object.overriddenProperties : m_instance.properties;
			if (toclean == null || toclean.Count == 0) {
				return;
			}
			
			int numbefore = toclean.Count;
			
			foreach (var toremove in toclean.ToList()) {
				if (toremove.id == null) {
					toclean.Remove(toremove);
				}
			}
			
			// The list is assigned back only when something was removed, so unchanged data
			// triggers no property write.
			if (numbefore != toclean.Count) {
				if (m_objectEditor) {
					m_object.overriddenProperties = toclean;
				} else {
					m_instance.properties = toclean;
				}
			}
		}
		
		/// <summary>
		/// instanceOverride is the instance's own override for the property, or null.
		/// objectOverride keeps the caller's value unless an inherited instance up the chain
		/// overrides the property, in which case the nearest such override replaces it.
		/// </summary>
		private static void FindInstancePropertyInfo(GMRInstance _instance, IdReference _propertyId, out GMOverriddenProperty instanceOverride, ref GMOverriddenProperty objectOverride) {
			var props = _instance.properties;
			instanceOverride = null;
			if (props != null) {
				instanceOverride = props.FirstOrDefault(delegate(GMOverriddenProperty _p) {
					return _p.propertyId == _propertyId;
				});
			}
			
			// Inherited instances could be overridden in the same way as object hierarchies as well.
			for (GMRInstance inst = _instance.inheritedInstance; inst != null; inst = inst.inheritedInstance) {
				var iprops = inst.properties;
				if (iprops != null) {
					var objoverride = iprops.FirstOrDefault(delegate(GMOverriddenProperty _p) {
						return _p.propertyId == _propertyId;
					});
					
					if (objoverride != null) {
						objectOverride = objoverride;
						break;
					}
				}
			}
		}
		
		private void Update() {
			// Rows are reused where possible, so existing inputs survive an update; the flag
			// blocks ListBoxReordered until the final ordering is applied.
			m_ignoreMovedEvent = true;

			var propList = m_object.properties;
			var inheritedList = m_object.adapter<GMObjectAdapter>().InheritedProperties();

			var list = new List<TableRow>();

			// Snapshots of the rows of each kind taken before anything is added or destroyed; all
			// matching below is against these.
			var childRows = m_table.GetRows().OfType<InheritedVariableTableRow>().ToList();
			var objectRows = m_table.GetRows().OfType<VariableTableRow>().ToList();

			// Go through the properties of this object and try to match with existing rows.
			if (propList != null) {
				foreach (var prop in propList) {
					// Find existing table row if it exists using the item on the table
					int findex = objectRows.FindIndex(delegate(VariableTableRow _r) {
						return _r.Property.id == prop.id;
					});

					// In the instance editor an own property may already be displayed by an
					// inherited-style row, so that list is also searched.
					if (findex == -1 && !m_objectEditor) {
						// If this is an instance editor, then these could be overrides of inherited properties.
						findex = childRows.FindIndex(delegate(InheritedVariableTableRow _r) {
							return _r.InheritedProperty.id == prop.id;
						});
					}
					
					if (findex != -1) {
						// We matched with an existing instance of this.
						var existing = objectRows.FirstOrDefault(delegate(VariableTableRow _r) {
							return _r.Property.id == prop.id;
						}) as TableRow;

						if (existing == null) {
							existing = childRows.FirstOrDefault(delegate(InheritedVariableTableRow _r) {
								return _r.InheritedProperty.id == prop.id;
							}) as TableRow;
						}

						// findex is the row's index in the old snapshot and serves only as an
						// approximate slot: with one row already in list, findex 3 appends, findex
						// 0 inserts at the front. The sort below decides the final order.
						if (findex > list.Count) {
							// We are moving the table row's location at the end of the list, so just add it there.
							list.Add(existing);
						} else {
							// The existing value was earlier in the list, so restore it to the correct location.
							list.Insert(findex, existing);
						}
					} else {
						// Since we didn't match with an existing one, create a new row.
						if (m_objectEditor) {
							var row = VariableTableRow.CreateNew("ObjectEditor_PropertyTableRow", m_interface, m_object, prop);
							list.Add(row);
						} else {
							GMOverriddenProperty instOverride;
							GMOverriddenProperty objOverride = null;
							FindInstancePropertyInfo(m_instance, prop.id, out instOverride, ref objOverride);
							
							var row = InheritedVariableTableRow.CreateNew("RoomEditor_PropertyTableRow", m_interface, null, m_instance, instOverride, prop, objOverride);
							list.Add(row);
						}
					}
				}
			}

			// Own-property rows whose property is no longer in the object's list are destroyed; if
			// the list is null, every own-property row goes.
			var removedRows = from r in objectRows
							  select r.Property;

			if (propList != null) {
				removedRows = removedRows.Where(delegate (GMObjectProperty _p) { return propList.Contains(_p) == false; });
			}

			// Add/remove new and old inherited variables.
			foreach (var prop in removedRows.ToList()) {
				var item = objectRows.FirstOrDefault(delegate (VariableTableRow _row) { return _row.Property == prop; });
				if (item != null) {
					item.Destroy();
				}
			}

			if (inheritedList != null) {
				// The edited object's own overrides of inherited properties, matched below by
				// property id.
				var children = m_object.overriddenProperties;

				foreach (var inh in inheritedList) {
					GMOverriddenProperty overriddenOriginal = null;
					var prop = inh as GMObjectProperty;

					IdReference checkId;

					// An inherited entry is either a plain property or an ancestor's override; for
					// an override, the base property is looked up in the object named by its
					// objectId, and overriddenOriginal keeps that ancestor's override.
					if (prop == null) {
						overriddenOriginal = (GMOverriddenProperty)inh;
						var obj = overriddenOriginal.objectId.resource as GMObject;
						
						prop = obj.properties.FirstOrDefault(delegate(GMObjectProperty _p) {
							return _p.id == overriddenOriginal.propertyId;
						});
						
						YYDebug.Assert(prop != null, "This shouldn't be null!!");
						
						checkId = prop.id;
					} else {
						checkId = prop.id;
					}

					GMOverriddenProperty overridden = null;
					if (children != null) {
						overridden = children.FirstOrDefault(delegate (GMOverriddenProperty _p) { return _p.propertyId == prop.id; });
					}

					// In the instance editor, an ancestor's override itself serves as the
					// object-level override when this object has none.
					if (overridden == null && !m_objectEditor) {
						// We could also be overriding a nested object/instance within the same object (depends on editor used).
						overridden = inh as GMOverriddenProperty;
					}

					var existing = childRows.FirstOrDefault(delegate(InheritedVariableTableRow _r) { return _r.InheritedProperty.id == prop.id; });

					// A reused row gets fresh property references and refreshes its input gadget
					// rather than being rebuilt.
					if (existing != null) {
						existing.InheritedProperty = prop;
						
						// Object mode: ParentOverride is the ancestor's override and Property is
						// this object's override. Instance mode: ParentOverride is the nearest
						// object or inherited-instance override and Property is the instance's own
						// override.
						if (m_objectEditor) {
							existing.ParentOverride = overriddenOriginal;
							existing.Property = overridden;
						} else {
							GMOverriddenProperty instOverride;
							GMOverriddenProperty objOverride = overridden;
							FindInstancePropertyInfo(m_instance, checkId, out instOverride, ref objOverride);

							existing.ParentOverride = objOverride;
							existing.Property = instOverride;
						}
						
						existing.UpdateInputGadget();
						list.Add(existing);
					} else {
						if (m_objectEditor) {
							var row = InheritedVariableTableRow.CreateNew("ObjectEditor_PropertyTableRow_Inherited", m_interface, m_object, null, overridden, prop, overriddenOriginal);
							list.Add(row);
						} else {
							GMOverriddenProperty instOverride;
							GMOverriddenProperty objOverride = overridden;
							FindInstancePropertyInfo(m_instance, checkId, out instOverride, ref objOverride);
							
							var row = InheritedVariableTableRow.CreateNew("RoomEditor_PropertyTableRow", m_interface, null, m_instance, instOverride, prop, objOverride);
							list.Add(row);
						}
					}
				}
			}

			// Inherited rows are removed when their property is neither inherited directly nor
			// overridden by an ancestor (compared by id) and, for instances, is not one of the
			// object's own properties.
			var removedRows2 = from r in childRows
				select r.InheritedProperty;

			if (inheritedList != null) {
				var unoverr = inheritedList.OfType<GMObjectProperty>();

				removedRows2 = removedRows2.Where(delegate (GMObjectProperty _p) { return unoverr.Contains(_p) == false; });

				var overr = inheritedList.OfType<GMOverriddenProperty>();

				removedRows2 = removedRows2.Where(delegate (GMObjectProperty _p) { return overr.All(_o => _o.propertyId != _p.id); });
			}

			if (propList != null && !m_objectEditor) {
				// Instance items need to also exclude their overrides from removal.
				removedRows2 = removedRows2.Where(_p => propList.All(_p1 => _p1.id != _p.id));
			}

			// A bit hacky, but remove deleted variables from the overridden properties list of an instance.
			var overrprop = m_objectEditor ? m_object.overriddenProperties : m_instance.properties;
			var mods = overrprop == null ? null : new ResourceList<GMOverriddenProperty>(overrprop);
			bool hasModified = false;

			foreach (var prop in removedRows2.ToList()) {
				var row = childRows.FirstOrDefault(delegate (InheritedVariableTableRow _row) { return _row.InheritedProperty == prop; });

				if (row != null) {
					row.Destroy();
				}

				if (mods != null) {
					var remObj = overrprop.FirstOrDefault(delegate (GMOverriddenProperty _p) { return _p.propertyId == prop.id; });
					if (remObj != null) {
						hasModified = true;
						mods.Remove(remObj);
					}
				}
			}

			if (hasModified) {
				// Guarding the write keeps the change notification it raises from calling Update
				// again.
				ms_ignoreEvent = true;
				if (m_objectEditor) {
					m_object.overriddenProperties = mods;
				} else {
					m_instance.properties = mods;
				}
				ms_ignoreEvent = false;
			}

			// Sort the resulting table rows into the correct position in the table.
			// The whole thing is done to allow proper inheritance ordering.
			list.Sort(SortTableRows);

			// Brings the table in line with the sorted list: rows not yet in the table are added
			// at index i, rows already present are moved there.
			for (int i = 0; i < list.Count; i++) {
				int index = m_table.ListBox.GetListItemIndex(list[i]);
				
				if (index != i) {
					if (index == -1) {
						m_table.AddRow(list[i], i);
					} else {
						m_table.ListBox.MoveListItem(list[i], i);
					}
				}
			}

			m_table.ListBox.UpdateRowColouring();

			RequireRender = true;
			m_ignoreMovedEvent = false;
		}
		
		/// <summary>
		/// Walks up from m_object to the first object whose property list contains either row's
		/// property and returns the index difference. If a is at index 2 of the child and b lives
		/// only in the parent, the result is 2-(-1) = 3, so a sorts after b. If neither is found
		/// anywhere, the result is 0.
		/// </summary>
		private int SortTableRows(TableRow a, TableRow b) {
			var ap = GetTableProperty(a);
			var bp = GetTableProperty(b);

			var obj = m_object;
			
			var properties = obj.properties;
			
			int iav = properties == null ? -1 : properties.IndexOf(ap);
			int ibv = properties == null ? -1 : properties.IndexOf(bp);
			
			while (iav == -1 && ibv == -1) {
				obj = obj.parentObjectId.resource as GMObject;
				if (obj == null) {
					return 0;
				}
				properties = obj.properties;
				iav = properties == null ? -1 : properties.IndexOf(ap);
				ibv = properties == null ? -1 : properties.IndexOf(bp);
			}
			return iav - ibv;
		}
		
		/// <summary>
		/// Any row that is not a VariableTableRow is cast to InheritedVariableTableRow, so a row of
		/// another kind makes the cast throw.
		/// </summary>
		private static GMObjectProperty GetTableProperty(TableRow row) {
			VariableTableRow obj = row as VariableTableRow;
			if (obj != null) {
				return obj.Property;
			}
			var obj2 = (InheritedVariableTableRow)row;
			return obj2.InheritedProperty;
		}

		//-------------------------------------------------------------------------------------

		public override void Destroy() {
			// Removes every subscription made in PostSetup and RefreshParentCallbacks before the
			// base teardown.
			RefreshParentCallbacks(true);
			if (m_object != null) {
				m_object.StopWatchingForChange(ObjectChanged);
			}
			
			if (m_instance != null) {
				m_instance.StopWatchingForChange(ObjectChanged);
			}
			
			base.Destroy();
		}

		//-------------------------------------------------------------------------------------

		public void SaveLayout(XmlElement _rootNode, XmlDocument _doc) {
			// Writes a "Variables" element holding the window geometry under "Window" plus the
			// table's own layout; RestoreLayout reads the same structure.
			XmlElement varsNode = _doc.CreateElement("Variables");
			_rootNode.AppendChild(varsNode);

			WindowInfo info = new WindowInfo(this, "Window", false);
			info.SaveLayout(_doc, varsNode);

			m_table.SaveLayout(varsNode, _doc);
		}

		public void RestoreLayout(XmlNode _rootNode) {
			// Returns without changing anything when either the "Variables" or the "Window" node
			// is missing; only top, width and height are applied from the stored info.
			XmlNode varsNode = _rootNode.SelectSingleNode("Variables");
			if (varsNode == null) {
				return;
			}

			XmlNode info = varsNode.SelectSingleNode("Window");
			if (info == null) {
				return;
			}

			WindowInfo winfo = new WindowInfo(this, "Window", false);
			winfo.LoadLayout(info);

			Top = winfo.top;
			Width = winfo.width;
			Height = winfo.height;

			m_table.RestoreLayout(varsNode);
		}
	}
}
