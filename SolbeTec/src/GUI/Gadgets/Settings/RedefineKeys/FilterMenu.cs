/*
 * Builds a popup for filtering the redefine-keys list, with two checkboxes for unbound and
 * redefined-only commands, a master "all locations" checkbox, and one checkbox per location added
 * to a grid taken from a named layout. Each checkbox writes straight into the shared
 * FilterSettings, which raises OnSettingsUpdated. The menu also listens to that event, so the
 * master box follows the per-location boxes. The popup closes and destroys itself when it loses
 * focus, and on destruction it stops rendering and removes itself from the window manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Core.CoreOS.Input;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;

namespace SolbeTec.GUI.Gadgets.Settings.RedefineKeys
{
    /// <summary>
    /// Holds only controls; all filter state lives in the FilterSettings passed to the constructor.
    /// </summary>
    internal class FilterMenu : PopupWindow
    {
        public FilterSettings Settings { get; }

        private Grid MenuGrid { get; set; }

        /// <summary>
        /// Background colour for the scroll panel's content; the CSS attribute lets the style sheet
        /// replace this default.
        /// </summary>
        [CSS("filter_entry_colour")]
        public Colour EntryColour { get; set; } = new Colour(4280361249u);

        public FilterMenu(RedefineKeys _parent, FilterSettings _settings, point drawPosition)
        {
            parent = _parent;
            Settings = _settings;

            StyleManager.Set(this, "redefine_keys_style");

            OnRender.DoEveryTime(RenderContent);

            // The layout is attached before ThisLayoutCreated, which looks up its gadgets by name
            // with FindGadget.
            var layout = LayoutManager.RetrieveLayoutID("settings_layout_redefine_keys_filter_menu");
            LayoutManager.AddLayout(this, layout);
            ThisLayoutCreated(drawPosition, Settings);

            // Losing focus closes the popup and closing destroys it, so each opening builds a
            // fresh FilterMenu.
            CloseOnFocusLost = true;
            DestroyOnClose = true;
            OnDestroyed.DoEveryTime(g =>
            {
                AllowRender = false;
                IDE.WindowManager.RemoveWindow(this);
            });
        }

        /// <summary>
        /// Sizes the popup and places it at the given point in DPI pixels, adds the title bar, then
        /// wires each checkbox to the settings. The location rows must be added before the grid
        /// height is computed from NumRows.
        /// </summary>
        private void ThisLayoutCreated(point _location, FilterSettings settings)
        {
            Height = GUIMeasurement.DpiPixels(400);
            Width = GUIMeasurement.DpiPixels(250);
            Left = new GUIMeasurement(_location.x, eGUIMeasurementMode.DpiPixel);
            Top = new GUIMeasurement(_location.y, eGUIMeasurementMode.DpiPixel);

            ActivatePopup();

            Title = "Filter";

            m_titleBar = new TitleBar(Title, "title_bar", "title_bar_label");
            m_titleBar.Top = GUIMeasurement.NativePixels(0);
            AddChildGadget(m_titleBar);

            ScrollPanel panel = FindGadget<ScrollPanel>("outer_panel");
            panel.ContentColour = EntryColour;
            panel.ScrollPanelFlags = eScrollPanelFlags.VerticalScroll | eScrollPanelFlags.AdjustToScrollBars;
            // Starts 22 DPI pixels down, below the title bar at the top, and stretches to the
            // bottom edge.
            panel.Top = GUIMeasurement.DpiPixels(22);
            panel.Bottom = GUIMeasurement.DpiPixels(0);

            MenuGrid = FindGadget<Grid>("checkbox_grid");
            MenuGrid.Top = GUIMeasurement.DpiPixels(0);

            var showUnboundCheckbox = FindGadget<CheckBox>("box1");
            showUnboundCheckbox.SetChecked(settings.ShowUnboundCommands);

            var showRedefinedCheckbox = FindGadget<CheckBox>("box2");
            showRedefinedCheckbox.SetChecked(settings.ShowOnlyRedefinedCommands);

            var allLocationsBox = FindGadget<CheckBox>("locBox");

            var locationBoxes = AddLocationBoxes(settings.Locations);

            // The master box starts checked only when no location is hidden.
            if (settings.IsAllLocationsActive())
            {
                allLocationsBox.SetChecked(true);
            }
            else
            {
                allLocationsBox.SetChecked(false);
            }

            // Sets every location box to match the master box, then SetAllLocations rebuilds the
            // hide list as all-or-none, so the list ends consistent whatever the per-box handlers
            // did. SetAllLocations raises no event itself, hence the explicit Throw.
            allLocationsBox.OnValueChanged.DoEveryTime(_value =>
            {
                foreach (var checkBox in locationBoxes)
                {
                    checkBox.SetChecked(allLocationsBox.Checked);
                }

                settings.SetAllLocations(allLocationsBox.Checked);
                settings.OnSettingsUpdated.Throw();
            });

            // Keeps the master box in step with the hide list: unchecking one location unchecks
            // it, and re-checking the last hidden one checks it again.
            settings.OnSettingsUpdated.DoEveryTime(delegate
            {
                if (settings.IsAllLocationsActive())
                {
                    allLocationsBox.SetChecked(true);
                }
                else
                {
                    allLocationsBox.SetChecked(false);
                }
            });

            // Gives 20 DPI pixels per row less 36; for example, a grid that ends with 6 rows gets
            // 6 * 20 - 36 = 84.
            MenuGrid.Height = GUIMeasurement.DpiPixels(MenuGrid.NumRows * 20 - 36);
            // These property setters raise OnSettingsUpdated themselves.
            showUnboundCheckbox.OnValueChanged.DoEveryTime(_value => { settings.ShowUnboundCommands = showUnboundCheckbox.Checked; });
            showRedefinedCheckbox.OnValueChanged.DoEveryTime(_value => { settings.ShowOnlyRedefinedCommands = showRedefinedCheckbox.Checked; });
            AddChildGadget(panel);
        }
        /// <summary>
        /// Inserts a 4-pixel separator row before the grid's last existing row. It then appends one
        /// 20-pixel row per location, with a checkbox in column 0 and the name in column 1, and
        /// finally a 20-pixel margin row. Returns the checkboxes in location order.
        /// </summary>
        private IReadOnlyList<CheckBox> AddLocationBoxes(IReadOnlyList<LocationEntry> locations)
        {
            List<CheckBox> boxes = new();
            int rowIndex = MenuGrid.NumRows;
            //Margin
            MenuGrid.InsertRow(rowIndex - 1, new GridLayout(4, eGridLayoutMode.DpiPixel));
            MenuGrid.AddChildGadget(new HorizontalSeparator(), rowIndex - 1, 1, 1, 1);
            foreach (LocationEntry loc in locations)
            {
                rowIndex = MenuGrid.NumRows;
                MenuGrid.InsertRow(rowIndex, new GridLayout(20, eGridLayoutMode.DpiPixel));
                var locCheckBox = new CheckBox();
                var locLabel = new Label(loc.Location);
                locLabel.StyleName = "settings_gadget_label";
                MenuGrid.AddChildGadget(locCheckBox, rowIndex, 0, 1, 1);
                MenuGrid.AddChildGadget(locLabel, rowIndex, 1, 1, 1);
                // A location box is checked when its location is not in the hide list.
                locCheckBox.SetChecked(!Settings.LocationsToHide.Contains(loc));
                // Toggling adds or removes this location in the hide list and then announces the
                // change.
                locCheckBox.OnValueChanged.DoEveryTime(_value =>
                {
                    if (locCheckBox.Checked)
                    {
                        Settings.LocationsToHide.Remove(loc);
                    }
                    else
                    {
                        Settings.LocationsToHide.Add(loc);
                    }
                    Settings.OnSettingsUpdated.Throw();
                });
                boxes.Add(locCheckBox);
            }
            //Margin
            rowIndex = MenuGrid.NumRows;
            MenuGrid.InsertRow(rowIndex, new GridLayout(20, eGridLayoutMode.DpiPixel));
            return boxes;
        }
    }
}
