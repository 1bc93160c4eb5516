using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using SolbeTec.Resources;

namespace SolbeTec.Core.Utils {

	/// <summary>
	/// Tracks a set of objects while an edit runs, then keeps only the properties that changed as
	/// undo and redo values, plus the resources deleted or added by the edit.
	/// </summary>
	public class ResourceUndoAction : UndoAction {

		/// <summary>
		/// Snapshot of every tracked object's public properties taken when tracking starts; it is
		/// the source of the undo values and is cleared by Finish.
		/// </summary>
		private Dictionary<object, Dictionary<string, object>> DomainState;
		internal Dictionary<object, UndoState>		UndoStates		= new Dictionary<object, UndoState>();
		/// <summary>
		/// Per object, the properties touched during the edit; during RestoreState it holds the
		/// values being applied instead.
		/// </summary>
		private Dictionary<object, Dictionary<string, object>>	Storage			= new Dictionary<object, Dictionary<string, object>>();
		/// <summary>
		/// Order in which properties are written back on undo or redo; a property touched again
		/// moves to the end so later dependent changes are replayed after it.
		/// </summary>
		private List<PropertyAction>				PropertyActions		= new List<PropertyAction>();
		private List<object>							DeletedObjects		{ get; set; }
		private List<object>							AddedObjects		{ get; set; }


		/// <summary>
		/// A single enumerable is unpacked so each element is tracked, and AddToDomain unpacks
		/// nested enumerables further.
		/// </summary>
		internal void SetDomainObjects(object _objectsToTrack) {
			ActionState		= eUndoActionState.Creating;
			DomainState		= new Dictionary<object, Dictionary<string, object>>();

			if (_objectsToTrack is IEnumerable) {
				IEnumerable enumerable = _objectsToTrack as IEnumerable;
				foreach (object o in enumerable) {
					AddToDomain(o);
				}
			}
			else {
				AddToDomain(_objectsToTrack);
			}
		}

		private void AddToDomain(object _resource) {
			
			if (_resource is IEnumerable) {
				foreach (object o in _resource as IEnumerable)	AddToDomain(o);
				return;
			}

			Dictionary<string, object> values = null;
			// An object already tracked keeps its first snapshot and is not subscribed twice, so
			// duplicates in the input are harmless.
			if (!DomainState.TryGetValue(_resource, out values)) {
				values = new Dictionary<string, object>();
				StoreObjectState(_resource, values);
				if (_resource is IChangeable)	(_resource as IChangeable).StartWatchingForChange(new ChangedEventCallback(StorePropertyValue));
				if (_resource is ResourceBase)	(_resource as ResourceBase).OnDeleted += StoreDeletedModel;
				DomainState.Add(_resource, values);
			}
		}

		private void StoreObjectState(object _resource, Dictionary<string, object> _values) {
			PropertyInfo[] properties = _resource.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty | BindingFlags.FlattenHierarchy);

			//get properties
			foreach (PropertyInfo propinfo in properties) {
				if (propinfo.IsDefined(typeof(UndoDisableAttribute))) continue;
				// With FlattenHierarchy a name can appear more than once; the first one found wins
				// and a second Add would throw.
				if (_values.ContainsKey(propinfo.Name)) continue;

				object val = propinfo.GetValue(_resource);
				// Collections are copied so later edits to the live collection don't alter the
				// snapshot. Collection properties of abstract type are left out of the snapshot
				// entirely.
				if (val is ICollection) {

					//is an array then just copy it using its clone
					if (val is Array) {
						val = (val as Array).Clone();
						_values.Add(propinfo.Name, val);
					}
					//creat a new instance of the type
					else if(!propinfo.PropertyType.IsAbstract) {
						// Assumes the concrete collection type has a constructor taking the source
						// collection; otherwise Activator throws.
						val = Activator.CreateInstance(propinfo.PropertyType, val);
						_values.Add(propinfo.Name, val);
					}
				}
				else _values.Add(propinfo.Name, val);
			}
		}

		//can't undo certain things
		public override void Cancel() {

			// Once StoreState has run, deletions and additions are recorded and cannot simply be
			// dropped.
			if ((AddedObjects != null && AddedObjects.Count > 0) || (DeletedObjects != null && DeletedObjects.Count > 0)) throw new NotSupportedException("An MVC undo action that has already been stored cannot be cancelled");
			if (ActionState != eUndoActionState.Creating) throw new NotSupportedException("Undoable MVC action must be in state 'Creating' when cancelling");

			if (OnActionCancelled.HasListeners) OnActionCancelled.Throw();

			//don't revert changes, there was no point storing state to revert to
			PropertyActions.Clear();
			UndoStates.Clear();

			Finish();
		}

