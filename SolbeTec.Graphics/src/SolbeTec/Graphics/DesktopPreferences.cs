/*
 * Holds the desktop's input and display settings as one object that PreferencesManager builds from
 * registered keys. InitialisePreferences registers the type and, on OSType.MacOS, adds the two
 * pinch keys by hand after every load. It then publishes the object as Desktop.Preferences
 * immediately and again after the first load, and republishes it, or pushes new minimum window
 * sizes to DesktopManager, when matching keys change. Most properties are plain values with
 * private setters, but PinchToZoom and PinchToZoomScale bypass the object and read or write
 * PreferencesManager directly on every access.
 */
using System.Collections.Generic;
using System.Linq;
using Core.CoreOS.System;
using SolbeTec.Core.Utils.Preferences;

namespace SolbeTec.Graphics;

public class DesktopPreferences
{
    /// <summary>
    /// The two pinch keys have no Prefs-attributed property, so Register never sees them; they
    /// exist only through the hand-written code in InitialisePreferences and the pinch property
    /// accessors.
    /// </summary>
    private const string pinchToZoomSetting      = "machine.General Settings.Input.pinchtozoom";
    private const string pinchToZoomScaleSetting = "machine.General Settings.Input.pinchtozoomscale";
    /// <summary>
    /// Public, unlike the other key constants, so code outside this class can look up or watch this
    /// key by name.
    /// </summary>
    public  const string RequireModifierEventInheritedPref = "machine.General Settings.Input.eventInheritedModifier";
    /// <summary>
    /// Both minimum-size keys share the prefix "machine.General Settings.Display.MinimumWindow",
    /// which is what the OnChange handler tests; a renamed key that loses that prefix would stop
    /// resizing the desktop.
    /// </summary>
    private const string minWindowWidthPreference  = "machine.General Settings.Display.MinimumWindowWidth";
    private const string minWindowHeightPreference = "machine.General Settings.Display.MinimumWindowHeight";

    [Prefs("machine.General Settings.Input.SlowClickTime", 0, "Slow double-click time in milliseconds", "desktop_slowclicktime", ePrefType.text_int, 1)]
    public int SlowClickMs
    {
        get;
        private set;
    }

    /// <summary>
    /// No Prefs attribute, and within this class only the constructor assigns it, so it reads 2000
    /// unless something outside sets it.
    /// </summary>
    public int DoubleClickTimeMs
    {
        get;
        private set;
    }

    [Prefs("machine.General Settings.Input.UnmaximiseDragDist", 10, "Distance in pixels the tab must be dragged before it will unmaximise the desktop", "desktop_unmaxdragdist", ePrefType.text_int, 1, 1000)]
    public int UnmaximiseDragDist
    {
        get;
        private set;
    }

    [Prefs("machine.General Settings.Input.ScrollLockTime", 1, "The time in milliseconds to lock scrolling to a gadget", "desktop_scrolllocktime", ePrefType.text_int, 1, 1000)]
    public int ScrollLockMs
    {
        get;
        private set;
    }

    [Prefs("machine.General Settings.Input.WindowLockZoomLevel", 20, "The minimum zoom level that a window will allow mouse input to it's internal contents", "desktop_windowlockzoomlevel", ePrefType.text_int, 0, 95)]
    public int WindowLockZoomLevel
    {
        get;
        private set;
    }

    [Prefs("machine.General Settings.Input.CtrlMouseWheelZoom", 30, "Whether ctrl needs to be held down to zoom on mousewheel", "desktop_ctrlmousewheelzoom", ePrefType.boolean)]
    public bool CtrlMouseWheelZoom
    {
        get;
        private set;
    }

    private bool m_PinchToZoom = true;

    public bool PinchToZoom
    {
        // Outside OSType 1, pinch zoom is always off and the stored preference is ignored.
        get => Platform.OSType != OSType.MacOS ? false : PreferencesManager.Get<bool>(pinchToZoomSetting, false);
        private set
        {
            // Writes are dropped off OSType 1 and when the key is not yet registered, so the
            // setting is never created here.
            if (Platform.OSType != OSType.MacOS)
            {
                return;
            }

            // Used only as an existence check; the value is written by name on the next step, not
            // through the found Preference.
            List<KeyValuePair<string, Preference>> matchingKeys = PreferencesManager.Find(pinchToZoomSetting, PrefSearchOptions.individual);
            if (matchingKeys.Count == 0)
            {
                return;
            }

            Preference setting = matchingKeys.FirstOrDefault().Value;
            PreferencesManager.Set<bool>(pinchToZoomSetting, value);
        }
    }

