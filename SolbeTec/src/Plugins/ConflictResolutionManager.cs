/*
 * Finds name clashes between resources about to be imported and those already in the destination
 * project, and lets the user choose for each clash whether to keep the existing resource, replace
 * it, or rename the import. HandleResourceNameConflictsUI collects clashes through
 * GetConflictingResources and opens a dialog with one ConflictItem row per clash. Pressing Import
 * gathers the rows, and ResolveConflicts turns each row's choice into the result passed to the
 * callback. The source set handed in is the same set object returned in the result, and Keep
 * choices remove entries from it in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Resources;

namespace SolbeTec.Plugins;

public static class ConflictResolutionManager
{
	/// <summary>
	/// ImportResources is the set still to be imported; ReplacementMap maps each import whose row
	/// chose Replace to the existing resource it clashes with.
	/// </summary>
	public record ConflictResolutionResult( HashSet<ResourceBase> ImportResources, Dictionary<ResourceBase, ResourceBase> ReplacementMap );

    /// <summary>
    /// Returns the dialog window, or null when nothing clashes; in that case the callback runs
    /// before returning, with the untouched source set and an empty map, so callers must handle
    /// both paths.
    /// </summary>
    public static Window HandleResourceNameConflictsUI(GMProject destinationProject, SolbeTec.GUI.IWindowInterface windowMan, HashSet<ResourceBase> sourceResourcesAccumulator, Action<ConflictResolutionResult> onConflictsResolved)
    {
        List<ConflictInfo> conflictingResources = GetConflictingResources(destinationProject, sourceResourcesAccumulator);
        if (conflictingResources.Any<ConflictInfo>())
        {
            return ShowConflictDialog(windowMan, conflictingResources, sourceResourcesAccumulator, onConflictsResolved);
        }

        onConflictsResolved( new ConflictResolutionResult( sourceResourcesAccumulator, new Dictionary<ResourceBase, ResourceBase>() ) );
        return null;
    }

    /// <summary>
    /// Emitters are matched case-insensitively by name against the library emitters, and other
    /// resources by name and type. Included files are matched by virtual path, so a file named
    /// data.json under reference path X clashes only with an existing X/data.json. Null entries and
    /// folders never produce a clash.
    /// </summary>
    private static List<ConflictInfo> GetConflictingResources(GMProject destinationProject, IEnumerable<ResourceBase> sourceResources)
    {
        var conflictItems = new List<ConflictInfo>();

        // Special case for included files
        var includedResourcesToCheck = new List<GMIncludedFile>();

        foreach (var resource in sourceResources)
        {
            if (resource == null)
                continue;
            if (resource is GMFolder)
                continue;
            if (resource is GMIncludedFile fileResource)
            {
                includedResourcesToCheck.Add(fileResource);
                continue;
            }

            ResourceBase result = null;
            if (resource is GMPSEmitter)
            {
                result = destinationProject.LibraryEmitters.Find(_em => resource.name.Equals(_em.name, StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                result = destinationProject.FindResourceByName(resource.name, resource.GetType());
            }

            // Requires the exact same runtime type, so a lookup hit of a related but different
            // type is not treated as a clash.
            if (result != null && result.GetType() == resource.GetType()) // skip against base class
                conflictItems.Add(new ConflictInfo(result, resource));
        }

        // Check included files
        if (includedResourcesToCheck.Any())
        {
            // Later existing files with the same virtual path overwrite earlier ones, so only the
            // last of them can be reported as the clash.
            var existingIncludedFilesLookup = new Dictionary<string, GMIncludedFile>();
            foreach (var includedFile in destinationProject.IncludedFiles)
            {
                var virtualPath = FileIO.ResourceReferencePath(includedFile.filePath) + "/" + includedFile.name;
                existingIncludedFilesLookup[virtualPath] = includedFile;
            }

            foreach (var includedFileInPackage in includedResourcesToCheck)
            {
                var packageVirtualPath = FileIO.ResourceReferencePath(includedFileInPackage.filePath) + "/" + includedFileInPackage.name;
                GMIncludedFile existingFile = null;
                if (existingIncludedFilesLookup.TryGetValue(packageVirtualPath, out existingFile))
                {
                    conflictItems.Add(new ConflictInfo(existingFile, includedFileInPackage));
                }
            }
        }

        return conflictItems;
    }

    private static Window ShowConflictDialog(IWindowInterface windowMan, List<ConflictInfo> conflictResources, HashSet<ResourceBase> sourceResourcesAccumulator, Action<ConflictResolutionResult> onConflictsResolved)
    {
		List<IGadget> iGadgets = windowMan.CreateLayout("ImportConflictDialog");

		Window win = iGadgets[0] as Window;

		var btn_keep_all = win.FindGadget<Button>("button_keep_all");
		var btn_replace_all = win.FindGadget<Button>("button_replace_all");
		var btn_rename_all = win.FindGadget<Button>("button_rename_all");

		var btn_cancel = win.FindGadget<Button>("button_cancel");
		var btn_import = win.FindGadget<Button>("button_import");

		win.FindGadget<Label>("conflict_msg");
		var res_stack		 = win.FindGadget<StackPanel>  ("res_stack");

		foreach (var conflict in conflictResources)
		{
			var conflictItem = new ConflictItem(conflict.existingResId, conflict.importResId);

			// If they're included files, we can't rename them
			conflictItem.renameCheck.Deactivated = conflict.importResId is GMIncludedFile;

			res_stack.AddChildGadget(conflictItem);
		}

		// When every clash is an included file, no row can be renamed, so the rename-all button is
		// disabled below.
		bool onlyIncludedFiles = conflictResources.All(ci => ci.importResId is GMIncludedFile);

		//
		// Callbacks
		//
		Action<ResourceHandling> onResourceHandlingButtonPress = (ResourceHandling resourceHandling) =>
		{
			// Applies one choice to every row; Rename skips included-file rows, so those keep
			// their previous choice.
			foreach (var resource in res_stack.StackedGadgets)
			{
				if (resource is not ConflictItem conflictItem)
					continue;

				if (resourceHandling == ResourceHandling.Rename && conflictItem.importResId is GMIncludedFile)
					continue;

				conflictItem.SetCheckboxes(resourceHandling);
			}
		};

		btn_keep_all.OnButtonClick.DoEveryTime			 (() => onResourceHandlingButtonPress(ResourceHandling.Keep));
		btn_replace_all.OnButtonClick.DoEveryTime		 (() => onResourceHandlingButtonPress(ResourceHandling.Replace));
		
		
		if (onlyIncludedFiles)
		{
			btn_rename_all.Deactivated = true;
		}
		else
		{
			btn_rename_all.OnButtonClick.DoEveryTime		 (() => onResourceHandlingButtonPress(ResourceHandling.Rename));
		}
		

		// Defaults every row to Replace before the dialog shows; without this, a row with nothing
		// checked would read as Rename.
		onResourceHandlingButtonPress(ResourceHandling.Replace);

		// Cancel only closes the dialog and never invokes the callback; the Import handler below
		// invokes the callback but does not close the window itself.
		btn_cancel.OnButtonClick.DoEveryTime			 (() => win.Close(eWindowCloseReason.Cancel));
		btn_import.OnButtonClick.DoEveryTime			 (() =>
		{
			// The stack may hold other gadgets, so only ConflictItem rows are passed on.
			var conflictItems					  = res_stack.StackedGadgets.Select(_g => _g as ConflictItem).Where(_item => _item != null).ToList();
			ConflictResolutionResult result		  = ResolveConflicts(conflictItems, sourceResourcesAccumulator);
			onConflictsResolved.Invoke(result);
		});

		// Show and focus
		windowMan.AddWindow(win);
		windowMan.SetFocus(win, true);

		return win;
    }



    // ------------------------------------------
    // Resolve settings
    // ------------------------------------------


	/// <summary>
	/// Handling of resource-name union.
	/// </summary>
	public enum ResourceHandling : int
    {
		/// <summary>
		/// The existing resource stays and this import is dropped from the import set.
		/// </summary>
		Keep,
		/// <summary>
		/// The import is mapped to the existing resource of the same name.
		/// </summary>
		Replace,
		/// <summary>
		/// The import stays in the set unchanged; ResolveConflicts records nothing for it.
		/// </summary>
		Rename
	}

	/// <summary>
	/// One dialog row: three check boxes for replace, keep and rename, added in that order,
	/// followed by a label showing the import's path.
	/// </summary>
	private class ConflictItem : Grid
	{
		public ResourceBase existingResId;
		public ResourceBase importResId;

		/// <summary>
		/// The path shown in the label, built in the constructor from the import's location.
		/// </summary>
		public string pathName;

		public CheckBox keepCheck;
		public CheckBox replaceCheck;
		public CheckBox renameCheck;

		Label resLabel;

		/// <summary>
		/// Checks exactly one box, so the three boxes act as a single choice.
		/// </summary>
		public void SetCheckboxes(ResourceHandling resourceHandling)
        {
			keepCheck.SetChecked(		  resourceHandling == ResourceHandling.Keep);
			replaceCheck.SetChecked(	  resourceHandling == ResourceHandling.Replace);
			renameCheck.SetChecked(		  resourceHandling == ResourceHandling.Rename);
		}

		/// <summary>
		/// Checked in the order Keep, then Replace; anything else, including no box checked, counts
		/// as Rename.
		/// </summary>
		public ResourceHandling ResourceHandling
        {
			get
            {
				if (keepCheck.Checked)	return ResourceHandling.Keep;
				if (replaceCheck.Checked) return ResourceHandling.Replace;
					
				return ResourceHandling.Rename;
			}
		}

		/// <summary>
		/// An included file is shown as its reference path plus its name. Any other resource is
		/// prefixed with its parent folder's path after a leading "folders/" is stripped, so
		/// "folders/Sprites" becomes "Sprites" and the label reads Sprites/ followed by the name.
		/// </summary>
		public ConflictItem(ResourceBase _existingResId, ResourceBase _importResId)
		{
			StyleName					  = "pconflict_item_grid";
			existingResId				  = _existingResId;
			importResId					  = _importResId;

			pathName						  = importResId.name;

			ResourceBase curResource		  = importResId;

			GMIncludedFile includedFile		  = curResource as GMIncludedFile;
			if (includedFile != null)
			{
				pathName					  = FileIO.ResourceReferencePath(includedFile.filePath) + '/' + includedFile.name;
			}
			else
			{
				GMFolder folder				  = curResource.parent as GMFolder;
				if (folder != null)
				{
					string directory		  = RalvoVel.GetFileNameWithoutExtension(folder.GetPath());
					if (directory.StartsWith("folders/"))
					{
						directory			  = directory.Substring("folders/".Length);
					}

					pathName				  = directory + '/' + pathName;
				}
			}

			replaceCheck					  = new CheckBox();
			AddChildGadget				  (replaceCheck,	0, 0, 1, 1 );

			keepCheck						  = new CheckBox();
			AddChildGadget				  (keepCheck,		0, 1, 1, 1 );

			renameCheck						  = new CheckBox();
			AddChildGadget				  (renameCheck,		0, 2, 1, 1 );

			resLabel						  = new Label();
			resLabel.Left					  = GUIMeasurement.NativePixels(  0 );
			AddChildGadget				  ( resLabel,		0, 3, 1, 1 );

			resLabel.Caption				  = pathName;

			//
			//  Callbacks
			//
			keepCheck.OnUpdated.DoEveryTime	((bool _checked) => SetCheckboxes(ResourceHandling.Keep));
			// Each handler ignores the new checked value and selects its own option, so clicking a
			// box always leaves that option as the only one checked.
			replaceCheck.OnUpdated.DoEveryTime((bool _checked) => SetCheckboxes(ResourceHandling.Replace));
			renameCheck.OnUpdated.DoEveryTime	((bool _checked) => SetCheckboxes(ResourceHandling.Rename));
		}
	}

	/// <summary>
	/// Keep removes the import from the accumulator, Replace records an import-to-existing pair,
	/// and Rename does nothing. For example, with clashes A as Keep and B as Replace, the set loses
	/// A and the map holds B mapped to its existing counterpart. A null item list returns the set
	/// unchanged with an empty map.
	/// </summary>
	private static ConflictResolutionResult ResolveConflicts(IEnumerable<ConflictItem> _conflictItems, HashSet<ResourceBase> resourcesSetAccumulator)
	{
		Dictionary<ResourceBase, ResourceBase> replacements = new Dictionary<ResourceBase, ResourceBase>();

		if (_conflictItems != null)
        {
			foreach (var conflictItem in _conflictItems)
			{
				switch (conflictItem.ResourceHandling)
				{
					case ResourceHandling.Keep:		resourcesSetAccumulator.Remove(conflictItem.importResId);			break;
					case ResourceHandling.Replace:	replacements[conflictItem.importResId] = conflictItem.existingResId;break;
					case ResourceHandling.Rename:	break;
				}
			}
		}

		return new ConflictResolutionResult( resourcesSetAccumulator, replacements );
	}

    ///  Renames the resource to a name that is distinct in the current project.
    private static void RenameResource(ResourceBase resource)
	{
		if (resource == null)
			return;

		// The new name is derived from the current name by the current project manager's project,
		// not by a project passed in.
		resource.name = ProjectManager.Current.GetDistinctRenamedResourceName(resource.name);
	}

	/// <summary>
	/// An immutable pairing of an existing resource with the import that clashes with it.
	/// </summary>
	private class ConflictInfo
    {
		public readonly ResourceBase existingResId;
		public readonly ResourceBase importResId;

		public ConflictInfo(ResourceBase _existingId, ResourceBase _importId)
        {
			existingResId			 = _existingId;
			importResId				 = _importId;
		}
		
	}
}
