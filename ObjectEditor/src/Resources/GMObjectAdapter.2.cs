/*
 * Adapts an object resource to the editor, keeping its events' code files, child lists and
 * variable properties in step as the object changes. Structural edits such as changing an event
 * run inside undoable actions, and each changes both resource state and the matching script files
 * and open documents. Property methods walk the parent chain upward (InheritedProperties,
 * CyclicParentCheck) and the children downward (IsPropertyNameUnique). Rename and delete also
 * reach into other objects' collision events that target this object. Code and DnD events differ
 * throughout: isDnD decides how an event is saved, converted and how its tabs are closed.
 */
using System;
using System.Collections.Generic;
using Core.CoreOS.FileAPI;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Scripting;
using SolbeTec.DnD;
using SolbeTec.FileAPI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.GUIControls;
using SolbeTec.Plugins;
using SolbeTec.TextEditor;
using SolbeTec.Utils;
using SolbeTec.Utils.CodeGen;
using SolbeTec.Resources.ExecutableCommandFramework;
using SolbeTec.GUI.Gadgets.Inspector;
using System.Linq;

namespace SolbeTec.Resources
{
	public class GMObjectAdapter : IDEResourceAdapter
	{
		/// <summary>
		/// Subscribes to sprite changes so the icon updates when the object's sprite is swapped;
		/// see spriteId_OnChanged.
		/// </summary>
		public GMObjectAdapter(ResourceBase _res) : base(_res)
		{
			GMObject objectId = Resource as GMObject;
			if (objectId != null)
			{
				objectId.StartWatchingForChange(spriteId_OnChanged, "spriteId");
			}
		}

		public override string iconPath
		{
			get
			{
				var objectId = Resource as GMObject;

				// Uses the sprite's icon when the object has a sprite, otherwise the adapter's
				// default icon.
				return objectId.spriteId?.iconFile ?? base.iconPath;
			}
		}

		public override void Refresh()
		{
			base.Refresh();

			GMObject objectId = Resource as GMObject;
			// Paths from GetAssociatedScriptFiles are relative and are joined to the project
			// file's directory, then collapsed to a ${project_dir} form before the document
			// lookup.
			foreach (string scriptFile in GetAssociatedScriptFiles())
			{
				string scriptPath = MacroExpansion.Collapse("${project_dir}", RalvoVel.Combine(RalvoVel.GetDirectoryName(objectId.project.pathToYYP), scriptFile));
				// Only documents already open are reloaded from disk; a read failure is ignored
				// and leaves the open text as it was.
				if (DocumentHelper.IsDocumentInMemory(scriptPath))
				{
					FileSystem.ReadText(scriptPath,
					   (_text, _userdata) => DocumentHelper.UpdateDocument(scriptPath, (string)_text, false),
						(_error, _message, _data) => { }
					);
				}

				// The refresh command is issued for every event file, open or not.
				Command.execute("ce_refresh_document", new object[] { scriptFile });
			}
		}

		/// <summary>
		/// Both the old and the new parent get a children-changed notice, and each notice then
		/// climbs that parent's own ancestor chain.
		/// </summary>
		private void UpdateChildLists(GMObject prevParent, GMObject newParent)
		{
			if (prevParent != null)
			{
				prevParent.adapter<GMObjectAdapter>().ChildrenUpdated();
			}
			if (newParent != null)
			{
				newParent.adapter<GMObjectAdapter>().ChildrenUpdated();
			}
		}

		public void ChildrenUpdated()
		{
			GMObject objectId = Resource as GMObject;
			// Raises "children" on this object, then repeats on every ancestor, so views of any
			// object above see the change.
			Resource.Throw_Change("children", null, true);
			if (objectId.parentObjectId != null)
			{
				objectId.parentObjectId.adapter<GMObjectAdapter>().ChildrenUpdated();
			}
		}

		public List<GMObject> RetrieveChildren(bool _recurse = false)
		{
			List<GMObject> childList = new List<GMObject>();
			RetrieveChildren(Resource as GMObject, childList, _recurse);
			return childList;
		}