		public override bool HasChanges() {
			if (UndoStates.Count == 0)		return false;        

			return true;
		}

		public override void CommitChanges() {

			if (DeletedObjects == null || DeletedObjects.Count == 0) return;

			// Deleted resources stay restorable until the action is committed; only then are they
			// deleted for good.
			foreach (object obj in DeletedObjects) (obj as ResourceBase)?.Delete();
			DeletedObjects.Clear();
		}

		public override void DiscardChanges() {
			if (AddedObjects != null)	AddedObjects.Clear();
			//no need to do anything else
		}

		/// <summary>
		/// Snapshots a resource at the moment it is deleted so StoreState can find it in Storage
		/// even if no property change was reported.
		/// </summary>
		internal void StoreDeletedModel(object _sender) {
			//store the object state as it is now
			Dictionary<string, object> values;
			if (!Storage.TryGetValue(_sender, out values)) {
				values = new Dictionary<string, object>();
				StoreObjectState(_sender, values);
				Storage.Add(_sender, values);
			}
		}

		internal void StorePropertyValue(object _sender, string _property) {

			string property = _property;

			//test the member is public
			Type resourceType = _sender.GetType();
			Type propertyType = null;
			try {
				PropertyInfo propInfo = resourceType.GetProperty(property);
				if (propInfo == null) {
					// Falls back to the part after the first dot, so a name such as "A.B" is
					// looked up as "B"; the stored key is then that shorter name.
					string[] split = property.Split('.');
					if (split.Length > 1) {
						property = split[1];
						propInfo = resourceType.GetProperty(property);
					}
				}
				propertyType = propInfo != null && !(propInfo.IsDefined(typeof(UndoDisableAttribute))) ? propInfo.PropertyType : null;
			}
			catch (Exception exc) {
				// Only these two are logged and ignored; any other failure propagates.
				if (exc is AmbiguousMatchException || exc is NullReferenceException) {
					Log.WriteLine(eLog.Default, Language.GetString("UndoAction_AmbigousPropertyMatch", _property));
					return;
				}
				else throw exc;
			}
			if (propertyType == null) return;

			//first get the object current state, must store the object's current values and all its depenedants current value
			//get state dictionary
			Dictionary<string, object> values = null;
			if (!Storage.TryGetValue(_sender, out values)) {
				values = new Dictionary<string, object>();
				Storage.Add(_sender, values);
			}

			//store off active value, not the new one that is about to change
			if (!values.ContainsKey(property)) {
				Dictionary<string, object> state = null;
				DomainState.TryGetValue(_sender, out state);
				// Changes on objects outside the tracked set, or to properties left out of the
				// snapshot, are ignored, though Storage keeps an empty entry for the sender.
				if (state == null || !state.ContainsKey(property)) return;
				// Keeps the value from the start of the edit, not any intermediate value, so
				// repeated changes undo in one step.
				values[property] = state[property];

				PropertyActions.Add(new PropertyAction(_sender, property));
			}
			//otherwise move this to the end as a dependent action could have been register earlier
			else {
				PropertyAction action = PropertyActions.Find(
					delegate (PropertyAction x) { return x.Resource == _sender && x.Property == property; });
				if (action != null) {
					PropertyActions.Remove(action);
					PropertyActions.Add(action);
				}
				else PropertyActions.Add(new PropertyAction(_sender, property));
			}
		}

		internal void StoreState() {

			if (ActionState != eUndoActionState.Creating) throw new NotSupportedException("Undoable MVC action must be in state 'Creating' when storing state");

			DeletedObjects = new List<object>();
			AddedObjects = new List<object>();

			foreach (KeyValuePair<object, Dictionary<string, object>> pair in Storage) {
				object obj = pair.Key;
				Dictionary<string, object> undoDict = pair.Value;
				Dictionary<string, object> newState = null;

				// An object only reached through deletion has no snapshot, so its undo values come
				// out null.
				if (!DomainState.TryGetValue(obj, out newState)) newState = new Dictionary<string, object>();

				UndoState state = new UndoState();
				state.Object = obj;
				//comparing to original state, need to now create new dictionaries of the new state
				if (undoDict.Count > 0) {

					Dictionary<string, object> undo = new Dictionary<string, object>();
					Dictionary<string, object> redo = new Dictionary<string, object>();

					//testing to see which values have actually changed
					foreach (KeyValuePair<string, object> redoInfo in undoDict) {
						PropertyInfo prop = obj.GetType().GetProperty(redoInfo.Key);
						// The current live value becomes the redo value; collections are copied
						// for the same reason as in StoreObjectState.
						object newValue = prop.GetValue(obj);
						if (newValue is ICollection) {
							if (newValue is Array) newValue = (newValue as Array).Clone();
							else newValue = Activator.CreateInstance(prop.PropertyType, newValue);
						}

						//the undo stored values are references to the resources being stored so dont need to clone anything
						object originalValue = null;
						newState.TryGetValue(redoInfo.Key, out originalValue);

						redo.Add(redoInfo.Key, newValue);
						undo.Add(redoInfo.Key, originalValue);

						// Compares the start-of-edit value with the current one to find resources
						// removed or added by this edit.
						CheckForDeletions(redoInfo.Value, newValue, DeletedObjects);
						CheckForAdditions(redoInfo.Value, newValue, AddedObjects);
					}

					state.Undo = undo;
					state.Redo = redo;
				}

				UndoStates.Add(obj, state);
			}

			// Finish unsubscribes from all tracked objects and clears Storage and DomainState, so
			// StoreState can run only once per tracking session.
			Finish();
		}

