/*
 * Holds the data for one prefab card in the browser: thumbnail path, categories, export and
 * package metadata, and tree path. It also carries a mutable selection flag that the browser's
 * counts read.
 */
using System.Collections.Immutable;
using System.Linq;

using SolbeTec.Resources;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Gadgets.Resources;

namespace SolbeTec.GUI.Gadgets.Prefabs
{
	public class PrefabListItemData
	{
	    public readonly string ThumbnailImageFilePath;
		/// <summary>
		/// The only writable field, starting false; every other field is fixed at construction.
		/// </summary>
		public bool IsSelected;
		public readonly string[] Categories;
		public readonly PrefabExportMetadata Export;
		public readonly PrefabMetadata Meta;
		public readonly string TreePath;
		public string PackageId => Meta.PackageId;
		public string PackageName => Meta.DisplayName;
		
		public PrefabListItemData(string thumbnailImageFilePath, string[] categories, PrefabExportMetadata export, PrefabMetadata meta, string treePath)
	    {
		    this.ThumbnailImageFilePath = thumbnailImageFilePath;
			this.IsSelected = false;
			this.Categories = categories;
			this.Export = export;
			this.Meta = meta;
			this.TreePath = treePath;
	    }
	    
		/// <summary>
		/// True if the name of any ticked category is among this item's categories. An empty filter
		/// list, or one with nothing ticked, gives false, which is why the browser skips this check
		/// when there are no categories.
		/// </summary>
		public bool IsInTheSelectedCategoriesOf(ImmutableArray<PrefabBrowserFilterCategory> filterCategories)
		{
			foreach (var category in filterCategories)
			{
				if (category.IsSelected && this.Categories.Contains(category.CategoryName))
				{
					return true;
				}
			}

			return false;
		}
	}

	public static class PrefabListItemDataExtensions
	{
		/// <summary>
		/// Counts items with IsSelected set; the browser checks IsDefaultOrEmpty before calling it.
		/// </summary>
		public static int CountSelected(this ImmutableArray<PrefabListItemData> list)
		{
			return list.Count(x => x.IsSelected);
		}
	}
}
