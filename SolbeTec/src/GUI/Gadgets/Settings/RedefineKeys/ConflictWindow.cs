using System.Linq;
using System.Collections.Generic;
using System;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.KeyboardShortcuts;

namespace SolbeTec.GUI.Gadgets.Settings.RedefineKeys;

/// <summary>
/// A window that appears to the user, displaying <see cref="KeyboardShortcuts.Hotkey"/>
/// instances that conflict with a remap, alowing the user to override.
/// </summary>
internal class ConflictWindow : Window
{
    /// <summary>
    /// The max number of suggested keys to display.
    /// </summary>
    private const int MAX_SUGGESTED_KEYS = 3;
    
    /// <summary>
    /// The <see cref="KeyboardShortcuts.Hotkey"/> that the user is attempting to remap.
    /// </summary>
    private Hotkey HotkeyBeingRemapped { get; }
    
    /// <summary>
    /// The proposed <see cref="HotkeyCombo"/> that would allow the
    /// <see cref="HotkeyBeingRemapped"/> to avoid conflict with any
    /// <see cref="KeyboardShortcuts.Hotkey"/>.
    /// </summary>
    private HotkeyCombo ProposedCombo { get; }
    
    /// <summary>
    /// A <see cref="IReadOnlyList{T}"/> of <see cref="KeyboardShortcuts.Hotkey"/> that
    /// conflict with the <see cref="ProposedCombo"/>.
    /// </summary>
    private IReadOnlyList<Hotkey> Conflicts { get; }
    
    /// <summary>
    /// A method invoked to complete the Override process, usually
    /// for navigation.
    /// </summary>
    private Action OnOverride { get; }
    
    /// <summary>
    /// A method invoked when the user selects a suggested
    /// <see cref="HotkeyCombo"/> that will not have conflicts, allowing
    /// Redefine Keys Page to navigate (if required).
    /// </summary>
    private Action OnSuggestedKeyPressed { get; }
    
    #region CSS
    
    /// <summary>
    /// The background colour of the panel used to display content about
    /// <see cref="KeyboardShortcuts.Hotkey"/> that conflict with a proposed <see cref="HotkeyCombo"/>.
    /// </summary>
    [CSS("conflicts_panel")] public Colour ConflictsPanelColour { get; set; } = new (0x00202020);

    /// <summary>
    /// The colour used for the warning label, describing how overriding will affect
    /// states.
    /// </summary>
    [CSS("warning_label")] public Colour WarningLabelColour { get; set; } = new (0xFF8FFFFF);
    
    /// <summary>
    /// The colour used for table cells of suggested
    /// suggested <see cref="HotkeyCombo"/> that will not conflict
    /// with an attempted remap. This is an <b>odd</b> cell.
    /// </summary>
    [CSS("suggested_keys_odd")] public Colour SuggestedKeysOddColour { get; set; } = new (0xFF1F1F1F);
    
    /// <summary>
    /// The colour used for table cells of suggested
    /// suggested <see cref="HotkeyCombo"/> that will not conflict
    /// with an attempted remap. This is an <b>even</b> cell.
    /// </summary>
    [CSS("suggested_keys_even")] public Colour SuggestedKeysEvenColour { get; set; } = new (0xFF1A1A1A);
    
    /// <summary>
    /// The colour of the header of the suggested
    /// suggested <see cref="HotkeyCombo"/>.
    /// </summary>
    [CSS("suggested_keys_header")] public Colour SuggestedKeysHeaderColour { get; set; } = new (0xFF00FF00);

    /// <summary>
    /// The colour of the text in <see cref="SuggestedKeysHeaderColour"/>.
    /// </summary>
    [CSS("suggested_keys_header_text")] public Colour SuggestedKeysHeaderTextColour { get; set; } = new (0xFFFFFFFF);

    
    #endregion
    
    public ConflictWindow(Hotkey hotkeyBeingRemapped, HotkeyCombo proposedCombo, IReadOnlyList<Hotkey> conflicts,
        Action onOverride, Action onSuggestedKeyPressed) : base(eWindowFlags.CloseButton)
    {
        // The style is set again after the properties are assigned.
        StyleManager.Set(this, "redefine_keys_style");
        HotkeyBeingRemapped = hotkeyBeingRemapped;
        ProposedCombo = proposedCombo;
        Conflicts = conflicts;
        OnOverride = onOverride;
        OnSuggestedKeyPressed = onSuggestedKeyPressed;
        
        StyleManager.Set(this, "redefine_keys_style");
        // RenderContent is registered before the layout loads, so it runs on every render of this
        // window.
        OnRender.DoEveryTime(RenderContent);
        
        LoadLayout();
        IDE.WindowManager.SetActiveGadget(this, false);
    }

