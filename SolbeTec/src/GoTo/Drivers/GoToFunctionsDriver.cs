using FendaRen;
using FendaRen.Config;
using static FendaRen.Config.CodeDefinition;
using System;
using System.Collections.Generic;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using System.Linq;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.Resources;
using SolbeTec.TextEditor;
using static SolbeTec.Core.Utils.FuzzySearch;
using SolbeTec.Core.Utils;
using Graphics;

namespace SolbeTec.GoTo.Drivers
{
    /// <summary>
    /// Drivers are the things that actually iterate over our results during a Go To search. They are re-instantiated each
    /// time the GoTo window is launched (Initialise is triggered if's never been used in this instance before)
    /// </summary>
    internal class GoToFunctionsDriver : IGoToDriver
    {
        #region IGoToDriver
        public string DriverName { get; } = @"GoTo_Driver_Resources";

        public string DriverDescription { get; } = @"GoTo_Driver_ResourcesDesc";

        /// <summary>
        /// clean up all your dirty resources here - drivers get restarted for each go-to window
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~GoToFunctionsDriver()
        {
            Dispose(false);
        }

        /// <summary>
        /// m_disposed is set first, so repeated calls do nothing. Pooled gadgets are destroyed only
        /// on an explicit Dispose, never from the finaliser.
        /// </summary>
        private void Dispose(bool _managed)
        {
            if(m_disposed)
            {
                return;
            }

            m_disposed = true;

            if (_managed && m_gadgetPool != null)
            {
                foreach (var driverGadget in m_gadgetPool)
                {
                    driverGadget.Gadget?.Destroy();
                }

                m_gadgetPool = null;
            }
        }
        /// <summary>
        /// At this point the window is open and pre-initialisation of anything is complete
        /// </summary>
        private void Initialise()
        {
            m_initialised = true;

            m_resultIconPath = new global::Graphics.IconTTF("asset_type_icon_font", "AT_icon_scripts").ToString();

            SearchSettings.minMatchLengthQueryWord = 2;

            m_gadgetPool = new List<DriverGadget>(64);
        }

        /// <summary>
        /// The Go To window has just been opened, so a search has started
        /// </summary>
        public void OnNewSearch()
        {
            if ( !m_initialised )
            {
                Initialise();
            }

            // Each search reuses pooled gadgets from index 0. The pool only grows when a search
            // shows more results than it already holds.
            m_createdGadgets = 0;
        }

        /// <summary>
        /// Enumerate results into the provided results container. GoTo window handles sorting and pagination
        /// </summary>
        public IEnumerable<GoToResult> FindResults(string _query)
        {
            if ( !GoToManager.Preferences.PrefSearchUserFunctions )
            {
                yield break;
            }

            if (!IDE.IsProjectLoadingComplete)
            {
                yield break;
            }

            //there's no query, so there's nothing for us to do
            if (string.IsNullOrEmpty(_query))
            {
                yield break;
            }

            // Queries shorter than MIN_QUERY_LENGTH (2 by default) yield nothing.
            if ( _query.Length < GoToManager.MIN_QUERY_LENGTH )
            {
                yield break;
            }

            string category = Language.GetString( "Functions" );

            // Both the query and each name are lowercased, so matching ignores case. The match
            // positions are still applied to the original Name when highlighting.
            _query = _query.ToLower();

            IEnumerable<KeyValuePair<string, FunctionSet>> userfunctions = TextEditor.TextEditorManager.CodeDef.GetUserFunctions();

            foreach ( var userfunction in userfunctions )
            {
                string filename = userfunction.Key;

                foreach ( var function in userfunction.Value.m_functions )
                {
                    string name = function.Key;

                    Match[] matches;
                    int score = FuzzySearch.StringSimilarity( name.ToLower(), _query, SearchSettings, out matches, false );

                    // Only positive scores are kept. The int score is stored in the float
                    // SimilarityScore.
                    if ( score > 0 )
                    {
                        // No usage is tracked here, so every result reports MinValue.
                        DateTime lastUsed = DateTime.MinValue;

                        DriverResult driverResult = new DriverResult( this, lastUsed, score, name, category );
                        driverResult.Matches = matches;
                        driverResult.FilePath = filename;
                        yield return driverResult;
                    }
                }
            }
        }

        