		private static void RetrieveChildren(GMObject _objId, List<GMObject> _childList, bool _recurse)
		{
			// Children are found among the objects that reference this one, keeping only those
			// whose parent is this object; with _recurse the list comes out depth-first, each
			// child followed by its own descendants.
			foreach (var res in _objId.references)
			{
				if (res is GMObject child && child.parentObjectId == _objId)
				{
					_childList.Add(child);
					if (_recurse)
					{
						RetrieveChildren(child, _childList, _recurse);
					}
				}
			}
		}

		public bool CyclicParentCheck(GMObject _newParent, List<GMObject> _objectList = null)
		{
			GMObject objectId = Resource as GMObject;
			return CyclicParentCheck(objectId, _newParent, _objectList);
		}

		/// <summary>
		/// Walks upward from the proposed parent and reports a cycle if the chain reaches _assignTo
		/// or revisits an object. Example: B's parent is A; setting A's parent to B starts at B,
		/// moves to A, which equals _assignTo, so it returns true.
		/// </summary>
		public bool CyclicParentCheck(GMObject _assignTo, GMObject _newParent, List<GMObject> _objectList = null)
		{
			List<GMObject> parents = new List<GMObject>();
			for (GMObject parent = _newParent; parent != null; parent = parent.parentObjectId)
			{
				if (parent == _assignTo || parents.Contains(parent))
				{
					return true;
				}
				parents.Add(parent);
			}
			return false;
		}

		public void ChangeEvent(GMEvent _event, int nEventNum, int nSubEvent, GMObject _colObject, object _undoContext)
		{
			GMObject objectId = (GMObject)Resource;
			ResourceList<GMEvent> eventList = objectId.eventList;

			// The target slot must be free: if this object already has an event with the same
			// type, subtype and collision object, nothing changes and a warning is shown.
			GMEvent exists = objectId.FindEvent(nEventNum, nSubEvent, _colObject);
			if (exists == null)
			{
				GMEvent ev = _event;
				List<object> context = new List<object>{objectId, ev};

				UndoAction ua = UndoManager.DoUndoableAction("change event", context, () =>
                {
                    // The old path must be read before the event's fields change, because the code
                    // path is built from type, number and collision object.
                    string currentFile = ev.GetFullCodePath();

                    ev.eventType = nEventNum;
                    ev.eventNum = nSubEvent;
                    ev.collisionObjectId = _colObject;
                    // Assigns the captured list back to the object after the event's fields
                    // change.
                    objectId.eventList = eventList;

                    string destFile = ev.GetFullCodePath();

                    MoveEventScript(currentFile, destFile);
                    DocumentHelper.RenameDocument(currentFile, destFile);

                    // The hooks keep the script file and its open document in step with undo and
                    // redo: the file moves when the action begins, and the document is renamed and
                    // the project saved when it completes.
                    UndoAction action = UndoManager.CurrentAction;
                    if (action != null)
                    {
                        action.OnUndoActionBegin.DoEveryTime(() =>
                        {
                            MoveEventScript(destFile, currentFile);
                        });
                        action.OnUndoActionComplete.DoEveryTime(() =>
                        {
                            DocumentHelper.RenameDocument(destFile, currentFile);
                            IDE.SaveProjectIncremental();
                        });
                        action.OnRedoActionBegin.DoEveryTime(() =>
                        {
                            MoveEventScript(currentFile, destFile);
                        });
                        action.OnRedoActionComplete.DoEveryTime(() =>
                        {
                            DocumentHelper.RenameDocument(currentFile, destFile);
                            IDE.SaveProjectIncremental();
                        });
                    }
				});

                IDE.SaveProjectIncremental();
            }
            else
            {
                MessageDialog.ShowWarning("ObjectEditor_ChangeEventExistsTitle", "ObjectEditor_ChangeEventExistsMessage");
            }
        }

        private void MoveEventScript(string _currentFile, string _destFile)
        {
            // Does nothing when the path is unchanged; otherwise the script and every
            // DnD-associated file are moved within one source-control action, which ends after all
            // moves.
            if (_currentFile != _destFile)
            {
                SourceControlAction action = new SourceControlAction("SourceControlAction:ChangeEvent");
                action.MoveFile(_currentFile, _destFile, false);
                foreach (var assocPair in DnDManager.GetAssociatedFiles(_currentFile, _destFile))
                {
                    action.MoveFile(assocPair.Key, assocPair.Value, false);
                }
                action.End(true);
            }
        }