    /// <summary>
    /// Load the HSON layout, which is displayed when the Window is shown to the user.
    /// </summary>
    private void LoadLayout()
    {
        LayoutID layoutID = LayoutManager.RetrieveLayoutID("settings_layout_redefine_keys_conflict_window");

        LayoutManager.AddLayout(this, layoutID);
        // InitWindow runs after AddLayout, so its size, flags and title take precedence over the
        // layout's values. LoadFooterButtons may then replace the title again for several
        // conflicts.
        InitWindow();
        LoadHeaderLayout();
        LoadConflictsDisplay();
        LoadFooterButtons();
        LoadSuggestedKeys();
        
        // The window is registered only after every section is filled, so it is never shown partly
        // populated.
        IDE.WindowManager.AddWindow(this, false, true);
        
        Grid outerGrid = FindGadget<Grid>("outer_grid");
        AddChildGadget(outerGrid, true);
    }

    /// <summary>
    /// Initialise any top-level properties of the <see cref="Window"/>.
    /// </summary>
    private void InitWindow()
    {
        Height = GUIMeasurement.DpiPixels(400);
        Width = GUIMeasurement.DpiPixels(500);
        MinHeight = GUIMeasurement.DpiPixels(200);
        MinWidth = GUIMeasurement.DpiPixels(300);

        // This assignment replaces the CloseButton flag passed to the base constructor, leaving
        // only ResizeButton.
        WindowFlags = eWindowFlags.ResizeButton;

        Title = "Clash - These keys are already in use";
    }

    /// <summary>
    /// Configure the grid at the top of the <see cref="Window"/> (which
    /// is a <see cref="ComboDisplay"/> of the <see cref="ProposedCombo"/>.
    /// </summary>
    private void LoadHeaderLayout()
    {
        Grid headerGrid = FindGadget<Grid>("header_grid");
        ComboDisplay conflictingCombo = ComboDisplay.FromHotkeyCombo(ProposedCombo);
        // This replaces the middle cell of the header row with the proposed combo.
        headerGrid[1, 0] = conflictingCombo;
    }

    /// <summary>
    /// Configure the <see cref="Grid"/> & <see cref="ScrollPanel"/> displaying the
    /// <see cref="KeyboardShortcuts.Hotkey"/> that conflict.
    /// </summary>
    private void LoadConflictsDisplay()
    {
        ScrollPanel conflictsPanel = FindGadget<ScrollPanel>("conflicts_panel");
        StackPanel conflictsStack = conflictsPanel.FindGadget<StackPanel>("conflicts_stack");
        
        conflictsPanel.ContentColour = ConflictsPanelColour;

        void AddSeparator()
        {
            HorizontalSeparator separator = new HorizontalSeparator();
            separator.MarginTop = GUIMeasurement.DpiPixels(2);
            conflictsStack.AddChildGadget(separator);
        }

        foreach (Hotkey conflict in Conflicts)
        {
            // The conflict is matched to the first collection that contains it. With no match the
            // location reads "Unknown" and has no localised name.
            HotkeyCollection location = KeyboardShortcutManager.HotkeyCollections.FirstOrDefault(
                collection => collection.Hotkeys.Contains(conflict)
            );
            conflictsStack.AddChildGadget(new ConflictDisplay(conflict, location?.Source ?? "Unknown", location?.LocalisedName));

            // No separator after the last conflict.
            if (conflict != Conflicts.Last())
            {
                AddSeparator();
            }
        }
        
        Label warningLabel = FindGadget<Label>("warning_label");

        // Remove warning, if there's only 1 conflict.
        if (Conflicts.Count < 2)
        {
            // The warning text is cleared for zero or one conflict, while its colour is still
            // applied.
            warningLabel.Caption = String.Empty;
        }
        warningLabel.ContentColour = WarningLabelColour;

    }

