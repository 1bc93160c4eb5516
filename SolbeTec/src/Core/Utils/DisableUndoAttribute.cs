/*
 * Records changes to a set of model objects so that they can later be undone and redone as one
 * action. SetDomainObjects snapshots every instance property of each tracked model and subscribes
 * to its OnChange and OnDelete events. While the action is in the Creating state,
 * StorePropertyValue keeps the pre-action value of each changed property in a per-model
 * ConfigDelta, and it keeps the order of those changes in PropertyActions. StoreState turns each
 * delta into undo and redo JSON keyed by model id, and works out which models were dropped or
 * added through property values. Finish then unsubscribes the handlers. RestoreState deserializes
 * the chosen JSON and writes the properties back in recorded order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Runtime.Serialization;
using SolbeTec.MVC;

namespace SolbeTec.Core.Utils
{
    /// <summary>
    /// StorePropertyValue skips a property carrying this attribute, so changes to it never enter
    /// the undo data.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class DisableUndoAttribute : Attribute
    {
    }

    /// <summary>
    /// ActionState moves from Creating, set in SetDomainObjects, to Inactive once StoreState or
    /// Cancel has run. RestoreState sets it to Undoing or Redoing while it works and then back to
    /// Inactive.
    /// </summary>
    public class MVCUndoAction : UndoAction
    {
        /// <summary>
        /// StoreState fills this with one entry per recorded model, keyed by model id. It survives
        /// Finish, because RestoreState replays from it, and HasChanges reports whether it is
        /// empty.
        /// </summary>
        internal Dictionary<Guid, UndoState> UndoStates = new Dictionary<Guid, UndoState>();
        /// <summary>
        /// While the action is being created, this holds each model's pre-action values. During
        /// RestoreState it holds the deserialized data being applied. Each phase clears it when
        /// done, so it starts empty every time.
        /// </summary>
        private Dictionary<ModelBase, ConfigDelta> ModelStorage = new Dictionary<ModelBase, ConfigDelta>();
        /// <summary>
        /// Ordered (model, property) pairs. Each property appears once, and a repeated change moves
        /// its pair to the end. RestoreState writes properties back in this order.
        /// </summary>
        private List<PropertyAction> PropertyActions = new List<PropertyAction>();

        internal UndoContext Context { get; set; }
        /// <summary>
        /// Tracked models mapped to their property values at the moment tracking began. This map
        /// also decides which models count as added and which lose their handlers in Finish.
        /// </summary>
        private Dictionary<ModelBase, Dictionary<string, object>> DomainState;
        /// <summary>
        /// This list and AddedObjects stay null until StoreState creates them.
        /// </summary>
        private List<ModelBase> DeletedObjects { get; set; }
        private List<ModelBase> AddedObjects { get; set; }

        /// <summary>
        /// Accepts a single model, a controller resolved to its model by id, or an enumerable of
        /// either. Enumerable items of any other type are skipped, and any other argument throws.
        /// DomainState is replaced, so only models passed in this call are tracked.
        /// </summary>
        internal void SetDomainObjects(object _objectsToTrack)
        {
            ActionState = eUndoActionState.Creating;
            DomainState = new Dictionary<ModelBase, Dictionary<string, object>>();

            if ( _objectsToTrack is ModelBase )
            {
                AddToDomain(_objectsToTrack as ModelBase);
            }
            else if ( _objectsToTrack is ControllerBase )
            {
                AddToDomain( ModelBase.FindModel((_objectsToTrack as ControllerBase).id) );
            }
            else if ( _objectsToTrack is System.Collections.IEnumerable )
            {
                foreach ( var obj in _objectsToTrack as System.Collections.IEnumerable )
                {
                    if ( obj is ModelBase )
                    {
                        AddToDomain(obj as ModelBase);
                    }
                    else if ( obj is ControllerBase )
                    {
                        AddToDomain( ModelBase.FindModel((obj as ControllerBase).id) );
                    }
                }
            }
            else
            {
                throw new ArgumentException("Set of objects to track for the undoable action is invalid");
            }
        }

        /// <summary>
        /// Ignores a model that is already tracked, so its snapshot is taken and its handlers are
        /// attached only once. The snapshot is taken before subscribing, which keeps it free of
        /// changes made through the handlers.
        /// </summary>
        private void AddToDomain(ModelBase _model)
        {
            Dictionary<string, object> properties = null;
            if ( !DomainState.TryGetValue(_model, out properties) )
            {
                properties = new Dictionary<string, object>();
                StoreObjectState(_model, properties);

                _model.OnChange += StorePropertyValue;
                _model.OnDelete += StoreDeletedModel;

                DomainState.Add(_model, properties);
            }
        }

        /// <summary>
        /// Reads every instance property, public or not, through reflection. A name already present
        /// is left untouched, so the first value stored for a name wins.
        /// </summary>
        private void StoreObjectState(ModelBase _model, Dictionary<string, object> _values)
        {
            var properties = _model.GetType().GetProperties(System.Reflection.BindingFlags.NonPublic
                                                            | System.Reflection.BindingFlags.Public
                                                            | System.Reflection.BindingFlags.FlattenHierarchy
                                                            | System.Reflection.BindingFlags.Instance
                );

            foreach ( var prop in properties )
            {
                if ( !_values.ContainsKey(prop.Name) )
                {
                    // Lists and dictionaries are copied here, so later in-place edits to the
                    // model's collection do not change the snapshot.
                    _values.Add( prop.Name, CopyCollection(prop.GetValue(_model)) );
                }
            }
        }

        /// <summary>
        /// Makes a shallow copy. Arrays are cloned. An IList or IDictionary whose type has a
        /// parameterless constructor is rebuilt item by item. Anything else, including collections
        /// without that constructor, is returned as the same reference. For example, a
        /// List&lt;ModelBase&gt; holding A and B becomes a new list holding the same A and B
        /// instances.
        /// </summary>
        private object CopyCollection(object _value)
        {
            if ( _value is Array )
            {
                return (_value as Array).Clone();
            }
            if ( !(_value is System.Collections.IList) && !(_value is System.Collections.IDictionary) )
            {
                return _value;
            }
            var ctor = _value.GetType().GetConstructor(Type.EmptyTypes);
            if ( ctor == null )
            {
                return _value;
            }
            object copy = ctor.Invoke(null);
            if ( _value is System.Collections.IList )
            {
                foreach ( var item in (_value as System.Collections.IList) )
                {
                    (copy as System.Collections.IList).Add(item);
                }
            }
            else
            {
                foreach ( System.Collections.DictionaryEntry entry in (_value as System.Collections.IDictionary) )
                {
                    (copy as System.Collections.IDictionary).Add(entry.Key, entry.Value);
                }
            }
            return copy;
        }

        /// <summary>
        /// Allowed only while the action is still Creating and before StoreState has found added or
        /// deleted models. It drops all recorded property changes and states, then detaches from
        /// the models.
        /// </summary>
        public override void Cancel()
        {
            if ( (AddedObjects != null && AddedObjects.Count > 0) || (DeletedObjects != null && DeletedObjects.Count > 0) )
            {
                throw new NotSupportedException("An MVC undo action that has already been stored cannot be cancelled");
            }

            if ( ActionState != eUndoActionState.Creating )
            {
                throw new NotSupportedException("Undoable MVC action must be in state 'Creating' when cancelling");
            }

            if (OnActionCancelled != null)
            {
                OnActionCancelled.Throw();
            }

            PropertyActions.Clear();
            UndoStates.Clear();

            Finish();
        }

        /// <summary>
        /// True once StoreState has recorded any model. This includes a model that was only deleted
        /// and so has no JSON data.
        /// </summary>
        public override bool HasChanges()
        {
            if ( UndoStates.Count == 0 )
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Destroys the models that StoreState found deleted. The list is emptied afterwards, so a
        /// second call does nothing.
        /// </summary>
        public override void CommitChanges()
        {
            if ( DeletedObjects != null && DeletedObjects.Count > 0)
            {
                foreach (var model in DeletedObjects)
                {
                    model.Destroy();
                }
                DeletedObjects.Clear();
            }
        }

        /// <summary>
        /// Only forgets the added models. The models themselves are not touched here.
        /// </summary>
        public override void DiscardChanges()
        {
            if ( AddedObjects != null )
            {
                AddedObjects.Clear();
            }
        }

        /// <summary>
        /// Makes sure a deleted model has a ConfigDelta even if none of its properties changed.
        /// StoreState then gives it an UndoState, and RestoreState revives it through its deleted
        /// flag.
        /// </summary>
        internal void StoreDeletedModel(object _sender)
        {
            ModelBase mvcModel = _sender as ModelBase;
            ConfigDelta storedModel = null;

            if ( !ModelStorage.TryGetValue(mvcModel, out storedModel) )
            {
                storedModel = new ConfigDelta("undo", _sender.GetType());
                ModelStorage.Add(mvcModel, storedModel);
            }
        }

        /// <summary>
        /// Records the first change of a property during creation. A name that does not match a
        /// property directly is retried with its second dot-separated token, so "Item.Width" is
        /// looked up as "Width", and "a.b.c" as "b".
        /// </summary>
        internal void StorePropertyValue(object _sender, string _property)
        {
            string propName = _property;
            ModelBase mvcModel = _sender as ModelBase;
            Type propWrapperType = mvcModel.GetType();
            Type canonicalType = null;

            try
            {
                System.Reflection.PropertyInfo propInfo = propWrapperType.GetProperty(propName);

                if ( propInfo == null )
                {
                    string[] tokens = propName.Split('.');
                    if ( tokens.Count() > 1 )
                    {
                        propName = tokens[1];
                        propInfo = propWrapperType.GetProperty(propName);
                    }
                }

                if (propInfo != null && !propInfo.IsDefined(typeof(DisableUndoAttribute)) )
                {
                    canonicalType = propInfo.PropertyType;
                }
            }
            catch (Exception e)
            {   
                // An AmbiguousMatchException or NullReferenceException is logged and the change is
                // dropped. Any other exception is rethrown.
                if ( !(e is System.Reflection.AmbiguousMatchException) && !(e is System.NullReferenceException) )
                {
                    throw e;
                }
                else
                {
                    SolbeTec.Core.Utils.Log.WriteLine( eLog.Default, SolbeTec.Core.Utils.Language.GetString("UndoAction_AmbigousPropertyMatch", _property) );
                    return;
                }
            }
            

            // Only properties whose type is marked serializable or carries DataContract are
            // recorded. Changes to other properties get no undo entry.
            if ( canonicalType != null && (canonicalType.IsSerializable || canonicalType.IsDefined(typeof(DataContractAttribute))) )
            {
                ConfigDelta storedModel = null;

                if ( !ModelStorage.TryGetValue(mvcModel, out storedModel) )
                {
                    storedModel = new ConfigDelta("undo", _sender.GetType());
                    ModelStorage.Add(mvcModel, storedModel);
                }

                // The stored value comes from the DomainState snapshot, so it is the value from
                // before the action began, not the value just before this change. The model must
                // have been tracked through AddToDomain for that lookup to succeed.
                if ( !storedModel.AsDictionary().ContainsKey(propName) )
                {
                    Dictionary<string,object> properties = null;
                    DomainState.TryGetValue(mvcModel, out properties);
                    storedModel.SetProperty(propName, properties[propName]);
                
                    PropertyActions.Add(new PropertyAction(mvcModel, propName));
                }
                else
                {
                    // A repeated change keeps the original value and moves its pair to the end.
                    // For example, changing A.X, then B.Y, then A.X again leaves the order B.Y,
                    // A.X.
                    PropertyAction removeAction = PropertyActions.Find( x => (x.MVCModel == mvcModel && x.Property == propName) );
                    if ( removeAction != null )
                    {
                        PropertyActions.Remove(removeAction);
                        PropertyActions.Add(removeAction);
                    }
                }
            }
        }

        /// <summary>
        /// Needs a Context and the Creating state. For each recorded model, the undo JSON is the
        /// stored delta, and the redo JSON is built from the model's current values for the same
        /// properties. Comparing the two finds models that were deleted or added.
        /// </summary>
        internal void StoreState()
        {
            if ( Context == null )
            {
                throw new NullReferenceException("Undoable MVC action must have a context when storing state");
            }

            if ( ActionState != eUndoActionState.Creating )
            {
                throw new NotSupportedException("Undoable MVC action must be in state 'Creating' when storing state");
            }

            // Both lists are created on every call, so afterwards they are non-empty only when
            // this run found such models.
            DeletedObjects = new List<ModelBase>();
            AddedObjects = new List<ModelBase>();

            foreach (var kvp in ModelStorage)
            {
                ModelBase model = kvp.Key;
                ConfigDelta delta = kvp.Value;

                UndoState state = new UndoState();
                state.MVCObject = model;

                // A model whose delta has no active properties, for example one that was only
                // deleted, gets a state without JSON. On restore it is only revived.
                if (kvp.Value.ActiveProperties().Count > 0)
                {
                    state.UndoJsonData = delta.Serialize();

                    ConfigDelta redoState = new ConfigDelta("redoAction", model.GetType());

                    foreach (var srcValue in delta.AsDictionary())
                    {
                        // Reads the current value through the public property of the same name.
                        // This value is the one redo will write back.
                        var actualValue = model.GetType().GetProperty(srcValue.Key).GetValue(model);

                        redoState.SetProperty( srcValue.Key,  actualValue );

                        CheckForDeletions(srcValue.Value, actualValue, DeletedObjects);
                        // Must run before Finish, because CheckForAdditions looks at DomainState
                        // and Finish clears it.
                        CheckForAdditions(srcValue.Value, actualValue, AddedObjects);
                    }

                    state.RedoJsonData = redoState.Serialize();
                }

                // Dictionary.Add throws if a state already exists under this model's id.
                UndoStates.Add( model.id, state );
            }
        
            Finish();
        }

        /// <summary>
        /// Clears creation data and detaches from every tracked model. UndoStates and
        /// PropertyActions are kept, because RestoreState needs them.
        /// </summary>
        private void Finish()
        {
            ModelStorage.Clear();
            foreach (var kvp in DomainState)
            {
                kvp.Key.OnChange -= StorePropertyValue;
                kvp.Key.OnDelete -= StoreDeletedModel;
            }
            DomainState.Clear();

            ActionState = eUndoActionState.Inactive;
        }
        
        /// <summary>
        /// Collects models that were referenced in the original value but not in the new one. The
        /// reference can be direct, in a list, or as a dictionary key or value. Such a model is
        /// collected only if its deleted flag is set. For example, an original list A, B, a new
        /// list A, and B deleted gives B. Enumerables other than lists and dictionaries are not
        /// examined.
        /// </summary>
        private void CheckForDeletions(object _originalValue, object _newValue, List<ModelBase> _deletedObjects)
        {
            if ( _originalValue == null )
            {
                return;
            }

            if ( _originalValue is ModelBase )
            {
                // Compares by reference, so replacing a model with a different instance counts as
                // a removal.
                if ( _originalValue != _newValue )
                {
                    TestObjectDeleted( _originalValue as ModelBase, _deletedObjects );
                }
            }
            else if ( _originalValue.GetType().Implements("IEnumerable") )
            {
                if (_originalValue is System.Collections.IList)
                {
                    foreach (var origObj in (_originalValue as System.Collections.IList) )
                    {
                        if ( origObj is ModelBase )
                        {
                            if ( _newValue == null || !(_newValue as System.Collections.IList).Contains(origObj) )
                            {
                                TestObjectDeleted( origObj as ModelBase , _deletedObjects );
                            }
                        }
                    }
                }
                else if (_originalValue is System.Collections.IDictionary)
                {
                    System.Collections.IDictionary newValue = _newValue as System.Collections.IDictionary;

                    foreach (System.Collections.DictionaryEntry kvp in (_originalValue as System.Collections.IDictionary) )
                    {
                        if ( kvp.Key is ModelBase && (newValue == null || !newValue.Contains(kvp.Key)) )
                        {
                            TestObjectDeleted( kvp.Key as ModelBase, _deletedObjects );
                        }

                        if ( kvp.Value is ModelBase )
                        {
                            // A value counts as removed when its key is gone or when the key now
                            // maps to a different instance.
                            if ( newValue == null || !newValue.Contains(kvp.Key) || newValue[kvp.Key] != kvp.Value )
                            {
                                TestObjectDeleted( kvp.Value as ModelBase, _deletedObjects );
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds a model only if it is not null, is flagged deleted, and is not already listed.
        /// </summary>
        private void TestObjectDeleted(ModelBase _object, List<ModelBase> _deletedObjects)
        {
            if ( _object != null && _object.deleted && !_deletedObjects.Contains(_object) )
            {
                _deletedObjects.Add(_object);
            }
        }

        /// <summary>
        /// The mirror of CheckForDeletions. A model that appears in the new value but not in the
        /// original counts as added, unless it is one of the tracked DomainState models. The
        /// deleted flag plays no part here.
        /// </summary>
        private void CheckForAdditions(object _originalValue, object _newValue, List<ModelBase> _addedObjects)
        {
            if ( _newValue == null )
            {
                return;
            }

            if ( _newValue is ModelBase )
            {
                if ( _originalValue != _newValue && !DomainState.ContainsKey(_newValue as ModelBase) )
                {
                    _addedObjects.Add(_newValue as ModelBase);
                }
            }
            else if ( _newValue.GetType().Implements("IEnumerable") )
            {
                if (_newValue is System.Collections.IList)
                {
                    foreach ( var newObj in (_newValue as System.Collections.IList) )
                    {
                        if ( newObj is ModelBase )
                        {
                            if ( _originalValue == null || !(_originalValue as System.Collections.IList).Contains(newObj) )
                            {
                                if ( !DomainState.ContainsKey(newObj as ModelBase) )
                                {
                                    _addedObjects.Add( newObj as ModelBase );
                                }
                            }
                        }
                    }
                }
                else if ( _newValue is System.Collections.IDictionary)
                {
                    System.Collections.IDictionary origValue = _originalValue as System.Collections.IDictionary;

                    foreach (System.Collections.DictionaryEntry kvp in _newValue as System.Collections.IDictionary)
                    {
                        if ( kvp.Key is ModelBase )
                        {
                            if ( origValue == null || !origValue.Contains(kvp.Key) )
                            {
                                if ( !DomainState.ContainsKey(kvp.Key as ModelBase) )
                                {
                                    _addedObjects.Add(kvp.Key as ModelBase);
                                }
                            }
                        }

                        if ( kvp.Value is ModelBase )
                        {
                            if ( origValue == null || !origValue.Contains(kvp.Key) || origValue[kvp.Key] != kvp.Value )
                            {
                                if ( !DomainState.ContainsKey(kvp.Value as ModelBase) )
                                {
                                    _addedObjects.Add(kvp.Value as ModelBase);
                                }
                            }
                        }
                    }
                }
            }
        }

        static private Dictionary<Type, System.Reflection.FieldInfo[]> TypeFieldsCache = new Dictionary<Type, System.Reflection.FieldInfo[]>();

        /// <summary>
        /// Marks the action Undoing or Redoing and revives deleted models. It then loads the undo
        /// or redo JSON into ModelStorage and writes each recorded property back in PropertyActions
        /// order. ModelStorage must be empty on entry, because Add throws on a model that is
        /// already present.
        /// </summary>
        public override void RestoreState(eRestoreType _restore)
        {
            ActionState = _restore == eRestoreType.Undo ? eUndoActionState.Undoing : eUndoActionState.Redoing;

            if (_restore == eRestoreType.Undo && OnUndoActionBegin != null)
            {
                OnUndoActionBegin.Throw();
            }
            if (_restore == eRestoreType.Redo && OnRedoActionBegin != null)
            {
                OnRedoActionBegin.Throw();
            }

            foreach (var kvp in UndoStates)
            {
                UndoState state = kvp.Value;
                ModelBase model = state.MVCObject;

                // A recorded model that is deleted is restored before any of its properties are
                // written back.
                if (model.deleted)
                {
                    model.Restore(null);
                }

                string stateJsonData = _restore == eRestoreType.Undo ? state.UndoJsonData : state.RedoJsonData;

                if ( !String.IsNullOrEmpty(stateJsonData) )
                {
                    ConfigDelta restoreData = new ConfigDelta("undo", model.GetType());

                    restoreData.Deserialize(stateJsonData, model);

                    ModelStorage.Add(model, restoreData);
                }
            }

            // Replays in recorded order, so a property that changed later is written later.
            for ( int i = 0; i < PropertyActions.Count; ++i )
            {
                RestoreProperty( PropertyActions[i] );
            }

            // Only redo deletes models again. Undo revives models indirectly, when
            // RetrieveMVCObject resolves them from restored values.
            if ( _restore == eRestoreType.Redo )
            {
                foreach (var model in DeletedObjects)
                {
                    if ( !model.deleted )
                    {
                        model.Delete();
                    }
                }
            }

            if (_restore == eRestoreType.Undo && OnUndoActionComplete != null)
            {
                OnUndoActionComplete.Throw();           
            }
            if (_restore == eRestoreType.Redo && OnRedoActionComplete != null)
            {
                OnRedoActionComplete.Throw();
            }

            ModelStorage.Clear();

            ActionState = eUndoActionState.Inactive;
        }
        
        /// <summary>
        /// Takes the value for one property from the deserialized delta and assigns it to the
        /// model. Every recorded property's model had a delta at StoreState, so its state and data
        /// are expected to be present here.
        /// </summary>
        private void RestoreProperty(PropertyAction _propertyAction)
        {
            UndoState state = null;
            UndoStates.TryGetValue(_propertyAction.MVCModel.id, out state);

            ConfigDelta configDelta = null;
            ModelStorage.TryGetValue(_propertyAction.MVCModel, out configDelta);

            ModelBase model = state.MVCObject;

            object value = configDelta.AsDictionary()[_propertyAction.Property];

            var prop = model.GetType().GetProperty(_propertyAction.Property);

            if ( value is System.Collections.IEnumerable)
            {
                RestoreIEnumerable(prop, model, (value as System.Collections.IEnumerable));
            }
            else
            {
                prop.SetValue(model, GetRestoreValue(value) );
            }
        }

        /// <summary>
        /// A string is an IEnumerable, so it is checked first and assigned unchanged. A list or
        /// dictionary is edited in place, with each model in it swapped for the live instance with
        /// the same id, and then assigned back. Any other enumerable throws.
        /// </summary>
        private void RestoreIEnumerable(System.Reflection.PropertyInfo _propInfo, ModelBase _obj, System.Collections.IEnumerable _enumerable)
        {
            if (_enumerable is string)
            {
                _propInfo.SetValue(_obj, _enumerable as string);
            }
            else if ( _enumerable is System.Collections.IList )
            {
                System.Collections.IList list = (_enumerable as System.Collections.IList);

                for (int i = 0; i < list.Count; ++i)
                {
                    list[i] = GetRestoreValue( list[i] );
                }

                _propInfo.SetValue(_obj, list);
            }
            else if ( _enumerable is System.Collections.IDictionary )
            {
                System.Collections.IDictionary dict = (_enumerable as System.Collections.IDictionary);

                // The keys are copied first, because assigning values while enumerating Keys would
                // invalidate the enumerator. Only the values are remapped; the keys stay as they
                // are.
                object[] keys = new object[dict.Keys.Count];
                dict.Keys.CopyTo(keys, 0);

                foreach (var key in keys )
                {
                    dict[key] = GetRestoreValue( dict[key] );
                }

                _propInfo.SetValue(_obj, dict);
            }
            else
            {
                throw new NotSupportedException("Cannot restore this kind of enumerable");
            }
        }

        /// <summary>
        /// Replaces a model with the live instance registered under its id. Other values pass
        /// through unchanged.
        /// </summary>
        private object GetRestoreValue(object _srcValue)
        {
            object restoreValue = _srcValue;
            if (_srcValue is ModelBase)
            {
                restoreValue = RetrieveMVCObject( (_srcValue as ModelBase).id );
            }
            return restoreValue;
        }

        /// <summary>
        /// Throws if no model is registered under the id, and revives the model if it is flagged
        /// deleted.
        /// </summary>
        private ModelBase RetrieveMVCObject(Guid _id)
        {
            ModelBase fromModel = ModelBase.FindModel( _id );

            if ( fromModel == null )
            {
                throw new ArgumentException("No object exists with the equivalent source value guid");
            }

            var mvcObject = fromModel as ModelBase;
            if ( mvcObject.deleted )
            {
                mvcObject.Restore(null);
            }

            return mvcObject;
        }
    };
}
