/*
 * Finds and creates the asset browser's extension classes once the IDE has loaded, and answers
 * which extension handles a given resource type. Initialise registers a one-shot command on
 * "ide_loaded" whose handler runs LoadExtensions and then removes its own command. Until that has
 * run, both lists are empty, so lookups find nothing. Lookups match by type equality or
 * assignability. Single-extension results are kept per type in a shared static cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.AssetBrowser;

internal static class AssetExtensionManager
{
	private static readonly List<IAssetExtension> ms_assetExtensions = [];
	private static readonly List<IAssetMenuExtension> ms_menuExtensions = [];
	private static readonly Dictionary<Type, IAssetExtension> ms_assetExtensionCache = [];
	/// <summary>
	/// Id of the command registered in Initialise, kept so the handler and Unload can remove it.
	/// </summary>
	private static long cid = 0;

	public static IReadOnlyList<IAssetExtension> Extension
	{
		get
		{
			return ms_assetExtensions;
		}
	}

	public static IReadOnlyList<IAssetMenuExtension> MenuExtensions
	{
		get
		{
			return ms_menuExtensions;
		}
	}

	public static void Initialise()
	{
		//LoadExtensions has to run after resources have loaded so it can't be called directly in Initialize
		AssetExtensionManager.cid = Command.add(new CommandCall_NoReturn(() =>
		{
			LoadExtensions();
			Command.remove(AssetExtensionManager.cid);
		}), "LoadAssetExtensions", "ide_loaded", "");
	}

	public static void Unload()
	{
		Command.remove(AssetExtensionManager.cid);
	}

	//load extension scripts
	private static void LoadExtensions()
	{
		IEnumerable<TypeInfo> types = Assembly.GetCallingAssembly().DefinedTypes.Where(t => t is not null && t.IsClass && (typeof(IAssetExtension).IsAssignableFrom(t) || typeof(IAssetMenuExtension).IsAssignableFrom(t)));

		foreach (TypeInfo type in types)
		{
			// Needs a public parameterless constructor. A class implementing both interfaces gets
			// one instance, added to both lists.
			object newExtension = Activator.CreateInstance(type);

			if (newExtension is IAssetExtension ae)
			{
				ms_assetExtensions.Add(ae);
			}

			if (newExtension is IAssetMenuExtension me)
			{
				ms_menuExtensions.Add(me);
			}
		}
	}

	public static IAssetExtension GetAssetExtension(Type _type)
	{
		//look through cache first
		if (ms_assetExtensionCache.TryGetValue(_type, out IAssetExtension cachedAssetExt))
		{
			return cachedAssetExt;
		}

		foreach (IAssetExtension asset in ms_assetExtensions)
		{
			// Extensions are tried in load order, and the first whose ResourceType matches wins.
			// Only hits are cached, so a type with no extension is scanned again on every call.
			if (AssetExtensionManager.DefaultTypeSupportCheck(asset.ResourceType, _type))
			{
				ms_assetExtensionCache[_type] = asset;
				return asset;
			}
		}

		return null;
	}

	public static IEnumerable<IAssetMenuExtension> GetAssetMenuExtensions(IReadOnlyList<Type> _typeList)
	{
		return ms_menuExtensions.Where(ext =>
		{
			// Only the first type in the list is tested, so the list must hold at least one entry.
			// The filter runs lazily, when the result is enumerated.
			return ext.SupportedTypes.Any(_supported => AssetExtensionManager.DefaultTypeSupportCheck(_supported, _typeList[0]));
		});
	}

	public static bool DefaultTypeSupportCheck(Type _supportedType, Type _actualType)
	{
		if (_supportedType is not null)
		{
			if (_supportedType == _actualType || _supportedType.IsAssignableFrom(_actualType))
			{
				return true;
			}
		}

		return false;
	}
}