    /// <summary>
    /// Configure the footer buttons.
    /// </summary>
    private void LoadFooterButtons()
    {
        Button cancelButton = FindGadget<Button>("cancel_button");
        Button overrideButton = FindGadget<Button>("override_button");
        
        // Change wording for multiple conflicts.
        if (Conflicts.Count > 1)
        {
            overrideButton.Label = "Override ALL and Reassign";
            Title = $"Multiple Clashes ({Conflicts.Count} found) - These keys are already in use!";
        }
        else
        {
            overrideButton.Label = "Override and Reassign";
        }

        overrideButton.OnMouseDown.DoEveryTime((_,_,_) =>
        {
            // Remove old bindings.
            foreach (Hotkey conflict in Conflicts)
            {
                // Every conflict is cleared to an empty combo before the new combo is assigned.
                // This way no two hotkeys hold ProposedCombo at the same time.
                KeyboardShortcutManager.RemapHotkey(conflict, HotkeyCombo.Empty);
            }

            KeyboardShortcutManager.RemapHotkey(HotkeyBeingRemapped, ProposedCombo);
            // Changes are saved to file once, after all remaps are done.
            KeyboardShortcutManager.SaveRemappedHotkeysToFile();

            // OnOverride runs before Close, so the caller navigates while this window still
            // exists.
            OnOverride();
            Close(eWindowCloseReason.Cancel);
        });
        
        cancelButton.OnMouseDown.DoEveryTime((_,_,_) =>
        {
            Close(eWindowCloseReason.Cancel);
        });
    }

    /// <summary>
    /// Configure & fill the Suggested Keys grid, below the expandable
    /// <see cref="ExpandableCategory"/> header.
    /// </summary>
    private void LoadSuggestedKeys()
    {
        ExpandableCategory header = FindGadget<ExpandableCategory>("suggested_keys_header");
        header.ContentColour = SuggestedKeysHeaderColour;
        header.Label.ContentColour = SuggestedKeysHeaderTextColour;
        
        // Combine all keys in all locations together, so that suggested keys
        // that conflict in other locations are never included.
        HotkeyCollection thisLocation = KeyboardShortcutManager.HotkeyCollections.FirstOrDefault(
            collection => collection.Hotkeys.Contains(HotkeyBeingRemapped)
        );
    
        // Only the remapped hotkey's own collection plus "Global" are checked. If the hotkey has
        // no collection, thisLocation is null and only "Global" hotkeys, along with any collection
        // whose Source is null, are compared.
        List<Hotkey> allHotkeys = KeyboardShortcutManager.HotkeyCollections.Where(
            collection => collection.Source == thisLocation?.Source ||
                          collection.Source == "Global"
        ).SelectMany(
            collection => collection.Hotkeys
        ).Where(
            other => other != HotkeyBeingRemapped
        ).ToList();
        
        IReadOnlyList<HotkeyCombo> suggestedKeys = ConflictHandler.GenerateNonConflictingKeys(
            hotkey: HotkeyBeingRemapped, 
            otherHotkeys: allHotkeys,
            _proposedCombo: ProposedCombo,
            keysToGenerate: MAX_SUGGESTED_KEYS
        );
        
        Grid keysGrid = FindGadget<Grid>("keys_grid");

        for (int i = 0; i < suggestedKeys.Count; i++)
        {
            // Each loop iteration has its own copy of the variable, so every "Use" button captures
            // its own combo.
            HotkeyCombo suggestedKey = suggestedKeys[i];
            
            Button applyButton = new()
            {
                Label = "Use", 
                Width = GUIMeasurement.DpiPixels(36), 
                Height = GUIMeasurement.DpiPixels(20),
                Right = GUIMeasurement.DpiPixels(18)
            };
            
            keysGrid[0, i] = ComboDisplay.FromHotkeyCombo(suggestedKey);
            keysGrid[1, i] = applyButton;
            applyButton.OnButtonClick.DoEveryTime(() =>
            {
                KeyboardShortcutManager.RemapHotkey(HotkeyBeingRemapped, suggestedKey);
                KeyboardShortcutManager.SaveRemappedHotkeysToFile();
                
                OnSuggestedKeyPressed();
                Close(eWindowCloseReason.Cancel);
            });

            // Row 0 counts as even. Rows then alternate between the even and odd colours.
            Colour appliedColour = i % 2 == 0 ? SuggestedKeysEvenColour : SuggestedKeysOddColour;
            keysGrid[0, i].ContentColour = appliedColour;
            keysGrid[1, i].ContentColour = appliedColour;
        }
    }
}