		private void Finish() {
			Storage.Clear();
			// The callback is a newly created delegate; removal relies on delegate equality with
			// the one added earlier.
			foreach (KeyValuePair<object, Dictionary<string, object>> pair in DomainState) {
				if (pair.Key is IChangeable)	(pair.Key as IChangeable).StopWatchingForChange(new ChangedEventCallback(StorePropertyValue));
				if (pair.Key is ResourceBase)	(pair.Key as ResourceBase).OnDeleted -= new DeleteEventCallback(StoreDeletedModel);
			}

			DomainState.Clear();

			ActionState = eUndoActionState.Inactive;
		}

		private void CheckForDeletions(object _originalValue, object _newValue, List<object> _deletedObjects) {
			
			if (_originalValue == null) return;

			//check for implmentation
			if (Extensions.Implements(_originalValue.GetType(), "IEnumerable")) {
				if (_originalValue is IList) {
					IList originalValues = _originalValue as IList;
					foreach (object model in originalValues) {
						if (model is ResourceBase) {
							//if in the original collection and not in new then it was deleted
							if (_newValue == null || !(_newValue as IList).Contains(model)) TestObjectDeleted(model, _deletedObjects);
						}
					}
				}
				else if (_originalValue is IDictionary) {
					IDictionary newValues = _newValue as IDictionary;
					foreach (DictionaryEntry entities in _originalValue as IDictionary) {

						//if the key or the value is a ResourceBase type object, check whether that object has been deleted

						if (entities.Key is ResourceBase && (newValues == null || !newValues.Contains(entities.Key))) TestObjectDeleted(entities.Key, _deletedObjects);

						if (entities.Value is ResourceBase) {
							if (newValues == null || !newValues.Contains(entities.Key) || newValues[entities.Key] != entities.Value) TestObjectDeleted(entities.Value, _deletedObjects);
						}
					}
				}
			}
			else if (_originalValue != _newValue) TestObjectDeleted(_originalValue as ResourceBase, _deletedObjects);
		}

		private void TestObjectDeleted(object _object, List<object> _deletedObjects) {
			if (_object == null) return;
			
			ResourceBase rb = _object as ResourceBase;

			// Only resources already flagged Deleted count, and each is listed once.
			if (_object is ResourceBase && rb.State == ResourceState.Destroyed && !_deletedObjects.Contains(_object)) _deletedObjects.Add(_object);
		}

		private void CheckForAdditions(object _originalValue, object _newValue, List<object> _addedObjects) {

			if (_newValue == null) return;

			//check for implmentation
			if (Extensions.Implements(_newValue.GetType(), "IEnumerable")) {
				if (_newValue is IList) {
					IList newValues = _newValue as IList;
					foreach (object model in newValues) {
						if (model is ResourceBase) {
							//if in the org collection, nothing to worry bout (I hope), otherwise its added
							if (_originalValue == null || !(_originalValue as IList).Contains(model)) {
								// Objects that were tracked from the start are not counted as
								// additions.
								if (!DomainState.ContainsKey(model as ResourceBase)) _addedObjects.Add(model as ResourceBase);
							}
						}
					}
				}
				else if (_newValue is IDictionary) {
					IDictionary oldValues = _originalValue as IDictionary;
					foreach (DictionaryEntry entities in _newValue as IDictionary) {
						if (entities.Key is ResourceBase) {
							if (oldValues == null || !oldValues.Contains(entities.Key)) {
								if (!DomainState.ContainsKey(entities.Key)) _addedObjects.Add(entities.Key);
							}
						}
						if (entities.Value is ResourceBase) {
							if ((oldValues == null || !oldValues.Contains(entities.Key)) || oldValues[entities.Key] != entities.Value) {
								if (!DomainState.ContainsKey(entities.Value)) _addedObjects.Add(entities.Value);
							}
						}
					}
				}
			}
			else if (_originalValue != _newValue && !DomainState.ContainsKey(_newValue)) _addedObjects.Add(_newValue);
		}

