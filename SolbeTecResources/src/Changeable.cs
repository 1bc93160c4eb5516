/*
 * Helpers that change-tracking objects use to assign property values and notify listeners. The
 * setters record an undo command, move ownership of IChangeable values from the old value to the
 * new one, and then raise the change through the object's Throw_Change. While a project is loading
 * or converting, or while the object suppresses events, they only assign. SetResource moves a
 * change callback from an old resource to a new one. The watcher helpers keep a list of callbacks
 * for each property name in a dictionary the caller owns, with Wildcard as the key for listeners
 * of every property.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace SolbeTec.Resources
{
  public static class Changeable
  {
    /// <summary>
    /// Key under which callbacks watching every property are stored; ThrowChangeIn also calls them
    /// for each named property.
    /// </summary>
    public static readonly string Wildcard = "*";

    #region Helpers

    #region Setting Values

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static T GetValue<T> (T _value)
    {
      return _value;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool SetValueAndAlwaysThrowChangeIn<T> (T _value, ref T _toSet, IChangeable _object, [CallerMemberName] string _property = null, bool _setDirty = true)
    {
      // While loading, converting or with events suppressed, no undo command
      //   is recorded and no notifications are thrown.
      if (ProjectInfo.Loading != null || ProjectInfo.Converting || _object.EventsSuppressed)
      {
        _toSet = _value;
        return false;
      }

      // The old value loses its owner before the undo command is stored, and the new value gets
      // the object as owner after assignment.
      IChangeable c;
      if ((c = _toSet as IChangeable) != null)
        c.Owner = null;

      _object.StoreUndoCommand(PropertyUndoCommand<T>.Create(_toSet, _value, _object, _property));
      bool r = _toSet != null ? _toSet.Equals(_value) : _value != null;
      _toSet = _value;

      if ((c = _toSet as IChangeable) != null)
        c.Owner = _object;

      // Notification comes last, so listeners already see the new value and owner in place.
      _object.Throw_Change(_property, _object, _setDirty);
      return r;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool SetValueAndThrowChangeIn<T> (T _value, ref T _toSet, IChangeable _object, [CallerMemberName] string _property = null, bool _setDirty = true)
    {
      if (ProjectInfo.Loading != null || ProjectInfo.Converting || _object.EventsSuppressed)
      {
        _toSet = _value;
        return false;
      }
      
      // just return, don't throw events instead.
      if (_toSet != null || _value == null)
        if (_toSet == null || _toSet.Equals(_value))
          return false;

      IChangeable c;
      if ((c = _toSet as IChangeable) != null)
        c.Owner = null;

      _object.StoreUndoCommand(PropertyUndoCommand<T>.Create(_toSet, _value, _object, _property));
      _toSet = _value;

      if ((c = _toSet as IChangeable) != null)
        c.Owner = _object;

      _object.Throw_Change(_property, _object, _setDirty);
      return true;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void SetResource<T> (ref T _old, T _new, ChangedEventCallback _callback, string _watchedProp = null) where T : ResourceBase
    {
      // it was easiest to simply not make these events.
      // You don't know if a IdReference to a resource is being freed or double-assigned.
      if (ProjectInfo.Converting || ProjectInfo.Loading != null) { _old = _new; return; }

      // The casts to object force a reference comparison that bypasses any overloaded ==, so
      // assigning the same resource again does nothing.
      if ((object)_old == (object)_new) return;

      if (_old != null)
        _old.StopWatchingForChange(_callback, _watchedProp);
      if (_new != null)
        _new.StartWatchingForChange(_callback, _watchedProp);

      _old = _new;
    }
    #endregion
    
    /// <summary>
    /// Simply simplifies boilerplate to call the events System.Dictionary
    /// </summary>
    public static void ThrowChangeIn (Dictionary<string, List<ChangedEventCallback>> _events, [CallerMemberName] string _property = null, object _object = null)
    {
      if (_property == null) return;

      List<ChangedEventCallback> l;
      // ToList copies the list, so a callback may start or stop watching during the loop. For
      // example, property "Name" calls the "Name" callbacks first, then the "*" callbacks, each
      // with "Name".
      if (_events.TryGetValue(_property, out l))
        foreach (var func in l.ToList())
          func(_object, _property);

      // stuff that watches for any property change.
      if (Wildcard != _property && _events.TryGetValue(Wildcard, out l))
        foreach (var func in l.ToList())
          func(_object, _property);
    }
    public static void StartWatchingForChangeIn (Dictionary<string, List<ChangedEventCallback>> _events, ChangedEventCallback _callback, string _property = null)
    {
      // Null, empty or whitespace names are registered under Wildcard.
      if (string.IsNullOrWhiteSpace(_property))
        _property = Wildcard;

      List<ChangedEventCallback> l;
      if (!_events.TryGetValue(_property, out l))
        l = new List<ChangedEventCallback>();

      // While loading, the callback is added even if it is already present; otherwise duplicates
      // are skipped.
      if (ProjectInfo.Loading != null)
        l.Add(_callback);
      else if (!l.Contains(_callback))
        l.Add(_callback);
      
      _events[_property] = l;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void StopWatchingForChangeIn (Dictionary<string, List<ChangedEventCallback>> _events, ChangedEventCallback _callback, string _property = null)
    {
      if (string.IsNullOrWhiteSpace(_property))
        _property = Wildcard;
      
      List<ChangedEventCallback> l;
      if (_events.TryGetValue(_property, out l))
      {
        // List.Remove drops only the first matching callback; a missing key or callback is
        // ignored.
        l.Remove(_callback);
        _events[_property] = l;
      }
    }
    #endregion
  }
}
