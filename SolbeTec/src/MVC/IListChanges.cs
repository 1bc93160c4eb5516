using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace SolbeTec.MVC
{
	/// <summary>
	/// Serialized through DataContract, so only the four DataMember properties travel between parts
	/// of the tool; renaming them changes the serialized form.
	/// </summary>
	[DataContract]
	public class IListChanges<T>
	{
		/// <summary>
		/// List of items to add, the key must contain the desired final position of the item
		/// </summary>
		[DataMember]
		public Dictionary<int, T> Additions { get; set; }

		/// <summary>
		/// List of items to delete, key must contain the position it was at before anything was added or deleted
		/// </summary>
		[DataMember]
		public Dictionary<int, Guid> Deletions { get; set; }

		/// <summary>
		/// Gets a list of Unique IDs in the order they should be after any additions or deletions
		/// </summary>
		[DataMember]
		public List<Guid> Ordering { get; set; }

		/// <summary>
		/// Gets the checksum of all of the changed items, after they were applied
		/// </summary>
		[DataMember]
		public string Checksum { get; set; }

		/// <summary>
		/// Starts with empty collections and an empty checksum, so a fresh instance describes no
		/// changes and callers can add entries without null checks.
		/// </summary>
		public IListChanges()
		{
			Additions = new Dictionary<int, T>();
			Deletions = new Dictionary<int, Guid>();
			Ordering = new List<Guid>();
			Checksum = String.Empty;
		}
	}
}
