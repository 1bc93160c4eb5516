/*
 * Keeps room settings that a room can hold itself or read from a parent: room size and
 * persistence, view use and clearing, and each single view. All three classes follow one pattern.
 * Each inheritable property is tagged [CanInherit], and its getter returns the parent's value
 * while the inherit flag is on and a parent is linked. Its setter turns inheritance off before
 * storing a local value. Switching the flag copies the parent's current values into the local
 * fields by reflection, so with a parent linked the values shown stay the same. Every change goes
 * to local watchers and then up through Owner, and the undo and redo hooks only forward to Owner.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using SolbeTec.Inspector;

namespace SolbeTec.Resources
{
	/// <summary>
	/// The size and persistence of a room, which a child room may take from its parent.
	/// </summary>
	[DataContract]
	public class GMRoomSettings : IChangeable
	{
		private GMRoom mInheritedRoom;
		/// <summary>
		/// The room whose roomSettings this object may take values from. It has no [DataMember], so
		/// it is left out of the data contract. Through the caller-member-name default of
		/// Throw_Change, its setter reports a change named inheritedRoom.
		/// </summary>
		public GMRoom inheritedRoom
		{
			get { return Changeable.GetValue(mInheritedRoom); }
			set { Changeable.SetResource(ref mInheritedRoom, value, OnInheritedRoomChange, null); Throw_Change(); }
		}

		/// <summary>
		/// Callback handed to Changeable.SetResource for the linked parent room. It marks the
		/// owning room dirty and does nothing when Owner is null or is not a GMRoom.
		/// </summary>
		private void OnInheritedRoomChange(object _sender, string _property) { (Owner as GMRoom)?.SetDirty(); }

		/// <summary>
		/// Null when no parent room is linked. Every getter below then falls back to its local
		/// field, even if inheritRoomSettings is true.
		/// </summary>
		private GMRoomSettings inheritedSettings => inheritedRoom?.roomSettings;

		private bool minheritRoomSettings;
		[DataMember]
		public bool inheritRoomSettings
		{
			get { return Changeable.GetValue(minheritRoomSettings); }
			set
			{
				// Read before the assignment because the second copy below must know whether
				// inheritance is being switched off.
				var wasInheriting = inheritRoomSettings;
				// When switching on, the parent's values are copied into the local fields while
				// the flag still holds its old value. The local fields therefore already match
				// what the getters will show once the flag is true.
				if (value) UpdateInheritance();
				Changeable.SetValueAndThrowChangeIn(value, ref minheritRoomSettings, this, nameof(inheritRoomSettings), true);
				// When switching off, the parent's values are copied again after the flag is
				// false, so the local fields start from the values shown while inheriting. Inside
				// this copy, each setter's BreakInheritance sees the flag already false and does
				// not copy again.
				if (wasInheriting && !value) UpdateInheritance();
			}
		}

		/// <summary>
		/// Local default, used when not inheriting or when no parent is linked.
		/// </summary>
		private int mWidth = 1366;
		[DataMember]
		[CanInherit]
		public int Width
		{
			// Reads through the parent's own getter, so a parent that itself inherits passes on
			// its grandparent's value.
			get { return (inheritRoomSettings && inheritedSettings != null) ? inheritedSettings.Width : Changeable.GetValue(mWidth); }
			set
			{
				// Assigning while a parent is linked ends inheritance. Example: the parent is 1920
				// by 1080 and the child inherits. Setting the child's Width to 800 first copies
				// 1920, 1080 and persistent into the child's fields, then clears the flag, then
				// stores 800. The child ends at 800 by 1080.
				if (inheritedSettings != null) BreakInheritance();
				Changeable.SetValueAndThrowChangeIn(value, ref mWidth, this, nameof(Width), true);
			}
		}
		private int mHeight = 768;
		[DataMember]
		[CanInherit]
		public int Height
		{
			get { return (inheritRoomSettings && inheritedSettings != null) ? inheritedSettings.Height : Changeable.GetValue(mHeight); }
			set
			{
				if (inheritedSettings != null) BreakInheritance();
				Changeable.SetValueAndThrowChangeIn(value, ref mHeight, this, nameof(Height), true);
			}
		}
		private bool mpersistent;
		[DataMember]
		[CanInherit]
		public bool persistent
		{
			get { return (inheritRoomSettings && inheritedSettings != null) ? inheritedSettings.persistent : Changeable.GetValue(mpersistent); }
			set
			{
				if (inheritedSettings != null) BreakInheritance();
				Changeable.SetValueAndThrowChangeIn(value, ref mpersistent, this, nameof(persistent), true);
			}
		}

		/// <summary>
		/// Watchers keyed by property name. StartWatchingForChange fills it and Throw_Change reads
		/// it.
		/// </summary>
		private readonly Dictionary<string, List<ChangedEventCallback>> watchedProperties = new Dictionary<string, List<ChangedEventCallback>>();
		/// <summary>
		/// Next link in the change chain, hidden from the inspector, undo and serialization. Every
		/// change and undo notification raised here is passed to it.
		/// </summary>
		[InspectableIgnore][UndoDisable][IgnoreDataMember] public IChangeable Owner { get; set; }
		bool IChangeable.EventsSuppressed { get; set; }
		void IChangeable.PreUndo() { Owner?.PreUndo(); }
		/// <summary>
		/// Undo and Redo do no work of their own and return this object. The Pre and Post hooks
		/// around them only forward to Owner.
		/// </summary>
		object IChangeable.Undo() { return this; }
		void IChangeable.PostUndo() { Owner?.PostUndo(); }
		void IChangeable.PreRedo() { Owner?.PreRedo(); }
		object IChangeable.Redo() { return this; }
		void IChangeable.PostRedo() { Owner?.PostRedo(); }
		/// <summary>
		/// Null commands are dropped. Non-null ones are stored by Owner, so without an Owner
		/// nothing is recorded.
		/// </summary>
		void IChangeable.StoreUndoCommand(IUndoCommand _cmd) { if (_cmd != null) Owner?.StoreUndoCommand(_cmd); }
		/// <summary>
		/// Notifies this object's watchers first, then passes the same property name and object to
		/// Owner, so a settings change reaches the room and beyond. When no object is given, this
		/// settings object is sent as the source.
		/// </summary>
		public void Throw_Change([System.Runtime.CompilerServices.CallerMemberName] string _property = null, object _object = null, bool _setDirty = true)
		{
			if (_object == null) _object = this;
			Changeable.ThrowChangeIn(watchedProperties, _property, _object);
			Owner?.Throw_Change(_property, _object, _setDirty);
		}
		void IChangeable.StartWatchingForChange(ChangedEventCallback _callback, string _property) { Changeable.StartWatchingForChangeIn(watchedProperties, _callback, _property); }
		void IChangeable.StopWatchingForChange(ChangedEventCallback _callback, string _property) { Changeable.StopWatchingForChangeIn(watchedProperties, _callback, _property); }

		/// <summary>
		/// Clearing the flag through its setter already copies the parent's values when inheritance
		/// was on. The UpdateInheritance call here then runs that copy once more and raises one
		/// more change for the flag. When inheritance was already off, only the flag assignment
		/// runs.
		/// </summary>
		internal void BreakInheritance()
		{
			var oldInherit = inheritRoomSettings;
			inheritRoomSettings = false;
			if (oldInherit) UpdateInheritance();
		}

		/// <summary>
		/// Copies each public property tagged [CanInherit] from the parent through this object's
		/// own setters, which write the local fields. The flag and the parent link carry no tag and
		/// are never copied. With no parent linked, nothing is copied.
		/// </summary>
		private void UpdateInheritance()
		{
			var inherited = inheritedSettings;
			if (inherited != null)
				foreach (var curr in GetType().GetProperties())
					if (curr.IsDefined(typeof(CanInheritAttribute), true)) curr.SetValue(this, curr.GetValue(inherited));
			// Raised under the flag's name even when nothing was copied, so watchers of the flag
			// hear of every update.
			Throw_Change(nameof(inheritRoomSettings));
		}
	}

	/// <summary>
	/// Whether a room uses views and how it clears, which a child room may take from its parent.
	/// </summary>
	[DataContract]
	public class GMRoomViewSettings : IChangeable
	{
		/// <summary>
		/// Linked the same way as in GMRoomSettings, but the settings taken from the parent are its
		/// viewSettings.
		/// </summary>
		private GMRoom mInheritedRoom;
		public GMRoom inheritedRoom
		{
			get { return Changeable.GetValue(mInheritedRoom); }
			set { Changeable.SetResource(ref mInheritedRoom, value, OnInheritedRoomChange, null); Throw_Change(); }
		}

		private void OnInheritedRoomChange(object _sender, string _property) { (Owner as GMRoom)?.SetDirty(); }

		/// <summary>
		/// Null without a parent room, which makes the getters below use their local fields
		/// regardless of inheritViewSettings.
		/// </summary>
		private GMRoomViewSettings inheritedSettings => inheritedRoom?.viewSettings;

		private bool minheritViewSettings;
		[DataMember]
		public bool inheritViewSettings
		{
			get { return Changeable.GetValue(minheritViewSettings); }
			set
			{
				// Same copying order as inheritRoomSettings: copy before switching on, copy again
				// after switching off.
				var wasInheriting = inheritViewSettings;
				if (value) UpdateInheritance();
				Changeable.SetValueAndThrowChangeIn(value, ref minheritViewSettings, this, nameof(inheritViewSettings), true);
				if (wasInheriting && !value) UpdateInheritance();
			}
		}

		private bool menableViews;
		[DataMember]
		[CanInherit]
		public bool enableViews
		{
			// Returns the parent's value only when both the flag is on and a parent room is
			// linked.
			get { return (inheritViewSettings && inheritedSettings != null) ? inheritedSettings.enableViews : Changeable.GetValue(menableViews); }
			set
			{
				if (inheritedSettings != null) BreakInheritance();
				Changeable.SetValueAndThrowChangeIn(value, ref menableViews, this, nameof(enableViews), true);
			}
		}
		private bool mclearViewBackground;
		[DataMember]
		[CanInherit]
		public bool clearViewBackground
		{
			get { return (inheritViewSettings && inheritedSettings != null) ? inheritedSettings.clearViewBackground : Changeable.GetValue(mclearViewBackground); }
			set
			{
				if (inheritedSettings != null) BreakInheritance();
				Changeable.SetValueAndThrowChangeIn(value, ref mclearViewBackground, this, nameof(clearViewBackground), true);
			}
		}
		/// <summary>
		/// Starts true, while enableViews and clearViewBackground start false.
		/// </summary>
		private bool mclearDisplayBuffer = true;
		[DataMember]
		[CanInherit]
		public bool clearDisplayBuffer
		{
			get { return (inheritViewSettings && inheritedSettings != null) ? inheritedSettings.clearDisplayBuffer : Changeable.GetValue(mclearDisplayBuffer); }
			set
			{
				// Any assignment with a parent linked ends inheritance for all three view flags,
				// not only this one, after copying the parent's values.
				if (inheritedSettings != null) BreakInheritance();
				Changeable.SetValueAndThrowChangeIn(value, ref mclearDisplayBuffer, this, nameof(clearDisplayBuffer), true);
			}
		}

		private readonly Dictionary<string, List<ChangedEventCallback>> watchedProperties = new Dictionary<string, List<ChangedEventCallback>>();
		[InspectableIgnore][UndoDisable][IgnoreDataMember] public IChangeable Owner { get; set; }
		bool IChangeable.EventsSuppressed { get; set; }
		void IChangeable.PreUndo() { Owner?.PreUndo(); }
		object IChangeable.Undo() { return this; }
		void IChangeable.PostUndo() { Owner?.PostUndo(); }
		void IChangeable.PreRedo() { Owner?.PreRedo(); }
		object IChangeable.Redo() { return this; }
		void IChangeable.PostRedo() { Owner?.PostRedo(); }
		void IChangeable.StoreUndoCommand(IUndoCommand _cmd) { if (_cmd != null) Owner?.StoreUndoCommand(_cmd); }
		public void Throw_Change([System.Runtime.CompilerServices.CallerMemberName] string _property = null, object _object = null, bool _setDirty = true)
		{
			if (_object == null) _object = this;
			Changeable.ThrowChangeIn(watchedProperties, _property, _object);
			Owner?.Throw_Change(_property, _object, _setDirty);
		}
		void IChangeable.StartWatchingForChange(ChangedEventCallback _callback, string _property) { Changeable.StartWatchingForChangeIn(watchedProperties, _callback, _property); }
		void IChangeable.StopWatchingForChange(ChangedEventCallback _callback, string _property) { Changeable.StopWatchingForChangeIn(watchedProperties, _callback, _property); }

		/// <summary>
		/// Same steps as GMRoomSettings.BreakInheritance, applied to inheritViewSettings.
		/// </summary>
		internal void BreakInheritance()
		{
			var oldInherit = inheritViewSettings;
			inheritViewSettings = false;
			if (oldInherit) UpdateInheritance();
		}

		/// <summary>
		/// Only enableViews, clearViewBackground and clearDisplayBuffer carry [CanInherit], so only
		/// those three are copied.
		/// </summary>
		private void UpdateInheritance()
		{
			var inherited = inheritedSettings;
			if (inherited != null)
				foreach (var curr in GetType().GetProperties())
					if (curr.IsDefined(typeof(CanInheritAttribute), true)) curr.SetValue(this, curr.GetValue(inherited));
			Throw_Change(nameof(inheritViewSettings));
		}
	}

	/// <summary>
	/// One view of a room: the part of the room shown and where on screen, which a child room may take from its parent.
	/// </summary>
	[DataContract]
	public class GMRView : IChangeable
	{
		/// <summary>
		/// The parent is linked directly as a GMRView rather than through a room. The field is read
		/// and written plainly, without Changeable.GetValue or SetResource, so no callback marks a
		/// room dirty when the parent view changes.
		/// </summary>
		private GMRView mInheritedSettings;
		public GMRView inheritedSettings
		{
			get { return mInheritedSettings; }
			set { mInheritedSettings = value; Throw_Change(); }
		}

		private GMObject mObjectId;
		/// <summary>
		/// Written and read through ResourceLinkConverter. Unlike the other properties, its getter
		/// reads the field directly rather than through Changeable.GetValue.
		/// </summary>
		[DataMember]
		[JsonConverter(typeof(ResourceLinkConverter))]
		[CanInherit]
		public GMObject objectId
		{
			get { return (inherit && inheritedSettings != null) ? inheritedSettings.objectId : mObjectId; }
			// As with the other setters, assigning while a parent view is linked ends inheritance
			// before the new object is stored.
			set { if (inheritedSettings != null) BreakInheritance(); Changeable.SetValueAndThrowChangeIn(value, ref mObjectId, this, nameof(objectId), true); }
		}

		private bool minherit;
		[DataMember]
		public bool inherit
		{
			get { return Changeable.GetValue(minherit); }
			set
			{
				// Same copying order as the room settings flags: copy before switching on, copy
				// again after switching off.
				var wasInheriting = inherit;
				if (value) UpdateInheritance();
				Changeable.SetValueAndThrowChangeIn(value, ref minherit, this, nameof(inherit), true);
				if (wasInheriting && !value) UpdateInheritance();
			}
		}

		private bool mvisible;
		[DataMember]
		[CanInherit]
		public bool visible
		{
			// A view with inherit on but no parent linked shows its own stored values.
			get { return (inherit && inheritedSettings != null) ? inheritedSettings.visible : Changeable.GetValue(mvisible); }
			set
			{
				if (inheritedSettings != null) BreakInheritance();
				Changeable.SetValueAndThrowChangeIn(value, ref mvisible, this, nameof(visible), true);
			}
		}
		private int mxview;
		[DataMember]
		[CanInherit]
		public int xview
		{
			get { return (inherit && inheritedSettings != null) ? inheritedSettings.xview : Changeable.GetValue(mxview); }
			set
			{
				if (inheritedSettings != null) BreakInheritance();
				Changeable.SetValueAndThrowChangeIn(value, ref mxview, this, nameof(xview), true);
			}
		}
		private int myview;
		[DataMember]
		[CanInherit]
		public int yview
		{
			get { return (inherit && inheritedSettings != null) ? inheritedSettings.yview : Changeable.GetValue(myview); }
			set
			{
				if (inheritedSettings != null) BreakInheritance();
				Changeable.SetValueAndThrowChangeIn(value, ref myview, this, nameof(yview), true);
			}
		}
		/// <summary>
		/// The view and port sizes both default to 1366 by 768, the same as the room default in
		/// GMRoomSettings.
		/// </summary>
		private int mwview = 1366;
		[DataMember]
		[CanInherit]
		public int wview
		{
			get { return (inherit && inheritedSettings != null) ? inheritedSettings.wview : Changeable.GetValue(mwview); }
			set
			{
				if (inheritedSettings != null) BreakInheritance();
				Changeable.SetValueAndThrowChangeIn(value, ref mwview, this, nameof(wview), true);
			}
		}
		private int mhview = 768;
		[DataMember]
		[CanInherit]
		public int hview
		{
			get { return (inherit && inheritedSettings != null) ? inheritedSettings.hview : Changeable.GetValue(mhview); }
			set
			{
				if (inheritedSettings != null) BreakInheritance();
				Changeable.SetValueAndThrowChangeIn(value, ref mhview, this, nameof(hview), true);
			}
		}
		private int mxport;
		[DataMember]
		[CanInherit]
		public int xport
		{
			get { return (inherit && inheritedSettings != null) ? inheritedSettings.xport : Changeable.GetValue(mxport); }
			set
			{
				if (inheritedSettings != null) BreakInheritance();
				Changeable.SetValueAndThrowChangeIn(value, ref mxport, this, nameof(xport), true);
			}
		}
		private int myport;
		[DataMember]
		[CanInherit]
		public int yport
		{
			get { return (inherit && inheritedSettings != null) ? inheritedSettings.yport : Changeable.GetValue(myport); }
			set
			{
				if (inheritedSettings != null) BreakInheritance();
				Changeable.SetValueAndThrowChangeIn(value, ref myport, this, nameof(yport), true);
			}
		}
		private int mwport = 1366;
		[DataMember]
		[CanInherit]
		public int wport
		{
			get { return (inherit && inheritedSettings != null) ? inheritedSettings.wport : Changeable.GetValue(mwport); }
			set
			{
				if (inheritedSettings != null) BreakInheritance();
				Changeable.SetValueAndThrowChangeIn(value, ref mwport, this, nameof(wport), true);
			}
		}
		private int mhport = 768;
		[DataMember]
		[CanInherit]
		public int hport
		{
			get { return (inherit && inheritedSettings != null) ? inheritedSettings.hport : Changeable.GetValue(mhport); }
			set
			{
				if (inheritedSettings != null) BreakInheritance();
				Changeable.SetValueAndThrowChangeIn(value, ref mhport, this, nameof(hport), true);
			}
		}
		/// <summary>
		/// Both borders default to 32.
		/// </summary>
		private int mhborder = 32;
		[DataMember]
		[CanInherit]
		public int hborder
		{
			get { return (inherit && inheritedSettings != null) ? inheritedSettings.hborder : Changeable.GetValue(mhborder); }
			set
			{
				if (inheritedSettings != null) BreakInheritance();
				Changeable.SetValueAndThrowChangeIn(value, ref mhborder, this, nameof(hborder), true);
			}
		}
		private int mvborder = 32;
		[DataMember]
		[CanInherit]
		public int vborder
		{
			get { return (inherit && inheritedSettings != null) ? inheritedSettings.vborder : Changeable.GetValue(mvborder); }
			set
			{
				if (inheritedSettings != null) BreakInheritance();
				Changeable.SetValueAndThrowChangeIn(value, ref mvborder, this, nameof(vborder), true);
			}
		}
		/// <summary>
		/// Both speeds default to -1.
		/// </summary>
		private int mhspeed = -1;
		[DataMember]
		[CanInherit]
		public int hspeed
		{
			get { return (inherit && inheritedSettings != null) ? inheritedSettings.hspeed : Changeable.GetValue(mhspeed); }
			set
			{
				if (inheritedSettings != null) BreakInheritance();
				Changeable.SetValueAndThrowChangeIn(value, ref mhspeed, this, nameof(hspeed), true);
			}
		}
		private int mvspeed = -1;
		[DataMember]
		[CanInherit]
		public int vspeed
		{
			get { return (inherit && inheritedSettings != null) ? inheritedSettings.vspeed : Changeable.GetValue(mvspeed); }
			set
			{
				if (inheritedSettings != null) BreakInheritance();
				Changeable.SetValueAndThrowChangeIn(value, ref mvspeed, this, nameof(vspeed), true);
			}
		}

		/// <summary>
		/// Same IChangeable plumbing as the two settings classes above: local watchers first, then
		/// Owner.
		/// </summary>
		private readonly Dictionary<string, List<ChangedEventCallback>> watchedProperties = new Dictionary<string, List<ChangedEventCallback>>();
		[InspectableIgnore][UndoDisable][IgnoreDataMember] public IChangeable Owner { get; set; }
		bool IChangeable.EventsSuppressed { get; set; }
		void IChangeable.PreUndo() { Owner?.PreUndo(); }
		object IChangeable.Undo() { return this; }
		void IChangeable.PostUndo() { Owner?.PostUndo(); }
		void IChangeable.PreRedo() { Owner?.PreRedo(); }
		object IChangeable.Redo() { return this; }
		void IChangeable.PostRedo() { Owner?.PostRedo(); }
		void IChangeable.StoreUndoCommand(IUndoCommand _cmd) { if (_cmd != null) Owner?.StoreUndoCommand(_cmd); }
		public void Throw_Change([System.Runtime.CompilerServices.CallerMemberName] string _property = null, object _object = null, bool _setDirty = true)
		{
			if (_object == null) _object = this;
			Changeable.ThrowChangeIn(watchedProperties, _property, _object);
			Owner?.Throw_Change(_property, _object, _setDirty);
		}
		void IChangeable.StartWatchingForChange(ChangedEventCallback _callback, string _property) { Changeable.StartWatchingForChangeIn(watchedProperties, _callback, _property); }
		void IChangeable.StopWatchingForChange(ChangedEventCallback _callback, string _property) { Changeable.StopWatchingForChangeIn(watchedProperties, _callback, _property); }

		/// <summary>
		/// Clears inherit through its setter, then copies again only when inheritance had been on.
		/// </summary>
		internal void BreakInheritance()
		{
			var oldInherit = inherit;
			inherit = false;
			if (oldInherit) UpdateInheritance();
		}

		/// <summary>
		/// Copies objectId, visible, the view and port rectangles, the borders and the speeds from
		/// the parent view. These are exactly the public properties tagged [CanInherit].
		/// </summary>
		private void UpdateInheritance()
		{
			var inherited = inheritedSettings;
			if (inherited != null)
				foreach (var curr in GetType().GetProperties())
					if (curr.IsDefined(typeof(CanInheritAttribute), true)) curr.SetValue(this, curr.GetValue(inherited));
			// Raised under inherit's name whether or not a parent view was linked.
			Throw_Change(nameof(inherit));
		}
	}
}
