/*
 * Holds the asset grid's sort and filter settings and converts the filter to and from a text form.
 * Each property setter on SortFilterParams raises OnSortFilterChanged only when the value really
 * changes, and passes flags telling whether the sort or the filter changed, so listeners can redo
 * just the affected work. ToFilterString writes the type, tag and search parts. FromFilterString
 * parses them back, replaces the whole filter and always raises a filter change. AssetExtContext
 * wraps an asset list whose last item counts as the selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.AssetBrowser
{
    public class AssetExtContext
    {
        public AssetExtContext( List<ResourceBase> _assetList )
        {
            AssetList = _assetList;
        }

        public List<ResourceBase> AssetList;
        public ResourceBase SelectedAsset
        {
            get
            {
                // A null or empty list gives no selection; otherwise the last item is returned.
                if ( AssetList == null || !AssetList.Any() )
                {
                    return null;
                }
                return AssetList[ AssetList.Count - 1 ];
            }
        }
    }

    class SortFilterParams
    {
        public delegate void SortFilterChange( bool _sortChanged, bool _filterChanged );
        /// <summary>
        /// The first flag is true for sort order or folders-first changes, and the second for
        /// search, type or tag changes.
        /// </summary>
        public WeakEventStruct<SortFilterChange> OnSortFilterChanged = new WeakEventStruct<SortFilterChange>();

        public eSortType SortType
        {
            get
            {
                return m_sortType;
            }
            set
            {
                eSortType prev = m_sortType;
                m_sortType = value;
                if ( m_sortType != prev)
                {
                    OnSortFilterChanged.Throw( true, false );
                }
            }
        }

        public bool FoldersFirst
        {
            get
            {
                return m_bFoldersFirst;
            }
            set
            {
                var prev = m_bFoldersFirst;
                m_bFoldersFirst = value;
                if ( m_bFoldersFirst != prev)
                {
                    OnSortFilterChanged.Throw( true, false );
                }
            }
        }

        public string SearchTerm
        {
            get
            {
                return m_searchTerm;
            }
            set
            {
                var prev = m_searchTerm;
                m_searchTerm = value;
                if ( m_searchTerm != prev)
                {
                    OnSortFilterChanged.Throw( false, true );
                }
            }
        }

        public List< Type > Types
        {
            get
            {
                return m_types;
            }
            set
            {
                // A null list is ignored. A list counts as new when its count differs or it holds
                // a type the current list lacks, so the same types in another order raise nothing.
                // The caller's list is stored as is, so later RemoveType or FromFilterString calls
                // change that same list.
                if (value == null)
                {
                    return;
                }
                if ( m_types == null || value.Count != m_types.Count || value.Except(m_types).Any() )
                {
                    m_types = value;
                    OnSortFilterChanged.Throw(false, true);
                }
            }
        }

        public List<string> TagList
        {
            get
            {
                return m_tagList;
            }
            set
            {
                // Stores a copy with duplicates removed, and null becomes an empty list. The same
                // comparison as Types decides whether a change is raised.
                var newTags = (value != null) ? value.Distinct().ToList() : new List<string>();
                if ( newTags.Count != m_tagList.Count || newTags.Except( m_tagList ).Any() )
                {
                    m_tagList = newTags;
                    OnSortFilterChanged.Throw( false, true );
                }
            }
        }

        public string TagString
        {
            get
            {
                // The tags joined by commas, such as ui,player; empty when there are none.
                return string.Join(",", m_tagList);
            }
        }

        public bool IsFiltered
        {
            get
            {
                // True when there is search text, at least one tag or at least one type. Sort
                // settings do not count.
                if ( !string.IsNullOrEmpty( SearchTerm ) || TagList.Any() || Types.Any() )
                {
                    return true;
                }

                return false;
            }
        }

        public bool WholeWord;

        public SortFilterParams()
        {
            SearchTerm = string.Empty;
            WholeWord = false;
            SortType = AssetBrowserModule.Preferences.defaultSortOrder;
            FoldersFirst = AssetBrowserModule.Preferences.defaultSortFoldersFirst;
            // The tag list is set directly because the TagList setter compares against it and
            // needs it to be non-null. Types goes through its setter, which accepts the first list
            // because m_types is still null.
            m_tagList = new List<string>();
            Types = new List<Type>();
        }

        public string ToFilterString()
        {
            var filterStringBuilder = new StringBuilder();

            if ( Types.Any() )
            {
                // Type names are lowercased and any GM prefix is dropped, so GMSprite becomes
                // sprite. The output looks like type:sprite,room tags:ui search:hero, and Trim
                // removes the trailing space left when there is no search part.
                var typeStrings = Types.Select( _t => _t.Name.StartsWith( "GM" ) ? _t.Name.Substring( 2 ).ToLower() : _t.Name.ToLower() );
                filterStringBuilder.AppendFormat( "type:{0} ", string.Join( ",", typeStrings ) );
            }

            var tags = TagString;
            if ( !string.IsNullOrEmpty( tags ) )
            {
                filterStringBuilder.AppendFormat( "tags:{0} ", tags );
            }

            if ( !string.IsNullOrEmpty( SearchTerm ) )
            {
                filterStringBuilder.AppendFormat( "search:{0}", SearchTerm);
            }

            return filterStringBuilder.ToString().Trim();
        }

        public static string FilterDisplayString( string _filterString )
        {
            if ( String.IsNullOrEmpty( _filterString ) )
            {
                // An empty filter is shown as Default.
                return "Default";
            }
            return _filterString;
        }

        public void FromFilterString( string str )
        {
            var controls = new string[] { @"type", @"tags", @"search" };

            var dict = new Dictionary<string, string>();
            string curControl = null;
            int curControlStartIdx = 0;

            // The leading space lets a keyword at the very start match the same " keyword:"
            // pattern as later ones. str must not be null.
            str = " " + str.Trim();
            for ( int ii = 0; ii < str.Length - 1; ++ii )
            {
                // At each colon, ii moves past it and the text just before it is checked against
                // each " keyword:". A match ends the previous keyword's value just before this
                // keyword's space and starts the new value here, so in " type:sprite tags:ui" the
                // type value is sprite. Unknown keywords stay part of the previous value, and a
                // repeated keyword replaces the earlier one.
                if ( str[ii] == ':' )
                {
                    ++ii; // start at :
                    for ( int jj = 0; jj < controls.Length; ++jj )
                    {
                        var search = " " + controls[jj] + ":";
                        if ( ii >= search.Length && str.Substring(ii - search.Length, search.Length) == search )
                        {
                            if (curControl != null)
                            {
                                dict[ curControl ] = str.Substring(curControlStartIdx, ii - curControlStartIdx - search.Length);
                            }
                            curControl = controls[jj];
                            curControlStartIdx = ii;
                        }
                    }
                }
            }
            if (curControl != null)
            {
                // The last keyword takes the rest of the string.
                dict[ curControl ] = str.Substring(curControlStartIdx);
            }

            foreach ( var key in dict.Keys )
            {
                Console.WriteLine( "{0}:{1}", key, dict[ key ] );
            }

            // The filter is rebuilt from scratch: types, tags and search each end up empty unless
            // the string has that part. Sort settings are left alone.
            m_types.Clear();
            string valText;
            if (dict.TryGetValue("type", out valText) )
            {
                string[] typeStrings = valText.Split( ',' );
                var typeList = new List<Type>();
                var serialiseMeta = SerialiseInfo.MetaData();
                foreach ( var tname in typeStrings  )
                {
                    // Matches a type name exactly or after dropping a GM prefix, both ignoring
                    // case, so sprite finds GMSprite. Names with no match are dropped.
                    var metaData = serialiseMeta.FirstOrDefault( _md =>
                    {
                        var name = _md.type.Name;
                        if ( name.Equals( tname, StringComparison.OrdinalIgnoreCase ) )
                        {
                            return true;
                        }

                        // If it starts with GM and the remainder of the string is a case insensitive match, also ok
                        if ( name.StartsWith( "GM" ) && name.Substring(2).Equals( tname, StringComparison.OrdinalIgnoreCase ) )
                        {
                            return true;
                        }

                        return false;
                    } );

                    if ( metaData != null )
                    {
                        typeList.Add( metaData.type );
                    }
                }

                m_types = typeList;
            }

            m_tagList.Clear();
            if ( dict.TryGetValue("tags", out valText))
            {
                // Empty entries and duplicate tags are removed.
                string[] tagStrings = valText.Split(',', StringSplitOptions.RemoveEmptyEntries);
                m_tagList = tagStrings.Distinct().ToList();
            }

            m_searchTerm = string.Empty;
            if (dict.TryGetValue("search", out valText))
            {
                m_searchTerm = valText;
            }

            // The fields are set directly, so no setter raises anything; one filter change is
            // raised here, even when nothing changed.
            OnSortFilterChanged.Throw(false, true);
        }

        public void RemoveType(Type _type)
        {
            // RemoveType and RemoveTag raise a filter change only when the item was in the list.
            if ( m_types.Remove( _type ) )
            {
                OnSortFilterChanged.Throw( false, true );
            }
        }

        public void RemoveTag(string _tag)
        {
            if ( m_tagList.Remove( _tag ) )
            {
                OnSortFilterChanged.Throw( false, true );
            }
        }

        public void ResetFilter()
        {
            // Clears search, types and tags and raises one filter change, but only when something
            // was filtered.
            if ( IsFiltered )
            {
                m_searchTerm = string.Empty;
                m_types.Clear();
                m_tagList.Clear();
                OnSortFilterChanged.Throw( false, true );
            }
        }

        private string          m_searchTerm;
        private eSortType       m_sortType;
        private bool            m_bFoldersFirst;
        private List< Type >    m_types;
        private List<string>    m_tagList;
    }

}
