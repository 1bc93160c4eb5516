/*
 * Gives the contracts for change tracking, undo and resource containers, plus two collection
 * wrappers, ResourceList and ResourceDictionary, that turn each edit into an undo command and a
 * change notice on their Owner. Each edit first updates the inner collection. Then, unless a
 * project is loading or converting or the wrapper's EventsSuppressed is set, it sends an undo
 * command up the Owner chain. Finally it calls Owner.Throw_Change under the name of the Owner
 * property that holds the collection, which NameIn finds by reflection. Undo and redo hooks are
 * only forwarded to the Owner, so a wrapper with no Owner records and reports nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace SolbeTec.Resources
{
	/// <summary>
	/// Receives the sender and a property name; the watch methods of IChangeable take one of these
	/// along with an optional property name.
	/// </summary>
	public delegate void ChangedEventCallback(object _sender, string _property);
	public delegate void DeleteEventCallback(ResourceBase _sender);
	public delegate void ActiveConfigCallback(string _config);
	/// <summary>
	/// Takes a sequence of resources and returns them in the order wanted; GetResources receives
	/// one together with its recursive flag.
	/// </summary>
	public delegate IEnumerable<ResourceBase> ContainerSortDelegate(IEnumerable<ResourceBase> _in);

	/// <summary>
	/// Something whose changes are watched, recorded for undo and passed up to its Owner.
	/// </summary>
	public interface IChangeable
	{
		/// <summary>
		/// Parent that receives forwarded undo commands, undo and redo hooks and change notices;
		/// the wrappers below drop all of these when it is null.
		/// </summary>
		IChangeable Owner { get; set; }
		bool EventsSuppressed { get; set; }
		/// <summary>
		/// Undo and redo each come as a Pre, main and Post call; the wrappers below forward Pre and
		/// Post to their Owner and return themselves from Undo and Redo.
		/// </summary>
		void PreUndo();
		object Undo();
		void PostUndo();
		void PreRedo();
		object Redo();
		void PostRedo();
		void StoreUndoCommand(IUndoCommand _cmd);
		/// <summary>
		/// CallerMemberName fills _property with the calling member's name when the caller leaves
		/// it out.
		/// </summary>
		void Throw_Change([CallerMemberName] string _property = null, object _object = null, bool changed = true);
		void StartWatchingForChange(ChangedEventCallback _callback, string _property = null);
		void StopWatchingForChange(ChangedEventCallback _callback, string _property = null);
	}

	/// <summary>
	/// A resource that holds other resources (a project, a folder, a room's layers, ...).
	/// </summary>
	public interface IResourceContainer
	{
		bool ContainsChildren();
		bool ContainsSubResources();
		IEnumerable<ResourceBase> GetResources(ContainerSortDelegate _sort, bool _recursive);
		/// <summary>
		/// Success comes back as the return value and the match through _res, so callers test the
		/// bool before using _res.
		/// </summary>
		bool GetResource(string _resourceName, string _resourcePath, bool _recursive, out ResourceBase _res);
		bool AddResource(ResourceBase _res);
		bool RemoveResource(ResourceBase _res);
		void PostDeserialise(GMProject _project);
	}

	public interface IResourcePathSource
	{
		string GetPath();
		string GetDirectory();
	}

	public interface IProvideResources
	{
		IEnumerable<SerialiseMetaData> ProvidedResources();
	}

	public interface IProvideResourceAdapters
	{
		IEnumerable<Tuple<Type, Type>> ProvidedResourceAdapters();
	}

	/// <summary>
	/// The licensed platform modules, set by the host once the licence is known.
	/// </summary>
	public interface ILicenseModulesSource
	{
		IEnumerable<string> Modules { get; }
	}

	/// <summary>
	/// Told about resource files the project lists but that are not on disk.
	/// </summary>
	public interface ILostFilesHandler
	{
		void OnDataFileError(string projectPath, Action projectExistsCallback);

		/// <summary>
		/// Closes the project after a scan of its files failed, telling the user why.
		/// </summary>
		void CloseProjectWithErrorMessageBox();
	}

	/// <summary>
	/// A list whose changes are recorded for undo and reported by its Owner, under the name its Owner holds it by.
	/// </summary>
	[CollectionDataContract]
	public class ResourceList<T> : IList<T>, IReadOnlyList<T>, IList, IChangeable
	{
		/// <summary>
		/// Inner storage; only the mutators above the pass-through members record undo, so Sort and
		/// the other pass-through methods change or read it without any undo command or change
		/// notice.
		/// </summary>
		private readonly List<T> m_list;

		public ResourceList() { m_list = new List<T>(); }
		public ResourceList(int _capacity) { m_list = new List<T>(_capacity); }
		/// <summary>
		/// A null source gives an empty list; the items are copied into a new List, so later edits
		/// to the source do not appear here.
		/// </summary>
		public ResourceList(IEnumerable<T> _items) { m_list = new List<T>(_items ?? Enumerable.Empty<T>()); }

		/// <summary>
		/// IgnoreDataMember keeps Owner and EventsSuppressed out of serialised data, so a
		/// deserialised list has no Owner until one is assigned.
		/// </summary>
		[IgnoreDataMember] public IChangeable Owner { get; set; }
		[IgnoreDataMember] public bool EventsSuppressed { get; set; }

		/// <summary>
		/// Edits are recorded only when no project is loading, no conversion runs and
		/// EventsSuppressed is false; otherwise they still apply but leave no undo command and
		/// raise no change.
		/// </summary>
		private bool Recording => ProjectInfo.Loading == null && !ProjectInfo.Converting && !EventsSuppressed;

		/// <summary>
		/// Gives an added IChangeable item this list's Owner so its own changes reach the same
		/// Owner; with no Owner the item keeps whatever Owner it had, and RemoveAt does not reset
		/// it.
		/// </summary>
		private void Adopt(T _item) { if (_item is IChangeable c && Owner != null) c.Owner = Owner; }

		/// <summary>
		/// Runs after the edit is already applied, so each command must carry the old values it
		/// needs, which callers capture beforehand.
		/// </summary>
		private void Changed(IUndoCommand _cmd)
		{
			if (!Recording) return;
			StoreUndoCommand(_cmd);
			// NameIn looks for the Owner property that refers to this very list; if none does,
			// Throw_Change receives a null property name.
			Owner?.Throw_Change(ResourceListExtensions.NameIn(Owner, this), null, true);
		}

		public T this[int index]
		{
			get { return m_list[index]; }
			set
			{
				// The old value is read before it is overwritten so the set command can put it
				// back at the same index.
				T old = m_list[index];
				m_list[index] = value;
				Adopt(value);
				Changed(new ListSetUndoCommand<T>(old, value, index, this));
			}
		}

		public int Count => m_list.Count;
		public bool IsReadOnly => false;

		public void Add(T item)
		{
			m_list.Add(item);
			Adopt(item);
			// After the add the new item sits at Count - 1; adding to a three-item list records
			// index 3.
			Changed(new ListAddUndoCommand<T>(item, this, m_list.Count - 1));
		}

		/// <summary>
		/// ToList snapshots the source first, so list.AddRange(list) does not enumerate a list that
		/// is being changed; each item becomes its own add command.
		/// </summary>
		public void AddRange(IEnumerable<T> _items) { foreach (T item in _items.ToList()) Add(item); }

		public void Insert(int index, T item)
		{
			m_list.Insert(index, item);
			Adopt(item);
			Changed(new ListAddUndoCommand<T>(item, this, index));
		}

		public bool Remove(T item)
		{
			// Only the first item equal under T's default equality is removed.
			int index = m_list.IndexOf(item);
			if (index < 0) return false;
			RemoveAt(index);
			return true;
		}

		public void RemoveAt(int index)
		{
			// Read before removal so the command keeps both the item and its index; an
			// out-of-range index throws here before anything changes.
			T old = m_list[index];
			m_list.RemoveAt(index);
			Changed(new ListRemoveUndoCommand<T>(old, index, this));
		}

		public int RemoveAll(Predicate<T> _match)
		{
			int removed = 0;
			// Walks backwards so removing item i does not shift indices still to be visited; for
			// [a, b, a] matching a, index 2 and then index 0 go, returning 2, as two commands.
			for (int i = m_list.Count - 1; i >= 0; --i)
				if (_match(m_list[i])) { RemoveAt(i); ++removed; }
			return removed;
		}

		public void Clear()
		{
			// Copies the items before clearing so a single clear command can restore all of them.
			var old = m_list.ToList();
			m_list.Clear();
			Changed(new ListClearUndoCommand<T>(old, this));
		}

		public bool Contains(T item) => m_list.Contains(item);
		public void CopyTo(T[] array, int arrayIndex) => m_list.CopyTo(array, arrayIndex);
		public int IndexOf(T item) => m_list.IndexOf(item);
		public T Find(Predicate<T> _match) => m_list.Find(_match);
		public List<T> FindAll(Predicate<T> _match) => m_list.FindAll(_match);
		public int FindIndex(Predicate<T> _match) => m_list.FindIndex(_match);
		public bool Exists(Predicate<T> _match) => m_list.Exists(_match);
		public void ForEach(Action<T> _action) => m_list.ForEach(_action);
		public void Sort(Comparison<T> _comparison) => m_list.Sort(_comparison);
		/// <summary>True when every item compares no greater than the one after it.</summary>
		public bool IsOrdered(Comparison<T> _comparison)
		{
			// An empty or one-item list counts as ordered because the loop body never runs.
			for (int i = 1; i < m_list.Count; i++)
				if (_comparison(m_list[i - 1], m_list[i]) > 0) return false;
			return true;
		}
		public void Sort(IComparer<T> _comparer) => m_list.Sort(_comparer);
		public void Sort() => m_list.Sort();
		public List<T> GetRange(int _index, int _count) => m_list.GetRange(_index, _count);
		public IEnumerator<T> GetEnumerator() => m_list.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => m_list.GetEnumerator();

		#region IList
		/// <summary>
		/// The cast to T throws InvalidCastException for a value of another type.
		/// </summary>
		object IList.this[int index] { get { return this[index]; } set { this[index] = (T)value; } }
		bool IList.IsFixedSize => false;
		bool ICollection.IsSynchronized => false;
		object ICollection.SyncRoot => m_list;
		int IList.Add(object value) { Add((T)value); return m_list.Count - 1; }
		/// <summary>
		/// A null object fails the is test, so it is looked up as default(T), which is null for
		/// reference types.
		/// </summary>
		bool IList.Contains(object value) => value is T t ? Contains(t) : (value == null && m_list.Contains(default));
		int IList.IndexOf(object value) => value is T t ? IndexOf(t) : -1;
		void IList.Insert(int index, object value) => Insert(index, (T)value);
		/// <summary>
		/// A value of another type is ignored rather than throwing.
		/// </summary>
		void IList.Remove(object value) { if (value is T t) Remove(t); }
		void ICollection.CopyTo(Array array, int index) => ((ICollection)m_list).CopyTo(array, index);
		#endregion

		#region IChangeable
		public void PreUndo() { Owner?.PreUndo(); }
		public object Undo() { return this; }
		public void PostUndo() { Owner?.PostUndo(); }
		public void PreRedo() { Owner?.PreRedo(); }
		public object Redo() { return this; }
		public void PostRedo() { Owner?.PostRedo(); }
		/// <summary>
		/// Null commands are dropped, and with no Owner the command is lost.
		/// </summary>
		public void StoreUndoCommand(IUndoCommand _cmd) { if (_cmd != null) Owner?.StoreUndoCommand(_cmd); }
		/// <summary>
		/// Passes this list as the object when none is given, so the Owner can tell which
		/// collection changed.
		/// </summary>
		public void Throw_Change([CallerMemberName] string _property = null, object _object = null, bool changed = true) { Owner?.Throw_Change(_property, _object ?? this, changed); }
		/// <summary>
		/// Watching does nothing here; observers have to watch the Owner.
		/// </summary>
		public void StartWatchingForChange(ChangedEventCallback _callback, string _property = null) { }
		public void StopWatchingForChange(ChangedEventCallback _callback, string _property = null) { }
		#endregion

		/// <summary>
		/// Gives a new copy, so edits made to the result are not recorded and never reach this
		/// list; a null ResourceList gives null.
		/// </summary>
		public static implicit operator List<T>(ResourceList<T> _list) => _list?.m_list.ToList();
		/// <summary>Wraps a copy of the list, so a list built elsewhere can be assigned to a resource list property.</summary>
		public static implicit operator ResourceList<T>(List<T> _list) => _list == null ? null : new ResourceList<T>(_list);
	}

	/// <summary>
	/// NameIn scans the owner's public, non-indexed properties and matches by reference, so two
	/// properties returning the same collection yield whichever reflection lists first.
	/// </summary>
	public static class ResourceListExtensions
	{
		/// <summary>
		/// Copies the sequence into a new list that has no Owner yet.
		/// </summary>
		public static ResourceList<T> ToResourceList<T>(this IEnumerable<T> _items) => new ResourceList<T>(_items);

		/// <summary>The name of the property by which _owner holds _value (a list's change is reported under it).</summary>
		internal static string NameIn(IChangeable _owner, object _value) => _owner.GetType().GetProperties().FirstOrDefault(_p => _p.PropertyType.IsInstanceOfType(_value) && _p.GetIndexParameters().Length == 0 && ReferenceEquals(_p.GetValue(_owner), _value))?.Name;
	}

	/// <summary>
	/// A dictionary whose changes are recorded for undo and reported by its Owner, under the name its Owner holds it by.
	/// </summary>
	public class ResourceDictionary<K, V> : IDictionary<K, V>, IChangeable
	{
		/// <summary>
		/// The initialiser runs first; the capacity constructor then replaces this dictionary with
		/// a presized one.
		/// </summary>
		private readonly Dictionary<K, V> m_dict = new Dictionary<K, V>();

		public ResourceDictionary() { }
		public ResourceDictionary(int _capacity) { m_dict = new Dictionary<K, V>(_capacity); }
		/// <summary>
		/// Entries are copied with the inner indexer, so nothing is recorded, and a null source
		/// gives an empty dictionary.
		/// </summary>
		public ResourceDictionary(IDictionary<K, V> _items) { if (_items != null) foreach (var kv in _items) m_dict[kv.Key] = kv.Value; }

		[IgnoreDataMember] public IChangeable Owner { get; set; }
		[IgnoreDataMember] public bool EventsSuppressed { get; set; }

		private void Changed(IUndoCommand _cmd)
		{
			// The same gate as ResourceList.Recording: a loading or converting project, or
			// EventsSuppressed, skips recording and notice.
			if (ProjectInfo.Loading != null || ProjectInfo.Converting || EventsSuppressed) return;
			StoreUndoCommand(_cmd);
			Owner?.Throw_Change(ResourceListExtensions.NameIn(Owner, this), null, true);
		}

		public V this[K key]
		{
			get { return m_dict[key]; }
			set
			{
				// An existing key records a set command holding the old value, and a new key
				// records an add; setting key a twice gives an add and then a set.
				if (m_dict.TryGetValue(key, out V old))
				{
					m_dict[key] = value;
					Changed(new DictionarySetUndoCommand<K, V>(key, old, value, this));
				}
				else
				{
					m_dict[key] = value;
					Changed(new DictionaryAddUndoCommand<K, V>(key, value, this));
				}
			}
		}

		public ICollection<K> Keys => m_dict.Keys;
		public ICollection<V> Values => m_dict.Values;
		public int Count => m_dict.Count;
		public bool IsReadOnly => false;

		public void Add(K key, V value)
		{
			// Throws on a duplicate key before anything is recorded.
			m_dict.Add(key, value);
			Changed(new DictionaryAddUndoCommand<K, V>(key, value, this));
		}
		public void Add(KeyValuePair<K, V> item) => Add(item.Key, item.Value);

		public bool Remove(K key)
		{
			// A missing key returns false and records nothing.
			if (!m_dict.TryGetValue(key, out V old)) return false;
			m_dict.Remove(key);
			Changed(new DictionaryRemoveUndoCommand<K, V>(key, old, this));
			return true;
		}
		/// <summary>
		/// Removes by key alone; the value inside item is not compared.
		/// </summary>
		public bool Remove(KeyValuePair<K, V> item) => Remove(item.Key);

		public void Clear()
		{
			// Copies the entries before clearing so one clear command can restore them all.
			var old = new Dictionary<K, V>(m_dict);
			m_dict.Clear();
			Changed(new DictionaryClearUndoCommand<K, V>(old, this));
		}

		public bool ContainsKey(K key) => m_dict.ContainsKey(key);
		/// <summary>
		/// Matches only when both the key and the value are equal.
		/// </summary>
		public bool Contains(KeyValuePair<K, V> item) => ((ICollection<KeyValuePair<K, V>>)m_dict).Contains(item);
		public bool TryGetValue(K key, out V value) => m_dict.TryGetValue(key, out value);
		public void CopyTo(KeyValuePair<K, V>[] array, int arrayIndex) => ((ICollection<KeyValuePair<K, V>>)m_dict).CopyTo(array, arrayIndex);
		public IEnumerator<KeyValuePair<K, V>> GetEnumerator() => m_dict.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => m_dict.GetEnumerator();

		#region IChangeable
		/// <summary>
		/// Hooks are forwarded to the Owner as in ResourceList, and Undo and Redo return the
		/// dictionary itself.
		/// </summary>
		public void PreUndo() { Owner?.PreUndo(); }
		public object Undo() { return this; }
		public void PostUndo() { Owner?.PostUndo(); }
		public void PreRedo() { Owner?.PreRedo(); }
		public object Redo() { return this; }
		public void PostRedo() { Owner?.PostRedo(); }
		public void StoreUndoCommand(IUndoCommand _cmd) { if (_cmd != null) Owner?.StoreUndoCommand(_cmd); }
		public void Throw_Change([CallerMemberName] string _property = null, object _object = null, bool changed = true) { Owner?.Throw_Change(_property, _object ?? this, changed); }
		public void StartWatchingForChange(ChangedEventCallback _callback, string _property = null) { }
		public void StopWatchingForChange(ChangedEventCallback _callback, string _property = null) { }
		#endregion
	}
}