        public void ConvertEventDndType(GMEvent _event, Action<bool> _onComplete)
		{
			// Returns without doing anything for a null event, a non-object resource, or an event
			// that belongs to another object.
			if (_event == null)
				return;

			GMObject _object = Resource as GMObject;
            if (_object == null)
                return;

            if (_object != _event.parent)
                return;

			if (_event.isDnD)
			{
                // DnD to code needs confirmation; on Cancel nothing changes and _onComplete is
                // never called. On OK the flag is cleared, the document is converted, then visual
                // tabs are closed, and the callback receives whether any tab closed.
                ConfirmDialog.ShowDialog("OKCancelDialog",
                    _result =>
                    {
                        if (_result == ConfirmDialog.eResult.OK)
                        {
                            _object.Save();

                            _event.isDnD = false;

                            DnDManager.ConvertDocument(_event.GetFullCodePath(), eDnDConversionFlags.SwitchToCode,
                                _converted =>
                                {
                                    DocumentTabItem.CloseTabs(_event, eDocumentType.Dragging, _closedAnyTabs => _onComplete?.Invoke(_closedAnyTabs));

                                    // save project
                                    FileIO.RequestProjectSave();
                                }
                            );
                        }
                    },
                    "GMLVisualConvert_Warning",
                    "GMLVisualConvert_WarningTitle",
                    "machine.Object Editor.Confirm Dialogs.convertDnDConfirm");
			}
			else
			{
                // Code to DnD needs no confirmation; isDnD is set only after the visual tabs have
                // closed.
                _object.Save();

                // Close all views of a currently open visual
                DocumentTabItem.CloseTabs(_event, eDocumentType.Dragging, _closedAnyTabs =>
                {
                    _event.isDnD = true;

                    // save project
                    FileIO.RequestProjectSave();

                    _onComplete?.Invoke(_closedAnyTabs);
                });
            }
        }

		public void SetDefaultPhysicsShape()
		{
			GMObject objectId = Resource as GMObject;

			objectId.physicsShape = 1;
			// The points list is replaced again below. The shape is set to a box (1), as the
			// points describe a rectangle.
			objectId.physicsShapePoints = new ResourceList<Point>(4);
			int nWidth, nHeight;
			// The box matches the sprite's size, or 32 by 32 without a sprite. For a 64 by 48
			// sprite the points are (0,0), (64,0), (64,48), (0,48).
			if (objectId.spriteId != null)
			{
				GMSprite spriteId = objectId.spriteId;
				nWidth = spriteId.width;
				nHeight = spriteId.height;
			}
			else
			{
				nWidth = nHeight = 32;
			}
			objectId.physicsShapePoints = new ResourceList<Point>
			{
				new Point(0.0f, 0.0f),
				new Point((float)nWidth, 0.0f),
				new Point((float)nWidth, (float)nHeight),
				new Point(0.0f, (float)nHeight)
			};
			Resource.Throw_Change("physicsShapePoints", null, true);
		}

		public bool IsPropertyNameUnique(string _name, GMObjectProperty _except)
		{
			GMObject objectId = Resource as GMObject;

			ResourceList<GMObjectProperty> properties = objectId.properties;
			if (properties != null)
			{
				// _except lets the property being named skip comparison with itself.
				for (int i = 0; i < properties.Count; ++i)
				{
					if (properties[i] != _except && _name == properties[i].varName)
					{
						return false;
					}
				}
			}

			var children = RetrieveChildren();
			if (children == null)
				return true;

			// Each child runs the same check on itself and its children, so the name is tested
			// against this object's whole subtree.
			foreach (var child in children)
			{
				if (!child.adapter<GMObjectAdapter>().IsPropertyNameUnique(_name, _except))
					return false;
			}
			return true;
		}

