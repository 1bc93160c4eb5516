/*
 * Builds a popup that edits a FilterSettings object for the parent RedefineKeys window. It has
 * checkboxes for unbound and redefined commands, one checkbox per location reported by the parent,
 * and an all-locations box. Changes go straight into the shared settings, and location changes
 * also raise the static FilterSettings.OnSettingsUpdated event, which keeps the all-locations box
 * in step. The popup closes when it loses focus and is destroyed on close, and at that point it
 * clears the parent's reference to it and releases the parent's filter button.
 */
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;

namespace SolbeTec.GUI.Gadgets.Settings
{
  /// <summary>
  ///  Window that lets the user filter what gets shown in the main menu
  /// </summary> 
  internal class FilterMenu : PopupWindow
  {  
    private Grid menuGrid;
    private ScrollPanel outerPanel;
    private CheckBox showUnboundCheckbox;
    private CheckBox showRedefinedCheckbox;
    private FilterSettings settings;
    private RedefineKeys m_parentWindow;
    /// <summary>
    /// Every per-location checkbox, so the all-locations box can set them together.
    /// </summary>
    private List<CheckBox> locationBoxes = new List<CheckBox>();
    public FilterMenu(RedefineKeys _parent, FilterSettings _settings,  point drawPosition)
    {
      parent = _parent;
      m_parentWindow = _parent;
      settings = _settings;
      
      Init(drawPosition);

      CloseOnFocusLost = true;
      DestroyOnClose   = true;


      // On destruction the parent's m_filterMenu is cleared, its filter button is shown unpressed,
      // rendering stops and the window is taken off the window manager.
      OnDestroyed.DoEveryTime(_g => {
        m_parentWindow.m_filterMenu = null;
        m_parentWindow.m_filterButton.Pressed = false;
        AllowRender = false;
        IDE.WindowManager.RemoveWindow(this);
      });
    }

    //Declares the layouts for the elements
    private void Init(point _location)
    {
      OnRender.DoEveryTime(RenderContent);

      LayoutID layout = LayoutManager.RetrieveLayoutID("settings_layout_redefine_keys_filter_menu");
      LayoutManager.AddLayout(this, layout);

      ThisLayoutCreated(_location);
    }

    /// <summary>
    ///   This defines setting properties
    ///   for the filter menu. 
    /// </summary>
    private void ThisLayoutCreated(point _location)
    {
      // The popup is 250 by 400 pixels, with its top-left corner at the given point.
      Height = new GUIAlignmentInput(400, eGUIAlignmentMode.Pixel);
      Width  = new GUIAlignmentInput(250, eGUIAlignmentMode.Pixel);
      Left   = new GUIAlignmentInput(_location.x, eGUIAlignmentMode.Pixel);
      Top    = new GUIAlignmentInput(_location.y, eGUIAlignmentMode.Pixel);



      ActivatePopup();
      
      Title      = "Filter";
            
      m_titleBar = new TitleBar(Title, "title_bar", "title_bar_label");
      m_titleBar.Top = new GUIAlignmentInput(0,eGUIAlignmentMode.Pixel, false);
      
      AddChildGadget(m_titleBar);

      outerPanel = this.FindGadget<ScrollPanel>("outer_panel");
      outerPanel.ContentColour = m_parentWindow.GridSeparatorColour;
      outerPanel.ScrollPanelFlags = eScrollPanelFlags.VerticalScroll | eScrollPanelFlags.AdjustToScrollBars;
      // The scroll panel starts 22 pixels down, under the title bar placed at 0, and reaches the
      // bottom edge.
      outerPanel.Top = new GUIAlignmentInput(22, eGUIAlignmentMode.Pixel);
      outerPanel.Bottom = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel);

      menuGrid = this.FindGadget<Grid>("checkbox_grid");
      menuGrid.Top = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel);

      showUnboundCheckbox = this.FindGadget<CheckBox>("box1");
      showUnboundCheckbox.SetChecked(settings.ShowUnboundCommands);

      showRedefinedCheckbox = this.FindGadget<CheckBox>("box2");
      showRedefinedCheckbox.SetChecked(settings.ShowOnlyRedefinedCommands);