    public float PinchToZoomScale
    {
        // Stored as an int percentage: a stored 150 reads back as 1.5. Off OSType 1 this returns
        // 100f, not 1f, so the two cases use different scales.
        get => Platform.OSType != OSType.MacOS ? 100f : PreferencesManager.Get<int>(pinchToZoomScaleSetting, false) / 100f;
        private set
        {
            if (Platform.OSType != OSType.MacOS)
            {
                return;
            }

            // Same guard as PinchToZoom: on OSType.MacOS the key must already exist, so this
            // depends on InitialisePreferences having run its OnLoaded handler.
            List<KeyValuePair<string, Preference>> matchingKeys = PreferencesManager.Find(pinchToZoomScaleSetting, PrefSearchOptions.individual);
            if (matchingKeys.Count == 0)
            {
                return;
            }

            Preference setting = matchingKeys.FirstOrDefault().Value;
            // Fraction back to a percentage, truncated: 1.257 is stored as 125.
            PreferencesManager.Set<int>(pinchToZoomScaleSetting, (int)(value * 100));
        }
    }

    [Prefs("machine.General Settings.Input.EnableLaptopMode", 60, "Allow Laptop Mode on machines that are not laptops", "desktop_enablelaptopmode", ePrefType.boolean)]
    public bool EnableLaptopMode
    {
        get;
        private set;
    }

    [Prefs("machine.General Settings.Input.WrapCursor", 2, "Wrap cursor around screen when panning", "desktop_wrapcursor", ePrefType.boolean)]
    public bool AllowWrapCursorAroundScreen
    {
        get;
        private set;
    }

    /// <summary>
    /// The only property with a public setter, so callers can change it on the live object without
    /// going through PreferencesManager.
    /// </summary>
    [Prefs(RequireModifierEventInheritedPref, 40, "Hold Control to open inherited event when looking up event_inherited", "EventInherited_RequireModifierLookup", ePrefType.boolean)]
    public bool RequireModifierEventInherited
    {
        get;
        set;
    }

    [Prefs("machine.General Settings.Input.ScrollSpeed", 2, "Scrolling speed", "desktop_scrollspeed", ePrefType.text_float, 0.1f, 10)]
    public float ScrollingSpeed
    {
        get;
        private set;
    }


    [Prefs("machine.General Settings.Input.TextSelectionBias", 50, "Add bias to text selection to prevent line jumping", "desktop_textselectionbias", ePrefType.boolean)]
    public bool TextSelectionBias
    {
        get;
        private set;
    }

    [Prefs(minWindowWidthPreference, 100, "Min window width", "Desktop_MinWindowWidth", ePrefType.text_int, 100, 4000)]
    public int MinimumWindowWidth
    {
        get;
        private set;
    }

    [Prefs(minWindowHeightPreference, 110, "Min window height", "Desktop_MinWindowHeight", ePrefType.text_int, 100, 4000)]
    public int MinimumWindowHeight
    {
        get;
        private set;
    }

    /// <summary>
    /// These defaults differ from several values in the Prefs attributes above, e.g. 50 against 10
    /// for UnmaximiseDragDist. ScrollingSpeed defaults to 1.0 on OSType 1 and 2.0 elsewhere.
    /// </summary>
    public DesktopPreferences()
    {
	    SlowClickMs               = 350;
	    TextSelectionBias = true;
	    DoubleClickTimeMs         = 2000;
	    UnmaximiseDragDist        = 50;
	    ScrollLockMs              = 500;
	    WindowLockZoomLevel       = 40;
	    AllowWrapCursorAroundScreen = true;
	    RequireModifierEventInherited = true;
	    ScrollingSpeed            = Platform.OSType != OSType.MacOS ? 2.0f : 1.0f;
	    CtrlMouseWheelZoom        = true;
	    MinimumWindowWidth        = 640;
	    MinimumWindowHeight       = 480;
    }

