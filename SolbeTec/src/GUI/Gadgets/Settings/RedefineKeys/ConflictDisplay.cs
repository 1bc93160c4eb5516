using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Styles;
using SolbeTec.KeyboardShortcuts;

namespace SolbeTec.GUI.Gadgets.Settings.RedefineKeys;

/// <summary>
/// Visual representation of a conflicting <see cref="Hotkey"/>, with the
/// <see cref="ComboDisplay"/> displaying the <see cref="HotkeyCombo"/>.
/// </summary>
internal class ConflictDisplay : Grid
{
    /// <summary>
    /// The <see cref="KeyboardShortcuts.Hotkey"/> that this <see cref="ConflictDisplay"/> represents.
    /// </summary>
    public Hotkey Hotkey { get; }
    
    /// <summary>
    /// The name of the <see cref="KeyboardShortcuts.Hotkey"/>.
    /// </summary>
    public string Name => string.IsNullOrEmpty(Hotkey.Localisation) ? Hotkey.Name : Language.GetString(Hotkey.Localisation);

    /// <summary>
    /// The <see cref="HotkeyCombo"/> of the <see cref="KeyboardShortcuts.Hotkey"/>.
    /// </summary>
    public HotkeyCombo Combo => Hotkey.Chords.FirstOrDefault();

    /// <summary>
    /// Create a new <see cref="ConflictDisplay"/>.
    /// </summary>
    /// <param name="hotkey">The <see cref="KeyboardShortcuts.Hotkey"/> this <see cref="ConflictDisplay"/> represents.</param>
    /// <param name="location">The location where the <see cref="KeyboardShortcuts.Hotkey"/> exists.</param>
    /// <param name="localisedLocation">A localised key to be used with <see cref="GUIBase.LocalisationCaption"/>.</param>
    public ConflictDisplay(Hotkey hotkey, string location, string localisedLocation) : base(2, 3, "grid_container")
    {
        // Header labels are right-aligned against the fixed 90 DPI-pixel first column.
        Label CreateHeaderLabel(string caption) => new(caption) { Right = GUIMeasurement.NativePixels(0) };
        static Label CreateLabelWithCaption(string caption, string localisedCaption = "") => new(caption)
        {
            Left = GUIMeasurement.NativePixels(0),
            LocalisationCaption = localisedCaption
        };
        
        StyleManager.Set(this, "redefine_keys_style");
        Hotkey = hotkey;

        // Three fixed 24 DPI-pixel rows hold the command, location and combo lines.
        GridRowLayout = new[]
        {
            new GridLayout(24, eGridLayoutMode.DpiPixel),
            new GridLayout(24, eGridLayoutMode.DpiPixel),
            new GridLayout(24, eGridLayoutMode.DpiPixel),
        };
        
        // The first column is fixed, and the second takes all remaining width.
        GridColumnLayout = new[]
        {
            new GridLayout(90, eGridLayoutMode.DpiPixel),
            new GridLayout(1, eGridLayoutMode.RemainderProportion)
        };

        RowSpacing = GUIMeasurement.NativePixels(0);
        ColumnSpacing = GUIMeasurement.DpiPixels(16);

        GridResizeMode = eGridResizeMode.ResizeGrid;
        
        AddChildGadget(CreateHeaderLabel("Command:"), 0, 0);
        AddChildGadget(CreateLabelWithCaption(Name), 0, 1);
        
        AddChildGadget(CreateHeaderLabel("Location:"), 1, 0);
        // If localisedLocation is null, the LocalisationCaption is null, and the raw location text
        // is what the label is created with.
        AddChildGadget(CreateLabelWithCaption(location, localisedLocation), 1, 1);
        
        AddChildGadget(CreateHeaderLabel("Combo:"), 2, 0);
        // Only the first chord is shown. A hotkey with no chords gives null here, which
        // FromHotkeyCombo shows as an empty grid.
        AddChildGadget(ComboDisplay.FromHotkeyCombo(Combo), 2, 1);
    }
}
