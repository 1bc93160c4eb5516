/*
 * Builds a window that shows which hotkeys already use a proposed key press and lets the user
 * settle the clash. The constructor attaches a layout, sizes the window and registers it with the
 * window manager, then stores the ConflictInfo. UpdateDisplayPanel must be called after that to
 * fill the panels from the info. The user can then cancel, override the conflicting hotkeys so the
 * edited one takes the proposed key, or pick a suggested key. Both override and suggestion save
 * the remapped hotkeys to file and refresh the parent RedefineKeys window before closing.
 */
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.KeyboardShortcuts;
using static SolbeTec.KeyboardShortcuts.ConflictHandler;

namespace SolbeTec.GUI.Gadgets.Settings
{
  /// <summary>
  /// Window that gets opened after a remapping conflict happens
  /// </summary>
  internal class ConflictsWindow : Window
  {
    /// <summary>
    /// Limit passed to GenerateNonConflictingKeys for how many alternative keys to offer.
    /// </summary>
    private const int MAX_SUGGESTED_KEYS = 3;

    private StackPanel m_panel;
    private Button m_cancelButton;
    private Button m_overrideButton;
    /// <summary>
    /// Assigned at the end of the constructor, after Init has run, so Init and ThisLayoutCreated
    /// cannot use it; UpdateDisplayPanel and UpdateSuggestedKeysPanel both read it.
    /// </summary>
    private ConflictInfo ConflictInfo { get; init; }
    private RedefineKeys m_parentWindow;

    [CSS("conflicts_panel", "", eCSSMode.Style)]
    public Colour ConflictsPanelColour { get; set; } = new Colour(0x00202020);

    [CSS("warning_label", "", eCSSMode.Style)]
    public Colour WarningLabelColour { get; set; } = new Colour(0xFF8FFFFF);

    [CSS("suggested_keys_odd", "", eCSSMode.Style)]
    public Colour SuggestedKeysOddColour { get; set; } = new Colour(0xFF1F1F1F);

    [CSS("suggested_keys_even", "", eCSSMode.Style)]
    public Colour SuggestedKeysEvenColour { get; set; } = new Colour(0xFF1A1A1A);

    [CSS("suggested_keys_header", "", eCSSMode.Style)]
    public Colour SuggestedKeysHeaderColour { get; set; } = new Colour(0xFF00FF00);

    [CSS("suggested_keys_header_text", "", eCSSMode.Style)]
    public Colour SuggestedKeysHeaderTextColour { get; set; } = new Colour(0xFFFFFFFF);

    /// <summary>
    /// m_panel exists only once Init has run, so it is made the active gadget afterwards.
    /// ConflictInfo is assigned last, so no content is built here.
    /// </summary>
    public ConflictsWindow(RedefineKeys _parent, ConflictInfo info) : base(eWindowFlags.CloseButton)
    {
      m_parentWindow = _parent;
      Init();
      IDE.WindowManager.SetActiveGadget(m_panel, false, false, false);
      Title = "Clash - These keys are already in use";
      ConflictInfo = info;
    }

    /// <summary>
    /// Applies the style and render hook and attaches the named layout, and only then calls
    /// ThisLayoutCreated, which looks up gadgets made by that layout.
    /// </summary>
    private void Init()
    {
      StyleManager.Set(this, "redefine_keys_style");
      OnRender.DoEveryTime(RenderContent);

      LayoutID layout = LayoutManager.RetrieveLayoutID("settings_layout_redefine_keys_conflict_window");
      LayoutManager.AddLayout(this, layout);

      ThisLayoutCreated();
    }

    /// <summary>
    /// Takes the outer panel from the layout, gives the window a 500-pixel width and a 300-pixel
    /// top offset, and stretches the panel to the full window before the window is added to the
    /// window manager.
    /// </summary>
    private void ThisLayoutCreated()
    {
      m_panel = this.FindGadget<StackPanel>("outer_panel");

      Height = new GUIAlignmentInput(400, eGUIAlignmentMode.Pixel);
      Width  = new GUIAlignmentInput(500, eGUIAlignmentMode.Pixel);

      WindowFlags = eWindowFlags.AutoSizeHeight;

      Top = new GUIAlignmentInput(300, eGUIAlignmentMode.Pixel, false);

      m_panel.Top    = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel);
      m_panel.Height = new GUIAlignmentInput(100, eGUIAlignmentMode.Percentage, false);
      m_panel.Width  = new GUIAlignmentInput(100, eGUIAlignmentMode.Percentage, false);

