using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.TextEditor2;

/// <summary>
/// Keeps the list of open workspaces. A workspace is identified by its text-providing root asset
/// together with the tag of its tab.
/// </summary>
public static class DocumentWorkspaceManager
{
    private static readonly List<DocumentWorkspace> workspaces = new();

    /// <summary>
    /// Focuses an existing workspace.
    /// If none exists, one is created.
    /// If the asset is a subasset (ie script), it opens the parent asset and focuses the required subasset.
    /// </summary>
    /// <param name="asset">The asset to focus/open</param>
    /// <returns>The opened window</returns>
    public static DocumentWorkspace OpenExistingOrNew(ResourceBase asset, TabItem workspaceTab = null)
    {
        // This fails when neither the asset nor any ancestor provides text. In that case nothing
        // is opened and null is returned.
        if (!TryResolveAssetHierarchy(asset, out ResourceBase subasset, out ResourceBase parent))
        {
            return null;
        }

        // A null tab gives a null tag, so it only matches workspaces whose tab or tag is null.
        DocumentWorkspace window = FindEditor(parent, workspaceTab?.Tag);
        if (window == null)
        {
            window = DocumentWorkspace.CreateNew(parent, workspaceTab);
            workspaces.Add(window);
        }

        GUIBase panelForAsset = window.GetPanelForAsset<GUIBase>(subasset);
        // Focus is applied only if the workspace actually has a panel for the requested sub-asset.
        if (panelForAsset != null)
            IDE.WindowManager.SetFocus(panelForAsset, true);

        return window;
    }

    /// <summary>
    /// Closes the specified workspace.
    /// </summary>
    /// <param name="window">The window to close</param>
    public static void Close(DocumentWorkspace window)
    {
        // Workspaces this manager does not own are ignored, so closing twice does nothing.
        if (!workspaces.Contains(window)) return;
        IDE.WindowManager.CloseWorkspace(window.WorkspaceTab);
        workspaces.Remove(window);
    }

    /// <summary>
    /// Closes all open workspaces.
    /// </summary>
    public static void CloseAll()
    {
        // The list is copied first because Close removes items from it during the loop.
        foreach (DocumentWorkspace window in workspaces.ToList())
        {
            Close(window);
        }
    }

    /// <summary>
    /// Returns the workspace for the specified asset, if one exists.
    /// </summary>
    /// <param name="asset">The asset to find the window for.</param>
    /// <returns>The window showing the resource, if it is open. Null Otherwise.</returns>
    public static DocumentWorkspace FindEditor(ResourceBase asset, object tag = null)
    {
        if (asset == null) return null;

        // If we've been given a sub-asset (ie, a script), resolve the parent asset
        if (!TryResolveAssetHierarchy(asset, out ResourceBase child, out ResourceBase parent))
            return null;

        // Tags are compared with == on object, which means reference equality unless the type
        // overloads it.
        return workspaces
          .FirstOrDefault(x => x.Resource == parent
            && x.WorkspaceTab?.Tag == tag);
    }

    /// <summary>
    /// Gets a reference to all open workspaces.
    /// </summary>
    /// <returns>A reference to open windows.</returns>
    public static ICollection<DocumentWorkspace> GetOpenEditors() => workspaces;

    /// <summary>
    /// Walks up the parent chain to the first asset that provides text. Child is always the input
    /// asset itself. The method returns false if the asset is null or has no text-providing
    /// ancestor.
    /// </summary>
    public static bool TryResolveAssetHierarchy(ResourceBase asset, out ResourceBase child, out ResourceBase parent)
    {
        child = asset;
        parent = child;

        while (parent is not null && parent is not IProvideText)
            parent = parent.parent;

        return parent is not null;
    }
}
