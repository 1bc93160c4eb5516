/*
 * Records one property change as an old value, a new value and a locator for the owning object, so
 * the change can be undone, redone and saved as JSON. Create resolves the property through the
 * locator and builds no command for properties marked UndoDisable or lacking either accessor. Undo
 * and Redo each fetch the object again through the locator, wrap the reflective write in that
 * object's Pre and Post hooks, and return the object as the anchor. elementType records the type
 * argument names alongside resourceType.
 */
using System;
using System.Dynamic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Security.Cryptography;
using System.Runtime.Serialization;
using System.Reflection.Emit;

namespace SolbeTec.Resources
{
    //Property Changed Commands
    [DataContract]
    public class PropertyUndoCommand<T> : IPropertyUndoCommand
    {
        /// <summary>
        /// From and To are held as T. IFrom and ITo expose them as object and cast back to T on
        /// set, so assigning a value that is not a T throws.
        /// </summary>
        [DataMember]
        private T From;
        [DataMember]
        private T To;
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
        /// Both constructors are private, so code outside the class must go through Create, which
        /// applies the property checks.
        /// </summary>
        private PropertyUndoCommand()
        {
        }

        public static PropertyUndoCommand<T> Create(T _from, T _to, IChangeable _changeable, string _property)
        {
            var Locator = new ResourceLocator(_changeable, _property, true);
            var tuple = Locator.GetProperty();
            // A null result means no command was made: the property was not found, carries
            // UndoDisableAttribute, or has no get or set accessor. Callers must check for null.
            if (tuple != null && tuple.Item2.IsDefined(typeof(UndoDisableAttribute)) == false
                && null != tuple.Item2.GetMethod
                && null != tuple.Item2.SetMethod)
            {
                return new PropertyUndoCommand<T>(_from, _to, Locator);
            }
            return null;
        }

        private PropertyUndoCommand(T _from, T _to, ResourceLocator _locator)
        {
            From = _from;
            To = _to;
            Locator = _locator;
        }

        public object Undo()
        {
            // The target is looked up again on each call rather than held, so the write lands on
            // whatever object the locator resolves now.
            IChangeable anchor = Locator.GetObject() as IChangeable;
            anchor.PreUndo();
            // If the property no longer resolves, the value write is skipped but the Pre and Post
            // hooks still run.
            Locator.GetProperty()?.Item2.SetValue(anchor, From);
            anchor.PostUndo();
            return anchor;
        }

        public object Redo()
        {
            IChangeable anchor = Locator.GetObject() as IChangeable;
            anchor.PreRedo();
            Locator.GetProperty()?.Item2.SetValue(anchor, To);
            anchor.PostRedo();
            return anchor;
        }

        public string Description
        {
            get
            {
                return "Modified " + Locator.GetPropertyName() + " on " + Locator.GetAnchorName();
            }
        }

        public ResourceLocator PropertyLocator
        {
            get
            {
                return Locator;
            }
        }

        public object IFrom
        {
            get
            {
                return From;
            }
            set
            {
                From = (T)value;
            }
        }

        public object ITo
        {
            get
            {
                return To;
            }
            set
            {
                To = (T)value;
            }
        }
        #endregion

        #region Serialise

        [DataMember]
        public string elementType
        {
            get
            {
                // For T = Dictionary<string, int> this gives "Dictionary`2,String,Int32", because
                // the runtime name carries only the arity and the argument names are appended
                // after commas. For int it is just "Int32".
                var _from = typeof(T);
                if (_from.IsGenericType)
                {
                    var _list = _from.GetGenericArguments();
                    var _type = "";
                    for (int i = 0; i < _list.Length; ++i)
                    {
                        _type = _type + "," + _list[i].Name;

                    }
                    return _from.Name + _type;
                }

                return _from.Name;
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
                // For a closed generic this is only "PropertyUndoCommand`1", so elementType is
                // what carries the type argument.
                return this.GetType().Name;
            }
        }

        public string Serialise()
        {
            return JsonConvert.SerializeObject(this, JSONSerialiseInfo.DefaultSettings);
        }

        public object Deserialise(string _object)
        {
            return JsonConvert.DeserializeObject<PropertyUndoCommand<T>>(_object, JSONSerialiseInfo.DefaultSettings);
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
            return JsonConvert.SerializeObject(JObject.Parse(_object), JSONSerialiseInfo.DefaultSettings);
        }

        public bool Verify(string _object)
        {
            // This is an exact string comparison with a fresh serialisation, so any difference in
            // spacing or member order counts as a mismatch.
            return _object == Serialise();
        }
        #endregion
    }

}
