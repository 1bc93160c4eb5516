/*
 * Tracks how each variable is displayed (as a real, a data-structure kind or an instance) and
 * offers a menu to change it. Choices are kept by the variable's FullName, and real is the
 * default, so a missing key means real. When the menu opens, its entries are ticked and enabled
 * from the current choice, the variable's values and the latest structure counts from the
 * DebuggerManager. A click stores the choice and reports "view_type" through the callback that
 * ShowMenu saved. The subclasses reuse this logic on a submenu of their own larger menus.
 */
using System;
using System.Collections.Generic;
using SolbeTec.GMDebug;
using SolbeTec.GMDebug.Debugger;
using Types = SolbeTec.GMDebug.Debugger.Types;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;

namespace SolbeTec.Plugins.MiscPlugins.Debugger
{
    public class ViewTypeMenu
    {
        /// <summary>
        /// Each entry id is matched to its view type. OnActiveStateChange indexes m_menuEntries by
        /// a view type's integer value, so this order must match the enum's values.
        /// </summary>
        static readonly KeyValuePair<string, VarModel.eViewType>[] EntryIds =
        {
            new KeyValuePair<string, VarModel.eViewType>("view_real", VarModel.eViewType.VIEW_AS_REAL),
            new KeyValuePair<string, VarModel.eViewType>("view_dslist", VarModel.eViewType.VIEW_AS_DS_LIST),
            new KeyValuePair<string, VarModel.eViewType>("view_dsmap", VarModel.eViewType.VIEW_AS_DS_MAP),
            new KeyValuePair<string, VarModel.eViewType>("view_dsstack", VarModel.eViewType.VIEW_AS_DS_STACK),
            new KeyValuePair<string, VarModel.eViewType>("view_dsqueue", VarModel.eViewType.VIEW_AS_DS_QUEUE),
            new KeyValuePair<string, VarModel.eViewType>("view_dspriority", VarModel.eViewType.VIEW_AS_DS_PRIORITY_QUEUE),
            new KeyValuePair<string, VarModel.eViewType>("view_dsgrid", VarModel.eViewType.VIEW_AS_DS_GRID),
            new KeyValuePair<string, VarModel.eViewType>("view_instance", VarModel.eViewType.VIEW_AS_INSTANCE),
        };

        protected ContextMenu m_menu = null;
        protected GUIBase m_owner = null;
        /// <summary>
        /// Set by ShowMenu and read by the active-state and click handlers, so a menu must be shown
        /// through ShowMenu before it opens.
        /// </summary>
        protected VarModel m_varModel = null;
        protected Action<string> m_selectCallback = null;
        /// <summary>
        /// This stays null until the first structure-count update arrives, and it is then replaced
        /// by each later update.
        /// </summary>
        public StructureCounts StructureCounts { get;set; }

        /// <summary>
        /// Holds only the variables whose view is not real: choosing real removes the key.
        /// </summary>
        Dictionary<string, VarModel.eViewType> m_viewTypeMap = new Dictionary<string, VarModel.eViewType>();
        MenuEntry[] m_menuEntries = new MenuEntry[8];

        /// <summary>
        /// Subclasses pass false and supply a nested menu through InitMenu instead of loading the
        /// standalone layout.
        /// </summary>
        public ViewTypeMenu(GUIBase _owner, bool _bCreateMenu = true)
        {
            m_owner = _owner;

            if (_bCreateMenu)
            {
                List<IGadget> contextMenu = DebuggerModule.Ide.WindowManager.CreateLayout("Debugger_ViewTypeMenu");
                InitMenu(contextMenu[0] as ContextMenu);
            }

            DebuggerManager.OnStructureCountsUpdated.DoEveryTime((_dsCounts) =>  StructureCounts = _dsCounts);
        }       

        /// <summary>
        /// Every EntryIds id must exist in the menu. Each entry gets its view type as the Tag and a
        /// click handler that captures that view type.
        /// </summary>
        protected void InitMenu(ContextMenu _menu)
        {
            m_menu = _menu;
            for (int i = 0; i < m_menuEntries.Length; i++)
            {
                KeyValuePair<string, VarModel.eViewType> idPair = EntryIds[i];
                m_menuEntries[i] = m_menu.RetrieveEntry(idPair.Key);
                VarModel.eViewType viewType = idPair.Value;

                MenuEntry entry = m_menuEntries[i];
                entry.Tag = viewType;
                entry.OnButtonClick.DoEveryTime(() => MenuEntryClick(viewType));
            }

            m_menu.OnActiveStateChange.DoEveryTime(OnActiveStateChange);
        }

        /// <summary>
        /// Only variables with no fixed view type and an Int32, Real or Int64 kind can be shown
        /// another way.
        /// </summary>
        protected bool ViewTypeEditable(VarModel _model)
        {
            if (_model.FixedViewType != VarModel.eViewType.VIEW_AS_NONE)
                return false;

            switch (_model.VarType)
            {
                case eVariableKind.Int32:
                case eVariableKind.Real:
                case eVariableKind.Int64:
                    break;
                default:
                    return false;
            }

            return true;
        }

