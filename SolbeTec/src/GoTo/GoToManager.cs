/*
 * Keeps a registry of Go To driver instances, keyed by assembly full name. Initialise scans this
 * assembly and then follows plugin bundle load and unload events, adding or disposing drivers per
 * assembly. GetDrivers streams the live instances to callers. Preferences are fetched at
 * registration, refreshed once after loading and refreshed again on relevant changes.
 * UserCanAccessPreference decides whether a preference is visible to the current user.
 */
using CorePlugins;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GoTo.Drivers;
using SolbeTec.GUI;
using SolbeTec.GUI.Styles;
using SolbeTec.Plugins;
using SolbeTec.Resources;

namespace SolbeTec.GoTo
{
    public static class GoToManager
    {
        /// <summary>
        /// This is the shortest query the drivers search on; the functions driver yields nothing
        /// below it.
        /// </summary>
        public static int MIN_QUERY_LENGTH = 2;

        public static GoToPreferences Preferences 
        {
            get; private set;
        }

        public static SolbeTec.GUI.Styles.GUIStyle HighlightStyle
        {
            get
            {
                // The style is created lazily, so assigning null makes the next read build a fresh
                // default.
                if ( m_highlightStyle == null )
                {
                    m_highlightStyle = new SolbeTec.GUI.Styles.GUIStyle( "item_highlight_color" );
                }

                return m_highlightStyle;
            }

            set
            {
                m_highlightStyle = value;
            }
        }

        #region Iternals
        internal static void Initialise()
        {
            LoadAssembly( typeof(GoToManager).Assembly );

            // Bundle handlers are attached after the core assembly is scanned, so its drivers are
            // registered first.
            PluginManager.OnBundleLoaded.DoEveryTime( PluginLoaded );
            PluginManager.OnBundleUnloaded.DoEveryTime( PluginUnloaded );
        }

        internal static void InitialisePreferences()
        {
            PreferencesManager.Register( typeof( GoToPreferences ) );

            Preferences = PreferencesManager.Get<GoToPreferences>();

            // Preferences may not be loaded yet at registration, so they are fetched again once
            // loading finishes.
            PreferencesManager.OnLoaded.DoOnce( () =>
            {
                Preferences = PreferencesManager.Get<GoToPreferences>();
            } );

            PreferencesManager.OnChange.DoEveryTime( ( List<string> _settings ) =>
            {
                // The preferences are refreshed only when a changed setting's name contains ".Go
                // To.", which skips unrelated changes.
                if ( _settings.Any( s => s.Contains( ".Go To." ) ) )
                {
                    Preferences = PreferencesManager.Get<GoToPreferences>();
                }                
            } );
        }

        private static void PluginLoaded( CorePlugins.GMPluginBundle bundle )
        {
            // Plugins whose Type is "library", in any letter case, are skipped; the rest
            // contribute their required assemblies.
            var assemblies = bundle.Plugins
                .Where( p => string.Compare( p.Type, "library", StringComparison.InvariantCultureIgnoreCase ) != 0 )
                .SelectMany( p => p.RequiredAssemblies );

            foreach ( var gmAssembly in assemblies )
            {
                try
                {
                    // A failure here is swallowed so that the remaining assemblies still load.
                    // This includes the exception Dictionary.Add throws when an assembly name is
                    // already registered.
                    LoadAssembly( gmAssembly.Assembly );
                }
                catch
                {
                }
            }
        }

        private static void PluginUnloaded( CorePlugins.GMPluginBundle bundle )
        {
            // This uses the same filter as PluginLoaded, so it visits the assemblies that were
            // registered.
            var assemblies = bundle.Plugins
                .Where( p => string.Compare( p.Type, "library", StringComparison.InvariantCultureIgnoreCase ) != 0 )
                .SelectMany( p => p.RequiredAssemblies );

            foreach ( var gmAssembly in assemblies )
            {
                UnloadAssembly( gmAssembly.Assembly );
            }
        }

