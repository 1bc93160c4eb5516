/*
 * Records two kinds of dictionary change as undoable, serialisable commands: setting one key's
 * value and clearing the whole dictionary. Both keep a locator built from the changed object with
 * an empty property name. On each Undo or Redo they fetch the object and its dictionary-valued
 * property again, run the change between the object's Pre and Post hooks, and write the dictionary
 * back through the property setter. The set command stores the key with its old and new values and
 * touches only that key. The clear command keeps the removed contents and swaps them back in on
 * Undo.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolbeTec.Resources
{
    /// <summary>
    /// Dictionary mofied 
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <typeparam name="U"></typeparam>
    [DataContract]
    public class DictionarySetUndoCommand<T, U> : IUndoRedoCommand
    {
        [DataMember]
        private T Key;
        [DataMember]
        private U From;
        [DataMember]
        private U To;
        [DataMember]
        private ResourceLocator Locator;

        public ResourceBase Context
        {
            get
            {
                return Locator.GetResource();
            }
        }

        #region Serialisation        
        private SerialiseVersion version = new SerialiseVersion(1, 0);

        public DictionarySetUndoCommand()
        { }

        public DictionarySetUndoCommand(T _key, U _from, U _to, IChangeable _instance)
        {
            Key = _key;
            From = _from;
            To = _to;
            Locator = new ResourceLocator(_instance, "", true);
        }

        public object Undo()
        {
            IChangeable anchor = Locator.GetObject() as IChangeable;
            anchor.PreUndo();
            var property = Locator.GetProperty();
            if (property != null)
            {
                // Item1 is the object that owns the property and Item2 is its property info. The
                // value is read as IDictionary<T, U>, and a value of any other type gives null.
                var targetDataCache = property.Item2.GetValue(property.Item1) as IDictionary<T, U>;
                if (targetDataCache != null)
                {
                    // Indexer assignment adds the key if it is missing and overwrites it
                    // otherwise, so Undo restores From even if the key was removed in the
                    // meantime.
                    targetDataCache[Key] = From;
                }
                
                // The dictionary is changed in place and then passed back through the setter, so
                // whatever the setter does also runs for this change.
                property.Item2.SetValue(property.Item1, targetDataCache);
            }
            anchor.PostUndo();
            return anchor;
        }

        public object Redo()
        {
            IChangeable anchor = Locator.GetObject() as IChangeable;
            anchor.PreRedo();
            var property = Locator.GetProperty();
            if (property != null)
            {
                var targetDataCache = property.Item2.GetValue(property.Item1) as IDictionary<T, U>;
                if (targetDataCache != null)
                { 
                    targetDataCache[Key] = To; 
                }
                
                property.Item2.SetValue(property.Item1, targetDataCache);
            }
            anchor.PostRedo();
            return anchor;
        }

        public string Description
        {
            get
            {
                // For key "a" changed to 5, this reads "Modified item at Key a with Value 5 on "
                // followed by the anchor and property names. To is shown, not From.
                return "Modified item at Key " + Key + " with Value " + To +
                    " on " + Locator.GetAnchorName() + " on " + Locator.GetPropertyName();
            }
        }

        public ResourceLocator PropertyLocator
        {
            get
            {
                return Locator;
            }
        }
        #endregion

        #region Serialise

        [DataMember]
        public string elementType
        {
            get
            {
                // Both type argument names are recorded, for example "String,Int32" for <string,
                // int>, because resourceType gives only the arity-suffixed name.
                return typeof(T).Name + "," + typeof(U).Name;
            }
        }

        [DataMember]
        public string resourceVersion
        {
            get
            {
                return version.ToString();
            }
        }

        public SerialiseVersion loadedVersion { get; set; }

        [DataMember]
        public string resourceType
        {
            get
            {
                return this.GetType().Name;
            }
        }

        public string Serialise()
        {
            return JsonConvert.SerializeObject(this, JSONSerialiseInfo.DefaultSettings);
        }

        public object Deserialise(string _object)
        {
            return JsonConvert.DeserializeObject<DictionarySetUndoCommand<T, U>>(_object, JSONSerialiseInfo.DefaultSettings);
        }

        public bool Populate(string _object)
        {
            try
            {
                // On failure the exception text goes to MessageIO.ShowError and false is returned.
                // Members read before the failure stay filled.
                JsonConvert.PopulateObject(_object, this, JSONSerialiseInfo.DefaultSettings);
            }
            catch (Exception e)
            {
                MessageIO.ShowError(e.Message);
                return false;
            }
            return true;
        }

        public string Upgrade(string _object)
        {
            return JsonConvert.SerializeObject(JObject.Parse(_object), JSONSerialiseInfo.DefaultSettings);
        }

        public bool Verify(string _object)
        {
            // This is an exact text comparison, so a string that differs only in spacing or member
            // order counts as different.
            return _object == Serialise();
        }
        #endregion
    }

    /// <summary>
    /// Dictionary cleared
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <typeparam name="U"></typeparam>
    [DataContract]
    public class DictionaryClearUndoCommand<T, U> : IUndoRedoCommand
    {
        /// <summary>
        /// Holds the contents removed by the clear. Undo puts this same instance back as the
        /// property value, so after Undo the property and Datum share one dictionary.
        /// </summary>
        [DataMember]
        private IDictionary<T, U> Datum;
        [DataMember]
        private ResourceLocator Locator;

        public ResourceBase Context
        {
            get
            {
                return Locator.GetResource();
            }
        }

        #region Serialisation        
        private SerialiseVersion version = new SerialiseVersion(1, 0);

        public DictionaryClearUndoCommand()
        { }

        public DictionaryClearUndoCommand(IDictionary<T, U> _datum, IChangeable _instance)
        {
            Datum = _datum;
            Locator = new ResourceLocator(_instance, "", true);
        }

        public object Undo()
        {
            IChangeable anchor = Locator.GetObject() as IChangeable;
            anchor.PreUndo();
            var property = Locator.GetProperty();
            if (property != null)
            {
                // Assigning the stored dictionary replaces the current one outright rather than
                // copying entries into it.
                property.Item2.SetValue(property.Item1, Datum);
            }
            anchor.PostUndo();
            return anchor;
        }

        public object Redo()
        {
            IChangeable anchor = Locator.GetObject() as IChangeable;
            anchor.PreRedo();
            var property = Locator.GetProperty();
            if (property != null)
            {
                var targetDataCache = property.Item2.GetValue(property.Item1) as IDictionary<T,U>;
                // After an Undo the property holds Datum itself, so clearing it would also empty
                // the snapshot. In that case a new dictionary of the same runtime type is made and
                // the entries are copied into it first. Activator.CreateInstance needs that type
                // to have a public parameterless constructor.
                if (targetDataCache != null && ReferenceEquals(targetDataCache, Datum))
                {
                    Datum = (IDictionary<T, U>)Activator.CreateInstance(targetDataCache.GetType());
                    foreach (var pair in targetDataCache) Datum.Add(pair);
                }
                // The live dictionary is emptied in place and then reassigned through the setter,
                // as in the set command.
                targetDataCache?.Clear();
                property.Item2.SetValue(property.Item1, targetDataCache);
            }
            anchor.PostRedo();
            return anchor;
        }

        public string Description
        {
            get
            {
                return "Cleared " + Locator.GetAnchorName() + " on " + Locator.GetPropertyName();
            }
        }

        public ResourceLocator PropertyLocator
        {
            get
            {
                return Locator;
            }
        }
        #endregion

        #region Serialise

        [DataMember]
        public string elementType
        {
            get
            {
                return typeof(T).Name + "," + typeof(U).Name;
            }
        }

        [DataMember]
        public string resourceVersion
        {
            get
            {
                return version.ToString();
            }
        }

        public SerialiseVersion loadedVersion { get; set; }

        [DataMember]
        public string resourceType
        {
            get
            {
                return this.GetType().Name;
            }
        }

        public string Serialise()
        {
            return JsonConvert.SerializeObject(this, JSONSerialiseInfo.DefaultSettings);
        }

        public object Deserialise(string _object)
        {
            return JsonConvert.DeserializeObject<DictionaryClearUndoCommand<T, U>>(_object, JSONSerialiseInfo.DefaultSettings);
        }

        public bool Populate(string _object)
        {
            try
            {
                JsonConvert.PopulateObject(_object, this, JSONSerialiseInfo.DefaultSettings);
            }
            catch (Exception e)
            {
                MessageIO.ShowError(e.Message);
                return false;
            }
            return true;
        }

        public string Upgrade(string _object)
        {
            // Parses the JSON and serialises it again without changing any member, so at version
            // 1.0 upgrading only re-emits the JSON. Malformed input throws from JObject.Parse.
            return JsonConvert.SerializeObject(JObject.Parse(_object), JSONSerialiseInfo.DefaultSettings);
        }

        public bool Verify(string _object)
        {
            // This is an exact text comparison with a fresh serialisation, so spacing or
            // member-order differences give false.
            return _object == Serialise();
        }
        #endregion
    }

}
