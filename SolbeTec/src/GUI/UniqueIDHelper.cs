using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace SolbeTec.GUI
{
    /// <summary>
    /// A value (a layout name, a group name) with a Guid that tells apart things of the same
    /// name. Without a Guid given, the Guid is worked out from the value, so two helpers made from
    /// the same value are equal.
    /// </summary>
    public class UniqueIDHelper<T> : IEquatable<UniqueIDHelper<T>>
    {
        public T Data { get; }
        public Guid ID { get; }

        public UniqueIDHelper(T _data)
        {
            Data = _data;
            ID = GuidFrom(_data?.ToString() ?? string.Empty);
        }

        /// <summary>
        /// _id is the Guid as text; text that is not a Guid gives the Guid worked out from it.
        /// </summary>
        public UniqueIDHelper(T _data, string _id)
        {
            Data = _data;
            ID = string.IsNullOrEmpty(_id) ? GuidFrom(_data?.ToString() ?? string.Empty)
                : Guid.TryParse(_id, out var id) ? id : GuidFrom(_id);
        }

        private static Guid GuidFrom(string _text)
        {
            byte[] hash = MD5.HashData(Encoding.UTF8.GetBytes(_text));
            return new Guid(hash);
        }

        public bool Equals(UniqueIDHelper<T> _other)
        {
            return _other is not null && ID == _other.ID && EqualityComparer<T>.Default.Equals(Data, _other.Data);
        }

        public override bool Equals(object _obj) => Equals(_obj as UniqueIDHelper<T>);

        public override int GetHashCode() => HashCode.Combine(ID, Data);

        public override string ToString() => Data?.ToString() ?? string.Empty;
    }
}