        private static void LoadAssembly( Assembly _assembly )
        {
            // DefinedTypes includes non-public types, so internal drivers are found. Abstract
            // classes also pass this filter, but they fail in CreateInstance below.
            var driverTypes = _assembly.DefinedTypes
                .Where( ( TypeInfo _typeInfo ) => _typeInfo.IsClass && typeof( IGoToDriver ).IsAssignableFrom( _typeInfo ) )
                .Select( ( TypeInfo _type ) => _type.GetTypeInfo() ).ToArray();

            // Assemblies without driver classes get no entry, so UnloadAssembly later finds
            // nothing for them.
            if ( driverTypes.Length == 0 )
            {
                return;
            }

            if ( m_drivers == null )
            {
                m_drivers = new Dictionary<string, IGoToDriver[]>( 8 );
            }

            IGoToDriver[] driverInstances = new IGoToDriver[driverTypes.Length];

            for ( int i = 0; i < driverTypes.Length; ++i )
            {
                try
                {
                    // A driver that cannot be constructed leaves a null slot. GetDrivers,
                    // UnloadAssembly and Free all skip nulls.
                    driverInstances[i] = (IGoToDriver) System.Activator.CreateInstance( driverTypes[i] );
                }
                catch ( System.Exception _e )
                {
                    YYDebug.PrintException( "Go To driver (" + driverTypes[i].Name + ") installation failed", _e, "LoadAssembly", "/home/runner/work/SolbeTec/SolbeTec/SolbeTec/IDE/Core/IDE/GoTo/GoToManager.cs", 118 );
                }
            }

            m_drivers.Add( _assembly.FullName, driverInstances );
        }

        private static void UnloadAssembly( Assembly _assembly )
        {
            IGoToDriver[] drivers = null;
            // The null-conditional makes this a no-op before any assembly has been loaded or after
            // Free.
            if ( m_drivers?.TryGetValue( _assembly.FullName, out drivers ) == true )
            {
                foreach ( var driver in drivers )
                {
                    driver?.Dispose();
                }

                m_drivers.Remove( _assembly.FullName );
            }
        }

        /// <summary>
        /// Iterates through and yields available drivers. For performance, it's worth noting
        /// that this should not be enumerated more than once as it will regenerate the iterable
        /// list with each enumeration.
        /// </summary>
        public static IEnumerable<IGoToDriver> GetDrivers()
        {
            if ( m_drivers == null )
            {
                yield break;
            }

            foreach ( var assemblyEntry in m_drivers.Values )
            {
                foreach ( var driver in assemblyEntry ) 
                {
                    if (driver != null)
                    {
                        yield return driver;
                    }
                }
            }
        }

        /// <summary>
        /// is this preference accessible and displayable in our Preferences screen and search results
        /// </summary>
        public static bool UserCanAccessPreference( Prefs _pref )
        {
            // Deprecated, hidden or null preferences are rejected before any user or feature
            // checks run.
            if ( _pref == null || _pref.Deprecated || _pref.Hidden )
            {
                return false;
            }

            // An exclusion hides the preference when the user is allowed the excluded feature on
            // that platform.
            if ( _pref.Exclusion != null && IDE.CurrentUser.IsFeatureAllowed( _pref.Exclusion.Feature, _pref.Exclusion.Platform ) )
            {
                return false;
            }

            if ( !string.IsNullOrWhiteSpace( _pref.FeatureFlag ) && !IDE.IsFeatureEnabled( _pref.FeatureFlag, false ) )
            {
                return false;
            }

            // A preference is shown only if its description key exists in the language table.
            if ( string.IsNullOrEmpty( _pref.localised_description ) || !Language.HasString( _pref.localised_description ) )
            {
                return false;
            }

            // Upper-casing makes the match case-insensitive. Names containing "DEBUG." are
            // reserved for internal developers.
            if ( _pref.full_name.ToUpper().Contains( "DEBUG." ) && !IDE.CurrentUser.InternalDeveloper )
            {
                return false;
            }

            // Debug runner preferences are also open to enterprise users.
            if ( _pref.full_name.ToUpper().Contains( "DEBUGRUNNER." ) && !IDE.CurrentUser.InternalDeveloper && !IDE.CurrentUser.Enterprise )
            {
                return false;
            }

            // Preferences in the cloud code editor namespace are shown only while the
            // "code-editor" feature is enabled.
            if ( _pref.name_space.StartsWith( "cloud.Code Editor 2" ) && !IDE.IsFeatureEnabled( "code-editor", false ) )
            {
                return false;
            }

            return true;
        }

        internal static void Free()
        {
            if ( m_drivers != null )
            {
                foreach ( var driverSet in m_drivers.Values )
                {
                    foreach ( var driver in driverSet )
                    { 
                        driver?.Dispose();
                    }
                }

                // Clearing the dictionary makes GetDrivers yield nothing until LoadAssembly
                // recreates it.
                m_drivers = null;
            }
        }
        #endregion

        #region Privates
        private static IDictionary<string, IGoToDriver[]> m_drivers;
        private static SolbeTec.GUI.Styles.GUIStyle m_highlightStyle;
        #endregion
    }
}
