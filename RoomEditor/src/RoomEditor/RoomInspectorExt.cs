/*
 * Adds room-level entries to the inspector for GMRoom: a button that opens the instance creation
 * order window, and properties that read and write the room's general, view and physics settings.
 * The inspector sets Target to the room being shown, and every property goes through the three
 * settings objects on that room. GetUndoObjects hands those same three objects to undo, so they
 * are what undo tracks for edits made here.
 */
using SolbeTec.Inspector;
using SolbeTec.Resources;
using SolbeTec.Plugins;
using SolbeTec.Plugins.RoomEditor;
using System.Collections.Generic;
using System;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;

namespace RoomEditor
{
    class RoomInspectorExt : InspectorResourceExt, IInspectorProxy
    {
        public override Type SupportedType => typeof(GMRoom);

        /// <summary>
        /// Declares a button in the Settings category whose action is named by the second string,
        /// so that string must match OpenInstanceCreationOrder below; Order 160 places it after
        /// width (120) and height (130).
        /// </summary>
        public override IEnumerable<InspectableAttribute> ExtraAttributes => new InspectableAttribute[]
        {
            new InspectableExtMethodAttribute("RoomProperties_CreationOrder", "OpenInstanceCreationOrder", "Inspector_ExtButton")
            {
                Category      = "RoomProperties_Settings",
                Order         = 160,
                PrefabProp    = false
            }
        };

        /// <summary>
        /// Opens the room in the editor first, then asks the active editor module for the creation
        /// order window; the button is read from the window manager before the command runs.
        /// </summary>
        public Window OpenInstanceCreationOrder(GMRoom _room)
        {
            //is this being invoked by a button, we'll assume spawning the creation window by hand is rare enough that we don't need to keep track of used ones
            var button = m_module?.Package?.WindowManager?.ActiveGadget as Button;
            //have to put everything in place in case editor window is closed
            Command.execute("open_room_editor", new List<ResourceBase> { _room });

            // Only a module now showing this same room is asked to open the window; otherwise
            // nothing opens and null is still returned.
            if (RoomEditorModule.ActiveModule?.RoomId == _room)
            {
                var creationWindow = RoomEditorModule.ActiveModule?.OpenInstanceCreationOrder();

                // Without a clicked button, the window keeps whatever position it opened at.
                if (creationWindow != null && button != null)
                {
                    //position the window near button clicked
                    InspectorHelper.PositionGadget(creationWindow, button);
                }
            }

            return null; //don't let return values be spawned in inspector
        }

        //target

        public object Target
        {
            get => m_room;
            // A target that is not a GMRoom leaves m_room null.
            set => m_room = value as GMRoom;
        }

        //undo

        public IEnumerable<object> GetUndoObjects(object _target)
        {
            // Returns the settings objects the properties below write to; any other target gives
            // null.
            if (_target is GMRoom room) return new List<object> { room.roomSettings, room.viewSettings, room.physicsSettings };
            return null;
        }

        //room settings

        GMRoomSettings RoomSettings => m_room.roomSettings;
        /// <summary>
        /// These shortcuts dereference m_room, so they need Target set to a room first.
        /// </summary>
        GMRoomViewSettings ViewSettings => m_room.viewSettings;
        GMRoomPhysicsSettings PhysicsSettings => m_room.physicsSettings;

        private GMRoom m_room;

        /// <summary>
        /// Order 90 puts this inherit toggle ahead of the first settings property (100); the views
        /// and physics toggles follow the same pattern at 190 and 290. It has no label, uses its
        /// custom layout and is marked as not a prefab property.
        /// </summary>
        [Inspectable("", CustomLayout = "Inspector_RoomInheritButton", Category = "RoomProperties_Settings", Order = 90, PrefabProp = false)]
        public bool inheritRoomSettings 
        {
            get => RoomSettings.inheritRoomSettings;
            set => RoomSettings.inheritRoomSettings = value;
        }

