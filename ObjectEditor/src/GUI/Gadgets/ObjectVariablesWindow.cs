/*
 * Shows a table of an object's variables in one of two modes: object mode lists the object's own
 * properties with its inherited ones, and instance mode lists the same properties with one room
 * instance's values. One of the two Setup methods stores the interface, object and instance, then
 * calls PostSetup. PostSetup builds the header, prunes null overrides, fills the rows through
 * Update and subscribes ObjectChanged to the object, the instance and every ancestor. Update
 * reconciles the existing rows with the current property lists: it reuses, creates and destroys
 * rows, drops overrides of vanished inherited properties, then sorts the rows into place. Destroy
 * removes every subscription and shortcut that setup added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.DnD.Arguments;
using SolbeTec.DnD.Statement;
using SolbeTec.GUI;
using SolbeTec.GUI.Styles;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Resources;
using SolbeTec.Timers;
using SolbeTec.User.UserPrefs;

namespace SolbeTec.GUI.Gadgets
{
    /// <summary>
    /// Mode is fixed by which Setup method runs, and one of them must run before anything else
    /// because every other member reads m_table, m_object or m_interface.
    /// </summary>
    public class ObjectVariablesWindow : Window
    {
        /// <summary>
        /// True only after SetupObjectEditor. It picks the headings and row templates, and whether
        /// the object's overriddenProperties or the instance's properties count as the override
        /// list.
        /// </summary>
        private bool m_objectEditor;
        private IWindowInterface m_interface;
        private TableGadget m_table;

        /// <summary>
        /// When set, ObjectChanged drops notifications whose sender is the edited object (object
        /// mode) or the instance (instance mode). Nothing in this class sets or clears it.
        /// </summary>
        internal static bool IgnoreNextEventFromThisObject;
        /// <summary>
        /// Static, so it is shared by every open window. Update raises it only while writing back a
        /// trimmed override list, so the notification this causes does not start another Update.
        /// </summary>
        private static bool ms_ignoreEvent = false;

        /// <summary>
        /// Stays true for the whole of Update, so row moves that Update makes are not written back
        /// as user reorders by ListBoxReordered.
        /// </summary>
        private bool m_ignoreMovedEvent;

        /// <summary>
        /// Ancestors currently subscribed to ObjectChanged, kept so they can be unsubscribed when
        /// the parent chain changes or the window is destroyed. May be null.
        /// </summary>
        private IList<GMObject> m_currentCallbacks;
        private GMObject m_object = null;
        /// <summary>
        /// Stays null in object mode, which is how ObjectChanged and Update tell the modes apart.
        /// </summary>
        private GMRInstance m_instance = null;
        /// <summary>
        /// Kept so Destroy can unregister exactly the shortcuts that AddShortcuts registered.
        /// </summary>
        private KeyboardShortcuts.Shortcut[] m_shortcuts;

        /// <summary>
        /// If the named table gadget is missing, no header is built. m_objectEditor must already be
        /// set, which the Setup methods do before PostSetup calls this.
        /// </summary>
        private void Callback_LayoutCreated()
        {
            m_table = FindGadget<TableGadget>("table_properties");
            if (m_table != null)
            {
                m_table.ListBox.HighlightSelected = false;

                if (m_objectEditor)
                {
                    ObjectEditor_CreateLayout();
                    return;
                }

                InstanceEditor_CreateLayout();
            }
        }

        private void ObjectEditor_CreateLayout()
        {
            HelpTag = "object_editor#object_variables";
            // These strings are localisation keys used as captions. A help icon is added only when
            // a matching "_Tooltip" key exists.
            string[] widths = new string[]
            {
                "ObjectEditor_PropName", "ObjectEditor_PropDefault",
                "ObjectEditor_PropType", "ObjectEditor_PropParams"
            };
            GUIBase[] gadgets = new GUIBase[widths.Length];
            for (int i = 0; i < widths.Length; i++)
            {
                GUIBase g = new GUIBase();
                var label = new Label{StyleName = "object_properties_header_label", LocalisationCaption = widths[i]};
                Image icon = null;
                if (Language.HasString(widths[i] + "_Tooltip"))
                {
                    icon = new Image{StyleName = "help_icon"};
                    icon.StyleName = "object_properties_header_icon";
                    icon.ToolTipLocalisationCaption = widths[i] + "_Tooltip";
                    // The icon is disabled whenever the cell is narrower than 1.5 times the label
                    // and icon widths together. For example, a label of 80 and an icon of 16 give
                    // 144, so a 140-wide cell hides the icon.
                    g.OnLayoutUpdate.DoEveryTime((_upd, _rect, _clip) =>
                    {
                        icon.RequestDisabled = _rect.w <
                                               (label.RelativeContentRect.w + icon.RelativeContentRect.w) * 1.5f;
                    });
                }

                g.AddChildGadget(label);
                if (icon != null)
                {
                    g.AddChildGadget(icon);
                }

                gadgets[i] = g;
            }

            m_table.SetHeadings(gadgets);
            m_table.SetHeaderStyle("object_properties_table_header");
            // Only object mode subscribes to row moves, so only here does dragging a row reorder
            // the object's properties.
            m_table.ListBox.OnGadgetMoved.DoEveryTime(ListBoxReordered);
            // The first column splitter ignores the mouse, so the first column boundary cannot be
            // dragged.
            var split = m_table.Header.FindSplitter(0);
            if (split != null)
            {
                split.HandleMouseEvents = false;
            }

            var btnAdd = FindGadget<Button>("btn_add_property");
            if (btnAdd != null)
            {
                btnAdd.OnButtonClick.DoEveryTime(AddVariable);
            }
        }

        private void AddVariable()
        {
            // FocusVariableEntry finds the new property only if the table already has a row for it
            // when this line runs; otherwise it does nothing.
            var prop = m_object.adapter<GMObjectAdapter>().AddNewProperty();
            FocusVariableEntry(prop, false);
        }

        /// <summary>
        /// Uses a different column set from object mode: no default column, and type comes before
        /// value. Every heading except the last gets an icon whether or not a tooltip string
        /// exists. There is no width-based hiding, no reorder subscription and no add button.
        /// </summary>
        private void InstanceEditor_CreateLayout()
        {
            HelpTag = "room_editor#room_instance_variables";
            string[] widths = new string[]
            {
                "ObjectEditor_PropName", "ObjectEditor_PropType", "InstanceEditor_PropValue", "ObjectEditor_PropParams"
            };
            GUIBase[] gadgets = new GUIBase[widths.Length];
            for (int i = 0; i < widths.Length; i++)
            {
                GUIBase g = new GUIBase();
                var label = new Label{StyleName = "object_properties_header_label", LocalisationCaption = widths[i]};
                Image icon = null;
                if (i < widths.Length - 1)
                {
                    icon = new Image{StyleName = "object_properties_header_icon"};
                    icon.ToolTipLocalisationCaption = widths[i] + "_Tooltip";
                }

                g.AddChildGadget(label);
                if (icon != null)
                {
                    g.AddChildGadget(icon);
                }
                gadgets[i] = g;
            }

            m_table.SetHeadings(gadgets);
            m_table.SetHeaderStyle("instance_properties_table_header");
            var split = m_table.Header.FindSplitter(0);
            if (split != null)
            {
                split.HandleMouseEvents = false;
            }
        }

        public void SetupObjectEditor(IWindowInterface _interface, GMObject _obj)
        {
            m_objectEditor = true;
            m_interface = _interface;
            m_object = _obj;

            PostSetup();
        }

        /// <summary>
        /// Leaves m_objectEditor false and takes the edited object from the instance's
        /// ObjectResource.
        /// </summary>
        public void SetupInstanceEditor(IWindowInterface _interface, GMRInstance _inst)
        {
            m_interface = _interface;
            m_object = _inst.ObjectResource;
            m_instance = _inst;

            PostSetup();
        }

        /// <summary>
        /// Matches rows by reference between _id and the row's own or inherited property. When no
        /// row matches, nothing happens, including the flash.
        /// </summary>
        public void FocusVariableEntry(ResourceBase _id, bool _dopan = true, bool _doFlash = false)
        {
            List<TableRow> rows = m_table.GetRows().ToList();
            TableRow exists = rows.Find(_row =>
            {
                GMObjectProperty _prop = GetTableProperty(_row);
                return (_prop != null && _prop == _id);
            });

            if (exists != null)
            {
                if (_doFlash)
                {
                    // Each tick decrements reps before computing alpha, so the red tint fades
                    // 0.27, 0.24 … down to 0 over ten ticks. On the tenth tick the colour is reset
                    // to NOALPHA_Black and the timer stops.
                    int reps = 10;
                    DranoTor timer = new DranoTor(true, 50, null);
                    timer.OnElapse.DoEveryTime(delegate()
                    {
                        float val = (--reps) * 0.03f;
                        exists.ContentColour = new Colour(1.0f, 0.0f, 0.0f, val);
                        // Force the list box to re-scroll to correct potentially weird layout - this is a hack
                        m_table?.ListBox?.ScrollToItem(exists);
                        if (reps <= 0)
                        {
                            exists.ContentColour = Colour.NOALPHA_Black;
                            timer.Stop();
                        }
                    });
                    timer.Start();
                }
                m_table.ListBox.ScrollToItem(exists);
                // Focus and optional panning happen only when the row contains an "expr_name"
                // input; its whole text is selected first so typing replaces the name.
                var expr = exists.FindGadget<DnDExpressionInput>("expr_name");
                if (expr != null)
                {
                    expr.TextBox.SelectAll();
                    m_interface.SetFocus(expr.TextBox, true);
                    if (_dopan)
                    {
                        m_interface.PanToGadget(this);
                    }
                }
            }
        }

        /// <summary>
        /// Ignores the two indices and rebuilds the property order from every VariableTableRow in
        /// the table as it now stands. Inherited rows are skipped, so only the object's own
        /// properties are reordered, as one undoable action.
        /// </summary>
        private void ListBoxReordered(int _oldindex, int _newindex)
        {
            if (m_ignoreMovedEvent)
            {
                return;
            }

            if (m_object != null)
            {
                UndoManager.DoUndoableAction("Moved variable", m_object, () =>
                {
                    m_object.properties = m_table.GetRows().OfType<VariableTableRow>().Select(_r => _r.Property).ToResourceList();
                });
            }
        }

        /// <summary>
        /// The order matters. The layout must exist before Update uses m_table. Null overrides are
        /// pruned before ValidateOverriddenProps and Update see them. Watches are added last, so
        /// the writes made during setup happen before this window subscribes.
        /// </summary>
        private void PostSetup()
        {
            Callback_LayoutCreated();
            RemoveOldOverridingProperties();
            m_object?.adapter<GMObjectAdapter>().ValidateOverriddenProps();
            Update();
            RefreshParentCallbacks(false);
            m_shortcuts = AddShortcuts();

            if (m_object != null)
            {
                m_object.StartWatchingForChange(ObjectChanged);
            }
            if (m_instance != null)
            {
                m_instance.StartWatchingForChange(ObjectChanged);
            }

            PreferencesManager.OnChange.DoEveryTime(OnPrefsChanged);
        }

        /// <summary>
        /// Clearing the table makes Update create every row again, so each label picks up the new
        /// display-name preference.
        /// </summary>
        private void OnPrefsChanged(List<string> _changes)
        {
            if (_changes.Contains("cloud.Inspector.ObjvarDisplayName"))
            {
                // Clear out the rows, which will cause the label to refresh
                m_table.ClearContents(true);
                Update();
            }
        }

        /// <summary>
        /// Unsubscribes the previously watched ancestors, then walks the parent chain from m_object
        /// and subscribes each ancestor. For example, with A→B→C and m_object A, it watches B and
        /// C. With _removeOnly, as Destroy uses it, it only unsubscribes and leaves the list null.
        /// </summary>
        private void RefreshParentCallbacks(bool _removeOnly)
        {
            // Remove the old callbacks...
            if (m_currentCallbacks != null && m_currentCallbacks.Any())
            {
                foreach (var obj in m_currentCallbacks)
                {
                    obj.StopWatchingForChange(ObjectChanged);
                }

                // An empty previous list is left as it is; the loop below appends to it, or
                // creates it when it is null.
                m_currentCallbacks = _removeOnly ? null : new List<GMObject>();
            }

            if (_removeOnly)
            {
                return;
            }

            // And add the new ones.
            for (GMObject gmobj = m_object.parentObjectId; gmobj != null; gmobj = gmobj.parentObjectId)
            {
                if (m_currentCallbacks == null)
                {
                    m_currentCallbacks = new List<GMObject>();
                }

                gmobj.StartWatchingForChange(ObjectChanged);
                m_currentCallbacks.Add(gmobj);
            }
        }

        /// <summary>
        /// One handler serves the object, the instance and every ancestor, so the sender and
        /// property name decide what to refresh.
        /// </summary>
        private void ObjectChanged(object _sender, string _propertyname)
        {
            if (ms_ignoreEvent)
            {
                return;
            }
            // In instance mode only the instance's own events can be skipped; events from m_object
            // or ancestors always pass.
            if ((m_instance == null && _sender == m_object) || _sender == m_instance)
            {
                if (IgnoreNextEventFromThisObject)
                {
                    return;
                }
            }

            // A changed property list only needs a reconcile. A changed parent also needs the
            // ancestor watches rebuilt, because the inherited set comes from the new chain.
            if (_propertyname == "properties" || _propertyname == "inheritedProperties" ||
                _propertyname == "overriddenProperties")
            {
                Update();
            }
            else if (_propertyname == "parentObjectId")
            {
                RefreshParentCallbacks(false);
                Update();
            }
            else if (_propertyname == "objectId" && _sender == m_instance)
            {
                // The old object is unwatched before m_object is replaced, so no subscription is
                // left on an object this window no longer shows.
                m_object?.StopWatchingForChange(ObjectChanged);
                m_object = m_instance.objectId;
                m_object?.StartWatchingForChange(ObjectChanged);
                RefreshParentCallbacks(false);
                // This is a bit of a hack to get rid of inherited values that we don't need...
                m_table.ClearContents(true);
                Update();
            }
        }

        /// <summary>
        /// Removes null entries from the override list: the object's overriddenProperties in object
        /// mode, the instance's properties otherwise. The loop walks a copy so removal is allowed.
        /// The list is assigned back only when something was actually removed.
        /// </summary>
        private void RemoveOldOverridingProperties()
        {
            var props = m_objectEditor ? m_object.overriddenProperties : m_instance.properties;
            if (props == null || props.Count == 0)
            {
                return;
            }

            int origSize = props.Count;
            foreach (var overriding in props.ToList())
            {
                if (overriding == null)
                {
                    props.Remove(overriding);
                }
            }

            if (origSize != props.Count)
            {
                if (m_objectEditor)
                {
                    m_object.overriddenProperties = props;
                }
                else
                {
                    m_instance.properties = props;
                }
            }
        }

        /// <summary>
        /// Reconciles the table in five passes: own properties, stale own rows, inherited
        /// properties, stale inherited rows and overrides, then sort and place. Rows are reused
        /// where possible, so input gadgets are not rebuilt for properties that persist.
        /// </summary>
        private void Update()
        {
            m_ignoreMovedEvent = true; // Bit of a hack since the table destroys the entire list sometimes for no good reason.

            ResourceList<GMObjectProperty> propList = m_object.properties;
            List<ResourceBase> inheritedList = m_object.adapter<GMObjectAdapter>().InheritedProperties();

            var tableRows = new List<TableRow>();
            // In instance mode even the object's own properties use InheritedVariableTableRow (see
            // the row created below). That is why a missing own row is then looked up among
            // inheritedRows.
            List<InheritedVariableTableRow> inheritedRows = m_table.GetRows().OfType<InheritedVariableTableRow>().ToList();
            List<VariableTableRow> rows = m_table.GetRows().OfType<VariableTableRow>().ToList();

            if (propList != null)
            {
                foreach (GMObjectProperty prop in propList)
                {
                    int index = rows.FindIndex(_r => _r.Property == prop);
                    if (index == -1 && !m_objectEditor)
                    {
                        index = inheritedRows.FindIndex(_r => _r.InheritedProperty == prop);
                    }

                    if (index != -1)
                    {
                        var existingrow = rows.FirstOrDefault(_r => _r.Property == prop) ??
                                          (TableRow)inheritedRows.FirstOrDefault(_r => _r.InheritedProperty == prop);

                        if (!m_objectEditor && existingrow is InheritedVariableTableRow inherited)
                        {
                            // We need to update these, as their state may have changed.
                            GMOverriddenProperty parentOverride = null;
                            // FindInstancePropertyInfo gives the instance-level value through
                            // instanceProp and fills parentOverride through the ref argument; the
                            // row is refreshed with both.
                            GMObjectAdapter.FindInstancePropertyInfo(m_instance, prop, out GMOverriddenProperty instanceProp, ref parentOverride);
                            inherited.ParentOverride = parentOverride;
                            inherited.Property = instanceProp;
                        }

                        // index is the row's current position among rows of its kind and serves
                        // only as an insertion hint; it is appended when past the end. The final
                        // order comes from the sort below.
                        if (index > tableRows.Count)
                        {
                            tableRows.Add(existingrow);
                        }
                        else
                        {
                            tableRows.Insert(index, existingrow);
                        }
                    }
                    else
                    {
                        // Rows are created only for properties that no existing row holds, using a
                        // template per mode.
                        if (m_objectEditor)
                        {
                            var newrow = VariableTableRow.CreateNew("ObjectEditor_PropertyTableRow", m_interface,
                                m_object, prop);
                            tableRows.Add(newrow);
                        }
                        else
                        {
                            GMOverriddenProperty parentOverride = null;
                            GMObjectAdapter.FindInstancePropertyInfo(m_instance, prop, out GMOverriddenProperty instanceProp, ref parentOverride);
                            var newrow = InheritedVariableTableRow.CreateNew("RoomEditor_PropertyTableRow", m_interface,
                                null, m_instance, instanceProp, prop,
                                parentOverride);
                            tableRows.Add(newrow);
                        }
                    }
                }
            }

            // Remove any old rows
            IEnumerable<GMObjectProperty> allObjPropList = rows.Select(_r => _r.Property);
            // Own rows become stale when their property is no longer listed, such as a deleted
            // variable. If the object has no property list, every own row is stale.
            if (propList != null)
            {
                allObjPropList = allObjPropList.Where(_p => !propList.Contains(_p));
            }
            foreach (GMObjectProperty prop in allObjPropList.ToList())
            {
                var existingrow = rows.FirstOrDefault(_row => _row.Property == prop);
                // Destroyed rows are never in tableRows, so the placement loop does not add them
                // back.
                existingrow?.Destroy();
            }

            // Each inherited entry is either an ancestor's GMObjectProperty or an ancestor's
            // GMOverriddenProperty. An override is resolved to its original property through the
            // properties of the object it belongs to.
            if (inheritedList != null)
            {
                // This object's own overrides, searched to see whether it overrides each inherited
                // original.
                ResourceList<GMOverriddenProperty> getterlist = m_object.overriddenProperties;

                foreach (ResourceBase inheritedProp in inheritedList)
                {
                    GMObjectProperty original = inheritedProp as GMObjectProperty;
                    GMOverriddenProperty overriddenOriginal = null;
                    if (original == null)
                    {
                        overriddenOriginal = (GMOverriddenProperty)inheritedProp;
                        var obj = overriddenOriginal.objectId;
                        original = obj.properties.FirstOrDefault(_p => _p == overriddenOriginal.propertyId);
                        YYDebug.Assert(original != null, "This shouldn't be null!!");
                    }

                    GMOverriddenProperty overriddenProp = null;

                    if (getterlist != null)
                    {
                        overriddenProp = getterlist.FirstOrDefault(_p => _p.propertyId == original);
                    }

                    // In instance mode, with no override on this object, the ancestor's override
                    // is used so the row can show the inherited overridden value.
                    if (overriddenProp == null && !m_objectEditor)
                    {
                        overriddenProp = inheritedProp as GMOverriddenProperty;
                    }

                    // Inherited rows are keyed by the original property. An existing row is
                    // re-pointed and refreshed through UpdateInputGadget rather than recreated.
                    InheritedVariableTableRow existingrow = inheritedRows.FirstOrDefault(_r => _r.InheritedProperty == original);
                    if (existingrow != null)
                    {
                        existingrow.InheritedProperty = original;
                        if (m_objectEditor)
                        {
                            existingrow.ParentOverride = overriddenOriginal;
                            existingrow.Property = overriddenProp;
                        }
                        else
                        {
                            GMObjectAdapter.FindInstancePropertyInfo(m_instance, original, out GMOverriddenProperty instanceProp, ref overriddenProp);
                            existingrow.ParentOverride = overriddenProp;
                            existingrow.Property = instanceProp;
                        }
                        existingrow.UpdateInputGadget();

                        tableRows.Add(existingrow);
                    }
                    else
                    {
                        if (m_objectEditor )
                        {
                            var newrow = InheritedVariableTableRow.CreateNew("ObjectEditor_PropertyTableRow_Inherited",
                                m_interface, m_object, null, overriddenProp, original, overriddenOriginal);
                            tableRows.Add(newrow);
                        }
                        else
                        {
                            GMObjectAdapter.FindInstancePropertyInfo(m_instance, original, out GMOverriddenProperty instanceProp, ref overriddenProp);
                            var newrow = InheritedVariableTableRow.CreateNew("RoomEditor_PropertyTableRow",
                                m_interface, null, m_instance, instanceProp,
                                original, overriddenProp);
                            tableRows.Add(newrow);
                        }
                    }
                }
            }

            // An inherited row is stale when its property appears in inheritedList neither
            // directly nor as an override's propertyId. In instance mode, rows still matching an
            // own property in propList are kept.
            IEnumerable<GMObjectProperty> inheritedPropList = inheritedRows.Select(_r => _r.InheritedProperty);

            if (inheritedList != null)
            {
                var objProperties = inheritedList.OfType<GMObjectProperty>();
                inheritedPropList = inheritedPropList.Where(_p => !objProperties.Contains(_p));
                var overridden = inheritedList.OfType<GMOverriddenProperty>();
                inheritedPropList = inheritedPropList.Where(_p => overridden.All(_o => _o.propertyId != _p));
            }

            if (propList != null && !m_objectEditor)
            {
                inheritedPropList = inheritedPropList.Where(_p => propList.All(_p1 => _p1 != _p));
            }

            // removedList is a copy of the override list. The override of each stale inherited
            // property is taken out of the copy, and the copy is written back only if any were
            // removed. If there is no override list, nothing is written.
            var overriddenList = m_objectEditor ? m_object.overriddenProperties : m_instance.properties;
            var removedList = overriddenList == null ? null : new ResourceList<GMOverriddenProperty>(overriddenList);

            bool removedAny = false;
            foreach (var prop in inheritedPropList.ToList())
            {
                InheritedVariableTableRow existingrow = inheritedRows.FirstOrDefault(_row => _row.InheritedProperty == prop);
                existingrow?.Destroy();

                if (removedList != null)
                {
                    var overridden = overriddenList.FirstOrDefault(_p => _p.propertyId == prop);
                    if (overridden != null)
                    {
                        removedAny = true;
                        removedList.Remove(overridden);
                    }
                }
            }

            if (removedAny)
            {
                // Set around the assignment so ObjectChanged in any window ignores notifications
                // raised while the trimmed list is written.
                ms_ignoreEvent = true;
                if (m_objectEditor)
                {
                    m_object.overriddenProperties = removedList;
                }
                else
                {
                    m_instance.properties = removedList;
                }
                ms_ignoreEvent = false;
            }

            // Positions are filled front to back: rows not yet in the list box are added at i, and
            // others are moved to i. For example, with sorted [B, A] and a list box holding [A,
            // B], i=0 moves B to the front and i=1 finds A already in place.
            tableRows.Sort(SortTableRows);
            for (int i = 0; i < tableRows.Count; ++i)
            {
                int oldindex = m_table.ListBox.GetListItemIndex(tableRows[i]);
                if (oldindex != i)
                {
                    if (oldindex == -1)
                    {
                        m_table.AddRow(tableRows[i], i, false);
                    }
                    else
                    {
                        m_table.ListBox.MoveListItem(tableRows[i], i);
                    }
                }
            }
            m_table.ListBox.UpdateRowColouring();
            RequireRender = true;
            m_ignoreMovedEvent = false;
        }

        /// <summary>
        /// Ranks two rows by their index in the nearest object, starting at m_object and climbing
        /// the parent chain, that lists either property. When only one is found at a level, the
        /// other scores -1 and sorts first. For example, with own [x] and parent [p], comparing x
        /// with p gives 0 - (-1) = 1, so p comes first: deeper ancestors' variables precede own
        /// ones. If neither is found anywhere, the result is 0.
        /// </summary>
        private int SortTableRows(TableRow a, TableRow b)
        {
            GMObjectProperty _propA = GetTableProperty(a);
            GMObjectProperty _propB = GetTableProperty(b);

            int c1 = -1;
            int c2 = -1;

            GMObject obj = m_object;
            ResourceList<GMObjectProperty> list = obj.properties;
            c1 = list == null ? -1 : list.IndexOf(_propA);
            c2 = list == null ? -1 : list.IndexOf(_propB);

            while (c1 == -1 && c2 == -1)
            {
                obj = obj.parentObjectId;
                if (obj == null)
                {
                    return 0;
                }

                list = obj.properties;
                c1 = list == null ? -1 : list.IndexOf(_propA);
                c2 = list == null ? -1 : list.IndexOf(_propB);
            }

            return c1 - c2;
        }

        /// <summary>
        /// Any row that is not a VariableTableRow is cast as an InheritedVariableTableRow, and the
        /// cast throws for any other row type.
        /// </summary>
        private static GMObjectProperty GetTableProperty(TableRow row)
        {
            if (row is VariableTableRow)
            {
                return ((VariableTableRow)row).Property;
            }

            return ((InheritedVariableTableRow)row).InheritedProperty;
        }

        /// <summary>
        /// Removes everything PostSetup added (shortcuts, ancestor, object, instance and preference
        /// subscriptions) before the base teardown.
        /// </summary>
        public override void Destroy()
        {
            RemoveShortcuts(m_shortcuts);
            m_shortcuts = null;

            RefreshParentCallbacks(true);
            if (m_object != null)
            {
                m_object.StopWatchingForChange(ObjectChanged);
            }
            if (m_instance != null)
            {
                m_instance.StopWatchingForChange(ObjectChanged);
            }
            PreferencesManager.OnChange.Remove(OnPrefsChanged);
            base.Destroy();
        }

        /// <summary>
        /// Writes an "Options" element holding a "Window" child and the table layout; RestoreLayout
        /// reads back that same structure.
        /// </summary>
        public void SaveLayout(System.Xml.XmlElement _rootNode, System.Xml.XmlDocument _doc)
        {
            var optsNode = _doc.CreateElement("Options");
            _rootNode.AppendChild(optsNode);
            new WindowInfo(this, "Window").SaveLayout(_doc, optsNode);
            m_table.SaveLayout(optsNode, _doc);
        }

        /// <summary>
        /// Returns without changes if either "Options" or "Window" is missing, so the table layout
        /// is restored only when both exist. Only top, width and height are copied back from
        /// winInfo.
        /// </summary>
        public void RestoreLayout(System.Xml.XmlNode _rootNode)
        {
            var optsNode = _rootNode.SelectSingleNode("Options");
            if (optsNode == null)
            {
                return;
            }
            var winNode = optsNode.SelectSingleNode("Window");
            if (winNode == null)
            {
                return;
            }

            var winInfo = new WindowInfo(this, "Window");
            winInfo.LoadLayout(winNode);
            Top = winInfo.top;
            Width = winInfo.width;
            Height = winInfo.height;

            m_table.RestoreLayout(optsNode);
        }

        /// <summary>
        /// A Label shows the raw varName as its caption only when a friendly name exists and the
        /// display-name preference is on; otherwise it uses the friendly name. For example,
        /// friendly "Speed" and name "spd" with the preference on give "spd". Other gadgets always
        /// use the friendly name. Null gadget or property leaves the tooltip unchanged.
        /// </summary>
        internal static void UpdateLabelTooltip(GUIBase gadget, GMObjectProperty property)
        {
            if (gadget != null && property != null)
            {
                string caption;
                if (gadget is Label)
                {
                    if (!string.IsNullOrEmpty(property.varFriendlyName) && PreferencesManager.Get("cloud.Inspector.ObjvarDisplayName", false))
                    {
                        caption = property.varName;
                    }
                    else
                    {
                        caption = property.varFriendlyName;
                    }
                }
                else
                {
                    caption = property.varFriendlyName;
                }
                string description = property.varDescription;

                // A wrapping style is used only when there is a description to wrap.
                gadget.ToolTipStyle = !string.IsNullOrEmpty(description) ? "tooltip_wrap_250" : "tooltip_no_wrap";

                // With no caption but a description, the description becomes the caption so the
                // tooltip still has a title line.
                if (string.IsNullOrEmpty(caption) && !string.IsNullOrEmpty(description))
                {
                    gadget.ToolTipCaption = description;
                    gadget.ToolTipDescription = null;
                }
                else
                {
                    gadget.ToolTipCaption = caption;
                    gadget.ToolTipDescription = description;
                }
            }
        }

        /// <summary>
        /// Each shortcut is bound to this window and its owner module, registered globally and
        /// collected for later removal. Only "Add Variable" is added, which calls AddVariable.
        /// </summary>
        private KeyboardShortcuts.Shortcut[] AddShortcuts()
        {
            var shortcuts = new List<KeyboardShortcuts.Shortcut>();
            void addshortcut(string hotkeyName, Action action)
            {
                var shortcut = new GadgetShortcut(hotkeyName, action, this, FindOwnerModule());
                KeyboardShortcutManager.RegisterShortcut(shortcut);
                shortcuts.Add(shortcut);
            }

            addshortcut("Add Variable", AddVariable);
            return shortcuts.ToArray();
        }

        /// <summary>
        /// A null array, as when setup never ran or Destroy already ran, is ignored.
        /// </summary>
        private void RemoveShortcuts(KeyboardShortcuts.Shortcut[] shortcuts)
        {
            if (shortcuts == null)
            {
                return;
            }

            shortcuts.ForEach(shortcut =>
            {
                KeyboardShortcutManager.UnregisterShortcut(shortcut);
            });
        }
    }
}