      var suggestedKeysHeader = this.FindGadget<ExpandableCategory>("suggested_keys_header");
      suggestedKeysHeader.ContentColour    = SuggestedKeysHeaderColour;
      suggestedKeysHeader.Label.ContentColour = SuggestedKeysHeaderTextColour;

      IDE.WindowManager.AddWindow(this, false);

      AddChildGadget(m_panel);
    }

    /// <summary>
    /// Fills the window from ConflictInfo in order: a sentence naming the proposed key, one block
    /// per conflicting hotkey, a warning when there are several, the two button handlers, and
    /// finally the suggested keys.
    /// </summary>
    public void UpdateDisplayPanel()
    {
      var displayPanel = m_panel.FindGadget<StackPanel>("display_panel");

      var eventsPanel = m_panel.FindGadget<ScrollPanel>("conflicts_panel");
      eventsPanel.ScrollPanelFlags  = eScrollPanelFlags.VerticalScroll | eScrollPanelFlags.AdjustToScrollBars | eScrollPanelFlags.ResizeHeight | eScrollPanelFlags.ResizeWidth;
      eventsPanel.MaxHeight         = new GUIAlignmentInput(160,eGUIAlignmentMode.Pixel,true);
      // The minimum equals the 55-pixel height of one conflict row added below, and the list
      // scrolls vertically once it grows past 160 pixels.
      eventsPanel.MinHeight         = new GUIAlignmentInput(55,eGUIAlignmentMode.Pixel,true);
      eventsPanel.ContentColour     = ConflictsPanelColour;
      eventsPanel.Left              = new GUIAlignmentInput(0,eGUIAlignmentMode.Pixel,true);

      var grid = displayPanel.FindGadget<Grid>("display_grid");
      

      grid.Width = new GUIAlignmentInput(400, eGUIAlignmentMode.Pixel);
      grid.Right = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel);

      // The top grid reads as one sentence across three columns: this label, the proposed key in
      // column 1 and the trailing text in column 2.
      Label commandLabel = new Label("The Key ");
      commandLabel.Left = new GUIAlignmentInput(4, eGUIAlignmentMode.Pixel);
      commandLabel.MarginLeft = new GUIAlignmentInput(4, eGUIAlignmentMode.Pixel);
      grid[0,0].AddChildGadget(commandLabel);
      Grid keyLabel = RedefineKeys.CreateComboDisplay(ConflictInfo.ProposedKeyPress.ToString());

