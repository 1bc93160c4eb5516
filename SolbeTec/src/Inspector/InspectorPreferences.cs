/*
 * Holds the inspector's boolean settings, each property tied by its Prefs attribute to one of the
 * key constants, a number, a description and a second string id.
 */
using SolbeTec.Core.Utils.Preferences;

namespace SolbeTec.Inspector {
  
  /// <summary>
  /// Boolean inspector preferences. The attribute numbers look like display order, so the
  /// display-name option, at 5, would come first.
  /// </summary>
  public class InspectorPreferences {
    /// <summary>
    /// The keys are public constants so the attributes here and any other code can name the same
    /// preference.
    /// </summary>
    public const string ShowObjectVariableDisplayNamePref = "cloud.Inspector.ObjvarDisplayName";
    public const string ScrollOnExpandPref                = "cloud.Inspector.ScrollOnExpand";
    public const string PreviewExpandPref                 = "cloud.Inspector.PreviewExpand";
    public const string StickyHeaderPref                  = "cloud.Inspector.StickyHeader";


    [Prefs( ScrollOnExpandPref, 10, "scroll category into view on expanding", "inspector_pref_scrollonexpand", ePrefType.boolean )]
    public bool ScrollOnExpand { get; set; }

    [Prefs( PreviewExpandPref, 20, "expand preview by default", "inspector_pref_previewexpand", ePrefType.boolean )]
    public bool PreviewExpand { get; set; }

    [Prefs( StickyHeaderPref, 30, "header section is sticky/pinned to top", "inspector_pref_stickyheader", ePrefType.boolean )]
    public bool StickyHeader { get; set; }

    /// <summary>
    /// Its default of true comes from this initializer, which runs before the constructor body,
    /// unlike the other three properties.
    /// </summary>
    [Prefs( ShowObjectVariableDisplayNamePref, 5, "show object variable display name in place of variable name, when set", "inspector_pref_objvarDisplayName", ePrefType.boolean )]
    public bool ShowObjectVariableDisplayName { get; set; } = true;

    /// <summary>
    /// Sets the defaults: scrolling on expand off, preview expanded and sticky header on.
    /// </summary>
    public InspectorPreferences() {
      ScrollOnExpand = false;
      PreviewExpand = true;
      StickyHeader = true;
    }

  }
}