		public override void RestoreState(eRestoreType _restore) {

			//testing against undo not being the same as !redo (ie Indeterminate value)
			ActionState = _restore == eRestoreType.Undo ? eUndoActionState.Reverting : eUndoActionState.Redoing;

			if (_restore == eRestoreType.Undo && OnUndoActionBegin.HasListeners)		OnUndoActionBegin.Throw();
			if (_restore == eRestoreType.Redo && OnRedoActionBegin.HasListeners)		OnRedoActionBegin.Throw();

			//go through each object and restore state
			foreach (KeyValuePair<object, UndoState> pair in UndoStates) {
				object obj = pair.Key;

				//if deleted, first of all restore
				if (((obj as ResourceBase)?.State == ResourceState.Destroyed)) (obj as ResourceBase).Restore();

				Dictionary<string, object> values = _restore == eRestoreType.Undo ? pair.Value.Undo : pair.Value.Redo;
				// Throws if the same object appears twice, but UndoStates keys are unique.
				Storage.Add(obj, values);
			}

			//restore properties
			for (int i = 0; i < PropertyActions.Count; i++) RestoreProperty(PropertyActions[i]);

			//delete objects
			if (_restore == eRestoreType.Redo) {
				// On redo, resources the edit deleted are deleted again after their properties are
				// set.
				foreach (object obj in DeletedObjects) {
					if (obj is ResourceBase && (obj as ResourceBase)?.State != ResourceState.Destroyed) (obj as ResourceBase)?.Delete();
				}
			}

			if (_restore == eRestoreType.Undo && OnUndoActionComplete.HasListeners)		OnUndoActionComplete.Throw();
			if (_restore == eRestoreType.Redo && OnRedoActionComplete.HasListeners)		OnRedoActionComplete.Throw();

			Storage.Clear();

			ActionState = eUndoActionState.Inactive;
		}

		private void RestoreProperty(PropertyAction _propertyAction) {

			//get stored value
			Dictionary<string, object> values = null;
			Storage.TryGetValue(_propertyAction.Resource, out values);
			// Properties with no stored value throw here, so every PropertyAction needs a matching
			// key in the chosen undo or redo set.
			object data = values[_propertyAction.Property];
			PropertyInfo property = _propertyAction.Resource.GetType().GetProperty(_propertyAction.Property);

			//need to split up collections
			if (data is IEnumerable) {
				RestoreIEnumerable(property, _propertyAction.Resource, data as IEnumerable);

			}
			else {
				//test whether restoring
				object value = GetRestoreValue(data);
				property.SetValue(_propertyAction.Resource, value);
			}
		}

		private void RestoreIEnumerable(PropertyInfo _propInfo, object _obj, IEnumerable _enumerable) {

			//exception to the IENumerable, maybe not the right way to do it?
			if (_enumerable is string) {
				_propInfo.SetValue(_obj, _enumerable as string);
			}
			else if (_enumerable is Array) {
				_propInfo.SetValue(_obj, _enumerable);
			}
			else if (_enumerable is IList) {
				IList list = _enumerable as IList;
				// Lists and dictionaries are updated in place, reviving any deleted resources they
				// contain, then assigned back.
				for (int i = 0; i < list.Count; i++) list[i] = GetRestoreValue(list[i]);

				_propInfo.SetValue(_obj, list);
			}
			else if (_enumerable is IDictionary) {
				IDictionary dictionary = _enumerable as IDictionary;
				object[] keys = new object[dictionary.Keys.Count];

				// Keys are copied first because setting values while enumerating the dictionary's
				// keys would fail.
				dictionary.Keys.CopyTo(keys, 0);
				foreach (object key in keys) dictionary[key] = GetRestoreValue(dictionary[key]);

				_propInfo.SetValue(_obj, dictionary);
			}
			else throw new NotSupportedException("Cannot restore this kind of enumerable");
		}

		private object GetRestoreValue(object _srcValue) {
			object data = _srcValue;
			//test whether the value should be restores, e.g. flagged deleted
			if (data is ResourceBase) {
				ResourceBase rb = data as ResourceBase;
				// Restoring a value that points to a deleted resource brings that resource back.
				if (ResourceState.Destroyed == rb.State) rb.Restore();
			}
			
			return data;
		}

	}
}
