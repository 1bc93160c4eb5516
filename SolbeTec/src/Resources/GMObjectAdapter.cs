/*
 * Serves the editor for one object resource. It ties the object's icon to its sprite, keeps parent
 * and child links and their change notices up to date, and manages the object's events and their
 * code files on disk: create, delete, retype, convert between visual and code form, save, rename
 * and refresh. Its property helpers walk the parent chain to gather inherited and overridden
 * variables, and to pick new variable names that clash with nothing. File writes and moves run
 * inside source-control actions while the project file watcher ignores the resource. Reversible
 * edits are wrapped in UndoManager actions and end with a Throw_Change notice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Core.CoreOS.FileAPI;
using SolbeTec.Core.Utils;
using SolbeTec.DnD;
using SolbeTec.FileAPI;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.Documents;
using SolbeTec.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.TextEditor;
using SolbeTec.TextEditor2;

namespace SolbeTec.Resources
{
    public class GMObjectAdapter : IDEResourceAdapter
    {
        /// <summary>
        /// The icon comes from the sprite's adapter when the object has a sprite whose adapter has
        /// an icon file. Otherwise the base adapter's icon is used, including when the resource is
        /// not a GMObject.
        /// </summary>
        public override string iconPath
        {
            get
            {
                GMSpriteAdapter spriteAdapter = (Resource as GMObject)?.spriteId?.adapter<GMSpriteAdapter>();
                return (spriteAdapter is {iconFile: not null}) ? spriteAdapter.iconFile : base.iconPath;
            }
        }

        /// <summary>
        /// For each event script, any copy held in memory is refreshed from the file's text on
        /// disk, and any open Document for it is reloaded and refreshed.
        /// </summary>
        public override void Refresh()
        {
            base.Refresh();
            GMObject o = Resource as GMObject;
            List<string> files = GetAssociatedScriptFiles();
            foreach (string file in files)
            {
                // The stored path is relative. It is joined to the folder that holds the project's
                // .yyp file and then collapsed to its ${project_dir} macro form before the
                // in-memory lookup.
                string f = MacroExpansion.Collapse("${project_dir}", RalvoVel.Combine(RalvoVel.GetDirectoryName(o.project.pathToYYP), file));
                if (DocumentHelper.IsDocumentInMemory(f))
                {
                    // The text arrives through a callback. The error callback is empty, so a
                    // failed read leaves the in-memory document as it was.
                    FileSystem.ReadText(f, (_text, _userdata) =>
                    {
                        string s = (string)_text;
                        DocumentHelper.UpdateDocument(f, s, false);
                    }, (_error, _message, _data) =>
                    {
                    });
                }

                // This lookup uses the relative path, not the macro form built above.
                Document doc = DocumentManager.FindDocument(file);
                if (doc != null)
                {
                    doc.LoadFromDisk();
                    doc.Refresh();
                }
            }
        }

        /// <summary>
        /// Watching spriteId lets a sprite change re-raise iconPath. A resource that is not a
        /// GMObject gets no watcher.
        /// </summary>
        public GMObjectAdapter(ResourceBase _res) : base(_res)
        {
            GMObject o = Resource as GMObject;
            if (o != null)
            {
                o.StartWatchingForChange(spriteId_OnChanged, "spriteId");
            }
        }

        /// <summary>
        /// Either parent may be null. Each one that is present raises its own "children" notice up
        /// its ancestor chain.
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

        /// <summary>
        /// Raises "children" on this object and then, through recursion, on every ancestor up to
        /// the root. The recursion stops only at an object with no parent, so the parent chain must
        /// be free of loops, which is what CyclicParentCheck tests for.
        /// </summary>
        public void ChildrenUpdated()
        {
            GMObject obj = Resource as GMObject;
            Resource.Throw_Change("children", null, true);
            if (obj.parentObjectId != null)
            {
                obj.parentObjectId.adapter<GMObjectAdapter>().ChildrenUpdated();
            }
        }

        public void Delete()
        {
        }

        /// <summary>
        /// Returns the direct children, or all descendants depth-first when _recurse is true. The
        /// list is empty when there are none, never null.
        /// </summary>
        public List<GMObject> RetrieveChildren(bool _recurse = false)
        {
            List<GMObject> childList = new List<GMObject>();
            RetrieveChildren(Resource as GMObject, childList, _recurse);
            return childList;
        }

        /// <summary>
        /// Candidates come from the object's references. Only GMObjects whose parentObjectId is
        /// exactly _objId are kept. For example, if A has child B and B has child C, a recursive
        /// call from A gives [B, C] and a plain call gives [B].
        /// </summary>
        private static void RetrieveChildren(GMObject _objId, List<GMObject> _childList, bool _recurse)
        {
            foreach (ResourceBase r in _objId.references)
            {
                GMObject o = r as GMObject;
                if (o == null || o.parentObjectId != _objId)
                    continue;

                _childList.Add(o);

                if (_recurse)
                {
                    RetrieveChildren(o, _childList, _recurse);
                }
            }
        }

        public bool CyclicParentCheck(GMObject _newParent, List<GMObject> _objectList = null)
        {
            GMObject obj = Resource as GMObject;
            return (CyclicParentCheck(obj, _newParent, _objectList));
        }

        /// <summary>
        /// Walks up from _newParent. It returns true when it meets _assignTo, because the new
        /// parent would become its own ancestor, or when an object repeats, because the chain
        /// already loops. For example, with A the parent of B, CyclicParentCheck(A, B) visits B,
        /// then A, and returns true. The visited list also stops the walk on a chain that already
        /// loops.
        /// </summary>
        public bool CyclicParentCheck(GMObject _assignTo, GMObject _newParent, List<GMObject> _objectList = null)
        {
            List<GMObject> lObjectList = new List<GMObject>();
            GMObject objWalker = _newParent;
            while (objWalker != null)
            {
                if ((objWalker == _assignTo) || (lObjectList.Contains(objWalker)))
                {
                    return true;
                }

                lObjectList.Add(objWalker);

                objWalker = objWalker.parentObjectId;
            }

            return false;
        }

        /// <summary>
        /// The default comment is used only when the show-help preference is on and the project is
        /// not visual (DnD). For an inherited event, the inherit call is added in visual or code
        /// form. A newline separates it from the comment only when a comment is there. With help
        /// off in a code project, the result is just the event_inherited() block.
        /// </summary>
        public string GetDefaultEventContent(bool _inheritedEvent = false)
        {
            string defCode = PreferencesManager.Get<bool>("machine.Object Editor.showdefaulthelp") && !ProjectInfo.isDnD ? PreferencesManager.Get<string>("machine.Object Editor.defaultcomment") : string.Empty;
            if (_inheritedEvent)
            {
                string inheritEvent = ProjectInfo.isDnD ? DnDManager.GetInheritEventDnd() : "// Inherit the parent event\nevent_inherited();\n\n";
                if (!string.IsNullOrEmpty(defCode))
                {
                    defCode += "\n";
                }

                defCode += inheritEvent;
            }

            return defCode;
        }

        /// <summary>
        /// Returns null when the resource is not a GMObject.
        /// </summary>
        public GMEvent FindEvent(int _eventNum, int _subEventNum, GMObject _collisionObject = null)
        {
            return (Resource as GMObject)?.FindEvent(_eventNum, _subEventNum, _collisionObject);
        }

        /// <summary>
        /// The nearest ancestor's event of the same kind as _event, and the ancestor that has it;
        /// null (and a null owner) when no parent object has one.
        /// </summary>
        public GMEvent FindInheritedEvent(GMEvent _event, out GMObject _owner)
        {
            _owner = null;
            if (_event == null)
                return null;
            // If the parent chain loops, visited.Add fails on the repeated object and the loop
            // ends with null instead of spinning. The event's eventType and eventNum map onto
            // FindEvent's event and sub-event numbers.
            var visited = new HashSet<GMObject>();
            for (GMObject parent = (Resource as GMObject)?.parentObjectId; parent != null && visited.Add(parent); parent = parent.parentObjectId)
            {
                GMEvent found = parent.FindEvent(_event.eventType, _event.eventNum, _event.collisionObjectId);
                if (found != null)
                {
                    _owner = parent;
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns null and changes nothing when an event with the same numbers and collision
        /// object already exists.
        /// </summary>
        public GMEvent AddNewEvent(int _eventNum, int _subEventNum, GMObject _collisionObject, object _undoContext, string _fileContent = null)
        {
            GMProject pi = Resource.project;
            GMObject self = Resource as GMObject;
            GMEvent newEvent = null;
            if (self.FindEvent(_eventNum, _subEventNum, _collisionObject) != null)
            {
                return null;
            }

            // EventsSuppressed stays set while the event is created and its file written. It is
            // cleared just before the single "eventList" notice at the end.
            self.EventsSuppressed = true;

            // With an undo context the creation is recorded as an undoable action. Without one it
            // is applied directly.
            if (_undoContext != null)
            {
                UndoManager.DoUndoableAction("create event", self, () =>
                {
                    newEvent = self.AddNewEvent(_eventNum, _subEventNum, _collisionObject);
                }, _undoContext);
            }
            else
            {
                newEvent = self.AddNewEvent(_eventNum, _subEventNum, _collisionObject);
            }

            // Add the custom file content
            if (!string.IsNullOrEmpty(_fileContent) && newEvent != null)
            {
                string strEventCodePath = newEvent.adapter<GMEventAdapter>().GetCodePath();
                ProjectFileWatcher watcher = ProjectManager.Current.Watcher;
                watcher.IgnoreResource(Resource);
                SourceControlAction sca = new SourceControlAction("SourceControlAction:SaveModel", null);
                sca.AddNewTextFile(strEventCodePath, _fileContent);
                sca.End();
                watcher.UnignoreResource(Resource);
            }

            self.EventsSuppressed = false;
            Throw_Change("eventList", null, true);

            return newEvent;
        }

        /// <summary>
        /// Only events that are actually in this object's list are considered, and with none there
        /// is no dialog. After the user confirms, the events are removed in one undoable action
        /// while the watcher ignores the object. Each removed event is deleted, and _onComplete
        /// runs only on a Yes.
        /// </summary>
        public void DeleteEvents(List<GMEvent> _deleteEvents, object _undoContext, Action _onComplete = null)
        {
            GMObject self = Resource as GMObject;
            List<GMEvent> toDelete = _deleteEvents.Intersect(self.eventList).ToList();
            if (!toDelete.Any())
                return;
            ConfirmDialog.ShowDialog("YesNoDialog", result =>
            {
                if (result == ConfirmDialog.eResult.Yes)
                {
                    self.project?.Watcher?.IgnoreResource(self);
                    UndoManager.DoUndoableAction("delete event(s)", self, () =>
                    {
                        ResourceList<GMEvent> eventList = self.eventList;
                        foreach (GMEvent ev in toDelete)
                        {
                            if (eventList.Remove(ev))
                            {
                                ev.Delete();
                            }
                        }

                        // The list is assigned back to the property once, after all removals.
                        self.eventList = eventList;
                    }, _undoContext);
                    self.project?.Watcher?.UnignoreResource(self);
                    _onComplete?.Invoke();
                }
            }, "ObjectEditor_EventDeleteMessage", "Dialog_AreYouSure", "machine.Object Editor.Confirm Dialogs.eventDeletion");
        }

        /// <summary>
        /// Refuses with a warning when this object already has an event of the target kind.
        /// Otherwise one undoable action updates the event's type, sub-number and collision object,
        /// then moves its script files and renames open documents to match.
        /// </summary>
        public void ChangeEvent(GMEvent _event, int nEventNum, int nSubEvent, GMObject _colObject, object _undoContext)
        {
            GMObject self = Resource as GMObject;
            ResourceList<GMEvent> evList = self.eventList;
            GMEvent ev = self.FindEvent(nEventNum, nSubEvent, _colObject);
            if (ev != null)
            {
                MessageDialog.ShowWarning("ObjectEditor_ChangeEventExistsTitle", "ObjectEditor_ChangeEventExistsMessage");
                return;
            }

            GMEvent ev2 = _event;
            List<object> undoContext = new List<object>()
            {
                self,
                ev2
            };
            UndoManager.DoUndoableAction("change event", undoContext, () =>
            {
                GMEventAdapter adapter = ev2.adapter<GMEventAdapter>();
                // The code path depends on the event's numbers, so it is read before the fields
                // change and again after.
                string currentFile = adapter.GetCodePath();
                ev2.eventType = nEventNum;
                ev2.eventNum = nSubEvent;
                ev2.collisionObjectId = _colObject;
                self.eventList = evList;
                string destFile = adapter.GetCodePath();

                MoveEventScript(currentFile, destFile);
                DocumentHelper.RenameDocument(currentFile, destFile);

                // Undo and redo replay only the recorded field changes. Hooks on the current undo
                // action therefore move the files back or forth when undo or redo begins, and
                // rename documents and save when it completes. DoEveryTime keeps each hook for
                // every repeat.
                UndoAction undoAction = UndoManager.CurrentAction;
                if (undoAction != null)
                {
                    undoAction.OnUndoActionBegin.DoEveryTime(() =>
                    {
                        MoveEventScript(destFile, currentFile);
                    });
                    undoAction.OnUndoActionComplete.DoEveryTime(() =>
                    {
                        DocumentHelper.RenameDocument(destFile, currentFile);
                        IDE.SaveProjectIncremental();
                    });
                    undoAction.OnRedoActionBegin.DoEveryTime(() =>
                    {
                        MoveEventScript(currentFile, destFile);
                    });
                    undoAction.OnRedoActionComplete.DoEveryTime(() =>
                    {
                        DocumentHelper.RenameDocument(currentFile, destFile);
                        IDE.SaveProjectIncremental();
                    });
                }
            });
            IDE.SaveProjectIncremental();
        }

        /// <summary>
        /// Does nothing when both paths match. Otherwise the script and every associated visual
        /// file pair are moved in one source-control action.
        /// </summary>
        private void MoveEventScript(string _currentFile, string _destFile)
        {
            if (_currentFile != _destFile)
            {
                SourceControlAction sca = new SourceControlAction("SourceControlAction:ChangeEvent", null);
                sca.MoveFile(_currentFile, _destFile);
                foreach (KeyValuePair<string, string> item in DnDManager.GetAssociatedFiles(_currentFile, _destFile))
                {
                    sca.MoveFile(item.Key, item.Value);
                }

                sca.End();
            }
        }

        /// <summary>
        /// Returns early for a null event, a resource that is not a GMObject, or an event owned by
        /// another object. Converting from visual to code needs a confirm, then saves, clears
        /// isDnD, converts the file to clean script and closes the event's tabs. Converting from
        /// code to visual needs no dialog. _onComplete receives whether any tab was closed.
        /// </summary>
        public void ConvertEventDndType(GMEvent _event, Action<bool> _onComplete = null)
        {
            if (_event == null)
                return;

            GMObject _object = Resource as GMObject;
            if (_object == null)
                return;

            if (_object != _event.parent)
                return;

            if (_event.isDnD)
            {
                ConfirmDialog.ShowDialog("OKCancelDialog", result =>
                {
                    if (result == ConfirmDialog.eResult.OK)
                    {
                        _object.Save();
                        _event.isDnD = false;
                        DnDManager.ConvertDocument(_event.adapter<GMEventAdapter>().GetCodePath(), eDnDConversionFlags.ToCleanScript, _converted =>
                        {
                            DocumentTabItem.CloseTabs(_event, eDocumentType.Event, _closedAnyTabs =>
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
                _object.Save();
                // isDnD is set inside the close callback, after the event's tabs have closed.
                DocumentTabItem.CloseTabs(_event, eDocumentType.Event, _closedAnyTabs =>
                {
                    _event.isDnD = true;
                    FileIO.RequestProjectSave();
                    _onComplete?.Invoke(_closedAnyTabs);
                });
            }
        }

        /// <summary>
        /// Sets physicsShape to 1 and builds a four-point rectangle from the origin to the sprite's
        /// size, or 32 by 32 when there is no sprite. For example, a 64 by 48 sprite gives (0,0),
        /// (64,0), (64,48) and (0,48).
        /// </summary>
        public void SetDefaultPhysicsShape()
        {
            GMObject obj = Resource as GMObject;
            obj.physicsShape = 1;
            obj.physicsShapePoints = new ResourceList<Point>(4);
            int w, h;
            if (obj.spriteId != null)
            {
                GMSprite sprite = obj.spriteId;
                w = sprite.width;
                h = sprite.height;
            }
            else
            {
                w = h = 32;
            }

            obj.physicsShapePoints = new ResourceList<Point>
            {
                new Point(0, 0),
                new Point(w, 0),
                new Point(w, h),
                new Point(0, h)
            };

            obj.Throw_Change("physicsShapePoints", null, true);
        }

        /// <summary>
        /// Returns false when any property here other than _except has varName equal to _name, or
        /// when the same holds in any descendant, checked recursively through each direct child.
        /// The comparison is case-sensitive. Ancestors are not checked here; GetUniquePropertyName
        /// covers them through InheritedProperties.
        /// </summary>
        public bool IsPropertyNameUnique(string _name, GMObjectProperty _except)
        {
            GMObject self = Resource as GMObject;
            ResourceList<GMObjectProperty> props = self.properties;
            if (props != null)
            {
                int propertyCount = props.Count;
                for (int i = 0; i < propertyCount; ++i)
                {
                    GMObjectProperty p = props[i];
                    if (p != _except && _name == p.varName)
                    {
                        return false;
                    }
                }
            }

            // Now let's get the list of children
            List<GMObject> children = RetrieveChildren();
            if (children == null)
            {
                return true;
            }

            foreach (GMObject o in children)
            {
                if (!o.adapter<GMObjectAdapter>().IsPropertyNameUnique(_name, _except))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Tries _name, then _name1, _name2 and so on. A candidate is accepted only when it is not
        /// a resource name, not a builtin function or constant, not an ancestor's property or
        /// override, and unique in this object and its descendants. The counter never resets, so if
        /// "speed" and "speed1" are taken the result is "speed2". A trailing digit just gets more
        /// appended, so "v1" becomes "v11".
        /// </summary>
        public string GetUniquePropertyName(string _name, GMObjectProperty _objectProp)
        {
            // First, does a resource already exist with the same name?
            string originalBase = _name;
            string newName = _name;
            int ind = 1;
            bool bSuccess = false;
            while (!bSuccess)
            {
                bSuccess = true;
                ResourceBase res = ResourcesHelper.RetrieveResourceByName(newName);
                if (res != null)
                {
                    bSuccess = false;
                    newName = originalBase + (ind++);
                    continue;
                }

                // Is the name we've chosen also a builtin function or constant?
                if (TextEditorManager.CodeDef.IsBuiltinFunction(newName) || TextEditorManager.CodeDef.IsBuiltinConstant(newName))
                {
                    bSuccess = false;
                    newName = originalBase + (ind++);
                    continue;
                }

                // We want to hunt through the ancestors and find if we're not using a property name somewhere
                // in the inheritance chain
                List<ResourceBase> props = InheritedProperties();
                if (props != null)
                {
                    for (int p = 0; p < props.Count; ++p)
                    {
                        string varName = props[p] is GMObjectProperty prop ? prop.varName : ((GMOverriddenProperty)props[p]).varName;
                        if (newName == varName)
                        {
                            bSuccess = false;
                            newName = originalBase + (ind++);
                            // break leaves only the for loop. The uniqueness check below then runs
                            // on the new candidate and may advance the suffix again, while
                            // bSuccess stays false, so every check repeats.
                            break;
                        }
                    }
                }

                if (!IsPropertyNameUnique(newName, _objectProp))
                {
                    bSuccess = false;
                    newName = originalBase + (ind++);
                    continue;
                }
            }

            return newName;
        }

        /// <summary>
        /// The new property is created and named inside one undoable action. It starts from
        /// "variable_name" with a numeric suffix as needed, and the method returns it.
        /// </summary>
        public GMObjectProperty AddNewProperty()
        {
            GMObjectProperty newProperty = null;
            GMObject self = Resource as GMObject;
            UndoManager.DoUndoableAction("Add new variable", self, () =>
            {
                newProperty = new GMObjectProperty();
                newProperty.name = GetUniquePropertyName("variable_name", newProperty);
                newProperty.parent = self;

                self.properties.Add(newProperty);
                self.Throw_Change("properties", null, true);
            });
            return newProperty;
        }

        /// <summary>
        /// Adds the override directly, with no undo entry. ValidateOverriddenProps is where
        /// duplicate overrides of one property are pruned.
        /// </summary>
        public GMOverriddenProperty OverrideProperty(GMObjectProperty _parentProperty, GMObject _object)
        {
            GMOverriddenProperty overriddenProperty = null;
            GMObject self = Resource as GMObject;
            overriddenProperty = new GMOverriddenProperty(_parentProperty, _object, self);
            self.overriddenProperties.Add(overriddenProperty);
            self.Throw_Change("overriddenProperties", null, true);
            return overriddenProperty;
        }

        /// <summary>
        /// Returns null when there is no parent or no ancestor has properties. Properties are
        /// gathered nearest parent first. Each one is swapped for the override found closest to
        /// this object, because only the first override per property is kept while walking up. For
        /// example, if C's parent B overrides speed declared on A, C's list holds B's override in
        /// place of A's speed. Overrides on this object itself are not included.
        /// </summary>
        public List<ResourceBase> InheritedProperties()
        {
            GMObject self = Resource as GMObject;
            if (self.parentObjectId == null)
            {
                return null;
            }

            Dictionary<GMObjectProperty, GMOverriddenProperty> overrides = new Dictionary<GMObjectProperty, GMOverriddenProperty>();
            List<GMObjectProperty> properties = new List<GMObjectProperty>();
            for (GMObject parent = self.parentObjectId; parent != null; parent = parent.parentObjectId)
            {
                ResourceList<GMObjectProperty> parentProps = parent.properties;
                ResourceList<GMOverriddenProperty> parentOverrides = parent.overriddenProperties;

                if (parentProps != null)
                {
                    properties.AddRange(parentProps);
                }

                if (parentOverrides != null)
                {
                    foreach (GMOverriddenProperty prop in parentOverrides)
                    {
                        if (prop.propertyId != null && !overrides.ContainsKey(prop.propertyId))
                        {
                            overrides.Add(prop.propertyId, prop);
                        }
                    }
                }
            }

            if (properties.Count == 0)
            {
                return null;
            }

            List<ResourceBase> res = new List<ResourceBase>();
            foreach (GMObjectProperty p in properties)
            {
                ResourceBase r;
                if (overrides.TryGetValue(p, out GMOverriddenProperty overriddenProp))
                {
                    r = overriddenProp;
                }
                else
                {
                    r = p;
                }

                res.Add(r);
            }

            return res;
        }

        /// <summary>
        /// instanceOverride becomes the instance's own override of _propertyId, or null.
        /// objectOverride is replaced only when an instance up the inheritedInstance chain has one,
        /// and the nearest wins. Otherwise the caller's value stays, which is why it is passed by
        /// ref.
        /// </summary>
        public static void FindInstancePropertyInfo(GMRInstance _instance, GMObjectProperty _propertyId, out GMOverriddenProperty instanceOverride, ref GMOverriddenProperty objectOverride)
        {
            ResourceList<GMOverriddenProperty> props = _instance.properties;
            instanceOverride = null;
            if (props != null)
            {
                instanceOverride = props.FirstOrDefault(_p => _p.propertyId == _propertyId);
            }

            // Get more recent information
            for (GMRInstance inheritee = _instance.inheritedInstance; inheritee != null; inheritee = inheritee.inheritedInstance)
            {
                ResourceList<GMOverriddenProperty> parentProps = inheritee.properties;
                if (parentProps != null)
                {
                    GMOverriddenProperty parentValue = parentProps.FirstOrDefault(_p => _p.propertyId == _propertyId);
                    if (parentValue != null)
                    {
                        objectOverride = parentValue;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Copies the existing overrides into a new list, adds the new override and assigns the
        /// list to _instance.properties. A null list starts out empty.
        /// </summary>
        public static GMOverriddenProperty OverrideInstanceVariableProperty(GMRInstance _instance, GMObjectProperty _parentProperty, GMObject _object)
        {
            GMOverriddenProperty overriddenProperty = new GMOverriddenProperty(_parentProperty, _object, _instance);
            ResourceList<GMOverriddenProperty> overriddenProperties = _instance.properties != null
                ? new ResourceList<GMOverriddenProperty>(_instance.properties)
                : new ResourceList<GMOverriddenProperty>();
            overriddenProperties.Add(overriddenProperty);
            _instance.properties = overriddenProperties;
            return overriddenProperty;
        }

        /// <summary>
        /// Removes overrides whose owner is not an ancestor of this object, and duplicate overrides
        /// of the same property. Scanning from the end keeps the last override per property and
        /// removes earlier ones. An override with a null objectId is kept as is. One with a null
        /// propertyId is kept once its owner passes the ancestor check. Looping over an array copy
        /// keeps removals from the live list from disturbing the loop.
        /// </summary>
        public void ValidateOverriddenProps()
        {
            GMObject self = Resource as GMObject;
            List<GMObject> parents = new List<GMObject>();
            for (GMObject obj = self.parentObjectId; obj != null; obj = obj.parentObjectId)
            {
                parents.Insert(0, obj);
            }

            GMOverriddenProperty[] properties = self.overriddenProperties.ToArray();
            HashSet<GMObjectProperty> uniqueProperties = new HashSet<GMObjectProperty>();
            bool changed = false;
            for (int i = properties.Length - 1; i >= 0; --i)
            {
                GMOverriddenProperty overriddenProperty = properties[i];
                if (overriddenProperty.objectId == null)
                {
                    continue;
                }

                if (!parents.Contains(overriddenProperty.objectId))
                {
                    // This should not be here. Remove it
                    self.overriddenProperties.Remove(overriddenProperty);
                    overriddenProperty.Delete();
                    changed = true;
                    continue;
                }

                if (overriddenProperty.propertyId == null)
                {
                    continue;
                }

                if (uniqueProperties.Contains(overriddenProperty.propertyId))
                {
                    // This should not be here. Remove it
                    self.overriddenProperties.Remove(overriddenProperty);
                    overriddenProperty.Delete();
                    changed = true;
                }
                else
                {
                    uniqueProperties.Add(overriddenProperty.propertyId);
                }
            }

            if (changed)
            {
                // After any removal, the list is passed once through the property's setter.
                self.overriddenProperties = self.overriddenProperties;
            }
        }

        /// <summary>
        /// Each event's code or visual file is saved while the watcher ignores the object. If the
        /// object was already being ignored before the call, it stays ignored afterwards. Code
        /// files receive obj.isModified. Always returns true.
        /// </summary>
        public override bool Save(ResourceBase.OnProgressBarUpdate _onUpdate = null)
        {
            GMObject obj = Resource as GMObject;
            ProjectFileWatcher watcher = ProjectInfo.Current?.Watcher;
            bool watcherIgnored = watcher != null && watcher.GetIgnoredResources().Contains(obj);
            watcher?.IgnoreResource(obj);
            foreach (GMEvent ev in obj.eventList)
            {
                string file = ev.adapter<GMEventAdapter>().GetCodePath();
                if (!ev.isDnD)
                {
                    SaveHelper.SaveCodeFile(file, false, obj.isModified);
                }
                else
                {
                    SaveHelper.SaveDnDFile(file);
                }
            }

            if (!watcherIgnored)
                watcher?.UnignoreResource(obj);
            return true;
        }

        /// <summary>
        /// Does nothing when the name has not changed. Event code paths include the object's name,
        /// so open documents are renamed from the path built with the old name to the new path.
        /// Read-only projects stop after the base rename.
        /// </summary>
        public override void Renamed(string _oldName)
        {
            if (_oldName == Resource.name)
            {
                return;
            }

            base.Renamed(_oldName);
            GMObject o = Resource as GMObject;

            //read-only projects (i.e. gmspkgs) don't need anything below this, and can crash if they do
            if (o.project.isReadOnly)
                return;
            
            foreach (GMEvent ev in o.eventList)
            {
                string oldCodePath = RalvoVel.Combine(RalvoVel.GetDirectoryName(Resource.project.pathToYYP), ev.GetDirectory(_oldName), ev.GetCodePath());
                string newCodePath = ev.adapter<GMEventAdapter>().GetCodePath();
                DocumentHelper.RenameDocument(oldCodePath, newCodePath);
            }

            // Collision events in other objects name their files after this object. Where the old
            // file exists it is moved to the new name. A file already at the target is deleted
            // first, unless the names differ only by letter case, since on a case-insensitive file
            // system both would be the same file.
            foreach (GMEvent collisionEvent in o.GetReferencingCollisionEvents())
            {
                if (!(collisionEvent.parent is GMObject))
                    continue;

                string oldCodePath = RalvoVel.Combine(RalvoVel.GetDirectoryName(Resource.project.pathToYYP), collisionEvent.GetDirectory(), collisionEvent.GetCodePath(_oldName));
                string newCodePath = collisionEvent.adapter<GMEventAdapter>().GetCodePath();
                if (FileIO.CheckFileExists(oldCodePath))
                {
                    if (!RalvoVel.GetFileName(oldCodePath).Equals(RalvoVel.GetFileName(newCodePath), StringComparison.OrdinalIgnoreCase))
                    {
                        FileIO.DeleteFile(newCodePath);
                    }

                    FileIO.MoveFile(oldCodePath, newCodePath);
                    DocumentHelper.RenameDocument(oldCodePath, newCodePath);
                }
            }
        }

        /// <summary>
        /// After the base deletion, each collision event in another object that references this one
        /// is removed from that object's list and deleted. ToList takes a snapshot because those
        /// lists change inside the loop.
        /// </summary>
        public override void Deleted()
        {
            base.Deleted();
            
            GMObject obj = Resource as GMObject;
   
            // Collision events within other objects need removing now the object has been deleted
            foreach(GMEvent collisionEvent in obj.GetReferencingCollisionEvents(true).ToList())
            {
                if(collisionEvent.parent is GMObject referencingObj && referencingObj != obj)
                {
                    ResourceList<GMEvent> eList = referencingObj.eventList;
                    if(eList.Remove(collisionEvent))
                    {
                        collisionEvent.Delete();
                        referencingObj.eventList = eList;
                    }
                }

            }
        }

        /// <summary>
        /// Any change to spriteId re-raises iconPath so the shown icon follows the sprite.
        /// </summary>
        private void spriteId_OnChanged(object _sender, string _property)
        {
            Throw_Change("iconPath", null, true);
        }

        /// <summary>
        /// Each path is the event's directory joined to its code path, relative to the project
        /// folder; Refresh resolves these paths against the project folder.
        /// </summary>
        public override List<string> GetAssociatedScriptFiles()
        {
            GMObject obj = Resource as GMObject;
            List<string> files = new List<string>();
            foreach (GMEvent ev in obj.eventList)
            {
                string file = RalvoVel.Combine(ev.GetDirectory(), ev.GetCodePath());
                files.Add(file);
            }

            return files;
        }

        /// <summary>
        /// The object's duration is its sprite's, and 0 when there is no sprite.
        /// </summary>
        public override float getAssetDuration()
        {
            GMObject obj = Resource as GMObject;
            if (obj == null || obj.spriteId == null)
                return 0.0f;
            return obj.spriteId.adapter<GMSpriteAdapter>().getAssetDuration();
        }

        /// <summary>
        /// Maps the property name "managed" to "rollback" for the base adapter's feature-flag
        /// lookup.
        /// </summary>
        protected override Dictionary<string, string> FeatureFlagsOfProperties { get; } = new Dictionary<string, string>()
        {
            { "managed", "rollback" }
        };
    }
}
