/*
 * Keeps the undo history as one ordered list split by an index: commands below it are done and can
 * be undone, and those at or above it were undone and can be redone. Storing a command cuts off
 * the redo part. An undo or redo given a resource picks the nearest command for it and moves that
 * command next to the index, so other resources' commands keep their order. Commands reach their
 * targets through ResourceLocator, which keeps an anchor and a member path and, after a JSON save
 * and load, finds a top-level resource again by name. The two dictionary commands put back or take
 * out one entry, bracketing it with the dictionary's Pre/Post undo and redo calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolbeTec.Resources
{
	/// <summary>
	/// One recorded change that can be taken back and done again.
	/// </summary>
	public interface IUndoCommand
	{
		string Description { get; }
		ResourceBase Context { get; }
		object Undo();
		object Redo();
	}

	public interface IUndoRedoCommand : IUndoCommand, IJSONSerialise
	{
		/// <summary>
		/// A command of this kind whose Context is null is passed over by UndoStack.Undo and Redo.
		/// </summary>
		ResourceLocator PropertyLocator { get; }
		string elementType { get; }
	}

	public interface IPropertyUndoCommand : IUndoRedoCommand
	{
		object IFrom { get; set; }
		object ITo { get; set; }
	}

	/// <summary>
	/// The project's undo history: a list of commands and the position of the next redo. Commands
	/// stored while an undo or redo is being applied are dropped, since they only repeat it.
	/// Undo and redo pass over a recorded change whose resource is not found (one read from a file).
	/// </summary>
	public class UndoStack
	{
		/// <summary>
		/// Positions below m_index hold done commands; positions from m_index to the end hold
		/// undone ones.
		/// </summary>
		private readonly List<IUndoCommand> m_commands = new List<IUndoCommand>();
		private int m_index;
		/// <summary>
		/// True only while Apply runs a command, so commands stored by the change being undone or
		/// redone are ignored.
		/// </summary>
		private bool m_applying;

		public GMProject Owner { get; set; }
		/// <summary>
		/// False makes StoreUndoCommand drop new commands; existing ones can still be undone and
		/// redone.
		/// </summary>
		public bool IsActive { get; set; } = true;
		public event Action<IUndoCommand> NewUndoAction;
		private readonly Dictionary<string, List<ChangedEventCallback>> m_watchedProperties = new Dictionary<string, List<ChangedEventCallback>>();

		/// <summary>
		/// The callback hears "Commands" whenever a command is stored, moved by undo/redo or removed.
		/// </summary>
		public void StartWatchingForChange(ChangedEventCallback _callback, string _property = null) => Changeable.StartWatchingForChangeIn(m_watchedProperties, _callback, _property);
		public void StopWatchingForChange(ChangedEventCallback _callback, string _property = null) => Changeable.StopWatchingForChangeIn(m_watchedProperties, _callback, _property);
		private void ThrowChange() => Changeable.ThrowChangeIn(m_watchedProperties, "Commands", this);

		public void StoreUndoCommand(IUndoCommand _undo)
		{
			// Null commands, commands stored during an undo or redo, and all commands while
			// inactive are dropped without any event.
			if (_undo == null || m_applying || !IsActive) return;
			// A new change cuts off the redo part: e.g. 5 commands with index 3 lose the last two,
			// then the new one goes in at 3 and the index becomes 4.
			if (m_index < m_commands.Count) m_commands.RemoveRange(m_index, m_commands.Count - m_index);
			m_commands.Add(_undo);
			m_index = m_commands.Count;
			// NewUndoAction hears the command before the watchers hear "Commands".
			NewUndoAction?.Invoke(_undo);
			ThrowChange();
		}

		/// <summary>
		/// A null context matches every command; otherwise the command's Context must be the same
		/// object.
		/// </summary>
		private bool Matches(IUndoCommand _cmd, ResourceBase _context) => _context == null || _cmd.Context == _context;

		/// <summary>
		/// Counts every matching command, including those Undo passes over because their resource
		/// is missing, so Undo can still return null after this gives true.
		/// </summary>
		public bool CanUndo(ResourceBase _context = null)
		{
			for (int i = m_index - 1; i >= 0; --i) if (Matches(m_commands[i], _context)) return true;
			return false;
		}

		public bool CanRedo(ResourceBase _context = null)
		{
			for (int i = m_index; i < m_commands.Count; ++i) if (Matches(m_commands[i], _context)) return true;
			return false;
		}

		/// <summary>
		/// With a context this is the number of done commands of that resource, not a list
		/// position.
		/// </summary>
		public int GetIndex(ResourceBase _context = null) => _context == null ? m_index : m_commands.Take(m_index).Count(c => Matches(c, _context));

		public object Undo(ResourceBase _context = null)
		{
			for (int i = m_index - 1; i >= 0; --i)
			{
				var cmd = m_commands[i];
				// Passes over other resources' commands and recorded changes whose resource was
				// not found; these stay done.
				if (!Matches(cmd, _context) || cmd is IUndoRedoCommand && cmd.Context == null) continue;
				// The chosen command moves to just below the index and the index drops, making it
				// the first to redo: e.g. [A(x), B(y)] with index 2 becomes [B, A] with index 1
				// after Undo(x), so B stays done.
				m_commands.RemoveAt(i);
				m_commands.Insert(m_index - 1, cmd);
				--m_index;
				// The index moves before the command runs, so it stays moved if the command
				// throws.
				return Apply(() => cmd.Undo());
			}
			return null;
		}

		public object Redo(ResourceBase _context = null)
		{
			for (int i = m_index; i < m_commands.Count; ++i)
			{
				var cmd = m_commands[i];
				if (!Matches(cmd, _context) || cmd is IUndoRedoCommand && cmd.Context == null) continue;
				m_commands.RemoveAt(i);
				// Mirrors Undo: the first matching command at or above the index moves to the
				// index, which then rises past it.
				m_commands.Insert(m_index, cmd);
				++m_index;
				return Apply(() => cmd.Redo());
			}
			return null;
		}

		private object Apply(Func<object> _action)
		{
			// The finally block clears the flag and notifies watchers even when the command
			// throws, so later commands are recorded again.
			m_applying = true;
			try { return _action(); }
			finally { m_applying = false; ThrowChange(); }
		}

		/// <summary>
		/// Finds the command by equality; removing a done command lowers the index so every other
		/// command keeps its done or undone state.
		/// </summary>
		public void Remove(IUndoCommand _cmd)
		{
			int i = m_commands.IndexOf(_cmd);
			if (i < 0) return;
			m_commands.RemoveAt(i);
			if (i < m_index) --m_index;
			ThrowChange();
		}

		/// <summary>
		/// Runs from the end so a removal never shifts a position still to be visited; with
		/// _redoOnly, done commands are kept.
		/// </summary>
		public void Clear(ResourceBase _context = null, bool _redoOnly = false)
		{
			for (int i = m_commands.Count - 1; i >= 0; --i)
			{
				if (!Matches(m_commands[i], _context) || (_redoOnly && i < m_index)) continue;
				m_commands.RemoveAt(i);
				if (i < m_index) --m_index;
			}
		}

		/// <summary>
		/// Returns a new list, so the caller may keep it while the stack changes.
		/// </summary>
		public IEnumerable<IUndoCommand> ReadStack(ResourceBase _context = null) => m_commands.Where(c => Matches(c, _context)).ToList();

		/// <summary>
		/// Auto type names write each command's concrete type where the list only declares
		/// IUndoCommand, which LoadStack needs to rebuild them; reference loops are skipped instead
		/// of failing.
		/// </summary>
		private static readonly Newtonsoft.Json.JsonSerializerSettings ms_stackFileSettings = new Newtonsoft.Json.JsonSerializerSettings
		{
			TypeNameHandling = Newtonsoft.Json.TypeNameHandling.Auto,
			ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore,
			Formatting = Newtonsoft.Json.Formatting.Indented,
		};

		/// <summary>
		/// Writes the commands and the current index to _file (the undo viewer's save button);
		/// each command keeps its [DataMember] members and its type name.
		/// </summary>
		public void SaveStack(string _file)
		{
			// Saved as a KeyValuePair, which Json.NET writes as Key (the index) and Value (the
			// commands).
			var data = new KeyValuePair<int, List<IUndoCommand>>(m_index, m_commands.ToList());
			System.IO.File.WriteAllText(_file, Newtonsoft.Json.JsonConvert.SerializeObject(data, ms_stackFileSettings));
		}

		/// <summary>
		/// Replaces the commands with those SaveStack wrote to _file.
		/// </summary>
		public void LoadStack(string _file)
		{
			var data = Newtonsoft.Json.JsonConvert.DeserializeObject<KeyValuePair<int, List<IUndoCommand>>>(System.IO.File.ReadAllText(_file), ms_stackFileSettings);
			m_commands.Clear();
			// A file without commands gives an empty stack, and the index is cut down to the
			// number of commands read.
			m_commands.AddRange(data.Value ?? new List<IUndoCommand>());
			m_index = Math.Min(data.Key, m_commands.Count);
			ThrowChange();
		}
	}

	/// <summary>
	/// Finds a member again from an anchor object and a path: either a property name on the anchor
	/// itself (anchored), or a slash path of member names and list indices from a resource, as
	/// written by the JSON reader (e.g. "layers/0/instances/2/objectId").
	/// </summary>
	[DataContract]
	public class ResourceLocator
	{
		/// <summary>
		/// The live anchor is not saved; m_resource carries it across a save.
		/// </summary>
		[IgnoreDataMember] private IChangeable m_anchorObject;
		[DataMember] private string m_path;
		[DataMember] private bool m_anchored;
		// A project resource anchor is saved by its name and found again in the current project when first asked for.
		[DataMember] private string m_resource;
		/// <summary>
		/// Looked up lazily in the current project by name and kept once found; while nothing is
		/// found, each access asks again.
		/// </summary>
		private IChangeable m_anchor => m_anchorObject ??= ProjectInfo.Current?.FindResourceByName(m_resource);
		/// <summary>
		/// Only a resource that its project finds under its own name is saved by name; any other
		/// anchor saves null, so after loading the command has no Context and the stack passes over
		/// it.
		/// </summary>
		[OnSerializing] private void OnSaving(StreamingContext _context) => m_resource = m_anchor is ResourceBase r && r.project?.FindResourceByName(r.name) == r ? r.name : null;

		public ResourceLocator() { }

		public ResourceLocator(IChangeable _anchor, string _path, bool _anchored)
		{
			m_anchorObject = _anchor;
			// A null path is stored as empty, which for an anchored locator means the anchor
			// itself is the changed member.
			m_path = _path ?? string.Empty;
			m_anchored = _anchored;
		}

		public ResourceBase GetAnchor() => m_anchor as ResourceBase;

		/// <summary>
		/// The first ResourceBase found climbing Owner from the anchor, which is the anchor itself
		/// when it is one.
		/// </summary>
		public ResourceBase GetResource()
		{
			IChangeable c = m_anchor;
			while (c != null && !(c is ResourceBase)) c = c.Owner;
			return c as ResourceBase;
		}

		public string GetAnchorName() => GetResource()?.name ?? m_anchor?.GetType().Name;

		/// <summary>
		/// Anchored with no path, this is the name of the owner's property holding the anchor;
		/// otherwise it is the last slash part, e.g. objectId for layers/0/instances/2/objectId.
		/// </summary>
		public string GetPropertyName()
		{
			if (m_anchored && string.IsNullOrEmpty(m_path)) return FindHolder()?.Item2.Name;
			string[] parts = m_path.Split('/');
			return parts[parts.Length - 1];
		}

		/// <summary>The object the path ends on: the anchor, or the owner of the last member.</summary>
		public object GetObject()
		{
			// Anchored gives the anchor itself; otherwise Walk stops one part early, so
			// layers/0/instances/2/objectId gives the object at instances[2].
			if (m_anchored) return m_anchor;
			return Walk(out _);
		}

		public Tuple<object, System.Reflection.PropertyInfo> GetProperty()
		{
			// An anchored path matches the anchor's property by its CLR name only; a walked path
			// also matches a DataMember name and searches base classes.
			if (m_anchored)
			{
				if (string.IsNullOrEmpty(m_path)) return FindHolder();
				var p = m_anchor?.GetType().GetProperty(m_path, Flags);
				return p == null ? null : Tuple.Create<object, System.Reflection.PropertyInfo>(m_anchor, p);
			}
			object owner = Walk(out string last);
			var prop = owner == null ? null : FindProperty(owner.GetType(), last);
			return prop == null ? null : Tuple.Create(owner, prop);
		}

		public Tuple<object, System.Reflection.FieldInfo> GetField()
		{
			object owner = m_anchored ? m_anchor : Walk(out _);
			// Anchored, the path itself is the field name, so an anchored locator with an empty
			// path finds no field.
			string last = m_anchored ? m_path : GetPropertyName();
			var field = owner == null || string.IsNullOrEmpty(last) ? null : FindField(owner.GetType(), last);
			return field == null ? null : Tuple.Create(owner, field);
		}

		public Tuple<System.Collections.IList, int> GetListIndex()
		{
			if (m_anchored) return null;
			object owner = Walk(out string last);
			// Only a numeric last part on a list counts; an index at or past the end gives null.
			if (owner is System.Collections.IList list && int.TryParse(last, out int index))
			{
				// Pad the list so a link read into a placeholder slot finds it.
				return index < list.Count ? Tuple.Create(list, index) : null;
			}
			return null;
		}

		/// <summary>
		/// Instance members of any access; static members are never found.
		/// </summary>
		private const System.Reflection.BindingFlags Flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;

		/// <summary>
		/// Finds the owner's property that holds the anchor, compared by reference; indexers,
		/// write-only properties and getters that throw are skipped, and the first match wins.
		/// </summary>
		private Tuple<object, System.Reflection.PropertyInfo> FindHolder()
		{
			object owner = m_anchor?.Owner;
			if (owner == null) return null;
			foreach (var p in owner.GetType().GetProperties(Flags))
			{
				if (p.GetIndexParameters().Length != 0 || !p.CanRead) continue;
				object v;
				try { v = p.GetValue(owner); } catch { continue; }
				if (ReferenceEquals(v, m_anchor)) return Tuple.Create(owner, p);
			}
			return null;
		}

		private static System.Reflection.PropertyInfo FindProperty(Type _type, string _name)
		{
			// Climbs the base types with DeclaredOnly because GetProperties does not return
			// private members declared in a base class; a member declared on the derived type is
			// found first.
			for (Type t = _type; t != null; t = t.BaseType)
				foreach (var p in t.GetProperties(Flags | System.Reflection.BindingFlags.DeclaredOnly))
					if (p.Name == _name || (p.GetCustomAttributes(typeof(DataMemberAttribute), true).FirstOrDefault() as DataMemberAttribute)?.Name == _name)
						return p;
			return null;
		}

		private static System.Reflection.FieldInfo FindField(Type _type, string _name)
		{
			for (Type t = _type; t != null; t = t.BaseType)
				foreach (var f in t.GetFields(Flags | System.Reflection.BindingFlags.DeclaredOnly))
					if (f.Name == _name || (f.GetCustomAttributes(typeof(DataMemberAttribute), true).FirstOrDefault() as DataMemberAttribute)?.Name == _name)
						return f;
			return null;
		}

		/// <summary>
		/// One path step: a numeric part on a list picks an element (null past the end), otherwise
		/// a property, then a field, matched by name or DataMember name.
		/// </summary>
		private static object Step(object _from, string _part)
		{
			if (_from == null) return null;
			if (_from is System.Collections.IList list && int.TryParse(_part, out int index))
				return index < list.Count ? list[index] : null;
			var p = FindProperty(_from.GetType(), _part);
			if (p != null && p.GetIndexParameters().Length == 0) return p.GetValue(_from);
			var f = FindField(_from.GetType(), _part);
			return f?.GetValue(_from);
		}

		/// <summary>Walks every part but the last; gives the object holding the last one.</summary>
		private object Walk(out string _last)
		{
			// Empty parts are dropped, so a leading, trailing or doubled slash adds no step; a
			// null on the way ends the walk with null.
			string[] parts = m_path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
			_last = parts.Length == 0 ? string.Empty : parts[parts.Length - 1];
			object current = m_anchor;
			for (int i = 0; i < parts.Length - 1 && current != null; ++i) current = Step(current, parts[i]);
			return current;
		}
	}

	/// <summary>
	/// Dictionary entry added
	/// </summary>
	[DataContract]
	public class DictionaryAddUndoCommand<T, U> : IUndoRedoCommand
	{
		[DataMember] private T Key;
		[DataMember] private U Value;
		[DataMember] private ResourceLocator Locator;
		private SerialiseVersion version = new SerialiseVersion(1, 0);

		public DictionaryAddUndoCommand() { }

		public DictionaryAddUndoCommand(T _key, U _value, IChangeable _instance)
		{
			Key = _key;
			Value = _value;
			// Anchored on the dictionary itself with an empty path, so GetObject gives the
			// dictionary, GetPropertyName the owner's property holding it, and Context the
			// resource above it.
			Locator = new ResourceLocator(_instance, "", true);
		}

		public ResourceBase Context => Locator.GetResource();
		public ResourceLocator PropertyLocator => Locator;
		public string Description => "Added Key " + Key + " to " + Locator.GetAnchorName() + " on " + Locator.GetPropertyName();

		public object Undo()
		{
			// The dictionary must also be IChangeable; otherwise anchor is null and PreUndo
			// throws.
			IChangeable anchor = Locator.GetObject() as IChangeable;
			anchor.PreUndo();
			(Locator.GetObject() as IDictionary<T, U>)?.Remove(Key);
			anchor.PostUndo();
			return anchor;
		}

		public object Redo()
		{
			IChangeable anchor = Locator.GetObject() as IChangeable;
			anchor.PreRedo();
			// The indexer sets the entry whether or not the key is already present.
			if (Locator.GetObject() is IDictionary<T, U> dict) dict[Key] = Value;
			anchor.PostRedo();
			return anchor;
		}

		/// <summary>
		/// Only the short type names, without namespaces or generic arguments.
		/// </summary>
		[DataMember] public string elementType => typeof(T).Name + "," + typeof(U).Name;
		[DataMember] public string resourceVersion => version.ToString();
		public SerialiseVersion loadedVersion { get; set; }
		[DataMember] public string resourceType => GetType().Name;
		public string Serialise() => JsonConvert.SerializeObject(this, JSONSerialiseInfo.DefaultSettings);
		public object Deserialise(string _object) => JsonConvert.DeserializeObject(_object, GetType(), JSONSerialiseInfo.DefaultSettings);
		public bool Populate(string _object)
		{
			try { JsonConvert.PopulateObject(_object, this, JSONSerialiseInfo.DefaultSettings); return true; }
			catch (Exception e) { MessageIO.ShowError(e.Message); return false; }
		}
		/// <summary>
		/// Parses and writes the JSON again without changing its content.
		/// </summary>
		public string Upgrade(string _object) => JsonConvert.SerializeObject(JObject.Parse(_object), JSONSerialiseInfo.DefaultSettings);
		/// <summary>
		/// True only when the text equals what this object serialises to now.
		/// </summary>
		public bool Verify(string _object) => _object == Serialise();
	}

	/// <summary>
	/// Dictionary entry removed
	/// </summary>
	[DataContract]
	public class DictionaryRemoveUndoCommand<T, U> : IUndoRedoCommand
	{
		[DataMember] private T Key;
		[DataMember] private U Value;
		[DataMember] private ResourceLocator Locator;
		private SerialiseVersion version = new SerialiseVersion(1, 0);

		public DictionaryRemoveUndoCommand() { }

		public DictionaryRemoveUndoCommand(T _key, U _value, IChangeable _instance)
		{
			Key = _key;
			Value = _value;
			// Built like DictionaryAddUndoCommand's locator; here Undo puts the saved Value back
			// under Key and Redo removes the entry again.
			Locator = new ResourceLocator(_instance, "", true);
		}

		public ResourceBase Context => Locator.GetResource();
		public ResourceLocator PropertyLocator => Locator;
		public string Description => "Removed Key " + Key + " from " + Locator.GetAnchorName() + " on " + Locator.GetPropertyName();

		public object Undo()
		{
			IChangeable anchor = Locator.GetObject() as IChangeable;
			anchor.PreUndo();
			if (Locator.GetObject() is IDictionary<T, U> dict) dict[Key] = Value;
			anchor.PostUndo();
			return anchor;
		}

		public object Redo()
		{
			IChangeable anchor = Locator.GetObject() as IChangeable;
			anchor.PreRedo();
			(Locator.GetObject() as IDictionary<T, U>)?.Remove(Key);
			anchor.PostRedo();
			return anchor;
		}

		[DataMember] public string elementType => typeof(T).Name + "," + typeof(U).Name;
		[DataMember] public string resourceVersion => version.ToString();
		public SerialiseVersion loadedVersion { get; set; }
		[DataMember] public string resourceType => GetType().Name;
		public string Serialise() => JsonConvert.SerializeObject(this, JSONSerialiseInfo.DefaultSettings);
		public object Deserialise(string _object) => JsonConvert.DeserializeObject(_object, GetType(), JSONSerialiseInfo.DefaultSettings);
		public bool Populate(string _object)
		{
			try { JsonConvert.PopulateObject(_object, this, JSONSerialiseInfo.DefaultSettings); return true; }
			catch (Exception e) { MessageIO.ShowError(e.Message); return false; }
		}
		public string Upgrade(string _object) => JsonConvert.SerializeObject(JObject.Parse(_object), JSONSerialiseInfo.DefaultSettings);
		public bool Verify(string _object) => _object == Serialise();
	}
}
