/*
 * Provides two inspector gadgets for a room's inheritance and creation code. The creation-code row
 * is a two-column grid: its button in the second column opens the room editor and then the
 * creation code, while an inherit button in the first column is created, rebound or destroyed each
 * time a new target is bound, depending on whether that room has a parent room. The second gadget
 * is itself an inherit button, enabled only for a single selected room with a parent and styled
 * after the property being inspected. Both meet the root-gadget interface with fixed values and
 * empty name and tooltip members.
 */
using System.Collections.Generic;
using System.Linq;

using SolbeTec.GUI.Gadgets;
using SolbeTec.Inspector;
using SolbeTec.Resources;
using GUI = SolbeTec.GUI;
using Gadgets = SolbeTec.GUI.Gadgets;
using Plugins = SolbeTec.Plugins;

namespace RoomEditor.Inspector
{
    /// <summary>
    /// Inspector row with the creation-code button in the second column; the inherit button goes in
    /// the first column only while the room has a parent room.
    /// </summary>
    public class RoomInspectorCreationCodeButton : Grid, IInspectorRootGadget
    {
        /// <summary>
        /// Created only while the bound room has a parent room; it is null otherwise.
        /// </summary>
        private RoomEditor_InheritButton m_inheritButton;
        private Button m_ccbutton;
        private GMRoom m_room;

        public RoomInspectorCreationCodeButton()
        {
            AllowInspectableBinding = false;
            GridColumnLayout = new GridLayout[]
            {
                new GridLayout(1.0f, SolbeTec.GUI.Gadgets.eGridLayoutMode.RemainderProportion),
                new GridLayout(1.0f, SolbeTec.GUI.Gadgets.eGridLayoutMode.Pixel),
            };
            Height = GUI.GUIMeasurement.DpiPixels(24);
            Left = GUI.GUIMeasurement.DpiPixels(5);
            Right = GUI.GUIMeasurement.DpiPixels(5);
            GridResizeMode = SolbeTec.GUI.Gadgets.eGridResizeMode.None;

            m_ccbutton = new Button();
            m_ccbutton.LocalisedLabel = "RoomProperties_CreationCode";
            AddChildGadget(m_ccbutton, 0, 1);
            m_ccbutton.OnButtonClick.DoEveryTime(OpenCreationCode);
        }

        void OpenCreationCode()
        {
            // The room editor is opened first; creation code opens only if that room is now the
            // active module.
            Plugins.Command.execute("open_room_editor", new List<ResourceBase>() { m_room });
            if (Plugins.RoomEditor.RoomEditorModule.ActiveModule?.RoomId == m_room)
            {
                Plugins.RoomEditor.RoomEditorModule.ActiveModule?.OpenRoomCreationCode(null);
            }
        }

        public override void BindInspectable(InspectableAttribute _inspectable, bool _recurse = true)
        {
            // A target that is not a room gives null here, which removes the inherit button.
            m_room = _inspectable.InvocationTarget as GMRoom;

            SetupInheritButton(m_room);
        }

        public override void SetInspectableTargets(System.Collections.Generic.IEnumerable<object> _objects, bool _recurse = true)
        {
            // Only the first object is used; an empty sequence gives null and removes the inherit
            // button.
            m_room = _objects.FirstOrDefault() as GMRoom;

            SetupInheritButton(m_room);
        }

        void SetupInheritButton(GMRoom room)
        {
            if (room?.parentRoom != null)
            {
                // The button is created once and then rebound when the target changes, so it never
                // appears twice.
                if (m_inheritButton == null)
                {
                    m_inheritButton = new RoomEditor_InheritButton();
                    m_inheritButton.StyleName = "rm_inspector_inherit_button";
                    m_inheritButton.StyleName = "room_ins_inheritCode";
                    m_inheritButton.MarginRight = GUI.GUIMeasurement.DpiPixels(10);
                    AddChildGadget(m_inheritButton, 0, 0);
                }

                // Rebinding on every call makes an existing button follow the newly bound room.
                m_inheritButton.BindModelObject(room);
            }
            else
            {
                // Removed when the room has no parent room, so there is no inherit button to show.
                m_inheritButton?.Destroy();
                // Cleared so that a later room with a parent builds a fresh button instead of
                // using the destroyed one.
                m_inheritButton = null;
            }
        }

        /// <summary>
        /// This member and those below are fixed: the row never reports itself as expanded, no
        /// gadget counts as its name gadget, and name and tooltip calls are ignored.
        /// </summary>
        public bool IsExpanded 
        {
            get
            {
                return false;
            }
            set
            {
                // No-op
            }
        }

        public bool IsNameGadget(GUI.GUIBase _gadget)
        {
            return false;
        }

        public void SetLocalisedNameAndTooltip(string _name, string _tooltip, params string[] _args) { }

        public void SetNameAndTooltip(string _name, string _tooltip) { }
    }

    public class RoomInspectorInheritButton : Gadgets.RoomEditor_InheritButton, IInspectorRootGadget
    {
        public RoomInspectorInheritButton()
        {
            // Unlike the creation-code row, this gadget keeps inspectable binding on, so the base
            // binding below fills in its targets.
            AllowInspectableBinding = true;
            StyleName = "rm_inspector_inherit_button";
            AutoHeight = false;
        }

        public override void BindInspectable(InspectableAttribute _inspectable, bool _recurse = true)
        {
            // The base call runs first because SetupInheritButton reads
            // InspectableInvocationTargets and BoundInspectable, which the base binding works
            // with.
            base.BindInspectable(_inspectable, _recurse);

            SetupInheritButton();            
        }

        public override void SetInspectableTargets(System.Collections.Generic.IEnumerable<object> _objects, bool _recurse = true)
        {
            // Same order as BindInspectable: the base takes the new targets before the button
            // state is worked out from them.
            base.SetInspectableTargets(_objects, _recurse);

            SetupInheritButton();
        }

        void SetupInheritButton()
        {
            GMRoom room = null;

            // Only a single selected room can enable the button; a multi-selection leaves it
            // disabled.
            if (InspectableInvocationTargets != null && InspectableInvocationTargets.Count == 1)
            {
                room = InspectableInvocationTargets?.FirstOrDefault() as GMRoom;
            }

            if (room?.parentRoom != null)
            {
                RequestDisabled = false;

                // With no attached property the name is null and the key becomes just "room_ins_";
                // a property named "inheritCode" gives "room_ins_inheritCode", the style the
                // creation-code row also uses.
                var inspectedPropName = BoundInspectable.AttachedProperty?.Name;

                // The style follows the inspected property, giving one button look per inheritable
                // setting.
                string styleKey = "room_ins_" + inspectedPropName;
                StyleName = styleKey;

                // The button binds to the room only while it is enabled.
                this.BindModelObject(room);
            }
            else
            {
                // The button stays visible but disabled, and unbinding stops it acting on a room
                // selected earlier.
                RequestDisabled = true;

                this.UnbindModelObject();
            }
        }

        public bool IsExpanded
        {
            get
            {
                return false;
            }
            set
            {
                // No-op
            }
        }

        public bool IsNameGadget(GUI.GUIBase _gadget)
        {
            return false;
        }

        public void SetLocalisedNameAndTooltip(string _name, string _tooltip, params string[] _args) { }

        public void SetNameAndTooltip(string _name, string _tooltip) { }
    }
}