		public string GetUniquePropertyName(string _name, GMObjectProperty _objectProp)
		{
			string baseName = _name;
			string variableName = _name;
			int i = 1;
			bool uniqueNameFound = false;
			// Tries the base name, then base name plus 1, 2 and so on, sharing one counter across
			// all checks. Example: if "variable_name" is a resource name, the next try is
			// "variable_name1"; if that is a builtin, "variable_name2". Candidates are also tested
			// against inherited names and this object's subtree.
			while (!uniqueNameFound)
			{
				uniqueNameFound = true;
				if (ResourcesHelper.RetrieveResourceByName(variableName) != null)
				{
					variableName = baseName + i++.ToString();
					uniqueNameFound = false;
					continue;
				}

				if (TextEditorManager.CodeDef.IsBuiltinFunction(variableName) || TextEditorManager.CodeDef.IsBuiltinConstant(variableName))
				{
					variableName = baseName + i++.ToString();
					uniqueNameFound = false;
					continue;
				}

				List<ResourceBase> props = InheritedProperties();
				if (props != null)
				{
					for (int k = 0; k < props.Count; ++k)
					{
						string varName;
						// InheritedProperties returns only plain properties or overrides, so
						// anything that is not a GMObjectProperty is read as a
						// GMOverriddenProperty.
						if (props[k] is GMObjectProperty)
						{
							varName = (props[k] as GMObjectProperty).varName;
						}
						else
						{
							varName = (props[k] as GMOverriddenProperty).varName;
						}

						if (variableName == varName)
						{
							variableName = baseName + i++.ToString();
							uniqueNameFound = false;
							break;
						}
					}
				}

				if (!IsPropertyNameUnique(variableName, _objectProp))
				{
					variableName = baseName + i++.ToString();
					uniqueNameFound = false;
					continue;
				}
			}
			return variableName;
		}

		public GMObjectProperty AddNewProperty()
		{
			GMObjectProperty newProperty = null;

			GMObject objectId = Resource as GMObject;

            // newProperty is assigned inside the action body; the returned value is whatever that
            // body created.
            UndoManager.DoUndoableAction("Add new variable", objectId, () =>
            {
                newProperty = new GMObjectProperty();
                newProperty.name = GetUniquePropertyName("variable_name", newProperty);
                newProperty.parent = objectId;
                objectId.properties.Add(newProperty);
                objectId.Throw_Change("properties", null, true);
            });

			return newProperty;
		}

		public GMOverriddenProperty OverrideProperty(GMObjectProperty _parentProperty, GMObject _object)
		{
			GMOverriddenProperty newProperty = null;
			GMObject objectId = Resource as GMObject;
			// The override records the original property, the object that owns it, and this object
			// as its owner, and is added to this object's own override list.
			newProperty = new GMOverriddenProperty(_parentProperty, _object, objectId);
			objectId.overriddenProperties.Add(newProperty);
			objectId.Throw_Change("overriddenProperties", null, true);
			return newProperty;
		}

		public List<ResourceBase> InheritedProperties()
		{
			GMObject objectId = Resource as GMObject;
			if (objectId.parentObjectId == null) return null;

			Dictionary<GMObjectProperty, GMOverriddenProperty> overrideMap = new Dictionary<GMObjectProperty, GMOverriddenProperty>();

			List<GMObjectProperty> parentProps = new List<GMObjectProperty>();
			// Ancestors are visited nearest first, so their properties are listed nearest first,
			// and the first override found for a property wins. Example: if the parent overrides
			// the grandparent's "hp", the result holds the parent's own properties, then the
			// parent's override in place of "hp".
			for (GMObject parent = objectId.parentObjectId; parent != null; parent = parent.parentObjectId)
			{
				ResourceList<GMObjectProperty> properties = parent.properties;
				ResourceList<GMOverriddenProperty> overriddenProperties = parent.overriddenProperties;
				if (properties != null)
				{
					parentProps.AddRange(properties);
				}

				if (overriddenProperties != null)
				{
					foreach (GMOverriddenProperty overriddenProperty in overriddenProperties)
					{
						if (overriddenProperty.propertyId != null && !overrideMap.ContainsKey(overriddenProperty.propertyId))
						{
							overrideMap.Add(overriddenProperty.propertyId, overriddenProperty);
						}
					}
				}
			}

			// Returns null, not an empty list, both when there is no parent and when no ancestor
			// has properties.
			if (parentProps.Count == 0)
				return null;

			List<ResourceBase> final = new List<ResourceBase>();
			foreach (GMObjectProperty prop in parentProps)
			{
				ResourceBase item;
				GMOverriddenProperty overriddenProp;
				if (overrideMap.TryGetValue(prop, out overriddenProp))
				{
					item = overriddenProp;
				}
				else
				{
					item = prop;
				}
				final.Add(item);
			}

			return final;
		}