        [Inspectable("RoomProperties_Persistent", Category = "RoomProperties_Settings", Order = 100)]
        public bool RoomPersistent
        {
            get => RoomSettings.persistent;
            set => RoomSettings.persistent = value;
        }

        [Inspectable("RoomProperties_ClearDisplayBuffer", "RoomProperties_ClearDisplayBufferTooltip", Category = "RoomProperties_Settings", Order = 110)]
        public bool clearDisplayBuffer
        {
            get => ViewSettings.clearDisplayBuffer;
            set => ViewSettings.clearDisplayBuffer = value;
        }

        /// <summary>
        /// A lower bound of 1 applies to both width and height, and GhostEdit is turned off for
        /// both.
        /// </summary>
        [InspectableLowerBound(LocalisedName = "RoomProperties_Width", Category = "RoomProperties_Settings", LowerBound = 1, Order = 120, GhostEdit = false)]
        public int RoomWidth
        {
            get => RoomSettings.Width;
            set => RoomSettings.Width = value;
        }

        [InspectableLowerBound(LocalisedName = "RoomProperties_Height", Category = "RoomProperties_Settings", LowerBound = 1, Order = 130, GhostEdit = false)]
        public int RoomHeight
        {
            get => RoomSettings.Height;
            set => RoomSettings.Height = value;
        }

        [Inspectable("", CustomLayout = "Inspector_RoomInheritButton", Category = "RoomProperties_Views", Order = 190, PrefabProp = false)]
        public bool inheritViewSettings
        {
            get => ViewSettings.inheritViewSettings;
            set => ViewSettings.inheritViewSettings = value;
        }

        /// <summary>
        /// AutoExpand is off for both the views and the physics enable toggles.
        /// </summary>
        [Inspectable("RoomProperties_EnableViews", Category = "RoomProperties_Views", Order = 200, AutoExpand = false)]
        public bool enableViews
        {
            get => ViewSettings.enableViews;
            set => ViewSettings.enableViews = value;
        }

        [Inspectable("RoomProperties_ClearView", Category = "RoomProperties_Views", Order = 210)]
        public bool clearViewBackground
        {
            get => ViewSettings.clearViewBackground;
            set => ViewSettings.clearViewBackground = value;
        }

        [Inspectable("", CustomLayout = "Inspector_RoomInheritButton", Category = "RoomProperties_Physics", Order = 290, PrefabProp = false)]
        public bool inheritPhysicsSettings
        {
            get => PhysicsSettings.inheritPhysicsSettings;
            set => PhysicsSettings.inheritPhysicsSettings = value;
        }

        [Inspectable("RoomProperties_EnablePhysics", Category = "RoomProperties_Physics", Order = 300, AutoExpand = false)]
        public bool PhysicsWorld
        {
            get => PhysicsSettings.PhysicsWorld;
            set => PhysicsSettings.PhysicsWorld = value;
        }

        /// <summary>
        /// Both gravity components and the pixel-to-metre scale share Order 310.
        /// </summary>
        [Inspectable("RoomProperties_GravityX", Category = "RoomProperties_Physics", Order = 310)]
        public float PhysicsWorldGravityX
        {
            get => PhysicsSettings.PhysicsWorldGravityX;
            set => PhysicsSettings.PhysicsWorldGravityX = value;
        }

        [Inspectable("RoomProperties_GravityY", Category = "RoomProperties_Physics", Order = 310)]
        public float PhysicsWorldGravityY
        {
            get => PhysicsSettings.PhysicsWorldGravityY;
            set => PhysicsSettings.PhysicsWorldGravityY = value;
        }

        [Inspectable("RoomProperties_PixsToMeters", Category = "RoomProperties_Physics", Order = 310)]
        public float PhysicsWorldPixToMetres
        {
            get => PhysicsSettings.PhysicsWorldPixToMetres;
            set => PhysicsSettings.PhysicsWorldPixToMetres = value;
        }
    }
}