      CheckBox allLocationsBox = this.FindGadget<CheckBox>("locBox");
      
      // Location boxes are added before the all-locations box is set. AddLocationBoxes stores any
      // missing location as shown, and IsAllLocationsActive must see those entries.
      AddLocationBoxes();
      
      if(settings.IsAllLocationsActive())
      {
        allLocationsBox.SetChecked(true);
      }
      else
      {
        allLocationsBox.SetChecked(false);
      }
       
      // Toggling the all box copies its state onto every location box and into the settings, then
      // raises the update event.
      allLocationsBox.OnValueChanged.DoEveryTime(_value => 
      {
        foreach(CheckBox locationBox in locationBoxes)
        {
          locationBox.SetChecked(allLocationsBox.Checked);
        }
        settings.SetAllLocations(allLocationsBox.Checked);
        FilterSettings.OnSettingsUpdated.Throw();
      });

      // Any settings update rechecks whether every location is active and mirrors the result in
      // the all box.
      FilterSettings.OnSettingsUpdated.DoEveryTime(() =>
      {
        if(settings.IsAllLocationsActive())
        {
          allLocationsBox.SetChecked(true);
        }
        else
        {
          allLocationsBox.SetChecked(false);
        }
          
      });
      // 20 pixels per row, less 36; a grid holding 10 rows after the locations are added gets 164
      // pixels.
      menuGrid.Height = new GUIAlignmentInput(menuGrid.NumRows * 20 - 36, eGUIAlignmentMode.Pixel);

      showUnboundCheckbox.OnValueChanged.DoEveryTime(_value =>
      {
        settings.ShowUnboundCommands = showUnboundCheckbox.Checked;
      });

      showRedefinedCheckbox.OnValueChanged.DoEveryTime(_value =>
      {
        settings.ShowOnlyRedefinedCommands = showRedefinedCheckbox.Checked;
      });
      

      AddChildGadget(outerPanel);
    }
    
    private void AddLocationBoxes()
    {
      List<string> allLocations = m_parentWindow.GetLocations();
      
      int NumRowsBefore = menuGrid.NumRows;
      // The 4-pixel separator row goes in just before the grid's last existing row. With 5 rows it
      // is inserted at index 4, and the separator sits in column 1.
      menuGrid.InsertRow(NumRowsBefore - 1, new GridLayout((float)4, eGridLayoutMode.Pixel));
      menuGrid.AddChildGadget(new HorizontalSeparator(), NumRowsBefore - 1, 1);
      

      foreach(string loc in allLocations)
      {
        NumRowsBefore = menuGrid.NumRows;
        // Each location appends a 20-pixel row at the end, with the checkbox in column 0 and the
        // name in column 1.
        menuGrid.InsertRow(NumRowsBefore, new GridLayout((float)20, eGridLayoutMode.Pixel));

        CheckBox locCheckBox = new CheckBox();
        Label locLabel = new Label(loc);
        locLabel.StyleName = "settings_gadget_label";

        menuGrid.AddChildGadget(locCheckBox, NumRowsBefore, 0);
        menuGrid.AddChildGadget(locLabel, NumRowsBefore, 1);

        bool isLocationChecked;
        // A location not yet in ShowLocations is added as shown, so new locations start checked.
        if(!settings.ShowLocations.TryGetValue(loc,out isLocationChecked)) 
        {
          settings.ShowLocations.Add(loc, true);
          isLocationChecked = true;
        }

        locCheckBox.SetChecked(isLocationChecked);

        // loc and locCheckBox belong to this iteration, so each handler writes only its own
        // location's entry.
        locCheckBox.OnValueChanged.DoEveryTime(_value => 
        {
          settings.ShowLocations[loc] = locCheckBox.Checked;
          FilterSettings.OnSettingsUpdated.Throw();
        });
        locationBoxes.Add(locCheckBox);
      }
      NumRowsBefore = menuGrid.NumRows;
      menuGrid.InsertRow(NumRowsBefore, new GridLayout((float)20, eGridLayoutMode.Pixel));
      
    }
  }
}