        public virtual bool ShowMenu(VarModel _model, bool _bCanAddWatch, Action<string> _selectCallback)
        {
            if (!ViewTypeEditable(_model))
                return false;

            m_selectCallback = _selectCallback;
            m_varModel = _model;

            m_menu.ActivateMenuAtMousePos(m_owner);
            return true;
        }

        /// <summary>
        /// Runs only when the menu opens. Real is always enabled. For data-structure entries, the
        /// entry is enabled when the variable's index is below that structure's count. For example,
        /// an index of 3 with a count of 4 enables the entry, while a count of 3 disables it. With
        /// no counts yet, the count is 0, so any non-negative index disables every data-structure
        /// entry.
        /// </summary>
        void OnActiveStateChange(bool _bActive)
        {
            if (!_bActive)
                return;

            VarModel.eViewType currentViewType = GetViewType(m_varModel.FullName);
            int intvalue = m_varModel.GetIntValue();
            MenuEntry realEntry = m_menuEntries[(int)VarModel.eViewType.VIEW_AS_REAL];
            realEntry.CheckBox.SetChecked(currentViewType == VarModel.eViewType.VIEW_AS_REAL);
            realEntry.Active = true;

            MenuEntry instanceEntry = m_menuEntries[(int)VarModel.eViewType.VIEW_AS_INSTANCE];
            instanceEntry.CheckBox.SetChecked(currentViewType == VarModel.eViewType.VIEW_AS_INSTANCE);
            instanceEntry.Active = intvalue >= 100000;

            long dsIndex = m_varModel.GetDSIndex();
            for (int i = 0; i < m_menuEntries.Length; i++)
            {
                VarModel.eViewType viewType = (VarModel.eViewType)i;
                Types.eDSType dsType = viewType.ToDSType();
                // Entries whose view type maps to no data structure keep the state set above.
                if (dsType == Types.eDSType.eNone)
                    continue;

                MenuEntry entry = m_menuEntries[i];
                ulong dsCount = (uint)(StructureCounts != null ? StructureCounts.GetStructureCount(dsType) : 0);
                entry.CheckBox.SetChecked(currentViewType == viewType);
                entry.Active = (dsIndex < (long)dsCount);
            }
        }

        /// <summary>
        /// A click on the view type already chosen does nothing and fires no callback.
        /// </summary>
        void MenuEntryClick(VarModel.eViewType _viewType)
        {
            string varName = m_varModel.FullName;
            VarModel.eViewType currentViewType = GetViewType(varName);
            if (_viewType != currentViewType)
            {
                if (_viewType == VarModel.eViewType.VIEW_AS_REAL)
                {
                    m_viewTypeMap.Remove(varName);
                }
                else
                {
                    m_viewTypeMap[varName] = _viewType;
                    // The children's stored view types are cleared because they were chosen under
                    // the previous parent view.
                    ClearViewTypesForChildren(varName);
                }

                m_selectCallback?.Invoke("view_type");
            }
        }

        /// <summary>
        /// Because we're modifying our view type we don't really know for certain how to re-evaluate the model's children's view type, so we just don't.
        /// </summary>
        void ClearViewTypesForChildren(string _varName)
        {
            List<string> toClear = new List<string>();
            foreach (string key in m_viewTypeMap.Keys)
            {
                if (key.StartsWith(_varName) && !key.Equals(_varName))
                    toClear.Add(key);
            }

            foreach (string key in toClear)
            {
                m_viewTypeMap.Remove(key);
            }
        }

        public void ResetViewType(VarModel _varModel)
        {
            string varName = _varModel.FullName;
            m_viewTypeMap.Remove(varName);
        }

        /// <summary>
        /// A fixed view type always wins, and instance IDs always show as real. A stored non-real
        /// choice on a kind that is no longer numeric is dropped from the map as a side effect, so
        /// this getter can change state.
        /// </summary>
        public VarModel.eViewType GetViewType(VarModel _varModel)
        {
            if (_varModel.FixedViewType != VarModel.eViewType.VIEW_AS_NONE)
                return _varModel.FixedViewType;

            if (_varModel.VarType == eVariableKind.InstanceID)
                return VarModel.eViewType.VIEW_AS_REAL;

            VarModel.eViewType viewType = GetViewType(_varModel.FullName);
            if (viewType != VarModel.eViewType.VIEW_AS_REAL)
            {
                switch (_varModel.VarType)
                {
                    case eVariableKind.Int32:
                    case eVariableKind.Real:
                    case eVariableKind.Int64:
                        break;
                    default:
                        // If we can't view this type as something else now, let's change it back to real
                        ResetViewType(_varModel);
                        viewType = VarModel.eViewType.VIEW_AS_REAL;
                        break;
                }
            }

            return viewType;
        }

        /// <summary>
        /// A name with no stored entry means real.
        /// </summary>
        VarModel.eViewType GetViewType(string _varName)
        {
            VarModel.eViewType viewType;
            if (m_viewTypeMap.TryGetValue(_varName, out viewType))
                return viewType;

            return VarModel.eViewType.VIEW_AS_REAL;
        }
    }
}
