/*
 * Holds a room's four physics values and lets them follow another room's physics settings. While
 * inheritPhysicsSettings is on and inheritedRoom is set, each getter returns the parent's value.
 * Setting any value while a parent is linked breaks inheritance first, then stores the new value.
 * Change notifications go to local watchers and are then forwarded to Owner, the room that makes
 * itself owner; undo hooks also pass through to Owner.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

using SolbeTec.Inspector;

namespace SolbeTec.Resources
{
    [DataContract]
    public class GMRoomPhysicsSettings : IChangeable
    {
        private GMRoom mInheritedRoom;
        public GMRoom inheritedRoom
        {
            get { return Changeable.GetValue(mInheritedRoom); }
            set
            {
                // Registers OnInheritedRoomChange on the new room through Changeable.SetResource,
                // then raises a change named inheritedRoom, the caller member name.
                Changeable.SetResource(ref mInheritedRoom, value, OnInheritedRoomChange, null);
                Throw_Change();
            }
        }

        /// <summary>
        /// When the linked room reports a change, the owning room is marked dirty.
        /// </summary>
        private void OnInheritedRoomChange(object _sender, string _property)
        {
            (Owner as GMRoom)?.SetDirty();
        }

        /// <summary>
        /// The parent's settings, or null when no room is linked; a non-null value also makes every
        /// setter break inheritance.
        /// </summary>
        private GMRoomPhysicsSettings inheritedSettings
        {
            get
            {
                var room = inheritedRoom;
                if (room == null)
                    return null;

                return room.physicsSettings;
            }
        }

        private bool mInheritPhysicsSettings = false;
        [DataMember]
        public bool inheritPhysicsSettings
        {
            get { return Changeable.GetValue(mInheritPhysicsSettings); }
            set
            {
                // When turning on, the copy is made before the flag is stored. UpdateInheritance
                // writes through the public setters, which call BreakInheritance, and that resets
                // the flag only if it was already true; storing the flag first would switch
                // inheritance straight back off.
                var wasInheriting = inheritPhysicsSettings;
                if(value == true)
                {
                    UpdateInheritance();
                }

                Changeable.SetValueAndThrowChangeIn(value, ref mInheritPhysicsSettings, this, nameof(inheritPhysicsSettings), true);

                // When turning off, the flag is stored first for the same reason. The parent's
                // current values are then copied, so the room keeps what it showed while
                // inheriting.
                if (wasInheriting == true && value == false)
                {
                    UpdateInheritance();
                }
            }
        }

        private bool mPhysicsWorld;
        [DataMember]
        [CanInherit]
        public bool PhysicsWorld
        {
            get
            {
                // Example: inheriting from a parent whose PhysicsWorld is true returns true
                // whatever mPhysicsWorld holds.
                return (inheritPhysicsSettings == true && inheritedSettings != null) ? inheritedSettings.PhysicsWorld : Changeable.GetValue(mPhysicsWorld);
            }
            set
            {
                // Any write made while a parent is linked leaves inheritance, including writes
                // from UpdateInheritance; since the flag is already false at that point,
                // BreakInheritance only re-stores false.
                if (inheritedSettings != null)
                {
                    BreakInheritance();
                }
                Changeable.SetValueAndThrowChangeIn(value, ref mPhysicsWorld, this, nameof(PhysicsWorld), true);
            }
        }

        private float mPhysicsWorldGravityX;
        [DataMember]
        [CanInherit]
        public float PhysicsWorldGravityX
        {
            get
            {
                return (inheritPhysicsSettings == true && inheritedSettings != null) ? inheritedSettings.PhysicsWorldGravityX : Changeable.GetValue(mPhysicsWorldGravityX);
            }
            set
            {
                if (inheritedSettings != null)
                {
                    BreakInheritance();
                }
                Changeable.SetValueAndThrowChangeIn(value, ref mPhysicsWorldGravityX, this, nameof(PhysicsWorldGravityX), true);
            }
        }

        /// <summary>
        /// Defaults are gravity (0, 10) and 0.1 pixels-to-metres.
        /// </summary>
        private float mPhysicsWorldGravityY = 10;
        [DataMember]
        [CanInherit]
        public float PhysicsWorldGravityY
        {
            get
            {
                return (inheritPhysicsSettings == true && inheritedSettings != null) ? inheritedSettings.PhysicsWorldGravityY : Changeable.GetValue(mPhysicsWorldGravityY);
            }
            set
            {
                if (inheritedSettings != null)
                {
                    BreakInheritance();
                }
                Changeable.SetValueAndThrowChangeIn(value, ref mPhysicsWorldGravityY, this, nameof(PhysicsWorldGravityY), true);
            }
        }

        private float mPhysicsWorldPixToMetres = 0.1f;
        [DataMember]
        [CanInherit]
        public float PhysicsWorldPixToMetres
        {
            get
            {
                return (inheritPhysicsSettings == true && inheritedSettings != null) ? inheritedSettings.PhysicsWorldPixToMetres : Changeable.GetValue(mPhysicsWorldPixToMetres);
            }
            set
            {
                if (inheritedSettings != null)
                {
                    BreakInheritance();
                }
                Changeable.SetValueAndThrowChangeIn(value, ref mPhysicsWorldPixToMetres, this, nameof(PhysicsWorldPixToMetres), true);
            }
        }

        bool IChangeable.EventsSuppressed { get; set; }

        void IChangeable.PreUndo()
        {
            Owner?.PreUndo();
        }

        /// <summary>
        /// Undo and Redo return this object itself; the Pre and Post hooks only pass through to
        /// Owner.
        /// </summary>
        object IChangeable.Undo()
        {
            return this;
        }

        void IChangeable.PostUndo()
        {
            Owner?.PostUndo();
        }

        void IChangeable.PreRedo()
        {
            Owner?.PreRedo();
        }

        object IChangeable.Redo()
        {
            return this;
        }

        void IChangeable.PostRedo()
        {
            Owner?.PostRedo();
        }

        /// <summary>
        /// Null commands are dropped; others go to the owner.
        /// </summary>
        void IChangeable.StoreUndoCommand(IUndoCommand _cmd)
        {
            if (_cmd == null)
                return;
            Owner?.StoreUndoCommand(_cmd);
        }

        /// <summary>
        /// Notifies watchers of _property here, then repeats the notification on Owner with the
        /// same object, so listeners on the room also see settings changes.
        /// </summary>
        public void Throw_Change(
            [System.Runtime.CompilerServices.CallerMemberName] string _property = null,
            object _object = null, bool _setDirty = true)
        {
            if (_object == null)
                _object = this;

            Changeable.ThrowChangeIn(watchedProperties, _property, _object);

            Owner?.Throw_Change(_property, _object, _setDirty);
        }

        /// <summary>
        /// Callbacks per property name, filled and emptied through the watch methods below.
        /// </summary>
        private readonly Dictionary<string, List<ChangedEventCallback>> watchedProperties =
            new Dictionary<string, List<ChangedEventCallback>>();

        [InspectableIgnore]
        [UndoDisable]
        [IgnoreDataMember]
        public IChangeable Owner { get; set; }

        void IChangeable.StartWatchingForChange(ChangedEventCallback _callback, string _property)
        {
            Changeable.StartWatchingForChangeIn(watchedProperties, _callback, _property);
        }

        void IChangeable.StopWatchingForChange(ChangedEventCallback _callback, string _property)
        {
            Changeable.StopWatchingForChangeIn(watchedProperties, _callback, _property);
        }

        /// <summary>
        /// Turns inheritance off. When it had been on, the setter has already copied the parent's
        /// values, and this second pass repeats the copy and raises the change.
        /// </summary>
        internal void BreakInheritance()
        {
            var oldInherit = inheritPhysicsSettings;
            inheritPhysicsSettings = false;

            if (oldInherit == true)
            {
                UpdateInheritance();
            }
        }

        private void UpdateInheritance()
        {
            var inherited = inheritedSettings;
            if (inherited != null)
            {
                // Reflection copies every public property marked CanInherit, here the four physics
                // values. It reads the parent's getters, which may inherit in turn, and writes
                // through this object's setters.
                var mythings = GetType().GetProperties();
                foreach(var curr in mythings)
                {
                    if (curr.IsDefined(typeof(CanInheritAttribute)))
                    {
                        curr.SetValue(this, curr.GetValue(inherited));
                    }                    
                }
            }
            // Raised even when no parent is linked.
            Throw_Change(nameof(inheritPhysicsSettings));
        }

    }
}
