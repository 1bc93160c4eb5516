using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SolbeTec.Resources
{
	/// <summary>
	/// One AI assistant chat: a project resource (in its own folder under "aichats") with a
	/// display name, an author, the time it last changed and its entries, saved with the project.
	/// </summary>
	[DataContract]
	public class GMAIChat : ResourceBase
	{
		public override string GetDirectory(string _name = null) => FileIO.PathCombine("aichats", _name ?? name ?? string.Empty);

		[DataMember]
		public string displayName
		{
			get { return GetValue(mDisplayName); }
			set { SetValueAndThrowChangeIn(value, ref mDisplayName, this, "displayName", true); }
		}
		private string mDisplayName;

		[DataMember]
		public string author { get; set; }

		[DataMember]
		public DateTime lastModifiedDT { get; set; }

		[DataMember]
		public List<GMAIChatEntry> entries { get; set; } = new List<GMAIChatEntry>();

		/// <summary>The entries are part of the chat's own file, read with the project.</summary>
		public bool NeedsLoad => false;

		public void LoadContent(Action _loaded) => _loaded?.Invoke();

		public static GMAIChat CreateNew(string _name, string _displayName, string _author, DateTime _time)
			=> new GMAIChat { name = _name, displayName = _displayName, author = _author, lastModifiedDT = _time };

		public IEnumerable<GMAIChatEntry> GetChatEntries() => entries;

		public GMAIChatEntry AddChatEntry(string _query, string _response, string _author, DateTime _time, string _assistant, bool _premium)
		{
			var entry = new GMAIChatEntry { query = _query, response = _response, author = _author, dateTime = _time, assistant = _assistant, aiLevel = _premium ? 1 : 0 };
			entries.Add(entry);
			lastModifiedDT = _time;
			SetDirty();
			return entry;
		}

		public bool DeleteChatEntry(GMAIChatEntry _entry)
		{
			if (!entries.Remove(_entry))
				return false;
			SetDirty();
			return true;
		}
	}

	/// <summary>One question put to an assistant and its answer, with the user's flag on the answer.</summary>
	[DataContract]
	public class GMAIChatEntry
	{
		/// <summary>neutral: no flag; the flag dialog sets its choice as 1 + its index.</summary>
		public enum eResponseFlag
		{
			neutral
		}

		[DataMember] public string query { get; set; }
		[DataMember] public string response { get; set; }
		[DataMember] public string author { get; set; }
		[DataMember] public DateTime dateTime { get; set; }
		[DataMember] public string assistant { get; set; }
		[DataMember] public int aiLevel { get; set; }
		[DataMember] public eResponseFlag responseFlag { get; set; }

		public bool IsFlagged => responseFlag != eResponseFlag.neutral;
	}
}