      keyLabel.Left = new GUIAlignmentInput(12, eGUIAlignmentMode.Pixel);
      keyLabel.Right = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel);
      keyLabel.GridResizeMode = eGridResizeMode.ResizeGridWidth;
      // The combo grid is placed without its last column. The location, command and proposed-key
      // grids are all trimmed this way; the suggested-key grids are not.
      keyLabel.RemoveColumn(keyLabel.NumColumns-1);

      grid[1,0] = keyLabel;

      Label alreadyInUseLabel = new Label(" is already used here:");
      alreadyInUseLabel.Left = new GUIAlignmentInput(12, eGUIAlignmentMode.Pixel);
      alreadyInUseLabel.MarginLeft = new GUIAlignmentInput(12, eGUIAlignmentMode.Pixel);
      
      grid[2,0].AddChildGadget(alreadyInUseLabel);
      grid[2,0].Width    = new GUIAlignmentInput(200, eGUIAlignmentMode.Pixel);

      var conflictsGrid = m_panel.FindGadget<Grid>("conflicts_grid");
      conflictsGrid.Left      = new GUIAlignmentInput(4, eGUIAlignmentMode.Pixel);
      conflictsGrid.Right     = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel);
      conflictsGrid.Top       = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel);

      eventsPanel.AddChildGadget(conflictsGrid);

      
      // Each conflicting hotkey gets two stacked 24-pixel grids, one for its first location and
      // one for its name. Each grid has a 70-pixel caption column, an auto-sized value column and
      // a column that takes the remaining width.
      foreach (var conflict in ConflictInfo.Conflicts)
      {
        StackPanel conflictPanel = new StackPanel();

        conflictPanel.ContentColour = SuggestedKeysOddColour;
        conflictPanel.Width = new GUIAlignmentInput(100,
        eGUIAlignmentMode.Percentage, false);

        conflictPanel.StackOrder =  eStackOrder.TopToBottom;
        
        Grid conflictFirstPanel = new Grid(3,1, "grid_container");

        conflictFirstPanel.GridRowLayout = new GridLayout[]
        {
          new GridLayout((float)16, eGridLayoutMode.Pixel)
        };

        conflictFirstPanel.Height = new GUIAlignmentInput(24, eGUIAlignmentMode.Pixel);
        
        conflictFirstPanel.GridColumnLayout = new GridLayout[] 
        { 
          new GridLayout((float)70, eGridLayoutMode.Pixel),
          new GridLayout((float)1, eGridLayoutMode.Auto, false),
          new GridLayout((float)1, eGridLayoutMode.RemainderProportion, false)
        };
        
        
        
        Label locationLabel = new Label("Location: \t\t");
        locationLabel.Left = new GUIAlignmentInput(4, eGUIAlignmentMode.Pixel);
        conflictFirstPanel[0,0].AddChildGadget(locationLabel);
        conflictFirstPanel[0,0].MarginTop = new GUIAlignmentInput(4, eGUIAlignmentMode.Pixel);
        // Only the first entry of Locations is shown, even when there are several. An empty
        // Locations collection makes First throw.
        Grid locationGrid = RedefineKeys.CreateComboDisplay(conflict.Locations.First());
        locationGrid.GridResizeMode = eGridResizeMode.ResizeGridWidth;
        locationGrid.RemoveColumn(locationGrid.NumColumns-1);
        conflictFirstPanel[1,0] = locationGrid;

        
        Grid conflictSecondPanel = new Grid(3,1,"grid_container");

        conflictSecondPanel.GridRowLayout = new GridLayout[] 
        {
          new GridLayout((float)16, eGridLayoutMode.Pixel)
        };

        conflictSecondPanel.Height = new GUIAlignmentInput(24, eGUIAlignmentMode.Pixel);
        
        conflictSecondPanel.GridColumnLayout = new GridLayout[] 
        { 
          new GridLayout((float)70, eGridLayoutMode.Pixel),
          new GridLayout((float)1, eGridLayoutMode.Auto, false),
          new GridLayout((float)1, eGridLayoutMode.RemainderProportion, false)
        };
        
        Label conflictCommandLabel = new Label("Command: \t\t");
        conflictCommandLabel.Left = new GUIAlignmentInput(4, eGUIAlignmentMode.Pixel);
        conflictSecondPanel[0,0].AddChildGadget(conflictCommandLabel);
        Grid conflictCommandGrid = RedefineKeys.CreateComboDisplay(conflict.Name);

        conflictCommandGrid.GridResizeMode = eGridResizeMode.ResizeGridWidth;
        conflictCommandGrid.RemoveColumn(conflictCommandGrid.NumColumns-1);
        conflictSecondPanel[1,0] = conflictCommandGrid;
        conflictPanel.AddChildGadget(conflictFirstPanel);
        conflictPanel.AddChildGadget(conflictSecondPanel);

        // A separator goes under every block except the one for the last conflict, so three
        // conflicts give two separators.
        if(conflict != ConflictInfo.Conflicts.Last())
        {
          var separator = new HorizontalSeparator();
          
          separator.MarginTop = new GUIAlignmentInput((float)2, eGUIAlignmentMode.Pixel);
          conflictPanel.AddChildGadget(separator);
        }
        
        conflictPanel.Left = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel);

        // Appends a 55-pixel row at the end and puts the block in column 0 of that new row. With
        // two rows present, the row is inserted at index 2 and filled at index 2.
        conflictsGrid.InsertRow(conflictsGrid.NumRows,new GridLayout((float)55, eGridLayoutMode.Pixel));
        conflictsGrid[0, conflictsGrid.NumRows-1] = conflictPanel;
      
      }
      
      // With more than one conflict, a warning is inserted at child index 3 of the display panel.
      // The same test below switches the button to the ALL wording and puts the count in the
      // title, as in "Multiple Clashes (4 found)".
      if(ConflictInfo.Conflicts.Count > 1)
      {
        Label warningLabel = new Label("Warning: There are multiple conflicts with this key.\n Consider using one of the suggested keys instead");
        warningLabel.ContentColour = WarningLabelColour;
        displayPanel.AddChildGadget(warningLabel,3);
      }

      m_cancelButton = displayPanel.FindGadget<Button>("cancel_button");
      m_cancelButton.Label = "Cancel";

      m_overrideButton = displayPanel.FindGadget<Button>("override_button");
      m_overrideButton.Right = new GUIAlignmentInput(12, eGUIAlignmentMode.Pixel); 
      
      if(ConflictInfo.Conflicts.Count > 1) 
      {
        m_overrideButton.Label = "Override ALL and Reassign";
        Title = $"Multiple Clashes ({ConflictInfo.Conflicts.Count} found) - These keys are already in use!";
      } 
      else 
      {
        m_overrideButton.Label = "Override and Reassign";
      }

      // Override first passes null to Remap on each conflicting hotkey, then gives the edited
      // hotkey the proposed key press, and only then saves, so the file holds both changes. The
      // parent receives those of its display entries whose Hotkey is among the conflicts, and the
      // window then closes.
      m_overrideButton.OnMouseDown.DoEveryTime((_mousex, _mousey, _buttons) =>
      {
        // remove all conflicting hotkeys
        foreach (var conflict in ConflictInfo.Conflicts) 
        {
          conflict.Remap(null);
        }
        
        ConflictInfo.Hotkey.Remap(ConflictInfo.ProposedKeyPress);
        KeyboardShortcutManager.SaveRemappedHotkeysToFile();
        var conflictingEntries = m_parentWindow.AllDisplayEntries.Where(_entry => ConflictInfo.Conflicts.Contains(_entry.Hotkey));
        m_parentWindow.OnConflictOverride(conflictingEntries.ToList());
        Close(eWindowCloseReason.Cancel);
      });

      m_cancelButton.OnMouseDown.DoEveryTime((_mousex, _mousey, _buttons) =>
      {
        Close(eWindowCloseReason.Cancel);
      });


      UpdateSuggestedKeysPanel();
      
      

    }

    private void UpdateSuggestedKeysPanel() 
    {
      // The hotkey being remapped is left out of the list of other hotkeys given to the generator.
      var allHotkeysExceptConflicting = KeyboardShortcutManager.Hotkeys.Except(new List<Hotkey> { ConflictInfo.Hotkey }).ToList();
      var suggestedKeys = ConflictHandler.GenerateNonConflictingKeys(ConflictInfo.Hotkey, allHotkeysExceptConflicting, ConflictInfo.ProposedKeyPress, MAX_SUGGESTED_KEYS);
      
      var suggestedKeysPanel = m_panel.FindGadget<StackPanel>("suggested_keys_panel");

      var grid = suggestedKeysPanel.FindGadget<Grid>("keys_grid");
      grid.RowSpacing = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel);
      
      // Row i holds the key combo in column 0 and its Use button in column 1. One row is filled
      // per suggestion returned, so an empty result adds nothing.
      for(int i = 0; i < suggestedKeys.Count; i++) 
      {
        // Declared inside the loop, so each button's handler captures its own suggestion.
        var suggestedKey = suggestedKeys[i];

        var button = new Button(eButtonFlags.None, "Use", 36, 20);
        button.Width = new GUIAlignmentInput(36, eGUIAlignmentMode.Pixel);
        button.Height = new GUIAlignmentInput(20, eGUIAlignmentMode.Pixel);
        button.Right = new GUIAlignmentInput(18, eGUIAlignmentMode.Pixel);
        
        grid[0, i] = RedefineKeys.CreateComboDisplay(suggestedKey.ToString());
        grid[1, i] = button;

        // Using a suggestion remaps the edited hotkey to it, saves, clears every highlight in the
        // parent and redraws the parent's entries before closing. The conflicting hotkeys are not
        // touched here.
        button.OnMouseDown.DoEveryTime((_mousex, _mousey, _buttons) => 
        {
          ConflictInfo.Hotkey.Remap(suggestedKey);
          KeyboardShortcutManager.SaveRemappedHotkeysToFile();
          m_parentWindow.AllDisplayEntries.ForEach(entry => entry.IsHighlighted = false);
          m_parentWindow.UpdateEntryDisplay();
          Close(eWindowCloseReason.Cancel);
        });

        // Rows alternate by index: rows 0 and 2 take SuggestedKeysEvenColour and row 1 takes
        // SuggestedKeysOddColour.
        grid[0, i].ContentColour = i % 2 == 0 ? SuggestedKeysEvenColour : SuggestedKeysOddColour;
        grid[1, i].ContentColour = i % 2 == 0 ? SuggestedKeysEvenColour : SuggestedKeysOddColour;
      }



    }
  }
}
