/*
 * Holds one Windows audio device as an id, a state and a property bag keyed by property-key
 * strings. It exposes the device's friendly name by looking up the PKEY_Device_FriendlyName entry
 * in that bag.
 */
using System;
using System.Collections.Generic;

#pragma warning disable 168, 169, 649


namespace SolbeTec.Sound
{
    /// <summary>
    ///     Windows audio device
    /// </summary>
    internal sealed class WindowsAudioDevice : IAudioDevice
    {
        #region Fields

        private string _id;
        private AudioDeviceState _state;
        /// <summary>
        /// Keys are PROPERTYKEY values converted with ToString, so any lookup must use the same
        /// conversion.
        /// </summary>
        private IDictionary<string, object> _properties;

        #endregion

        #region Properties

        public string Id
        {
            get { return _id; }
            private set { _id = value; }
        }

        public AudioDeviceState State
        {
            get { return _state; }
            private set { _state = value; }
        }

        public IDictionary<string, object> Properties
        {
            get { return _properties; }
            private set { _properties = value; }
        }

        #endregion

        #region Constructor
        internal WindowsAudioDevice(string _id, AudioDeviceState _state, IDictionary<string, object> _properties)
        {
            Id = _id;
            State = _state;
            Properties = _properties;
        }
        #endregion

        #region Public Methods

        public string FriendlyName
        {
            get
            {
                object _value;

                // A missing key leaves _value null, and string.Format renders null as an empty
                // string, so FriendlyName never returns null.
                Properties.TryGetValue(PKEY_Device_FriendlyName.ToString(), out _value);

                return string.Format("{0}", _value);
            }
        }

        #endregion

        #region Property Keys

        /// <summary>
        /// Key built from a GUID and the property index 14; its ToString form is the string that
        /// FriendlyName looks up.
        /// </summary>
        public static readonly WindowsSoundDeviceManager.PROPERTYKEY PKEY_Device_FriendlyName = new WindowsSoundDeviceManager.PROPERTYKEY(new Guid(unchecked((int)0xa45c254e), unchecked((short)0xdf1c), unchecked((short)0x4efd), unchecked((byte)0x80), unchecked((byte)0x20), unchecked((byte)0x67), unchecked((byte)0xd1), unchecked((byte)0x46), unchecked((byte)0xa8), unchecked((byte)0x50), unchecked((byte)0xe0)), 14);
        #endregion
    }
}
