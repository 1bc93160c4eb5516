/*
 * Discovers sequence extension classes in the loaded assemblies once the IDE reports it has
 * loaded, creates one instance of each, and answers queries about tracks, keyframes, parameters
 * and canvas gizmos by scanning that list in discovery order. Until the deferred discovery has
 * run, most queries return null, an empty sequence or false. Track and keyframe lookups remember
 * which extension claimed a type in concurrent caches, so later calls skip the scan. Gizmo on/off
 * state is a shared set of integer keys, and each change is broadcast through a weak event.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SolbeTec.Core.Utils;
using SolbeTec.Plugins;
using SolbeTec.Resources;

namespace SolbeTec.Sequences;

public static class SequenceExtensionManager
{
	/// <summary>
	/// Keys of enabled gizmos; seeded with EnabledByDefault gizmos during discovery and otherwise
	/// changed only through SetGizmoEnabled.
	/// </summary>
	private static HashSet<int> ms_enabledGizmos = new HashSet<int>();

	/// <summary>
	/// Track type to the extension that first claimed it in TryMakeTrack; entries are never
	/// removed.
	/// </summary>
	private static readonly ConcurrentDictionary<Type, ISequenceExtension> ms_trackcache = new ConcurrentDictionary<Type, ISequenceExtension>();
	/// <summary>
	/// Runtime value type to the extension that claimed it as a keyframe; filled by both
	/// TryMakeKeyframe and GetKeyframeType.
	/// </summary>
	private static readonly ConcurrentDictionary<Type, ISequenceExtension> ms_keyframecache = new ConcurrentDictionary<Type, ISequenceExtension>();

	private static IList<IModifierExtension> ms_modifiers;
	/// <summary>
	/// Stays null until the first qualifying type is found, which is why the queries below test for
	/// null before scanning.
	/// </summary>
	private static IList<ISequenceExtension> ms_extensions;

	/// <summary>
	/// Raised with the key and the requested state on every SetGizmoEnabled call, even when the set
	/// did not change.
	/// </summary>
	public static WeakEventStruct<SequenceGizmoToggled> OnSequenceGizmoToggled = new WeakEventStruct<SequenceGizmoToggled>();

#region Initialisation
public static void Initialise()
{
	long cid = 0;
	// The delegate captures cid so that, after scanning, it can remove its own registration under
	// the name LoadSequenceExtensions.
	cid = Command.add(delegate
	{
		Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
		foreach (Assembly assembly in assemblies)
		{
			try
			{
				// This assembly is skipped by module name before any of its types are enumerated.
				if (assembly.ManifestModule.ScopeName == "Steamworks.NET.dll")
				{
					continue;
				}
				// Only concrete classes implementing ISequenceExtension qualify;
				// Activator.CreateInstance below needs each to have a public parameterless
				// constructor.
				IList<TypeInfo> typeInfos = ((IEnumerable<TypeInfo>)assembly.DefinedTypes).Where((TypeInfo t) => t?.IsClass == true && !t.IsAbstract && typeof(ISequenceExtension).IsAssignableFrom(t)).Select((Func<TypeInfo, TypeInfo>)((TypeInfo _x) => _x.GetTypeInfo())).ToList();
				foreach (TypeInfo typeInfo in typeInfos)
				{
					// The list is created on the first match, sized to that assembly's count, and
					// then grows as later assemblies add more.
					if (ms_extensions == null)
					{
						ms_extensions = new List<ISequenceExtension>(typeInfos.Count);
					}
					ISequenceExtension item = (ISequenceExtension)Activator.CreateInstance(typeInfo.AsType());
					ms_extensions.Add(item);
					if (item.Gizmos != null)
					{
						foreach (SequenceCanvasGizmo gizmo in item.Gizmos)
						{
							if (gizmo.EnabledByDefault)
							{
								// Enabling through SetGizmoEnabled rather than the set directly
								// makes the toggled event fire for each default gizmo.
								SetGizmoEnabled(gizmo.Key, _enabled: true);
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				// An exception in one assembly is logged and the loop continues; extensions
				// already created from that assembly stay in the list.
				YYDebug.PrintException("SequenceExtensionManager.Initialise", e);
			}
		}
		Command.remove(cid);
	}, "LoadSequenceExtensions", "ide_loaded", "");
}
#endregion

#region Interface Implementation
public static IEnumerable<ISequenceExtension> GetExtensions()
{
	return ms_extensions;
}

public static IEnumerable<IModifierExtension> GetModifiers()
{
	if (ms_modifiers == null)
	{
		// Scans only the assembly that called this method, and does not exclude abstract types;
		// once built, the list is reused on later calls.
		var source = (from t in Assembly.GetCallingAssembly().DefinedTypes
			where t?.IsClass == true && typeof(IModifierExtension).IsAssignableFrom(t)
			select t.GetTypeInfo()).ToList();

		if (source.Any())
		{
			ms_modifiers = new List<IModifierExtension>(source.Count);
		}

		foreach (TypeInfo typeInfo in source)
		{
			IModifierExtension item = (IModifierExtension)Activator.CreateInstance(typeInfo.AsType());
			ms_modifiers.Add(item);
		}
	}
	return ms_modifiers;
}

public static IEnumerable<SequenceCanvasGizmo> GetGizmos()
{
	if (ms_extensions == null)
	{
		return null;
	}
	// Flattens every extension's gizmos and sorts them by key; keys 3, 1 and 2 from two extensions
	// come out as 1, 2, 3.
	return (from ext in ms_extensions
		where ext.Gizmos != null
		select ext.Gizmos into g
		from gizmo in g
		select gizmo).OrderBy((SequenceCanvasGizmo g) => g.Key);
}

public static IEnumerable<ParameterTrackDescriptor> GetParameterTrackDescriptors()
{
	// A null list is treated as empty; only extensions that also implement
	// ISequenceParameterExtension contribute descriptors.
	foreach (ISequenceExtension item in GetExtensions() ?? Enumerable.Empty<ISequenceExtension>())
	{
		ISequenceParameterExtension sequenceParameterExtension = item as ISequenceParameterExtension;
		if (sequenceParameterExtension == null)
		{
			continue;
		}
		foreach (ParameterTrackDescriptor parameterTrackDescriptor in sequenceParameterExtension.ParameterTrackDescriptors)
		{
			yield return parameterTrackDescriptor;
		}
	}
}

public static IEnumerable<ComponentTrackDescriptor> GetComponentTrackDescriptors()
{
	foreach (ISequenceExtension item in GetExtensions() ?? Enumerable.Empty<ISequenceExtension>())
	{
		ISequenceComponentExtension sequenceComponentExtension = item as ISequenceComponentExtension;
		if (sequenceComponentExtension == null)
		{
			continue;
		}
		foreach (ComponentTrackDescriptor componentTrackDescriptor in sequenceComponentExtension.ComponentTrackDescriptors)
		{
			yield return componentTrackDescriptor;
		}
	}
}

public static IEnumerable<SequenceParameter> GetAllParameters()
{
	if (ms_extensions == null)
	{
		yield break;
	}
	foreach (ISequenceExtension ms_extension in ms_extensions)
	{
		if (ms_extension.Parameters == null)
		{
			continue;
		}
		foreach (SequenceParameter item in ms_extension.Parameters)
		{
			yield return item;
		}
	}
}

public static IEnumerable<SequenceParameter> GetAllParametersForType(Type _type)
{
	if (ms_extensions == null)
	{
		yield break;
	}
	foreach (ISequenceExtension ms_extension in ms_extensions)
	{
		// The double negation reduces to: the extension accepts _type as a keyframe and has
		// parameters.
		if (!(!ms_extension.SupportsTypeAsKeyframe(_type)) && ms_extension.Parameters != null)
		{
			foreach (SequenceParameter item in ms_extension.Parameters)
			{
				yield return item;
			}
		}
	}
}

public static IEnumerable<SequenceParameter> GetBuiltInParameters()
{
	if (ms_extensions == null)
	{
		yield break;
	}
	foreach (ISequenceExtension ms_extension in ms_extensions)
	{
		if (ms_extension.Parameters == null)
		{
			continue;
		}
		foreach (SequenceParameter item in ms_extension.Parameters)
		{
			// Only parameters flagged DefaultParameter count as built-in.
			if (!item.DefaultParameter)
			{
				continue;
			}
			yield return item;
		}
	}
}

public static IEnumerable<SequenceParameter> GetBuiltinParametersForTrack(this GMBaseTrack _track)
{
	if (ms_extensions == null)
	{
		yield break;
	}
	foreach (ISequenceExtension ms_extension in ms_extensions)
	{
		// An extension is skipped if it has no parameters, or if the track has a parent and the
		// extension lists introduced tracks that do not include the parent's exact type; an
		// extension with an empty list still applies. So a child of a GMAudioTrack only sees
		// extensions that introduce GMAudioTrack or introduce nothing.
		if (ms_extension.Parameters == null || ((_track.parentTrack != null && ms_extension.IntroducedTracks != null) && ms_extension.IntroducedTracks.Count() != 0 && !ms_extension.IntroducedTracks.Contains(_track.parentTrack.GetType())))
		{
			continue;
		}
		foreach (SequenceParameter item in ms_extension.Parameters)
		{
			// Within a kept extension, parameters are matched to the track by its builtinName.
			if (item.BuiltInTrackType == _track.builtinName)
			{
				yield return item;
			}
		}
	}
}

public static IEnumerable<SequenceParameter> GetAllParametersForTrack(this GMBaseTrack _track)
{
	if (ms_extensions == null)
	{
		yield break;
	}
	foreach (ISequenceExtension ms_extension in ms_extensions)
	{
		if (ms_extension.Parameters == null)
		{
			continue;
		}
		bool includeAll = false;
		// The extension that introduced this track's exact type contributes all its parameters;
		// every other extension contributes only its default ones.
		if (ms_extension.IntroducesNewTrack && ms_extension.IntroducedTracks.Contains(_track.GetType()))
		{
			includeAll = true;
		}
		foreach (SequenceParameter item in ms_extension.Parameters)
		{
			if (item.DefaultParameter || includeAll)
			{
				yield return item;
			}
		}
	}
}

public static bool IsGizmoEnabled(int _key)
{
	return ms_enabledGizmos.Contains(_key);
}

public static void SetGizmoEnabled(int _key, bool _enabled)
{
	if (_enabled)
	{
		ms_enabledGizmos.Add(_key);
	}
	else
	{
		ms_enabledGizmos.Remove(_key);
	}
	OnSequenceGizmoToggled.Throw(_key, _enabled);
}

public static ISequenceExtension GetExtensionForTrackType(Type _trackType)
{
	foreach (ISequenceExtension ms_extension in ms_extensions ?? Enumerable.Empty<ISequenceExtension>())
	{
		// The first extension in discovery order that lists the type wins.
		if (ms_extension.IntroducesNewTrack && ms_extension.IntroducedTracks.Contains(_trackType))
		{
			return ms_extension;
		}
	}
	return null;
}

public static GMBaseTrack CreateGroup(bool _undoable)
{
	return new GMGroupTrack();
}

public static bool TryMakeTrack(Type _type, out GMBaseTrack _track)
{
	_track = null;
	if (ms_extensions == null)
	{
		return false;
	}
	// A cached extension is reused without checking SupportsTypeAsTrack again.
	if (ms_trackcache.TryGetValue(_type, out ISequenceExtension value))
	{
		_track = value.CreateTrack(_type);
		return true;
	}
	foreach (ISequenceExtension ms_extension in ms_extensions)
	{
		if (ms_extension.IntroducesNewTrack && ms_extension.SupportsTypeAsTrack(_type))
		{
			_track = ms_extension.CreateTrack(_type);
			// The first supporting extension in discovery order is remembered for this type.
			ms_trackcache.AddOrUpdate(_type, ms_extension, (Type _t, ISequenceExtension _e) => ms_extension);
			return true;
		}
	}
	return false;
}

public static bool IsTypeSupported(Type _type)
{
	foreach (ISequenceExtension ms_extension in ms_extensions ?? Enumerable.Empty<ISequenceExtension>())
	{
		if (ms_extension.IntroducesNewTrack && ms_extension.SupportsTypeAsTrack(_type))
		{
			return true;
		}
	}
	return false;
}

public static bool TryMakeKeyframe(object _value, out IKeyframeData _keyframe)
{
	_keyframe = null;
	if (ms_extensions == null || _value == null)
	{
		return false;
	}
	Type type = _value.GetType();
	// Keyed on the value's runtime type, so a boxed int and an int stored as object share one
	// entry.
	if (ms_keyframecache.TryGetValue(type, out ISequenceExtension value))
	{
		_keyframe = value.CreateKeyframe(_value);
		return true;
	}
	foreach (ISequenceExtension ms_extension in ms_extensions)
	{
		if (ms_extension.IntroducesNewKeyframe && ms_extension.SupportsTypeAsKeyframe(type))
		{
			_keyframe = ms_extension.CreateKeyframe(_value);
			ms_keyframecache.AddOrUpdate(type, ms_extension, (Type _t, ISequenceExtension _e) => ms_extension);
			return true;
		}
	}
	return false;
}

public static bool TryGetParameters(GMBaseTrack _track, out IList<SequenceParameter> _parameters)
{
	_parameters = null;
	if (ms_extensions == null)
	{
		return false;
	}
	if (_track == null)
	{
		// A null track is treated as a caller error: debugger break, log line, then false.
		YYDebug.BreakDebugger();
		Log.WriteLine(eLog.Default, "!!! TryGetParameters called with NULL _track !!!");
		return false;
	}
	Type type = _track.GetType();
	foreach (ISequenceExtension ms_extension in ms_extensions)
	{
		if (ms_extension.IntroducesNewTrack && ms_extension.IntroducedTracks.Contains(type))
		{
			_parameters = ms_extension.Parameters;
			// The first matching extension ends the search, even if its Parameters is null, in
			// which case the result is false.
			return _parameters != null;
		}
	}
	return false;
}

public static GMBaseTrack AddParameterTrack(GMBaseTrack _track, SequenceParameter _param, bool _isCreationTrack = false)
{
	// The parent's adapter picks the child track type from the parameter's value type; null means
	// no track can hold it, so nothing is added.
	GMBaseTrack gMBaseTrack = _track.adapter<GMTrackAdapter>().createParameterTrack(_param.ValueType);
	if (gMBaseTrack == null)
	{
		return null;
	}
	gMBaseTrack.name = _param.ParameterName;
	gMBaseTrack.builtinName = _param.BuiltInTrackType;
	gMBaseTrack.isCreationTrack = _isCreationTrack;
	// Interpolation is copied only to real and colour tracks; other track types keep their own.
	if (gMBaseTrack is GMRealTrack gMRealTrack)
	{
		gMRealTrack.interpolation = _param.InterpolationMode;
	}
	else if (gMBaseTrack is GMColourTrack gMColourTrack)
	{
		gMColourTrack.interpolation = _param.InterpolationMode;
	}
	_track.adapter<GMTrackAdapter>().addTrack(gMBaseTrack);
	return gMBaseTrack;
}

public static bool TrackCanFitParameter(GMBaseTrack t, SequenceParameter p)
{
	// Only non-unique parameters are limited, and only on audio tracks, which hold at most 8
	// effect slots: 7 used still fits, 8 does not.
	if (!p.IsNonUnique)
	{
		return true;
	}
	if (!(t is GMAudioTrack gMAudioTrack))
	{
		return true;
	}
	return gMAudioTrack.EffectSlotsUsed < 8;
}

public static bool TrackTransferIsValid(GMBaseTrack src, GMBaseTrack dst)
{
	// Transfers are allowed only between two non-bus audio effect tracks.
	if (!(src is GMAudioEffectTrack gMAudioEffectTrack) || !(dst is GMAudioEffectTrack gMAudioEffectTrack2))
	{
		return false;
	}
	if (gMAudioEffectTrack.IsBusTrack || gMAudioEffectTrack2.IsBusTrack)
	{
		return false;
	}
	if (!(gMAudioEffectTrack.parent is GMAudioTrack gMAudioTrack))
	{
		return false;
	}
	if (!(gMAudioEffectTrack2.parent is GMAudioTrack gMAudioTrack2))
	{
		return false;
	}
	// Moving within the same audio track always passes; moving into another one needs fewer than 8
	// slots in use there.
	if (gMAudioTrack != gMAudioTrack2 && gMAudioTrack2.EffectSlotsUsed >= 8)
	{
		return false;
	}
	return true;
}

public static Type GetKeyframeType(object _value)
{
	if (ms_extensions == null || _value == null)
	{
		return null;
	}
	Type type = _value.GetType();
	// Shares the keyframe cache with TryMakeKeyframe, so a type resolved here also takes the fast
	// path there.
	if (ms_keyframecache.TryGetValue(type, out ISequenceExtension value))
	{
		return value.GetKeyframeType(_value);
	}
	foreach (ISequenceExtension ms_extension in ms_extensions)
	{
		if (ms_extension.IntroducesNewKeyframe && ms_extension.SupportsTypeAsKeyframe(type))
		{
			ms_keyframecache.AddOrUpdate(type, ms_extension, (Type _t, ISequenceExtension _e) => ms_extension);
			return ms_extension.GetKeyframeType(_value);
		}
	}
	return null;
}

public static bool DefaultTypeSupportCheck(IEnumerable<Type> _supportedTypes, Type _actualType)
{
	foreach (Type _supportedType in _supportedTypes)
	{
		// Accepts an exact match or any subtype; a supported entry of typeof(object) accepts every
		// type.
		if (_supportedType == _actualType || _supportedType.IsAssignableFrom(_actualType))
		{
			return true;
		}
	}
	return false;
}
#endregion
}
