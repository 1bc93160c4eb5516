/*
 * Helpers that pick which container in the resource tree a new asset goes into, then create it
 * there and apply the browser's current tags.
 */
using System.Collections.Generic;

using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.AssetBrowser;

internal static class AssetHelper
{
	/// <summary>
	/// Walks up at most one level. The selected resource is used if it is a container whose
	/// ContainsChildren() is true, otherwise its parent under the same test, otherwise the root.
	/// For example, selecting an item inside a qualifying folder puts the new asset in that folder.
	/// </summary>
	public static IResourceContainer GetTargetContainer(IResourceContainer _rootContainer, ResourceBase _parentResource)
	{
		IResourceContainer targetContainer = null;
		if (_parentResource is not null)
		{
			targetContainer = _parentResource as IResourceContainer;
			if (targetContainer is null || !targetContainer.ContainsChildren())
			{
				targetContainer = _parentResource.parent as IResourceContainer;
                if (targetContainer is not null && !targetContainer.ContainsChildren())
				{
					targetContainer = null;
				}
			}
		}
		if (targetContainer is null)
		{
			targetContainer = _rootContainer;
		}

		return targetContainer;
	}

	public static ResourceBase AddNewResource(AssetBrowserModule _assetBrowser, ResourceBase _parentResource, IDEAssetData _resType)
	{
		IResourceContainer targetContainer = GetTargetContainer(_assetBrowser.RootContainer, _parentResource);

		if (targetContainer is not null)
		{
			ResourceBase newResource = ResourcesHelper.CreateNewResource(_resType.type, null, targetContainer, true);

			if (newResource is not null)
			{
				// Tags are applied before the optional editor opens. The general preference is
				// read with a default of false, so the editor stays closed unless the user has
				// turned it on.
				_assetBrowser.ApplyCurrentTags(newResource);

                if (SolbeTec.Core.Utils.Preferences.PreferencesManager.Get("cloud.General Settings.AlwaysOpenNewResources", false))
                {
                    ResourcesHelper.OpenResourceEditor(newResource);
                }

                return newResource;
			}
		}
		return null;
	}


	//method seems excessive but we want to use the exact same method for all resources, for now...
	public static List<IDEAssetData> GetResourceTypes()
	{
		return ResourcesHelper.GetPrimaryResourceTypes(true);
	}
}