        public GUIBase GetSearchResultGadget( GoToResult _result )
        {
            // Results made by other drivers get no gadget from this one.
            DriverResult result = _result as DriverResult;
            if ( result == null )
            {
                return null;
            }

            DriverGadget driverGadget = null;

            //we've already created a gadget there, so we don't need to again
            if ( m_gadgetPool.Count > m_createdGadgets )
            {
                driverGadget = m_gadgetPool[m_createdGadgets];
            }
            else
            {
                var gadgets = LayoutManager.CreateLayout( "GoTo_Resource_Driver" );
                if ( gadgets == null || !gadgets.Any() )
                {
                    // If the layout fails, null is returned and the count is left unchanged.
                    return null;
                }

                driverGadget = new DriverGadget( gadgets[0] as GUIBase );
                m_gadgetPool.Add( driverGadget );
                Console.WriteLine( "{0} pooled gadgets", m_gadgetPool.Count );
            }

            m_createdGadgets += 1;
            
            // (styling a 250 wide list makes a significant difference to our input repsonsiveness)
            if ( GoToManager.Preferences.EnableStyling )
            {
                driverGadget.NameLabel.Caption = FuzzySearch.HighlightSearchResult( result.Name, driverGadget.NameLabel.ContentColour, GoToManager.HighlightStyle.ContentColour, result.Matches );
            }
            else
            {
                driverGadget.NameLabel.Caption = result.Name;
            }

            driverGadget.TypeLabel.Caption = result.Category;
            driverGadget.Icon.FontImagePath = m_resultIconPath;
            string referencePath = SolbeTec.Resources.FileIO.ResourceReferencePath( result.FilePath );

            // Project directory reference is only needed for
            // external tools, which we are not using here.
            if ( referencePath.StartsWith( "${project_dir}/" ) )
            {
                // Strips the prefix and its slash, e.g. "${project_dir}/scripts/a.gml" becomes
                // "scripts/a.gml".
                referencePath = referencePath.Substring( "${project_dir}".Length + 1 );
            }

            driverGadget.NameTooltip = referencePath;
            // The Tag points back to the wrapper so the gadget can be mapped back to its labels.
            driverGadget.Gadget.Tag = driverGadget;

            return driverGadget.Gadget;
        }

        /// <summary>
        /// A user has selected a given search result, based on the Driver that was used to create it
        /// </summary>
        public void UserSelectedResult(GoToResult _searchResult)
        {
            //cast to something we actually understand
            var result = _searchResult as DriverResult;

            if(result == null)
            {
                return;
            }

            int line = 0;
            int column = 0;
            string type = null;
            string filename = result.FilePath;
            // The lookup starts from the stored file and can rewrite filename, line, column and
            // type through ref. If no resource is found, selecting the result does nothing.
            ResourceBase res = TextEditorManager.CodeDef.FindUserFunction(result.Name, ref filename, out line, out column, out type );
            if ( res != null )
            {
                ResourcesHelper.OpenResourceScript( res, filename, line, column, null, type );
            }
        }
        #endregion

        #region Internal classes
        private class DriverResult : GoToResult
        {
            public Match[] Matches;

            public string FilePath
            {
                get;
                set;
            }

            public DriverResult( IGoToDriver _driver, DateTime _lastused, float _score, string _name, string _category) 
                : base( _driver, _lastused, _score, _name, _category )
            { }
        }

        private class DriverGadget : IDriverGadget
        {
            public readonly GUIBase Gadget;
            public readonly Label NameLabel;
            public readonly Label TypeLabel;
            public readonly SolbeTec.GUI.Gadgets.Image Icon;
            public string NameTooltip { get; set; }

            public DriverGadget( GUIBase _gadget )
            {
                Gadget = _gadget;

                NameLabel = _gadget.FindGadget<Label>("caption", true);
                TypeLabel = _gadget.FindGadget<Label>("type", true);
                Icon = _gadget.FindGadget< SolbeTec.GUI.Gadgets.Image >("icon", true);
            }

            public GUIBase CategoryCell
            {
                get 
                {
                    return TypeLabel.parent; 
                }
            }

            public string CategoryTooltip
            {
                get
                {
                    return null;
                }
            }

            public GUIBase NameCell
            {
                get
                {
                    return NameLabel.parent;
                }
            }
        }
        #endregion

        #region Privates
        private SearchSettings SearchSettings = new SearchSettings( true, false, 0, true );
        private bool m_initialised;
        private string m_resultIconPath;
        private IList<DriverGadget> m_gadgetPool;
        private int m_createdGadgets;
        private bool m_disposed;
        #endregion
    }
}