    public static void InitialisePreferences()
    {
        // Registering the type makes each Prefs-attributed property a known preference; the
        // hand-added pinch keys below are outside this step.
        PreferencesManager.Register(typeof(DesktopPreferences));

        // The pinch settings are added by hand, only on OSType 1, and re-checked after every load.
        // A missing key is created with a default of true or 100; an existing one only gets its
        // attributes attached.
        if (Platform.OSType == OSType.MacOS)
        {
            // Re-run after every load rather than once, so a load that drops or replaces the pinch
            // keys gets them recreated or re-attributed.
            PreferencesManager.OnLoaded.DoEveryTime(() =>
            {
                List<KeyValuePair<string, Preference>> pinchKeys = PreferencesManager.Find(pinchToZoomSetting, PrefSearchOptions.individual);
                // If more than one key matches, nothing is done.
                if (pinchKeys == null || pinchKeys.Count == 0)
                {
                    // Add returns the new Preference, and its Attributes are set at once so the
                    // key carries the same description as an attributed property.
                    PreferencesManager.Add(pinchToZoomSetting, true, ePrefZone.eMachine).Attributes = new Prefs(pinchToZoomSetting, "Enable Pinch to zoom", "desktop_pinchtozoom", ePrefType.boolean);
                }
                else if (pinchKeys.Count == 1)
                {
                    // Attaches to the key actually found rather than the constant, so a matched
                    // entry keeps its own stored name and value.
                    PreferencesManager.AddPrefsAttributeToPreference(pinchKeys.First().Key, new Prefs(pinchToZoomSetting, "Enable Pinch to zoom", "desktop_pinchtozoom", ePrefType.boolean));
                }

                List<KeyValuePair<string, Preference>> scaleKeys = PreferencesManager.Find(pinchToZoomScaleSetting, PrefSearchOptions.individual);
                if (scaleKeys == null || scaleKeys.Count == 0)
                {
                    PreferencesManager.Add(pinchToZoomScaleSetting, 100, ePrefZone.eMachine).Attributes = new Prefs(pinchToZoomScaleSetting, "Enable Pinch to zoom", "desktop_pinchtozoomscale", ePrefType.text_int);
                }
                else if (scaleKeys.Count == 1)
                {
                    PreferencesManager.AddPrefsAttributeToPreference(scaleKeys.First().Key, new Prefs(pinchToZoomScaleSetting, "Enable Pinch to zoom", "desktop_pinchtozoomscale", ePrefType.text_int));
                }
            });
        }

        // Read once now so Desktop.Preferences is set before the first load completes, then read
        // again after that load.
        Desktop.Preferences = PreferencesManager.Get<DesktopPreferences>();

        // DoOnce, so this only covers the first load; later reloads reach Desktop.Preferences
        // through the OnChange handler below, when they raise it.
        PreferencesManager.OnLoaded.DoOnce(() =>
        {
            Desktop.Preferences = PreferencesManager.Get<DesktopPreferences>();
        });

        // _settings is the set of changed key names; both tests run, so one change batch can both
        // rebuild the object and resize the desktop.
        PreferencesManager.OnChange.DoEveryTime(_settings =>
        {
            // Any change under the Input prefix rebuilds the whole preferences object.
            if (_settings.Any(_s => _s.StartsWith("machine.General Settings.Input")))
            {
                Desktop.Preferences = PreferencesManager.Get<DesktopPreferences>();
            }
            // Minimum window size changes are pushed straight to the desktop manager.
            if (_settings.Any(_s => _s.StartsWith("machine.General Settings.Display.MinimumWindow")))
            {
                // Both sizes are read fresh even when only one changed, so DesktopManager always
                // gets a complete pair, e.g. a width change to 800 with the height at 480 sends
                // (800, 480).
                int minWidth  = PreferencesManager.Get<int>(minWindowWidthPreference);
                int minHeight = PreferencesManager.Get<int>(minWindowHeightPreference);

                DesktopManager.UpdateDesktopMinimumDimensions(minWidth, minHeight);
            }
        });
    }
}