		public static void FindInstancePropertyInfo(GMRInstance _instance, GMObjectProperty _propertyId, out GMOverriddenProperty instanceOverride, ref GMOverriddenProperty objectOverride)
		{
			ResourceList<GMOverriddenProperty> instanceProps = _instance.properties;
			// instanceOverride is always reset, while objectOverride is a ref: it changes only
			// when an inherited instance in the chain has a match, and the nearest match wins.
			instanceOverride = null;
			if (instanceProps != null)
			{
				instanceOverride = instanceProps.FirstOrDefault(_p =>_p.propertyId == _propertyId);
			}

			for(var room = _instance.inheritedInstance; room != null; room = room.inheritedInstance)
			{
				var objectProps = room.properties;
				if(objectProps != null)
				{
					var matching = objectProps.FirstOrDefault(_p => _p.propertyId == _propertyId);
					if(matching != null)
					{
						objectOverride = matching;
						break;
					}
				}
			}
		}

		public static GMOverriddenProperty OverrideInstanceVariableProperty(GMRInstance _instance, GMObjectProperty _parentProperty, GMObject _object)
		{
			GMOverriddenProperty newProperty = new GMOverriddenProperty(_parentProperty, _object, _instance);

			// A new list is built from the existing entries plus the override and assigned to the
			// instance as a whole.
			ResourceList<GMOverriddenProperty> overridenProperties = _instance.properties != null ? new ResourceList<GMOverriddenProperty>(_instance.properties) : new ResourceList<GMOverriddenProperty>();
			overridenProperties.Add(newProperty);
			_instance.properties = overridenProperties;

			return newProperty;
		}

		public void ValidateOverriddenProps()
		{
			GMObject resource = (Resource as GMObject);

			List<GMObject> parents = new List<GMObject>();
			// Ancestors end up ordered root first; only membership is used below.
			for (GMObject parent = resource.parentObjectId; parent != null; parent = parent.parentObjectId)
			{
				parents.Insert(0, parent);
			}

			GMOverriddenProperty[] propArray = resource.overriddenProperties.ToArray();
			HashSet<GMObjectProperty> existingProperties = new HashSet<GMObjectProperty>();
			bool delete = false;

			// Walks a snapshot backwards so entries can be removed from the live list. It drops
			// overrides whose owner is no longer an ancestor, and repeated overrides of one
			// property, keeping the last in list order. Overrides with no owning object are kept.
			for (int i = propArray.Length - 1; i >= 0; --i)
			{
				GMOverriddenProperty overriddenProperty = propArray[i];
				if (overriddenProperty.objectId != null)
				{
					if (!parents.Contains(overriddenProperty.objectId))
					{
						resource.overriddenProperties.Remove(overriddenProperty);
						overriddenProperty.Delete();
						delete = true;
						continue;
					}
					if (overriddenProperty.propertyId != null)
					{
						if (existingProperties.Contains(overriddenProperty.propertyId))
						{
							resource.overriddenProperties.Remove(overriddenProperty);
							overriddenProperty.Delete();
							delete = true;
							continue;
						}
						existingProperties.Add(overriddenProperty.propertyId);
					}
				}
			}

			if (delete)
			{
				// Runs only when something was removed, assigning the list back to the object once
				// after all removals.
				resource.overriddenProperties = resource.overriddenProperties;
			}
		}

