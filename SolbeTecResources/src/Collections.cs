/*
 * Records single edits to a list-valued property so they can be reversed and replayed: an item
 * removed, added or replaced, or the whole list cleared. Each command stores the affected value or
 * values and a ResourceLocator built from the edited instance. Undo and Redo resolve that locator
 * to an anchor object and bracket the work with the anchor's Pre and Post hooks. Inside that
 * bracket they fetch the owner and property through GetProperty, change the list by reflection and
 * then call Throw_Change on the owner. Each command also writes and reads itself as JSON with the
 * shared JSONSerialiseInfo settings, and Verify compares text against a fresh Serialise.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.PortableExecutable;
using System.Runtime.Serialization;
using System.Security.Cryptography;

namespace SolbeTec.Resources
{
    /// <summary>
    /// List item removed
    /// </summary>
    /// <typeparam name="T"></typeparam>
    [DataContract]
    public class ListRemoveUndoCommand<T> : IUndoRedoCommand
    {
        /// <summary>
        /// The element that was removed. Undo inserts it at Index, and Redo removes the first
        /// element equal to it.
        /// </summary>
        [DataMember]
        private T Datum;
        /// <summary>
        /// Identifies the object and list property the edit applies to. Undo, Redo, Context and
        /// Description all resolve through it, so the command holds no direct reference to the
        /// list.
        /// </summary>
        [DataMember]
        private ResourceLocator Locator;
        /// <summary>
        /// Index is the position the item was removed from, and Undo inserts it back there. The
        /// list must have the same items before it as it had at removal time. An index above Count
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        [DataMember]
        private int Index;

        /// <summary>
        /// Resolved through the locator on every read, not cached.
        /// </summary>
        public ResourceBase Context
        {
            get
            {
                return Locator.GetResource();
            }
        }

        #region Serialisation        
        /// <summary>
        /// Not tagged DataMember. It reaches the JSON only as the resourceVersion string.
        /// </summary>
        private SerialiseVersion version = new SerialiseVersion(1, 0);

        /// <summary>
        /// Json.NET uses this constructor when it builds the command from text. Every field stays
        /// at its default until the JSON fills it.
        /// </summary>
        public ListRemoveUndoCommand()
        { }

        /// <summary>
        /// Datum is kept as given; for reference types this means the same object that was removed.
        /// </summary>
        public ListRemoveUndoCommand(T _datum, int _index, IChangeable _instance)
        {
            Datum = _datum;
            // Undo and Redo find the list again through this locator when they run, so the list
            // object itself is not kept.
            Locator = new ResourceLocator(_instance, "", true);
            Index = _index;
        }

        /// <summary>
        /// Example: removing index 2 from [a, b, c, d] leaves [a, b, d], and Undo's Insert(2, c)
        /// gives [a, b, c, d] again. The located object must implement IChangeable, because anchor
        /// is used without a null check.
        /// </summary>
        public object Undo()
        {
            IChangeable anchor = Locator.GetObject() as IChangeable;
            anchor.PreUndo();
            // GetProperty yields a pair. The first item is the object holding the property, and
            // the second is used by reflection to read it. When the pair is null the list is left
            // alone, but PostUndo still runs and the anchor is returned.
            var property = Locator.GetProperty();
            // The list is changed in place, and its setter is never called. Throw_Change with
            // changed set to true is what reports the change on the owner.
            if (property != null)
            {
                (property.Item2.GetValue(property.Item1) as IList<T>)?.Insert(Index, Datum);
                (property.Item1 as IChangeable)?.Throw_Change(Locator.GetPropertyName(), null, changed :true);
            }
            // Closes the bracket opened by PreUndo. The anchor object is the value returned to the
            // caller.
            anchor.PostUndo();
            return anchor;
        }

        public object Redo()
        {
            IChangeable anchor = Locator.GetObject() as IChangeable;
            anchor.PreRedo();
            // Example: if [x, c, y, c] lost the c at index 3, Undo restores [x, c, y, c], and
            // Redo's Remove(c) then takes the c at index 1, leaving [x, y, c].
            var property = Locator.GetProperty();
            // Remove deletes the first element equal to Datum, not the element at Index. With
            // duplicates, an earlier copy may be the one taken out.
            if (property != null)
            {
                (property.Item2.GetValue(property.Item1) as IList<T>)?.Remove(Datum);
                (property.Item1 as IChangeable)?.Throw_Change(Locator.GetPropertyName(), null, changed :true);
            }
            anchor.PostRedo();
            return anchor;
        }

        public string Description
        {
            get
            {
                // For Index 2 the text begins "Removed item at index 2 from", followed by the
                // locator's anchor name and property name.
                return "Removed item at index " + Index + " from " + Locator.GetAnchorName() + " on " + Locator.GetPropertyName();
            }
        }

        /// <summary>
        /// Returns the same locator object the command uses for Undo and Redo.
        /// </summary>
        public ResourceLocator PropertyLocator
        {
            get
            {
                return Locator;
            }
        }
        #endregion

        #region Serialise

        /// <summary>
        /// Only the short type name is written, with no namespace or type arguments. For example,
        /// int gives "Int32" and List&lt;string&gt; gives "List`1".
        /// </summary>
        [DataMember]
        public string elementType
        {
            get
            {
                return typeof(T).Name;
            }
        }

        /// <summary>
        /// The string form of the version field, so it is the same for every instance of this
        /// class.
        /// </summary>
        [DataMember]
        public string resourceVersion
        {
            get
            {
                return version.ToString();
            }
        }

        /// <summary>
        /// Not tagged DataMember, and never set inside this class.
        /// </summary>
        public SerialiseVersion loadedVersion { get; set; }

        /// <summary>
        /// For this generic class the name is "ListRemoveUndoCommand`1". The type argument appears
        /// only through elementType.
        /// </summary>
        [DataMember]
        public string resourceType
        {
            get
            {
                return this.GetType().Name;
            }
        }

        /// <summary>
        /// With Json.NET's handling of the DataContract marks, only DataMember members are written,
        /// private fields included. So Datum, Locator and Index are stored, while version and
        /// loadedVersion are not.
        /// </summary>
        public string Serialise()
        {
            return JsonConvert.SerializeObject(this, JSONSerialiseInfo.DefaultSettings);
        }

        /// <summary>
        /// Builds a new command of the same closed generic type and leaves this instance unchanged.
        /// </summary>
        public object Deserialise(string _object)
        {
            return JsonConvert.DeserializeObject<ListRemoveUndoCommand<T>>(_object, JSONSerialiseInfo.DefaultSettings);
        }

        /// <summary>
        /// Overwrites this instance's fields from the JSON. Any exception is shown through
        /// MessageIO.ShowError and turned into a false result instead of propagating.
        /// </summary>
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

        /// <summary>
        /// Parses the text and writes it out again without changing any value, so only the
        /// formatting from the shared settings changes. Malformed text makes JObject.Parse throw,
        /// and nothing here catches it.
        /// </summary>
        public string Upgrade(string _object)
        {
            return JsonConvert.SerializeObject(JObject.Parse(_object), JSONSerialiseInfo.DefaultSettings);
        }

        /// <summary>
        /// Plain string equality, so any difference in spacing, member order or number format gives
        /// false even when the values match.
        /// </summary>
        public bool Verify(string _object)
        {
            return _object == Serialise();
        }
        #endregion
    }

    /// <summary>
    /// List item added
    /// </summary>
    /// <typeparam name="T"></typeparam>
    [DataContract]
    public class ListAddUndoCommand<T> : IUndoRedoCommand
    {
        /// <summary>
        /// The element that was added. Undo removes the first element equal to it, and Redo adds or
        /// inserts it again.
        /// </summary>
        [DataMember]
        private T Datum;
        [DataMember]
        private ResourceLocator Locator;
        /// <summary>
        /// Of Undo and Redo, only Redo reads this position. Undo ignores it.
        /// </summary>
        [DataMember]
        private int Index;

        public ResourceBase Context
        {
            get
            {
                return Locator.GetResource();
            }
        }

        #region Serialisation        
        private SerialiseVersion version = new SerialiseVersion(1, 0);

        /// <summary>
        /// Used by Json.NET to create the command. The fields are filled from the JSON afterwards.
        /// </summary>
        public ListAddUndoCommand()
        { }

        /// <summary>
        /// An Index of -1 means the item was appended, and Redo then uses Add. The description
        /// shows -1 in that case.
        /// </summary>
        public ListAddUndoCommand(T _datum, IChangeable _instance, int _index = -1)
        {
            Datum = _datum;
            Locator = new ResourceLocator(_instance, "", true);
            Index = _index;
        }

        /// <summary>
        /// Example: appending a to [a, b] gives [a, b, a]. Undo's Remove(a) then takes index 0 and
        /// leaves [b, a], the same items in a different order.
        /// </summary>
        public object Undo()
        {
            IChangeable anchor = Locator.GetObject() as IChangeable;
            anchor.PreUndo();
            var property = Locator.GetProperty();
            // Undo removes the first element equal to Datum whatever Index says, so with
            // duplicates an earlier copy goes.
            if (property != null)
            {
                (property.Item2.GetValue(property.Item1) as IList<T>)?.Remove(Datum);
                (property.Item1 as IChangeable)?.Throw_Change(Locator.GetPropertyName(), null, changed :true);
            }
            anchor.PostUndo();
            return anchor;
        }

        /// <summary>
        /// Example: with Index 1 and the list [a, c], Redo calls Insert(1, b) and gives [a, b, c].
        /// With Index -1 it calls Add(b) and gives [a, c, b].
        /// </summary>
        public object Redo()
        {
            IChangeable anchor = Locator.GetObject() as IChangeable;
            anchor.PreRedo();
            var property = Locator.GetProperty();
            if (property != null)
            {
                // If the property does not hold an IList<T>, collection is null and nothing is
                // added, but Throw_Change still reports a change.
                var collection = property.Item2.GetValue(property.Item1) as IList<T>;
                // Any other Index is inserted at that position and must lie between 0 and Count.
                if (-1 == Index) collection?.Add(Datum);
                else collection?.Insert(Index, Datum);
                (property.Item1 as IChangeable)?.Throw_Change(Locator.GetPropertyName(), null, changed :true);
            }
            anchor.PostRedo();
            return anchor;
        }

        public string Description
        {
            get
            {
                return "Added item at index " + Index + " to " + Locator.GetAnchorName() + " on " + Locator.GetPropertyName();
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

        /// <summary>
        /// T's short name only, so generic element types lose their arguments here as well.
        /// </summary>
        [DataMember]
        public string elementType
        {
            get
            {
                return typeof(T).Name;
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
            return JsonConvert.DeserializeObject<ListAddUndoCommand<T>>(_object, JSONSerialiseInfo.DefaultSettings);
        }

        /// <summary>
        /// Returns false after showing the exception message, so callers must check the result
        /// rather than catch.
        /// </summary>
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
            return JsonConvert.SerializeObject(JObject.Parse(_object), JSONSerialiseInfo.DefaultSettings);
        }

        /// <summary>
        /// True only when the text matches this command's own serialisation character for
        /// character.
        /// </summary>
        public bool Verify(string _object)
        {
            return _object == Serialise();
        }
        #endregion
    }

    /// <summary>
    /// List item changed
    /// </summary>
    /// <typeparam name="T"></typeparam>
    [DataContract]
    public class ListSetUndoCommand<T> : IUndoRedoCommand
    {
        /// <summary>
        /// The value at Index before the edit. Undo writes it back.
        /// </summary>
        [DataMember]
        private T From;
        /// <summary>
        /// The value at Index after the edit. Redo writes it.
        /// </summary>
        [DataMember]
        private T To;
        /// <summary>
        /// Index must lie between 0 and Count-1 when Undo or Redo runs; otherwise the indexer
        /// throws.
        /// </summary>
        [DataMember]
        private int Index; 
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

        public ListSetUndoCommand()
        { }

        public ListSetUndoCommand(T _from, T _to, int _index, IChangeable _instance)
        {
            From = _from;
            To = _to;
            Index = _index;
            Locator = new ResourceLocator(_instance, "", true);
        }

        /// <summary>
        /// Example: for [5, 7, 9] with Index 1, From 7 and To 8, Redo gives [5, 8, 9] and Undo
        /// gives [5, 7, 9]. The slot is chosen by position, so equal values elsewhere in the list
        /// are untouched.
        /// </summary>
        public object Undo()
        {
            IChangeable anchor = Locator.GetObject() as IChangeable;
            anchor.PreUndo();
            var property = Locator.GetProperty();
            if (property != null)
            {
                var collection = property.Item2.GetValue(property.Item1) as IList<T>;
                // If the property does not hold an IList<T>, nothing is written, but Throw_Change
                // still reports a change.
                if (collection != null)
                {
                    collection[Index] = From;
                }
                (property.Item1 as IChangeable)?.Throw_Change(Locator.GetPropertyName(), null, changed :true);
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
                var collection = property.Item2.GetValue(property.Item1) as IList<T>;
                if (collection != null)
                {
                    // Overwrites the slot. The list's Count does not change.
                    collection[Index] = To;
                }
                (property.Item1 as IChangeable)?.Throw_Change(Locator.GetPropertyName(), null, changed :true);
            }
            anchor.PostRedo();
            return anchor;
        }

        public string Description
        {
            get
            {
                // The text names the index but not the values From and To.
                return "Modified item at index " + Index + " on " + Locator.GetAnchorName() + " on " + Locator.GetPropertyName();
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
                return typeof(T).Name;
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
            // Returns a new command. The instance it is called on keeps its fields.
            return JsonConvert.DeserializeObject<ListSetUndoCommand<T>>(_object, JSONSerialiseInfo.DefaultSettings);
        }

        /// <summary>
        /// Exceptions during population are reported through MessageIO.ShowError, and the method
        /// returns false.
        /// </summary>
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
            return JsonConvert.SerializeObject(JObject.Parse(_object), JSONSerialiseInfo.DefaultSettings);
        }

        /// <summary>
        /// Compares against a freshly serialised string, so it reflects the fields' current values.
        /// </summary>
        public bool Verify(string _object)
        {
            return _object == Serialise();
        }
        #endregion
    }

    /// <summary>
    /// List item cleared
    /// </summary>
    /// <typeparam name="T"></typeparam>
    [DataContract]
    public class ListClearUndoCommand<T> : IUndoRedoCommand
    {
        /// <summary>
        /// Holds the list as it was before the clear. Undo puts this object back as the property
        /// value.
        /// </summary>
        [DataMember]
        private IList<T> Datum;
        /// <summary>
        /// Locates the owner and the list property that Undo replaces and Redo clears.
        /// </summary>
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

        /// <summary>
        /// Used by Json.NET to create the command before the JSON fills Datum and Locator.
        /// </summary>
        public ListClearUndoCommand()
        { }

        /// <summary>
        /// The list is stored by reference. It must not be cleared through that same reference, or
        /// undo would restore an empty list.
        /// </summary>
        public ListClearUndoCommand(IList<T> _datum, IChangeable _instance)
        {
            // Only the reference is stored here. No items are copied at construction.
            Datum = _datum;
            Locator = new ResourceLocator(_instance, "", true);
        }

        /// <summary>
        /// After Undo the property holds Datum itself. The next Redo therefore finds the two the
        /// same and copies the items before clearing.
        /// </summary>
        public object Undo()
        {
            IChangeable anchor = Locator.GetObject() as IChangeable;
            anchor.PreUndo();
            var property = Locator.GetProperty();
            if (property != null)
            {
                // Undo replaces the property with the stored list through its setter, so the
                // property must be writable. Later steps then act on this list.
                property.Item2.SetValue(property.Item1, Datum);
                (property.Item1 as IChangeable)?.Throw_Change(Locator.GetPropertyName(), null, changed :true);
            }
            anchor.PostUndo();
            return anchor;
        }

        /// <summary>
        /// Redo keeps Datum holding the items through this step, because the list it clears may be
        /// Datum itself.
        /// </summary>
        public object Redo()
        {
            IChangeable anchor = Locator.GetObject() as IChangeable;
            anchor.PreRedo();
            // Redo clears the current list in place without calling the setter. Throw_Change
            // reports the change instead.
            var property = Locator.GetProperty();
            if (property != null)
            {
                var list = property.Item2.GetValue(property.Item1) as IList<T>;
                // Example: Undo restores list L = [a, b]. Redo sees that the property holds L,
                // copies it into a new list D = [a, b], clears L and keeps D, so a later Undo
                // restores [a, b] as D. The copy needs the list's runtime type to have a public
                // parameterless constructor; otherwise Activator.CreateInstance throws.
                if (list != null && ReferenceEquals(list, Datum))
                {
                    Datum = (IList<T>)Activator.CreateInstance(list.GetType());
                    foreach (var item in list) Datum.Add(item);
                }
                // If the property does not hold an IList<T>, list is null and nothing is cleared,
                // but Throw_Change still reports a change.
                list?.Clear();
                (property.Item1 as IChangeable)?.Throw_Change(Locator.GetPropertyName(), null, changed :true);
            }
            anchor.PostRedo();
            return anchor;
        }

        public string Description
        {
            get
            {
                // The text names the anchor and property only, not how many items were removed.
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

        /// <summary>
        /// T's short name. The stored list's own runtime type is not recorded in this field.
        /// </summary>
        [DataMember]
        public string elementType
        {
            get
            {
                return typeof(T).Name;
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

        /// <summary>
        /// Creates a new clear command of the same closed type from the text.
        /// </summary>
        public object Deserialise(string _object)
        {
            return JsonConvert.DeserializeObject<ListClearUndoCommand<T>>(_object, JSONSerialiseInfo.DefaultSettings);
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

        /// <summary>
        /// Only the formatting is normalised. Values and member names pass through unchanged.
        /// </summary>
        public string Upgrade(string _object)
        {
            return JsonConvert.SerializeObject(JObject.Parse(_object), JSONSerialiseInfo.DefaultSettings);
        }

        /// <summary>
        /// Any formatting difference from Serialise's output gives false.
        /// </summary>
        public bool Verify(string _object)
        {
            return _object == Serialise();
        }
        #endregion
    }
}
