/*
 * Holds the redefine-keys filter state shared by the filter popup and any OnSettingsUpdated
 * listeners: two show flags and a list of hidden locations, where an empty list means every
 * location is shown.
 */
using System.Collections.Generic;
using SolbeTec.Core.Utils;

namespace SolbeTec.GUI.Gadgets.Settings.RedefineKeys
{
    internal class FilterSettings
    {
        private bool m_showUnboundCommands = true;
        private bool m_showOnlyRedefinedCommands = false;
        /// <summary>
        /// Callers edit this list directly, and such edits raise no event on their own.
        /// </summary>
        public List<LocationEntry> LocationsToHide { get; } = new List<LocationEntry>();
        public IReadOnlyList<LocationEntry> Locations { get; }
        /// <summary>
        /// The setter raises OnSettingsUpdated on every assignment, even when the value is
        /// unchanged.
        /// </summary>
        public bool ShowUnboundCommands
        {
            get
            {
                return m_showUnboundCommands;
            }
            set
            {
                m_showUnboundCommands = value;
                OnSettingsUpdated.Throw();
            }
        }
        public bool ShowOnlyRedefinedCommands
        {
            get
            {
                return m_showOnlyRedefinedCommands;
            }
            set
            {
                m_showOnlyRedefinedCommands = value;
                OnSettingsUpdated.Throw();
            }
        }
        public WeakEventStruct<SettingsUpdated> OnSettingsUpdated = new WeakEventStruct<SettingsUpdated>();

        public FilterSettings(IReadOnlyList<LocationEntry> locations)
        {
            Locations = locations;
        }

        /// <summary>
        /// Clears the hide list and, when value is false, hides every known location. It raises no
        /// event, so callers throw OnSettingsUpdated afterwards.
        /// </summary>
        public void SetAllLocations(bool value)
        {
            LocationsToHide.Clear();
            if (!value)
            {
                LocationsToHide.AddRange(Locations);
            }
        }

        public bool IsAllLocationsActive()
        {
            return LocationsToHide.Count == 0;
        }

        public delegate void SettingsUpdated();
    }
}
