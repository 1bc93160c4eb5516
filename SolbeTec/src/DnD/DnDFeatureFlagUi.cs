/*
 * Collects the names of categories that failed to load. When a tab finishes opening, it shows one
 * warning listing them one per line after the next layout pass, then forgets them so the next tab
 * starts empty.
 */
using System.Collections.Generic;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;

namespace SolbeTec.DnD;

public sealed class DnDFeatureFlagUi
{
    private readonly HashSet<string> categoriesNames = new();

    public void OnFailedToLoadCategory(string categoryName)
    {
        categoriesNames.Add(categoryName);
    }

    public void OnTabOpeningCompleted(string filename)
    {
        if (categoriesNames.Count == 0) return;

        var categoriesList = string.Join("\n", categoriesNames);
        WindowManager.OnPostLayout.DoOnce(() =>
        {
            MessageDialog.ShowWarning("GMLVisualFeatureFlagUi_Warning_Title",
                "GMLVisualFeatureFlagUi_Warning_Message",
                new[] { filename, categoriesList }, true, null);
        });

        // Cleared at once, before the dialog runs; the names were already copied into
        // categoriesList.
        categoriesNames.Clear();
    }
}
