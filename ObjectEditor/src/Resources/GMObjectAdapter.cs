/*
 * Adapts a GMObject resource for the IDE. It supplies the object's icon from its sprite and keeps
 * event code files and open documents in step when events change, the object is renamed or the
 * object is deleted. It also manages the parent/child hierarchy and the object's variables. Most
 * methods cast Resource to GMObject and work on that one object. Hierarchy work walks
 * parentObjectId upward or the references list downward, and the recursive methods call the same
 * method on another object's adapter. Changes are announced with Throw_Change, and the constructor
 * watches spriteId so iconPath is re-announced when the sprite changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Plugins;
using SolbeTec.GUI.Layout;
using SolbeTec.TextEditor;
using SolbeTec.GUI.Styles;
using SolbeTec.CodeEditor;
using SolbeTec.Graphics.Scene;
using SolbeTec.Core.Utils.Extensions;
using SolbeTec.Resources.ExecutableCommandFramework;
using SolbeTec.Core.Utils.Serialization;
using SolbeTec.Utils;
using SolbeTec.CodeParser;
using SolbeTec.DnD;
using SolbeTec.Events;
using Core.CoreResources;
using SolbeTec.GUI.Gadgets.Documents;

namespace SolbeTec.Resources
{
	#region GMObjectAdapter
	public class GMObjectAdapter : IDEResourceAdapter
	{
        #region poperty
        /// <summary>
        /// Uses the assigned sprite's icon file when the object has a sprite that has one;
        /// otherwise falls back to the base adapter's icon.
        /// </summary>
        public override string iconPath {
            get
            {
                var self = Resource as GMObject;
                if (self.spriteId?.iconFile != null)
                {
                    return self.spriteId.iconFile;
                }
                return base.iconPath;
            }
        }
        #endregion
        #region Resource considerations
        /// <summary>
        /// After the base refresh, reloads from disk each event code file that is already open in
        /// memory and then asks the code editor to refresh it; the read's error callback is empty,
        /// so a failed read leaves the in-memory document as it was.
        /// </summary>
        public override void Refresh()
		{
            base.Refresh();

            var self = Resource as GMObject;
            foreach (var codeFile in GetAssociatedScriptFiles())
            {
                // The path joins the directory of the project file with the event's relative code
                // path and is then passed through MacroExpansion.Collapse with ${project_dir};
                // that collapsed form is what the document calls below receive.
                var fullPath = MacroExpansion.Collapse("${project_dir}", RalvoVel.Combine(RalvoVel.GetDirectoryName(self.project.pathToYYP), codeFile));

                if (DocumentHelper.IsDocumentInMemory(fullPath))
                {
                    FileAPI.FileSystem.ReadText(fullPath, (_text, _userdata) =>
                    {
                        DocumentHelper.UpdateDocument(fullPath, (string)_text, false);
                    }, (_error, _message, _data) =>
                    {
                    });
                }

                // Runs for every associated file, open or not, and is given the relative path
                // rather than fullPath.
                Plugins.Command.execute("ce_refresh_document", codeFile);
            }
        }

        /// <summary>
        /// Notifies both the old and the new parent that their child lists changed; either may be
        /// null, for example when an object gains its first parent or loses its parent.
        /// </summary>
        private void UpdateChildLists(GMObject prevParent, GMObject newParent)
		{
			if (prevParent != null)
				(prevParent).adapter<GMObjectAdapter>().ChildrenUpdated();

			if (newParent != null)
				(newParent).adapter<GMObjectAdapter>().ChildrenUpdated();

		}
		/// <summary>
		/// Raises a children change on this object and then on each ancestor in turn, so a list
		/// shown for a grandparent also refreshes; the recursion follows parentObjectId, which
		/// CyclicParentCheck can test for loops before a parent is assigned.
		/// </summary>
		public void ChildrenUpdated()
		{
			var self = Resource as GMObject;
			self.Throw_Change("children");

			//recursively update all ancestor lists
			if (self.parentObjectId != null)
				(self.parentObjectId).adapter<GMObjectAdapter>().ChildrenUpdated();
		}
		/// <summary>
		/// Returns a new list of the direct children, or of all descendants when _recurse is true;
		/// with no children the list is empty, not null.
		/// </summary>
		public List<GMObject> RetrieveChildren(bool _recurse = false)
		{
			List<GMObject> childList = new List<GMObject>();
			RetrieveChildren(Resource as GMObject, childList, _recurse);
			return childList;
		}
		/// <summary>
		/// Finds children by scanning the object's references for GMObjects whose parentObjectId is
		/// this object, so other references are ignored. With recursion the order is depth first:
		/// each child is followed at once by its own subtree.
		/// </summary>
		static private void RetrieveChildren(GMObject _objId, List<GMObject> _childList, bool _recurse)
		{
			foreach (var resource in _objId.references)
			{
				if (resource is GMObject child)
				{

					if (child.parentObjectId == _objId)
					{
						_childList.Add(child);
						if (_recurse)
							RetrieveChildren(child, _childList, true);
					}
				}
			}
		}
		public bool CyclicParentCheck(GMObject _newParent, List<GMObject> _objectList = null)
		{
			var self = Resource as GMObject;
			return CyclicParentCheck(self, _newParent, _objectList);
		}
		/// <summary>
		/// Walks up from _newParent through each parentObjectId and returns true if it reaches
		/// _assignTo or revisits an object already seen. It returns false once it reaches an object
		/// with no parent. For example, if C's parent is B and B's parent is A, then assigning C as
		/// A's parent visits C, B, A and returns true at A. A null _newParent returns false, and
		/// _objectList is not read.
		/// </summary>
		public bool CyclicParentCheck(GMObject _assignTo, GMObject _newParent, List<GMObject> _objectList = null)
		{
			//check for cyclic relationship
			List<GMObject> parentList = new List<GMObject>();
			for (var parentObject = _newParent; parentObject != null; parentObject = parentObject.parentObjectId)
			{
				if (parentObject == _assignTo || parentList.Contains(parentObject))
					return true;
				parentList.Add(parentObject);
			}
			return false;
		}
		#endregion
		#region Events
		/// <summary>
		/// Retypes an event to the given type, subtype and collision object, moving its code file
		/// to the path the new identity gives. If the object already has an event with that
		/// identity, nothing changes and a warning is shown instead.
		/// </summary>
		public void ChangeEvent(GMEvent _event, int nEventNum, int nSubEvent, GMObject _colObject, object _undoContext)
		{
			var self = (GMObject)Resource;
            var evList = self.eventList;
            GMEvent ev;
            var exists = self.FindEvent(nEventNum, nSubEvent, _colObject);
			if (exists == null)
			{
				ev = _event;
                var ctxt = new List<object>{self, ev};
                UndoManager.DoUndoableAction("change event", ctxt, () =>
				{
                    // The old path must be read before the event fields change, because
                    // GetFullCodePath is derived from them.
                    var currentFile = ev.GetFullCodePath();
					ev.eventType = nEventNum;
					ev.eventNum = nSubEvent;
					ev.collisionObjectId = _colObject;
					// Assigns the list read before the action back to eventList, so the assignment
					// goes through eventList's setter as ValidateOverriddenProps does with
					// overriddenProperties.
					self.eventList = evList;

					var destFile = ev.GetFullCodePath();

                    // The file is moved before the open document is renamed, so the renamed
                    // document points at a file that already exists.
                    MoveEventScript(currentFile, destFile);
					DocumentHelper.RenameDocument(currentFile, destFile);

                    // Hooks on the current undo action replay the same steps: on undo the file is
                    // moved back when the undo begins, and the document is renamed back and the
                    // project saved when it completes; redo does the forward steps in the same
                    // order.
                    var undoAction = UndoManager.CurrentAction;
                    if (undoAction != null)
					{
						undoAction.OnUndoActionBegin.DoEveryTime(() =>
						{
							MoveEventScript(destFile, currentFile);
						}
						);
						undoAction.OnUndoActionComplete.DoEveryTime(() =>
						{
							DocumentHelper.RenameDocument(destFile, currentFile);
							IDE.SaveProjectIncremental();
						}
                        );
						undoAction.OnRedoActionBegin.DoEveryTime(() =>
						{
							MoveEventScript(currentFile, destFile);
						}
						);
						undoAction.OnRedoActionComplete.DoEveryTime(() =>
						{
							DocumentHelper.RenameDocument(currentFile, destFile);
							IDE.SaveProjectIncremental();
						}
                        );
					}
				});
				// Saves once after the first run; undo and redo save from their own completion
				// hooks.
				IDE.SaveProjectIncremental();
			}
			else
			{
				MessageDialog.ShowWarning("ObjectEditor_ChangeEventExistsTitle", "ObjectEditor_ChangeEventExistsMessage");
			}
		}

		/// <summary>
		/// Moves the event's code file, plus every pair DnDManager reports as associated with the
		/// move, within one source control action closed by End(true); equal paths do nothing.
		/// </summary>
		private void MoveEventScript(string _currentFile, string _destFile)
		{
			if (_currentFile != _destFile)
			{
                var action = new FileAPI.SourceControlAction("SourceControlAction:ChangeEvent");
                action.MoveFile(_currentFile, _destFile, false);

                var associatedFileList = DnDManager.GetAssociatedFiles(_currentFile, _destFile);
                foreach (var associatedFilePair in associatedFileList)
                {
                    action.MoveFile(associatedFilePair.Key, associatedFilePair.Value, false);
                }

                action.End(true);
            }
        }

        /// <summary>
        /// Toggles an event between visual (DnD) and code form and reports through _onComplete
        /// whether any code tabs were closed. It returns without calling _onComplete when the event
        /// is null, the resource is not a GMObject, the event belongs to another object, or the
        /// user cancels the confirmation that the code direction asks for.
        /// </summary>
        public void ConvertEventDndType(GMEvent _event, Action<bool> _onComplete)
		{
			if (_event == null)
			{
				return;
			}
			var obj = Resource as GMObject;
			if (obj == null)
			{
				return;
			}
            if (obj != _event.parent)
			{
				return;
			}

			//Convert this event to gml
			if (_event.isDnD)
			{
				ConfirmDialog.ShowDialog("OKCancelDialog", (ConfirmDialog.eResult _result) =>
				{
                    if (_result == ConfirmDialog.eResult.OK)
                    {
						// Save changes to this object, otherwise they end up in the code file
						obj.Save();
						// The flag is cleared before conversion starts, so the event already
						// counts as code while its file is converted.
						_event.isDnD = false; 
                        DnDManager.ConvertDocument(_event.GetFullCodePath(), eDnDConversionFlags.Convert_To_Code, (string _converted) =>
                        {
                            // Tabs are closed only after the conversion callback; the project save
                            // is requested without waiting for the tabs to close.
                            DocumentTabItem.CloseTabs(_event, eDocumentType.Code, (bool _closedAnyTabs) =>
                            {
                                _onComplete?.Invoke(_closedAnyTabs);
                            });
                            FileIO.RequestProjectSave();
                        });
                    }
                }, "GMLVisualConvert_Warning", "GMLVisualConvert_WarningTitle", "machine.Object Editor.Confirm Dialogs.convertDnDConfirm");
            }
            else
            {
                // Going back to visual needs no confirmation or file conversion: the object is
                // saved, its code tabs are closed, and only then is isDnD set.
                obj.Save();
                DocumentTabItem.CloseTabs(_event, eDocumentType.Code, (bool _closedAnyTabs) =>
                {
                    _event.isDnD = true;
                    FileIO.RequestProjectSave();
                    _onComplete?.Invoke(_closedAnyTabs);
                });
            }
        }
        #endregion
        #region physics
        /// <summary>
        /// Sets the shape to 1 and replaces the points with a rectangle the size of the sprite, or
        /// 32 by 32 without a sprite; for a 64 by 48 sprite the points are (0,0), (64,0), (64,48),
        /// (0,48).
        /// </summary>
        public void SetDefaultPhysicsShape()
		{
			var self = Resource as GMObject;
            
            self.physicsShape = 1;
			self.physicsShapePoints = new ResourceList<Point>(4);
            int width;
            int height;
            if (self.spriteId != null)
            {
                GMSprite sprite = self.spriteId;
                width = sprite.width;
                height = sprite.height;
            }
            else
            {
                width = height = 32;
            }

            self.physicsShapePoints =
            [
                new Point(0, 0),
                new Point(width, 0),
                new Point(width, height),
                new Point(0, height),
            ];

			// Only physicsShapePoints is announced; the physicsShape change raises no notification
			// here.
			self.Throw_Change("physicsShapePoints");
		}
        #endregion
        #region Variables
        /// <summary>
        /// Returns false when _name equals, ordinally and case-sensitively, the varName of any own
        /// property other than _except, or of any descendant's property, found by calling this
        /// method on each child's adapter. Ancestors are not checked here; GetUniquePropertyName
        /// checks inherited names itself.
        /// </summary>
        public bool IsPropertyNameUnique(string _name, GMObjectProperty _except)
        {
            //check our local vars
            var self = Resource as GMObject;
            var propertyList = self.properties;
            if (propertyList != null)
			{
				for (int i = 0; i < propertyList.Count; i++)
				{
					if (propertyList[i] == _except)
						continue;
					if (_name == propertyList[i].varName)
						return false;
				}
			}

			//check children recursively
			var childList = RetrieveChildren();
			if (childList == null)
				return true;
			foreach (GMObject child in childList)
			{
				if (!((child).adapter<GMObjectAdapter>().IsPropertyNameUnique(_name, _except)))
					return false;
			}
			return true;
		}

		/// <summary>
		/// Collects into _childProps every descendant property whose name equals _name, paired with
		/// its owner; each child is checked and then its own descendants, depth first.
		/// </summary>
		private void FindPropertyInChildren(string _name, List<ObjectPropertyPair> _childProps)
		{
			var childList = RetrieveChildren();
			if (childList == null)
				return;
			foreach (GMObject child in childList)
			{
				var propertyList = child.properties;
				if (propertyList != null)
				{
					foreach (GMObjectProperty property in propertyList)
					{
						if ((property).name == _name)
							_childProps.Add(new ObjectPropertyPair(child, property));
					}
				}
				(child).adapter<GMObjectAdapter>().FindPropertyInChildren(_name, _childProps);
			}
		}

		/// <summary>
		/// Gives the property a valid, unique varName, using variable_name for a null or empty
		/// _name. If uniqueness forced a different name and descendants hold properties named
		/// _name, it builds, shows and returns a conflict dialog listing them; otherwise it returns
		/// null.
		/// </summary>
		public Window SetUniqueAndValidPropertyName(GMObjectProperty _property, string _name)
		{
			// assign keeps the validated name, so the comparison below can tell whether
			// GetUniquePropertyName had to add a suffix.
			var assign = !string.IsNullOrEmpty(_name) ? CoreValidation.MakeValidVariableName(_name) : "variable_name";
            _property.varName = GetUniquePropertyName(assign, _property);
            
            // Did it turn out not to be unique? Warn the user that there are
			// other properties that are hiding this new property in children objects
			if (_property.varName != assign)
			{
				Window dialog = null;

                var childProps = new List<ObjectPropertyPair>();
                // The search uses _name as passed in, not the validated assign.
                FindPropertyInChildren(_name, childProps);
                if (childProps.Any())
                {
				    var layouts = LayoutManager.CreateLayout("ObjVar_ConflictDialog");
				    // The dialog is the first root of the ObjVar_ConflictDialog layout, and the
				    // gadget names looked up below must exist in it.
				    dialog = layouts.FirstOrDefault() as Window;

				    var messageLabel = dialog.FindGadget<Label>("message_label");
				    var childList = dialog.FindGadget<ListBox>("listbox");

                    dialog.FindGadget<Button>("ok_button").OnButtonClick.DoEveryTime(() =>
				    {
					    dialog.Close();
				    });

				    messageLabel.LocalisationArguments = [_name];

				    // Rows are ordered by owning object name; each is a three-column grid of icon,
				    // object name and the property's type label, tagged with the object for the
				    // double-click handler.
				    foreach ((var Object, var Property) in childProps.OrderBy(_opp => _opp.Object.name))
				    {
					    // Lay out a grid with a name here
					    Grid resGrid = new Grid()
					    {
						    GridColumnLayout =
						    [
							    new GridLayout(28.0f, eGridLayoutMode.Native),
								new GridLayout(1.0f, eGridLayoutMode.Fill),
								new GridLayout(75, eGridLayoutMode.Native),
						    ],
						    Height = GUIMeasurement.DpiPixels(24),
					    };

					    // The icon path comes from the local function getIconPath, which is handed
					    // DataSourceObj, the owning object.
					    CachedResourceImage resImg = new CachedResourceImage()
					    {
						    Width = GUIMeasurement.DpiPixels(20),
						    Height = GUIMeasurement.DpiPixels(20),
						    ImageFlags = eImageStretchAndAlignment.Middle_Centre,
						    VectorIconSize = GUIMeasurement.DpiPixels(20),
						    IconPathGetter = getIconPath,
						    DataSourceObj = Object
					    };

					    Label resLabel = new Label()
					    {
						    Caption = Object.name,
						    Left = GUIMeasurement.NativePixels(0),
					    };

					    Label typeLabel = new Label()
					    {
						    LocalisationCaption = Property.varTypeLabel
					    };

					    resGrid.AddChildGadget(resImg, 0, 0, 1, 1);
					    resGrid.AddChildGadget(resLabel, 0, 1, 1, 1);
					    resGrid.AddChildGadget(typeLabel, 0, 2, 1, 1);
					    resGrid.Tag = Object;

					    childList.AddListItem(resGrid);
				    }
                    // A double-click opens the resource editor for the object stored in the
                    // clicked row's Tag.
                    childList.OnGadgetDoubleClicked.DoEveryTime((_g, listIndex) =>
				    {
					    var obj = _g.Tag as GMObject;
					    ResourcesHelper.OpenResourceEditors([obj]);
				    });

				    // When the title bar has a label, the label is shifted right and a help icon
				    // is placed at its left; a left click on the icon opens the object_variables
				    // help topic.
				    var titleLabel = dialog.WindowTitleBar?.TitleLabel;
				    if (titleLabel != null)
					{
                        titleLabel.Left = GUIMeasurement.DpiPixels(24);
                        var imgh = new Image()
                        {
                            StyleName = "help_icon",
                            HandleMouseEvents = true,
                            ToolTipLocalisationCaption = "GMLVisualNodeWindow_CMenu_Help",
                            Left = GUIMeasurement.DpiPixels(0),
                            Right = null
                        };

						titleLabel.parent.AddChildGadget(imgh);
                        imgh.OnMouseDown.DoEveryTime((_x, _y, _buttons) =>
                        {
                            if (_buttons.HasFlag(eMouseButtons.Left))
                            {
                                Plugins.Command.execute("show_ide_help", ["object_variables"]);
                            }
                        });
                    }
					IDE.WindowManager.AddWindow(dialog);
				// Focus is set once after the next input pass rather than at once, after the
				// window has been added.
				WindowManager.OnPostInput.DoOnce(() => IDE.WindowManager.SetFocus(dialog));
				}
				// The dialog is still null here when no descendant property matched, even though
				// the name was changed.
				return dialog;

				string getIconPath(object _dataObj) => ResourcesHelper.GetResourceIcon(_dataObj as GMObject);

			}
			return null;
		}
		/// <summary>
		/// Appends a rising counter to _name until a candidate clears every check in one pass: not
		/// an existing resource name, not a built-in function or constant, not an inherited
		/// property name, and unique in this object and its descendants. The suffix always goes on
		/// the original name and the counter never resets, so speed can become speed1 and then
		/// speed2, never speed11.
		/// </summary>
		public string GetUniquePropertyName(string _name, GMObjectProperty _objectProp)
		{
			var self = Resource as GMObject;

			//assume it is not unique
			var assign = _name;
			var assignTest = _name;
			int i = 1;
			bool unique = false;
			while (!unique)
			{
				//assume it is unique, until we find a conflict
				unique = true;

                if (ResourcesHelper.RetrieveResourceByName(assignTest) != null)
                {
                    assignTest = assign + (i++).ToString();
                    unique = false;
                }
                else if(TextEditorManager.CodeDef.IsBuiltinFunction(assignTest) || TextEditorManager.CodeDef.IsBuiltinConstant(assignTest))
                {
					assignTest = assign + (i++).ToString();
					unique = false;
				}
				else
                {
                    //check inherited properties from parent objectss
                    var inherited = InheritedProperties();
					if (inherited != null)
					{
						for (int propertyIdx = 0; propertyIdx < inherited.Count; propertyIdx++)
						{
                            // Entries from InheritedProperties are either GMObjectProperty or
                            // GMOverriddenProperty, and the varName is read from whichever it is.
                            var varName = (inherited[propertyIdx] as GMObjectProperty)?.varName ?? ((GMOverriddenProperty)inherited[propertyIdx]).varName;
                            if (assignTest == varName)
							{
								assignTest = assign + (i++).ToString();
								unique = false;
								break;
							}
						}
					}

                    // Runs whether or not the inherited check just renamed the candidate, so in
                    // that case it tests the freshly suffixed name; the loop then re-checks
                    // whatever candidate remains from the top.
                    if (IsPropertyNameUnique(assignTest, _objectProp) == false)
                    {
						assignTest = assign + (i++).ToString();
						unique = false;
					}
				}
			}
			return assignTest;
		}

		/// <summary>
		/// Creates a property named from variable_name, parents it to this object and appends it
		/// within one undoable action. The returned property is set inside the action, so it is
		/// non-null only if the action has run by the time DoUndoableAction returns.
		/// </summary>
		public GMObjectProperty AddNewProperty()
        {
            var self = Resource as GMObject;
	    	GMObjectProperty newProperty = null;
            UndoManager.DoUndoableAction("Add new variable", self, () =>
            {
                newProperty = new GMObjectProperty();
                newProperty.varName = GetUniquePropertyName("variable_name", newProperty);
                newProperty.parent = self;
                self.properties.Add(newProperty);
                self.Throw_Change("properties");
            });

	    	return newProperty;
        }

        /// <summary>
        /// Adds to this object an override, owned by this object, of a property defined on _object,
        /// and announces the change. An existing override of the same property is not looked for
        /// here; ValidateOverriddenProps later drops duplicates.
        /// </summary>
        public GMOverriddenProperty OverrideProperty(GMObjectProperty _parentProperty, GMObject _object)
		{
			var self = Resource as GMObject;
			GMOverriddenProperty newProperty = new GMOverriddenProperty(_parentProperty, _object, self);
			self.overriddenProperties.Add(newProperty);
			self.Throw_Change("overriddenProperties");
			return newProperty;
		}

		/// <summary>
		/// Returns the properties defined by all ancestors, nearest parent first, each replaced by
		/// an ancestor's override when one exists. It returns null when there is no parent or the
		/// ancestors define none, and overrides stored on this object itself are not consulted.
		/// </summary>
		public List<ResourceBase> InheritedProperties()
		{
			var self = Resource as GMObject;
			if (self.parentObjectId == null)
				return null;

			Dictionary<GMObjectProperty, GMOverriddenProperty> propToDupMap = new Dictionary<GMObjectProperty, GMOverriddenProperty>();
			var propList = new List<GMObjectProperty>();
			for (var parentObject = self.parentObjectId; parentObject != null; parentObject = parentObject.parentObjectId)
			{
				ResourceList<GMObjectProperty> properties = parentObject.properties;
				ResourceList<GMOverriddenProperty> dupList = parentObject.overriddenProperties;
				if (properties is not null)
				{
					propList.AddRange(properties);
				}
				if (dupList is not null)
				{
					foreach (var dup in dupList)
					{
						// Ancestors are visited nearest first and only the first override per
						// property is kept, so if both the parent and the grandparent override the
						// same property, the parent's override is the one returned.
						if (dup.propertyId is not null && !propToDupMap.ContainsKey(dup.propertyId))
						{
							propToDupMap.Add(dup.propertyId, dup);
						}
					}
				}
			}

			if (propList.Count == 0)
				return null;
			var mergedList = new List<ResourceBase>();
			foreach (var property in propList)
			{
				if (propToDupMap.TryGetValue(property, out var dup))
				{
					mergedList.Add(dup);
				}
				else
				{
					mergedList.Add(property);
				}
			}
			return mergedList;
		}

		/// <summary>
		/// Sets instanceOverride to the instance's own override of _propertyId, or null, and
		/// searches up the inheritedInstance chain for the nearest ancestor instance that overrides
		/// it. objectOverride changes only when such an ancestor is found, so the caller's value
		/// passed by ref acts as the default.
		/// </summary>
		public static void FindInstancePropertyInfo(GMRInstance _instance, GMObjectProperty _propertyId, out GMOverriddenProperty instanceOverride, ref GMOverriddenProperty objectOverride)
		{
			var overriddenProps = _instance.properties;
			instanceOverride = null;
			if (overriddenProps != null)
			{
				//check for instanceOverride
				instanceOverride = overriddenProps.FirstOrDefault(_p => _p.propertyId == _propertyId);
			}
			for (var parentInstance = _instance.inheritedInstance; parentInstance != null; parentInstance = parentInstance.inheritedInstance)
			{
				var parentOverrides = parentInstance.properties;
				if (parentOverrides != null)
				{
					//look in parents for objectOverride
					var dup = parentOverrides.FirstOrDefault(_p => _p.propertyId == _propertyId);
					if (dup != null)
					{
						objectOverride = dup;
						break;
					}
				}
			}
		}
		/// <summary>
		/// Creates an override owned by the instance and assigns to properties a new list holding
		/// the old entries plus the new one, instead of adding to the existing list.
		/// </summary>
		public static GMOverriddenProperty OverrideInstanceVariableProperty(GMRInstance _instance, GMObjectProperty _parentProperty, GMObject _object)
		{
			GMOverriddenProperty newProperty = new GMOverriddenProperty(_parentProperty, _object, _instance);
			ResourceList<GMOverriddenProperty> propList = _instance.properties is not null ? new ResourceList<GMOverriddenProperty>(_instance.properties) : new ResourceList<GMOverriddenProperty>();
			propList.Add(newProperty);
			_instance.properties = propList;
			return newProperty;
		}

		/// <summary>
		/// Removes and deletes this object's overrides whose objectId is no longer an ancestor, and
		/// keeps only one override per property. Overrides with no objectId, or a valid owner but
		/// no propertyId, are left in place.
		/// </summary>
		public void ValidateOverriddenProps()
		{
			var self = Resource as GMObject;
			// double check parents hiearchies
			var parents = new List<GMObject>();
			for (var p = self.parentObjectId; p != null; p = p.parentObjectId)
			{
				// Inserting at the front yields root-first order, though only membership is used
				// below.
				parents.Insert(0, p);
			}
			// A snapshot is iterated so entries can be removed from the live list during the loop;
			// walking it from the end means the last duplicate in the list is the one kept.
			var dupArray = self.overriddenProperties.ToArray();

			var uniqueProps = new HashSet<GMObjectProperty>();

			var changedList = false;
			for (int dupIdx = dupArray.Length - 1; dupIdx >= 0; dupIdx--)
			{
				var dup = dupArray[dupIdx];
				if (dup.objectId == null)
					continue;
				if (!parents.Contains(dup.objectId))
				{
					//this object doesn't belong in the list of overriden properties, delete it
					self.overriddenProperties.Remove(dup);
					dup.Delete();
					changedList = true;
				}
				else
				{
					//the reference is good, let's also check for duplicates
					if (dup.propertyId != null)
					{
						if (uniqueProps.Contains(dup.propertyId))
						{
							self.overriddenProperties.Remove(dup);
							dup.Delete();
							changedList = true;
						}
						else
						{
							uniqueProps.Add(dup.propertyId);
						}
					}
				}
			}

			if (changedList)
			{
				self.overriddenProperties = self.overriddenProperties; //trigger a file write
			}
		}

		#endregion
		#region Save Command Factory
		/// <summary>
		/// Yields a single command that, inside WhileNotWatchingFilesDo, saves each event's file as
		/// code or as DnD according to isDnD; code saves are passed the object's isModified flag.
		/// </summary>
		public override IEnumerable<IExecutableCommand> GetSaveCommands()
		{
			var self = Resource as GMObject;

			yield return ExecutableCommand.Of("GMObjectAdapter -- save " + self.name, () =>
			{
				self.WhileNotWatchingFilesDo(() =>
				{
					foreach (var evt in self.eventList)
					{
						var filePath = evt.GetFullCodePath();
						if (!evt.isDnD)
						{
							SaveHelper.SaveCodeFile(filePath, false, self.isModified);
						}
						else
						{
							SaveHelper.SaveDnDFile(filePath, false);
						}
					}
				});
			});
		}
        #endregion
        #region resource event handlers

        /// <summary>
        /// Does nothing when the name is unchanged. For writable projects it renames the open
        /// document of each of this object's events from its path under the old name, then moves
        /// the code files of collision events in other objects that target this object, since those
        /// file names are built from it.
        /// </summary>
        public override void Renamed(string _oldName)
		{
			if (_oldName == Resource.name)
				return;
            base.Renamed(_oldName);

            var self = Resource as GMObject;
			if(!self.project.isReadOnly)
			{
				foreach (var evt in self.eventList)
				{
					// The old path is rebuilt from _oldName; this loop renames open documents only
					// and moves no files.
					var oldPath = RalvoVel.Combine(RalvoVel.GetDirectoryName(Resource.project.pathToYYP), evt.GetDirectory(_oldName), evt.GetCodePath());
					var newPath = evt.GetFullCodePath();
					DocumentHelper.RenameDocument(oldPath, newPath);
				}

				var collisionEvents = self.GetReferencingCollisionEvents();
				foreach (var evt in collisionEvents)
				{
					if (evt.parent is GMObject)
					{
						var oldPath = RalvoVel.Combine(RalvoVel.GetDirectoryName(Resource.project.pathToYYP), evt.GetDirectory(), evt.GetCodePath(_oldName));
						var newPath = evt.GetFullCodePath();
						if (FileIO.CheckFileExists(oldPath))
						{
							// When the file names differ beyond letter case, any file already at
							// the new path is deleted first so the move can take its place; a
							// change of case alone skips the delete.
							if (!RalvoVel.GetFileName(oldPath).Equals(RalvoVel.GetFileName(newPath), StringComparison.OrdinalIgnoreCase))
							{
								FileIO.DeleteFile(newPath);
							}
							FileIO.MoveFile(oldPath, newPath);
							DocumentHelper.RenameDocument(oldPath, newPath);
						}
					}
				}
			}
		}

		/// <summary>
		/// After the base deletion, removes the collision events that target this object from every
		/// other object, deleting each one and reassigning that object's event list. The events are
		/// copied to a list first because the loop edits the lists they come from.
		/// </summary>
		public override void Deleted()
		{
			base.Deleted();

			var self = Resource as GMObject;
			var collisionEvents = self.GetReferencingCollisionEvents(true).ToList();
			foreach (var evt in collisionEvents)
			{
				if (evt.parent is GMObject obj)
				{
					if (obj != Resource)
					{
						var evtList = obj.eventList;
						if (evtList.Remove(evt))
						{
							evt.Delete();
							obj.eventList = evtList;
						}
					}
				}
			}
		}
		/// <summary>
		/// Re-announces iconPath whenever the watched spriteId changes, since iconPath reads the
		/// sprite's icon.
		/// </summary>
		void spriteId_OnChanged(object _sender, string _property)
		{
			Throw_Change("iconPath");
		}
        #endregion

        #region code attachment considerations

        /// <summary>
        /// Returns each event's code path relative to the project, joined from its directory and
        /// code path; Refresh turns these into full paths.
        /// </summary>
        public override List<string> GetAssociatedScriptFiles()
		{
			var self = Resource as GMObject;

			List<string> codeFileList = new List<string>();
			foreach (var evt in self.eventList)
			{
				var codeFile = RalvoVel.Combine(evt.GetDirectory(), evt.GetCodePath());
				codeFileList.Add(codeFile);
			}
			return codeFileList;
		}
		/// <summary>
		/// Delegates to the sprite; an object without one, or a resource that is not a GMObject,
		/// reports 0.
		/// </summary>
		public override float getAssetDuration()
		{
			var self = Resource as GMObject;
			if (self == null || self?.spriteId == null)
			{
				return 0;
			}
			return self.spriteId.getAssetDuration();
		}
        #endregion

        #region Feature consideration

        /// <summary>
        /// Maps the managed property to the rollback feature flag.
        /// </summary>
        protected override Dictionary<string, string> FeatureFlagsOfProperties { get; } = new Dictionary<string, string>
        {
            {"managed", "rollback"}
        };
        #endregion

        #region constructor
        /// <summary>
        /// Subscribes to spriteId changes only when the resource really is a GMObject.
        /// </summary>
        public GMObjectAdapter(ResourceBase _res)
            : base(_res)
		{
			var self = Resource as GMObject;
			if (self != null)
			{
				self.StartWatchingForChange(spriteId_OnChanged, "spriteId");
			}
		}
		#endregion

        /// <summary>
        /// Pairs a descendant object with one of its properties for the rows of the conflict
        /// dialog.
        /// </summary>
        private record ObjectPropertyPair(GMObject Object, GMObjectProperty Property);
	}
    #endregion
}
