/*
 * Shows a game object's variables in a table, or, in instance mode, the variable values of one
 * room instance of that object. The Setup methods pick the mode and call PostSetup, which builds
 * the header cells and runs Update to fill the rows. PostSetup then watches the object, the
 * instance and every parent object for changes. ObjectChanged sends property-list and parent
 * changes back into Update, which matches existing rows to the current property lists, creates or
 * destroys rows, and sorts them by their place in the parent chain. In object mode, rows dragged
 * by the user write the new order back to the object as an undoable action. Destroy removes the
 * watchers and the keyboard shortcut.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using SolbeTec.DnD.Arguments;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.User;

namespace SolbeTec.GUI.Gadgets
{
    /// <summary>
    /// One window serves either editor, chosen by which Setup method is called. The same Update and
    /// ObjectChanged code path handles both modes, branching on m_objectEditor.
    /// </summary>
    public class ObjectVariablesWindow : Window
    {
        /// <summary>
        /// True only after SetupObjectEditor. It selects the header set, the row templates, and
        /// which override list is read and written: the object's overriddenProperties in object
        /// mode, or the instance's properties in instance mode.
        /// </summary>
        bool m_objectEditor;
        IWindowInterface m_interface;
        TableGadget m_table;
        /// <summary>
        /// Static, so it is shared by every open window. While it is set, ObjectChanged drops
        /// events from the edited object (when there is no instance) or from the instance, whatever
        /// the property name.
        /// </summary>
        internal static bool IgnoreNextEventFromThisObject;
        /// <summary>
        /// Static guard raised only while Update writes the trimmed override list back. Any change
        /// events that this write raises in any window are then ignored instead of re-entering
        /// Update.
        /// </summary>
        static bool ms_ignoreEvent;
        /// <summary>
        /// Raised for the whole of Update, so the row moves Update makes itself are not mistaken
        /// for user drags in ListBoxReordered.
        /// </summary>
        bool m_ignoreMovedEvent;
        /// <summary>
        /// Parent objects currently watched for changes. Null before the first refresh and after a
        /// removal-only refresh.
        /// </summary>
        IList<GMObject> m_currentCallbacks;
        /// <summary>
        /// In instance mode this is the instance's object resource, and it is replaced when the
        /// instance's objectId changes.
        /// </summary>
        GMObject m_object;
        GMRInstance m_instance;
        Shortcut[] m_shortcuts;

        // Create the callback
        void Callback_LayoutCreated()
        {
            // Headings, header style, drag handler and the add button are only set up when the
            // layout contains this table.
            m_table = FindGadget<TableGadget>("table_properties", true);

            if (m_table != null)
            {
                m_table.ListBox.HighlightSelected = false;

                if (m_objectEditor)
                    ObjectEditor_CreateLayout();
                else
                    InstanceEditor_CreateLayout();
            }
        }

        void ObjectEditor_CreateLayout()
        {
            // Set Help Tag
            HelpTag = "object_editor#object_variables";

            // Localisation keys for the four columns. Each tooltip key is the column key with
            // "_Tooltip" appended.
            string[] propertyColumns = { "ObjectEditor_PropName", "ObjectEditor_PropDefault", "ObjectEditor_PropType", "ObjectEditor_PropParams" };
            GUIBase[] headings = new GUIBase[propertyColumns.Length];
            for (int i = 0; i < propertyColumns.Length; i++)
            {
                GUIBase cell = new GUIBase();
                Label name = new Label();
                name.StyleName = "object_properties_header_label";
                name.LocalisationCaption = propertyColumns[i];

                Image helpIcon = null;
                // A help icon is only created when a tooltip string exists for the column.
                if (Language.HasString(propertyColumns[i] + "_Tooltip"))
                {
                    helpIcon = new Image();
                    helpIcon.StyleName = "help_icon";
                    helpIcon.StyleName = "object_properties_header_icon";
                    helpIcon.ToolTipLocalisationCaption = propertyColumns[i] + "_Tooltip";
                    // On each layout pass the icon is disabled when the cell is narrower than 1.5
                    // times the label and icon widths together. For example, a label of 60 and an
                    // icon of 16 hide the icon below a width of 114.
                    cell.OnLayoutUpdate.DoEveryTime(
                        (upd, rect, clip) =>
                        {
                            helpIcon.RequestDisabled = (rect.w < (name.RelativeContentRect.w + helpIcon.RelativeContentRect.w) * 1.5f);
                        });
                }

                cell.AddChildGadget(name, -1);
                if (helpIcon != null)
                    cell.AddChildGadget(helpIcon, -1);;

                headings[i] = cell;
            }

            m_table.SetHeadings(headings);

            // Setup this headingity stuff here
            m_table.SetHeaderStyle("object_properties_table_header");

            // Only the object editor writes row drags back to the object; the instance layout
            // registers no move handler.
            m_table.ListBox.OnGadgetMoved.DoEveryTime(ListBoxReordered);
            // The splitter found for (0, 3) stops handling mouse events.
            GridSplitter splitter = m_table.Header.FindSplitter(0, 3);
            if (splitter != null)
                splitter.HandleMouseEvents = false;

            // The add button and the "Add Variable" shortcut both end in AddVariable.
            Button add = FindGadget<Button>("btn_add_property", true);
            if (add != null)
                add.OnButtonClick.DoEveryTime(AddVariable);
        }

        void AddVariable()
        {
            // The adapter creates the new property on m_object. FocusVariableEntry then looks for
            // a row holding it and focuses that row's name box without panning. If no such row
            // exists yet, nothing is focused.
            GMObjectProperty prop = m_object.adapter<GMObjectAdapter>().AddNewProperty();
            FocusVariableEntry(prop, false);
        }

        void InstanceEditor_CreateLayout()
        {
            // Set Help Tag
            HelpTag = "room_editor#room_instance_variables";

            string[] propertyColumns = { "ObjectEditor_PropName", "ObjectEditor_PropType", "InstanceEditor_PropValue", "ObjectEditor_PropParams" };
            GUIBase[] headings = new GUIBase[propertyColumns.Length];
            for (int i = 0; i < propertyColumns.Length; i++)
            {
                GUIBase cell = new GUIBase();
                Label name = new Label();
                name.StyleName = "object_properties_header_label";
                name.LocalisationCaption = propertyColumns[i];

                Image helpIcon = null;
                // Instance headers give every column except the last a help icon, without checking
                // that the tooltip string exists, and register no width-based hiding.
                if (i < propertyColumns.Length - 1)
                {
                    helpIcon = new Image();
                    helpIcon.StyleName = "object_properties_header_icon";
                    helpIcon.ToolTipLocalisationCaption = propertyColumns[i] + "_Tooltip";
                }

                cell.AddChildGadget(name, -1);
                if (helpIcon != null)
                    cell.AddChildGadget(helpIcon, -1); ;

                headings[i] = cell;
            }

            m_table.SetHeadings(headings);

            // Setup this headingity stuff here
            m_table.SetHeaderStyle("instance_properties_table_header");

            GridSplitter splitter = m_table.Header.FindSplitter(0, 3);
            if (splitter != null)
                splitter.HandleMouseEvents = false;
        }

        /// <summary>
        /// m_objectEditor must be set before PostSetup, because layout creation and Update branch
        /// on it.
        /// </summary>
        public void SetupObjectEditor(IWindowInterface _interface, GMObject _obj)
        {
            m_objectEditor = true;
            m_interface = _interface;
            m_object = _obj;
            PostSetup();
        }
        /// <summary>
        /// m_objectEditor keeps its default of false here, so everything after this runs in
        /// instance mode, with m_object taken from the instance.
        /// </summary>
        public void SetupInstanceEditor(IWindowInterface _interface, GMRInstance _inst)
        {
            m_interface = _interface;
            m_object = _inst.ObjectResource;
            m_instance = _inst;
            PostSetup();
        }

        /// <summary>
        /// Finds the row whose own or inherited property equals _id, scrolls to it and selects all
        /// text in its "expr_name" box before focusing it. Panning to this window only happens when
        /// _dopan is true. Nothing happens when no row matches.
        /// </summary>
        public void FocusVariableEntry(ResourceBase _id, bool _dopan = true)
        {
            var found = m_table.GetRows().ToList().Find(_row =>
                {
                    GMObjectProperty rowProp = GetTableProperty(_row);
                    if (rowProp != null && rowProp == _id)
                        return true;
                    return false;
                });

            if (found != null)
            {
                m_table.ListBox.ScrollToItem(found);
                DnDExpressionInput input = found.FindGadget<DnDExpressionInput>("expr_name", true);
                if (input != null)
                {
                    input.TextBox.SelectAll();
                    m_interface.SetFocus(input.TextBox, true, false, false);
                    if (_dopan)
                        m_interface.PanToGadget(this);
                }
            }

        }

        /// <summary>
        /// The indices are not used. The new order is read back from the table instead: the
        /// properties of the VariableTableRow rows, in display order, become m_object.properties
        /// inside an undoable "Moved variable" action. Inherited rows are skipped by OfType.
        /// </summary>
        void ListBoxReordered(int _oldindex, int _newindex)
        {
            if (m_ignoreMovedEvent)
                return;

            if (m_object != null)
            {
                UndoManager.DoUndoableAction(
                    "Moved variable", m_object,
                    () => m_object.properties = m_table.GetRows().OfType<VariableTableRow>().Select(r => r.Property).ToResourceList(),
                    null);
            }
        }

        /// <summary>
        /// The layout must be built first so that m_table exists. Null overrides are then dropped
        /// and overrides validated before Update builds the rows. The parent chain is watched
        /// before the object and instance themselves.
        /// </summary>
        void PostSetup()
        {
            Callback_LayoutCreated();
            RemoveOldOverridingProperties();
            m_object?.adapter<GMObjectAdapter>().ValidateOverriddenProps();
            Update();
            RefreshParentCallbacks(false);
            m_shortcuts = AddShortcuts();

            if (m_object != null)
                m_object.StartWatchingForChange(ObjectChanged);
            if (m_instance != null)
                m_instance.StartWatchingForChange(ObjectChanged);
        }

        /// <summary>
        /// Stops watching every parent in m_currentCallbacks. With _removeOnly (used by Destroy) it
        /// leaves the list null and returns. Otherwise it walks parentObjectId from m_object's
        /// parent up to the root, watching each object: for A with parent B whose parent is C, B
        /// and C are watched and recorded.
        /// </summary>
        void RefreshParentCallbacks(bool _removeOnly)
        {
            if (m_currentCallbacks != null && m_currentCallbacks.Any())
            {
                foreach (GMObject obj in m_currentCallbacks)
                    obj.StopWatchingForChange(ObjectChanged);

                // Must be set to null as we could be trying to remove ALL callbacks
                m_currentCallbacks = _removeOnly ? null : new List<GMObject>();
            }

            if (_removeOnly)
                return;

            GMObject iter = m_object.parentObjectId;
            while (iter != null)
            {
                if (m_currentCallbacks == null)
                    m_currentCallbacks = new List<GMObject>();

                iter.StartWatchingForChange(ObjectChanged);
                m_currentCallbacks.Add(iter);

                iter = iter.parentObjectId;
            }
        }

        /// <summary>
        /// Shared change handler for the object, the instance and every watched parent, so events
        /// from any of them can rebuild the table.
        /// </summary>
        void ObjectChanged(object _sender, string _propertyname)
        {
            if (ms_ignoreEvent)
                return;

            // Ignore events from ourselves in some circumstances (see DnDOverridePropertyValue)
            if (((m_instance == null) && (_sender == m_object)) ||
                (_sender == m_instance))
            {
                if (IgnoreNextEventFromThisObject)
                    return;
            }
            // A change to any of the three property lists only needs the rows rebuilt.
            if (_propertyname == "properties" || _propertyname == "inheritedProperties" || _propertyname == "overriddenProperties")
            {
                Update();
            }
            else if (_propertyname == "parentObjectId")
            {
                // A new parent changes the inherited set, so the watched chain is rebuilt before
                // Update.
                RefreshParentCallbacks(false);
                Update();
            }
            else if (_propertyname == "objectId" && _sender == m_instance)
            {
                // The instance now uses another object. Watching moves to the new object and its
                // parents, and the table is cleared because every existing row belongs to the old
                // object.
                m_object?.StopWatchingForChange(ObjectChanged);
                m_object = m_instance.objectId;
                m_object?.StartWatchingForChange(ObjectChanged);
                RefreshParentCallbacks(false);
                m_table.ClearContents();
                Update();
            }
        }

        /// <summary>
        /// Removes null entries from the override list: the object's overriddenProperties in object
        /// mode, or the instance's properties in instance mode. It iterates a copy because Remove
        /// changes the list.
        /// </summary>
        void RemoveOldOverridingProperties()
        {
            ResourceList<GMOverriddenProperty> props = m_objectEditor ? m_object.overriddenProperties : m_instance.properties;
            if (props == null || props.Count == 0)
                return;

            int originalCount = props.Count;
            foreach (GMOverriddenProperty prop in props.ToList())
            {
                if (prop == null)
                    props.Remove(prop);
            }

            // The list is only assigned back when entries were removed, so its setter does not run
            // without a change.
            if (originalCount != props.Count)
            {
                if (m_objectEditor)
                    m_object.overriddenProperties = props;
                else
                    m_instance.properties = props;
            }
        }

        /// <summary>
        /// Rebuilds the table without discarding rows that can be reused. It first places rows for
        /// the object's own properties, then destroys rows whose property is gone, then places rows
        /// for inherited entries, then destroys stale inherited rows and removes their overrides.
        /// Finally it sorts and positions the rows.
        /// </summary>
        void Update()
        {
            m_ignoreMovedEvent = true;
            ResourceList<GMObjectProperty> propList = m_object.properties;
            // The inherited list mixes GMObjectProperty entries, which are a parent's own
            // properties, and GMOverriddenProperty entries, which are overrides made along the
            // chain.
            List<ResourceBase> inheritedProps = m_object.adapter<GMObjectAdapter>().InheritedProperties();

            var props = new List<TableRow>();
            // Snapshots of the rows already in the table, taken before anything changes, so that
            // rows can be matched and reused.
            var inheritedTableRows = m_table.GetRows().OfType<InheritedVariableTableRow>().ToList();
            var tableRows = m_table.GetRows().OfType<VariableTableRow>().ToList();
            if (propList != null)
            {
                foreach (GMObjectProperty prop in propList)
                {
                    // In instance mode the object's own properties appear as inherited rows, so a
                    // missing own row is also searched for there.
                    int oldIndex = tableRows.FindIndex(_r => _r.Property == prop);
                    if (oldIndex == -1 && !m_objectEditor)
                        oldIndex = inheritedTableRows.FindIndex(_r => _r.InheritedProperty == prop);

                    if (oldIndex != -1)
                    {
                        TableRow newProp = tableRows.FirstOrDefault(_r => _r.Property == prop);
                        if (newProp == null)
                        {
                            newProp = inheritedTableRows.FirstOrDefault(_r => _r.InheritedProperty == prop);
                            // A reused inherited row in instance mode gets its current instance
                            // override and its parent override refreshed from
                            // FindInstancePropertyInfo.
                            if (!m_objectEditor)
                            {
                                var _row = newProp as InheritedVariableTableRow;
                                GMOverriddenProperty parentOverride = null;
                                GMObjectAdapter.FindInstancePropertyInfo(m_instance, prop, out GMOverriddenProperty overriddenOriginal, ref parentOverride);
                                _row.ParentOverride = parentOverride;
                                _row.Property = overriddenOriginal;
                            }
                        }

                        // A reused row goes back to its old index when that index is within the
                        // list built so far, and is appended otherwise.
                        if (oldIndex > props.Count)
                            props.Add(newProp);
                        else
                            props.Insert(oldIndex, newProp);
                    }
                    else
                    {
                        // Property with no existing row. Object mode makes an editable property
                        // row; instance mode makes an inherited-style row carrying the instance's
                        // override and the parent override for that property.
                        if (m_objectEditor)
                        {
                            VariableTableRow _row = VariableTableRow.CreateNew("ObjectEditor_PropertyTableRow", m_interface, m_object, prop);
                            props.Add(_row);
                        }
                        else
                        {
                            GMOverriddenProperty parentOverride = null;
                            GMObjectAdapter.FindInstancePropertyInfo(m_instance, prop, out GMOverriddenProperty overriddenOriginal, ref parentOverride);
                            InheritedVariableTableRow _row = InheritedVariableTableRow.CreateNew("RoomEditor_PropertyTableRow", m_interface, null, m_instance, overriddenOriginal, prop, parentOverride);
                            props.Add(_row);
                        }
                    }
                }
            }

            // Remove the old rows for property
            var propertyTableRows = tableRows.Select(_r => _r.Property);
            if (propList != null)
                propertyTableRows = propertyTableRows.Where(_p => !propList.Contains(_p));

            // Destroys own-property rows whose property is no longer in propList. When propList is
            // null, every own-property row is destroyed.
            foreach (GMObjectProperty prop in propertyTableRows.ToList())
            {
                VariableTableRow PropertyTableRow = tableRows.FirstOrDefault(_row => _row.Property == prop);
                if (PropertyTableRow != null)
                    PropertyTableRow.Destroy();
            }

            if (inheritedProps != null)
            {
                ResourceList<GMOverriddenProperty> overriddenProperties = m_object.overriddenProperties;

                // Go into the inherited properties
                foreach (ResourceBase inheritRes in inheritedProps)
                {
                    GMOverriddenProperty overriddenOriginal = null;
                    // Find the original from the overrided properties holder
                    GMObjectProperty original = inheritRes as GMObjectProperty;
                    // An override entry is resolved to the original property by searching its
                    // owner object's own properties for the overridden propertyId.
                    if (original == null)
                    {
                        overriddenOriginal = (GMOverriddenProperty)inheritRes;

                        GMObject ownerObj = overriddenOriginal.objectId;
                        original = ownerObj.properties.FirstOrDefault(_p => _p == overriddenOriginal.propertyId);
                        YYDebug.Assert(original != null, "This shouldn't be null!!");
                    }

                    // Look in the specific objects overrides to see if there's one that matches this original
                    GMObjectProperty importantProp = original;
                    GMOverriddenProperty overriding = null;
                    // This object's own override of the original, if it has one.
                    if (overriddenProperties != null)
                        overriding = overriddenProperties.FirstOrDefault(_p => _p.propertyId == importantProp);

                    // If there's no overriding property on the current object then set it to the previous override in the parent chain
                    if (overriding == null && !m_objectEditor)
                        overriding = inheritRes as GMOverriddenProperty;

                    // Find if there's an old entry in the table
                    var oldInheritedProp = inheritedTableRows.FirstOrDefault(_r => _r.InheritedProperty == original);
                    // Existing inherited rows are matched by their original property, so edits to
                    // values keep the same row gadget.
                    if (oldInheritedProp != null)
                    {
                        oldInheritedProp.InheritedProperty = original;
                        // Object mode shows the chain's override as ParentOverride and this
                        // object's override as the editable value. Instance mode asks
                        // FindInstancePropertyInfo for the instance's own override, which may also
                        // replace the parent override.
                        if (m_objectEditor)
                        {
                            oldInheritedProp.ParentOverride = overriddenOriginal;
                            oldInheritedProp.Property = overriding;
                        }
                        else
                        {
                            GMObjectAdapter.FindInstancePropertyInfo(m_instance, importantProp, out GMOverriddenProperty current, ref overriding);
                            oldInheritedProp.ParentOverride = overriding;
                            oldInheritedProp.Property = current;
                        }

                        // The row's value gadget is refreshed because the override it shows may
                        // have changed.
                        oldInheritedProp.UpdateInputGadget();
                        props.Add(oldInheritedProp);
                    }
                    else
                    {
                        if (m_objectEditor)
                        {
                            InheritedVariableTableRow _row = InheritedVariableTableRow.CreateNew("ObjectEditor_PropertyTableRow_Inherited", m_interface, m_object, null, overriding, original, overriddenOriginal);
                            props.Add(_row);
                        }
                        else
                        {
                            GMObjectAdapter.FindInstancePropertyInfo(m_instance, importantProp, out GMOverriddenProperty current, ref overriding);
                            InheritedVariableTableRow _row = InheritedVariableTableRow.CreateNew("RoomEditor_PropertyTableRow", m_interface, null, m_instance, current, original, overriding);
                            props.Add(_row);
                        }
                    }
                }
            }

            // Remove the old rows for property
            var oldInheritedValues = inheritedTableRows.Select(_r => _r.InheritedProperty);
            // An inherited row is stale unless its property is still inherited directly, is the
            // target of an inherited override, or (in instance mode) is one of the object's own
            // properties.
            if (inheritedProps != null)
            {
                // remove all entries being used for this refresh
                IEnumerable<GMObjectProperty> directProps = inheritedProps.OfType<GMObjectProperty>();
                oldInheritedValues = oldInheritedValues.Where(_p => !directProps.Contains(_p));
                // remove any direct overrides we now have access to
                IEnumerable<GMOverriddenProperty> overr = inheritedProps.OfType<GMOverriddenProperty>();
                oldInheritedValues = oldInheritedValues.Where(_p => overr.All(_o => _o.propertyId != _p));
            }

            if (propList != null && !m_objectEditor)
                oldInheritedValues = oldInheritedValues.Where(_p => propList.All(_p1 => _p1 != _p));

            // Removals go to a copy, so the live list is replaced in one assignment rather than
            // changed entry by entry.
            ResourceList<GMOverriddenProperty> realOverriddenProperties = m_objectEditor ? m_object.overriddenProperties : m_instance.properties;
            ResourceList<GMOverriddenProperty> newOverriddenProps = realOverriddenProperties == null ? null : new ResourceList<GMOverriddenProperty>(realOverriddenProperties);

            bool changedOverridden = false;
            // Each stale row is destroyed, and any override on this object or instance that points
            // at its property is removed from the copy.
            foreach (GMObjectProperty prop in oldInheritedValues.ToList())
            {
                InheritedVariableTableRow PropertyTableRow = inheritedTableRows.FirstOrDefault(_row => _row.InheritedProperty == prop);
                if (PropertyTableRow != null)
                    PropertyTableRow.Destroy();

                if (newOverriddenProps != null)
                {
                    GMOverriddenProperty overriding = realOverriddenProperties.FirstOrDefault(_p => _p.propertyId == prop);
                    if (overriding != null)
                    {
                        changedOverridden = true;
                        newOverriddenProps.Remove(overriding);
                    }
                }
            }

            // The trimmed list is written once, under ms_ignoreEvent, so the change it raises does
            // not start another Update.
            if (changedOverridden)
            {
                ms_ignoreEvent = true;
                if (m_objectEditor)
                    m_object.overriddenProperties = newOverriddenProps;
                else
                    m_instance.properties = newOverriddenProps;
                ms_ignoreEvent = false;
            }

            // Sort the "props" list into the same order (based on GMObject)
            props.Sort(SortTableRows);
            // After sorting, row i must sit at list index i. Rows not yet in the list are added
            // there, and rows elsewhere are moved. m_ignoreMovedEvent keeps these moves from being
            // written back.
            for (int i = 0; i < props.Count; i++)
            {
                int index = m_table.ListBox.GetListItemIndex(props[i]);
                if (index != i)
                {
                    if (index == -1)
                        m_table.AddRow(props[i], i, false);
                    else
                        m_table.ListBox.MoveListItem(props[i], i);
                }
            }

            // Update the colours of the table rows
            m_table.ListBox.UpdateRowColouring();

            // Row changes above need a redraw, and the moved-event guard is lowered only after all
            // moves are done.
            RequireRender = true;
            m_ignoreMovedEvent = false;
        }

        // returns a negative value if "a" < "b", else a positive value
        int SortTableRows(TableRow a, TableRow b)
        {
            // Walks from m_object up the parent chain to the first object whose property list
            // holds either property, and returns idxA minus idxB from that list. A property
            // missing from that list counts as -1. So an own property at index 0 compared with an
            // inherited one gives 0 - (-1) = 1, placing inherited rows first. If neither property
            // is found anywhere in the chain, 0 is returned.
            GMObjectProperty pa = GetTableProperty(a);
            GMObjectProperty pb = GetTableProperty(b);

            // try to find our properties higher up in the hierarchy
            GMObject currentObj = m_object;
            ResourceList<GMObjectProperty> curProplist = currentObj.properties;
            int idxA = curProplist == null ? -1 : curProplist.IndexOf(pa);
            int idxB = curProplist == null ? -1 : curProplist.IndexOf(pb);

            while (idxA == -1 && idxB == -1)
            {
                currentObj = currentObj.parentObjectId;
                if (currentObj == null)
                    return 0;

                curProplist = currentObj.properties;
                idxA = curProplist == null ? -1 : curProplist.IndexOf(pa);
                idxB = curProplist == null ? -1 : curProplist.IndexOf(pb);
            }

            return idxA - idxB;
        }

        /// <summary>
        /// Own-property rows give their Property. Any other row is cast to
        /// InheritedVariableTableRow, and a different row type makes that cast throw
        /// InvalidCastException.
        /// </summary>
        static GMObjectProperty GetTableProperty(TableRow row)
        {
            VariableTableRow varRow = row as VariableTableRow;
            if (varRow != null)
                return varRow.Property;

            return ((InheritedVariableTableRow)row).InheritedProperty;
        }

        /// <summary>
        /// Shortcuts are unregistered and every change watcher is removed before the base teardown,
        /// so no handler reaches this window after it is destroyed.
        /// </summary>
        public override void Destroy()
        {
            RemoveShortcuts(m_shortcuts);
            m_shortcuts = null;

            RefreshParentCallbacks(true);

            if (m_object != null)
                m_object.StopWatchingForChange(ObjectChanged);
            if (m_instance != null)
                m_instance.StopWatchingForChange(ObjectChanged);

            base.Destroy();
        }

        /// <summary>
        /// Writes an "Options" element holding the window geometry under "Window", followed by the
        /// table's own layout. RestoreLayout reads this same structure.
        /// </summary>
        public void SaveLayout(XmlElement _rootNode, XmlDocument _doc)
        {
            XmlElement _opts = _doc.CreateElement("Options");
            _rootNode.AppendChild(_opts);

            // Save our preferences
            {
                UserPrefs.WindowInfo info = new UserPrefs.WindowInfo(this, "Window", false, -1);
                info.SaveLayout(_doc, _opts);
            }

            m_table.SaveLayout(_opts, _doc);
        }

        /// <summary>
        /// Returns early when "Options" or its "Window" child is missing; in that case the table
        /// layout is not restored either. Only Top, Width and Height are taken from the saved
        /// window info.
        /// </summary>
        public void RestoreLayout(XmlNode _rootNode)
        {
            // Find our options in the xml
            XmlNode opts = _rootNode.SelectSingleNode("Options");
            if (opts == null)
                return;

            // Now we're able to restore any previously saved preferences
            {
                XmlNode resizeNode = opts.SelectSingleNode("Window");
                if (resizeNode == null)
                    return;

                UserPrefs.WindowInfo info = new UserPrefs.WindowInfo(this, "Window", false, -1);
                info.LoadLayout(resizeNode);

                Top = info.top;
                Width = info.width;
                Height = info.height;
            }

            m_table.RestoreLayout(opts);
        }

        /// <summary>
        /// Registers one shortcut, "Add Variable", bound to AddVariable and owned by this gadget
        /// and its module. The returned array is kept in m_shortcuts so that Destroy can unregister
        /// it.
        /// </summary>
        Shortcut[] AddShortcuts()
        {
            List<Shortcut> shortcuts = new List<Shortcut>();
            AddShortcut("Add Variable", AddVariable);
            return shortcuts.ToArray();

            // Convenience function to create, register and return a shortcut in one shot
            void AddShortcut(string hotkeyName, Action action)
            {
                GadgetShortcut shortcut = new GadgetShortcut(hotkeyName, action, this, FindOwnerModule());
                KeyboardShortcutManager.RegisterShortcut(shortcut);
                shortcuts.Add(shortcut);
            }
        }

        /// <summary>
        /// A null array is accepted, so teardown works even when shortcuts were never added.
        /// </summary>
        void RemoveShortcuts(Shortcut[] shortcuts)
        {
            if (shortcuts == null)
                return;

            shortcuts.ForEach(shortcut => KeyboardShortcutManager.UnregisterShortcut(shortcut));
        }
    }
}
