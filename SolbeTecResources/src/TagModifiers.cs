/*
 * Four tag modifiers that share one JSON pattern: each reports a fixed name string, description
 * string and icon path, returns false for Vectorized, and serialises through Newtonsoft with the
 * shared default settings. Disable, Invisible and Locked carry no data beyond their version and
 * type name, so cloning them just makes a new instance. LinkModifier also stores a destination
 * resource, which is written and read through ResourceLinkConverter, and its clone refers to the
 * same resource object. Deserialise always returns the concrete modifier type named in the call.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace SolbeTec.Resources
{
    [DataContract]
    public class DisableModifier : IModifier, IJSONSerialise
    {
        /// <summary>
        /// Set to (1, 0) and written out through resourceVersion.
        /// </summary>
        private SerialiseVersion version = new SerialiseVersion(1, 0);

        public string LocalisedName { get { return "Tag_Disable_Name"; } }
        public string LocalisedDescription { get { return "Tag_Disable_Description"; } }
        public string Icon { get { return "Alice/icon_disabled.png"; } }
        public bool Vectorized { get { return false; } }

        /// <summary>
        /// There is nothing to copy beyond the version, so a new instance is a complete clone.
        /// </summary>
        public IModifier DeepClone() { return new DisableModifier(); }

        /// <summary>
        /// Both getters are computed and have no setter, so their values come from the code, not
        /// from the JSON being loaded.
        /// </summary>
        [DataMember]
        public string resourceVersion { get { return version.ToString(); } }
        /// <summary>
        /// Gives "DisableModifier" for this class; a subclass would report its own name.
        /// </summary>
        [DataMember]
        public string resourceType
        {
            get { return GetType().Name; }
        }
        public SerialiseVersion loadedVersion { get; set; }

        public string Serialise()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, JSONSerialiseInfo.DefaultSettings);
        }

        /// <summary>
        /// Uses the generic overload with DisableModifier, so a subclass calling it still gets a
        /// DisableModifier back; this instance is not changed.
        /// </summary>
        public object Deserialise(string _object)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<DisableModifier>(_object, JSONSerialiseInfo.DefaultSettings);
        }

        /// <summary>
        /// Fills this instance in place; any exception is shown as an error message and reported as
        /// false.
        /// </summary>
        public bool Populate(string _object)
        {
            try
            {
                Newtonsoft.Json.JsonConvert.PopulateObject(_object, this, JSONSerialiseInfo.DefaultSettings);
                return true;
            }
            catch (System.Exception e)
            {
                MessageIO.ShowError(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Round-trips the JSON through JObject and re-serialises it under the default settings
        /// without editing any field.
        /// </summary>
        public string Upgrade(string _object)
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(Newtonsoft.Json.Linq.JObject.Parse(_object), JSONSerialiseInfo.DefaultSettings);
        }

        /// <summary>
        /// True only for text identical to what Serialise produces now, including key order and
        /// spacing.
        /// </summary>
        public bool Verify(string _object)
        {
            var newObject = Serialise();
            return _object == newObject;
        }
    }

    [DataContract]
    public class InvisibleModifier : IModifier, IJSONSerialise
    {
        private SerialiseVersion version = new SerialiseVersion(1, 0);

        public string LocalisedName { get { return "Tag_Invisible_Name"; } }
        public string LocalisedDescription { get { return "Tag_Invisible_Description"; } }
        public string Icon { get { return "Buttons/icon_invisible.png"; } }
        public bool Vectorized { get { return false; } }

        /// <summary>
        /// With no state to copy, a new instance serves as the clone.
        /// </summary>
        public IModifier DeepClone() { return new InvisibleModifier(); }

        [DataMember]
        public string resourceVersion { get { return version.ToString(); } }
        [DataMember]
        public string resourceType
        {
            get { return GetType().Name; }
        }
        public SerialiseVersion loadedVersion { get; set; }

        public string Serialise()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, JSONSerialiseInfo.DefaultSettings);
        }

        public object Deserialise(string _object)
        {
            // Typed to InvisibleModifier in the same way DisableModifier.Deserialise is typed to
            // its own class.
            return Newtonsoft.Json.JsonConvert.DeserializeObject<InvisibleModifier>(_object, JSONSerialiseInfo.DefaultSettings);
        }

        public bool Populate(string _object)
        {
            try
            {
                Newtonsoft.Json.JsonConvert.PopulateObject(_object, this, JSONSerialiseInfo.DefaultSettings);
                return true;
            }
            catch (System.Exception e)
            {
                MessageIO.ShowError(e.Message);
                return false;
            }
        }

        public string Upgrade(string _object)
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(Newtonsoft.Json.Linq.JObject.Parse(_object), JSONSerialiseInfo.DefaultSettings);
        }

        public bool Verify(string _object)
        {
            var newObject = Serialise();
            return _object == newObject;
        }
    }

    [DataContract]
    public class LinkModifier : IModifier, IJSONSerialise
    {
        private SerialiseVersion version = new SerialiseVersion(1, 0);

        /// <summary>
        /// The one member these modifiers carry besides their version data; ResourceLinkConverter
        /// decides how the resource appears in the JSON.
        /// </summary>
        [DataMember][Newtonsoft.Json.JsonConverter(typeof(ResourceLinkConverter))] public ResourceBase DestinationId { get; set; }

        public string LocalisedName { get { return "Tag_TrackLink_Name"; } }
        public string LocalisedDescription { get { return "Tag_TrackLink_Description"; } }
        public string Icon { get { return "DopeSheet/icon_link_track.png"; } }
        public bool Vectorized { get { return false; } }

        /// <summary>
        /// Shallow on DestinationId: the clone points at the same ResourceBase object, so both
        /// links target one resource.
        /// </summary>
        public IModifier DeepClone() { return new LinkModifier() { DestinationId = DestinationId }; }

        [DataMember]
        public string resourceVersion { get { return version.ToString(); } }
        [DataMember]
        public string resourceType
        {
            get { return GetType().Name; }
        }
        public SerialiseVersion loadedVersion { get; set; }

        public string Serialise()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, JSONSerialiseInfo.DefaultSettings);
        }

        public object Deserialise(string _object)
        {
            // Returns a new LinkModifier and leaves this one as it is; DestinationId is read
            // through the converter.
            return Newtonsoft.Json.JsonConvert.DeserializeObject<LinkModifier>(_object, JSONSerialiseInfo.DefaultSettings);
        }

        public bool Populate(string _object)
        {
            try
            {
                Newtonsoft.Json.JsonConvert.PopulateObject(_object, this, JSONSerialiseInfo.DefaultSettings);
                return true;
            }
            catch (System.Exception e)
            {
                MessageIO.ShowError(e.Message);
                return false;
            }
        }

        public string Upgrade(string _object)
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(Newtonsoft.Json.Linq.JObject.Parse(_object), JSONSerialiseInfo.DefaultSettings);
        }

        /// <summary>
        /// The serialised text includes DestinationId, so changing the destination also changes
        /// what is compared.
        /// </summary>
        public bool Verify(string _object)
        {
            var newObject = Serialise();
            return _object == newObject;
        }
    }

    [DataContract]
    public class LockedModifier : IModifier, IJSONSerialise
    {
        private SerialiseVersion version = new SerialiseVersion(1, 0);

        public string LocalisedName { get { return "Tag_Locked_Name"; } }
        public string LocalisedDescription { get { return "Tag_Locked_Description"; } }
        public string Icon { get { return "Buttons/icon_lock.png"; } }
        public bool Vectorized { get { return false; } }

        /// <summary>
        /// Nothing to copy, so a bare new LockedModifier is the clone.
        /// </summary>
        public IModifier DeepClone() { return new LockedModifier(); }

        [DataMember]
        public string resourceVersion { get { return version.ToString(); } }
        [DataMember]
        public string resourceType
        {
            get { return GetType().Name; }
        }
        public SerialiseVersion loadedVersion { get; set; }

        public string Serialise()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, JSONSerialiseInfo.DefaultSettings);
        }

        public object Deserialise(string _object)
        {
            // Typed to LockedModifier, so subclasses deserialise as this base type.
            return Newtonsoft.Json.JsonConvert.DeserializeObject<LockedModifier>(_object, JSONSerialiseInfo.DefaultSettings);
        }

        public bool Populate(string _object)
        {
            try
            {
                Newtonsoft.Json.JsonConvert.PopulateObject(_object, this, JSONSerialiseInfo.DefaultSettings);
                return true;
            }
            catch (System.Exception e)
            {
                MessageIO.ShowError(e.Message);
                return false;
            }
        }

        public string Upgrade(string _object)
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(Newtonsoft.Json.Linq.JObject.Parse(_object), JSONSerialiseInfo.DefaultSettings);
        }

        public bool Verify(string _object)
        {
            var newObject = Serialise();
            return _object == newObject;
        }
    }
}
