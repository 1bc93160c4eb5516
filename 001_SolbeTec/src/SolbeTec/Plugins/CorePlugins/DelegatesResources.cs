/*
 * Three delegate types: one saves a preference value by name, one lists preference name/value
 * pairs for a path, and one relates two GUI gadgets.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils.Preferences;

namespace SolbeTec.Plugins.CorePlugins;

public delegate void SaveSettingValue( string _pref, Object _value );

public delegate List<System.Collections.Generic.KeyValuePair<string, Preference>> GetSettingsList( string _path );

public delegate void EditFoundGadgetOnResourceTreeDelegate( SolbeTec.GUI.GUIBase _found, SolbeTec.GUI.GUIBase _target );