		public override IEnumerable<IExecutableCommand> GetSaveCommands()
		{
			GMObject self = Resource as GMObject;
			
			// Yields one command, built when the sequence is enumerated. Code events are saved
			// with SaveCodeFile, passing the object's modified flag, and DnD events with
			// SaveDnDFile.
			yield return ExecutableCommand.Of($"GMObjectAdapter -- save {self.name}", () => 
			{
				self.WhileNotWatchingFilesDo(() =>
				{
					foreach (GMEvent eventResource in self.eventList)
					{
						string fullCodePath = eventResource.GetFullCodePath();
						if (!eventResource.isDnD)
						{
							SaveHelper.SaveCodeFile(fullCodePath, false, self.isModified);
						}
						else
						{
							SaveHelper.SaveDnDFile(fullCodePath, false);
						}
					}
				});
			});
		}

		public override void Renamed(string _oldName)
		{
			// An unchanged name returns early, before base.Renamed; read-only projects skip all
			// file and document work.
			if (_oldName == Resource.name)
				return;

			base.Renamed(_oldName);

			GMObject object_ = Resource as GMObject;

			if (!object_.project.isReadOnly)
			{
				foreach (GMEvent eventResource in object_.eventList)
				{
					// Each event's old path is rebuilt from the old object name so its open
					// document follows the rename.
					string oldFilename = RalvoVel.Combine(RalvoVel.GetDirectoryName(Resource.project.pathToYYP), eventResource.GetDirectory(_oldName), eventResource.GetCodePath());
					string absPath = eventResource.GetFullCodePath();

					DocumentHelper.RenameDocument(oldFilename, absPath);
				}

				// Collision events in other objects that target this object have code file names
				// built from this object's name, so those files are moved on disk too.
				foreach(var ev in object_.GetReferencingCollisionEvents(false))
				{
					if (!(ev.parent is GMObject))
						continue; // sprites etc.

					string oldFilename = RalvoVel.Combine(RalvoVel.GetDirectoryName(Resource.project.pathToYYP), ev.GetDirectory(null), ev.GetCodePath(_oldName));
					string absPath = ev.GetFullCodePath();

					if(FileIO.CheckFileExists(oldFilename))
					{
						// The destination is deleted first only when the names differ beyond
						// letter case; on a case-insensitive file system a case-only rename would
						// otherwise delete the source about to be moved.
						if (!RalvoVel.GetFileName(oldFilename).Equals(RalvoVel.GetFileName(absPath), StringComparison.OrdinalIgnoreCase))
						{
							FileIO.DeleteFile(absPath);
						}

						FileIO.MoveFile(oldFilename, absPath);
						DocumentHelper.RenameDocument(oldFilename, absPath);
					}
				}
			}
		}

		public override void Deleted()
		{
			base.Deleted();
			// Collision events in other objects that target this object are removed and deleted;
			// the results are copied to a list first because the loop removes events.
			foreach (var ev in ((GMObject)Resource).GetReferencingCollisionEvents(true).ToList())
			{
				if (ev.parent is GMObject parent && parent != Resource)
				{
					var el = parent.eventList;
					if (el.Remove(ev))
					{
						ev.Delete();
						// Assigns the event list back to the parent after a removal.
						parent.eventList = el;
					}
				}
			}
		}

		private void spriteId_OnChanged(object _sender, string _property)
		{
			// Raises iconPath for any change notice registered in the constructor.
			Throw_Change("iconPath");
		}

		public override List<string> GetAssociatedScriptFiles()
		{
			GMObject objectId = Resource as GMObject;

			List<string> files = new List<string>();

			foreach (GMEvent eventResource in objectId.eventList)
			{
                // Paths are relative to the project directory; Refresh joins them to it.
                string path = RalvoVel.Combine(eventResource.GetDirectory(), eventResource.GetCodePath());
                files.Add(path);
			}

			return files;
		}

        public override float getAssetDuration()
        {
            var assetId = Resource as GMObject;
            // Objects without a sprite report 0; otherwise the sprite's duration is used.
            if (assetId == null || assetId.spriteId == null)
                return 0;

            return assetId.spriteId.getAssetDuration();
        }

        /// <summary>
        /// Maps the property "managed" to the feature flag "rollback", exposed through
        /// FeatureFlagsOfProperties.
        /// </summary>
        Dictionary<string, string> flagOfProperties = new Dictionary<string, string>
        {
            { "managed",  "rollback" }
        };

        protected override Dictionary<string, string> FeatureFlagsOfProperties => flagOfProperties;
    }
}
