/*
 * Offers project resources as Go To results by fuzzy search on the resource name, and opens the
 * chosen resource's editor, or an object's events when that preference is set. OnNewSearch runs
 * Initialise on first use, which creates the SearchCriteria, the gadget pool and the map of type
 * display names, and subscribes to language updates so that map is rebuilt. FindResults walks the
 * project's resources, keeps only types present in that map and yields DriverResult objects whose
 * category is the localised type name; GetSearchResultGadget fills pooled row gadgets from them. A
 * resource never chosen shows only for queries of at least MIN_QUERY_LENGTH characters, while
 * chosen resources also show for shorter or blank queries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.Plugins;
using SolbeTec.Resources;

using static SolbeTec.Core.Utils.FuzzySearch;

namespace SolbeTec.GoTo.Drivers
{
	/// <summary>
	/// Searches the project resource tree
	/// </summary>
	internal class GoToResourceDriver : IGoToDriver, IDisposable
	{
		public string DriverName { get; } = "GoTo_Driver_Resources";
		public string DriverDescription { get; } = "GoTo_Driver_ResourcesDesc";

		private const string NormalLabelStyle = "label_item_normal";
		private const string RecentlyUsedLabelStyle = "label_item_recently_used";

		private SearchCriteria m_criteria;

		/// <summary>
		/// The most recently used resources
		/// </summary>
		private readonly IDictionary<ResourceBase, DateTime> m_recentlyUsedLookup = new Dictionary<ResourceBase, DateTime>(16);

		/// <summary>
		/// Maps each primary asset type to its localised display name, or an empty string when the
		/// language has none; it also decides which resource types are searched at all.
		/// </summary>
		private Dictionary<Type, string> m_typeName;
		private Dictionary<Type, string> m_typeFormattedMap;

		/// <summary>
		/// Row gadgets kept across searches; index i is reused for the i-th gadget requested in a
		/// search.
		/// </summary>
		private IList<DriverGadget> m_gadgetPool;
		/// <summary>
		/// Number of gadgets handed out in the current search, used as the next pool index.
		/// </summary>
		private int m_createdGadgets;

		private bool m_initialised;

		/// <summary>
		/// Called immediately before a new search is performed
		/// </summary>
		public void OnNewSearch()
		{
			if (!m_initialised)
			{
				//Initialise on first search, as this driver is always instantiated,
				//even if not used or enabled
				Initialise();
			}

			//Reset count of the number of gadgets we've handed out
			m_createdGadgets = 0;
			// Sized from m_typeName, which Initialise has built by this point.
			m_typeFormattedMap = new Dictionary<Type, string>(m_typeName.Count);
		}

		private void Initialise()
		{
			m_initialised = true;
			m_criteria = new SearchCriteria(this);
			// Subscribes so type names follow language changes; Dispose removes this handler.
			Language.OnLanguageUpdated.DoEveryTime(OnLanguageUpdated);
			m_gadgetPool = new List<DriverGadget>(64);
			SetupTypeDictionaryForCurrentLanguage();
		}

		/// <inheritdoc cref="IGoToDriver.FindResults(string)"/>
		public IEnumerable<GoToResult> FindResults(string _query)
		{
			//Check if this driver is enabled
			if (!GoToManager.Preferences.PrefSearchResources)
				yield break;

			//Check if we're ready to search
			if (!IDE.IsProjectLoadingComplete)
				yield break;

			//Prepare a new search
			m_criteria.PrepareForNewSearch();

			//check if we have an empty search
			bool emptySearch = false;
			// A non-blank query shorter than MIN_QUERY_LENGTH can match only recently used
			// resources, so with none recorded the search ends at once.
			if (!string.IsNullOrWhiteSpace(_query))
			{
				if (_query.Length < GoToManager.MIN_QUERY_LENGTH
					&& m_recentlyUsedLookup.Count == 0)
				{
					yield break;
				}

				// Lowercased once here because SearchCriteria.Matches lowercases only the resource
				// name.
				_query = _query.ToLower();
			}
			else
			{
				if (m_recentlyUsedLookup.Count == 0)
				{
					yield break;
				}
				// A blank query lists recently used resources only; with none recorded there is
				// nothing to show.
				emptySearch = true;
			}

			//Get a flat list of all resources of all currently accepted types
			IEnumerable<ResourceBase> allResources = ProjectManager.Current.GetProjectResources(ContainerSorting.NonChildContainerFilter, true);

			foreach (ResourceBase resource in allResources)
			{
				// Resources whose exact runtime type is not a key of m_typeName are skipped, so a
				// subclass of a mapped type is not searched.
				if (resource == null || !m_typeName.TryGetValue(resource.GetType(), out string type))
					continue;
                
                bool matches = emptySearch;

				DriverSearchResult criteria;
                if (emptySearch)
                {
                    // Blank queries skip scoring: every resource matches with score 0 and the
                    // shared empty match arrays, and the recently used check below filters them.
                    criteria = new DriverSearchResult(resource){ Matches = m_defaultMatchCollection };
                }
                else
                {
                    criteria = m_criteria.Matches(resource, _query, out matches);
                }

                if (matches)
				{
					//If there's no text, recentlyUsedLookup will have been defined to match
					//all resources in the project. If there's no entry for this, it must
					//have been added from a previous search for this purpose

					if (m_recentlyUsedLookup.TryGetValue(resource, out DateTime timestamp))
						criteria.LabelStyleName = RecentlyUsedLabelStyle;
					else
					{
						// A resource never chosen is dropped for blank or short queries. Example:
						// if MIN_QUERY_LENGTH were 3, the query "sp" would list only recently used
						// resources whose names match "sp".
						if (emptySearch || _query.Length < GoToManager.MIN_QUERY_LENGTH)
							continue;

						criteria.LabelStyleName = NormalLabelStyle;
						timestamp = DateTime.MinValue;
					}

					// ResourceType is the exact type already found in m_typeName at the top of the
					// loop, so this lookup succeeds.
					criteria.Category = m_typeName[criteria.ResourceType];
                    yield return new DriverResult(this, timestamp, criteria);
				}
			}
		}
        
        /// <inheritdoc cref="IGoToDriver.GetSearchResultGadget(GoToResult)"/>
        public GUIBase GetSearchResultGadget(GoToResult _result)
		{
			DriverGadget reusedItem = null;

            // A pooled gadget at this index is reused; otherwise null makes CreateSearchResult
            // build one and append it, so the pool grows to the largest result count seen.
            if (m_gadgetPool.Count > m_createdGadgets)
			{
				reusedItem = m_gadgetPool[m_createdGadgets];
			}
			
			m_createdGadgets++;
            
            // The cast assumes the result came from this driver's FindResults.
            return CreateSearchResult((DriverResult)_result, reusedItem);
		}

		public void UserSelectedResult(GoToResult _searchResult)
		{
			var result = (DriverResult)_searchResult;
            if (result.FuzzyResult.Resource != null)
            {
                // The timestamp makes this resource show for short or blank queries, with the
                // recently used style, in later searches.
                m_recentlyUsedLookup[result.FuzzyResult.Resource] = DateTime.Now;
                // With the object-events preference on, an object opens its events; if
                // OpenObjectEvents reports failure, the general editor opens instead.
                if (result.FuzzyResult.Resource is GMObject obj)
                {
                    bool preferObjectEvents = PreferencesManager.GetSetting<bool>("cloud.AssetBrowser.objectEventsOnDoubleClick");
                    if (preferObjectEvents && ResourcesHelper.OpenObjectEvents(new List<GMObject> { obj }))
                    {
                        return;
                    }
                }
                ResourcesHelper.OpenResourceEditor(result.FuzzyResult.Resource);
            }
            else
            {
                Log.WriteLine(eLog.Critical, "Go To search result failed to invoke resource, resource no longer exists");
            }
        }
		
		private class DriverResult : GoToResult
		{
			public DriverSearchResult FuzzyResult;

			/// <summary>
			/// The base reads the name and category at construction, so FindResults sets Category
			/// before creating the result.
			/// </summary>
			public DriverResult(IGoToDriver _driver, DateTime _lastused, DriverSearchResult _fuzzyResult)
				: base(_driver, _lastused, _fuzzyResult.SimilarityScore, _fuzzyResult.Name, _fuzzyResult.Category)
			{
				FuzzyResult = _fuzzyResult;
			}
		}

		private class DriverSearchResult
		{
			public readonly ResourceBase Resource;

			public Type ResourceType => Resource.GetType();
			/// <summary>
			/// Name reads the resource's current name each time, so it follows renames.
			/// </summary>
			public string Name => Resource.name;
            public string LabelStyleName;
			public float SimilarityScore;
			public IList<Match[]> Matches;

			public string Category;

			public DriverSearchResult(ResourceBase _resource)
			{
				Resource = _resource;
			}
		}
        
		/// <summary>
		/// Determines whether a resource matches our search query
		/// </summary>
		private class SearchCriteria
		{
			private static readonly SearchSettings SearchSettings = new SearchSettings(true, false, 0, true);

			private readonly Dictionary<Type, float> m_typeSimilarityCache;
			private readonly Dictionary<Type, Match[]> m_typeMatchCache;
			private readonly GoToResourceDriver m_driver;

            public SearchCriteria(GoToResourceDriver _driver)
			{
				m_typeSimilarityCache = new Dictionary<Type, float>(10);
				m_typeMatchCache = new Dictionary<Type, Match[]>(10);
				m_driver = _driver;
			}

			/// <summary>
			/// Empties both per-type dictionaries so nothing carries over from the previous search.
			/// </summary>
			public void PrepareForNewSearch()
			{
				m_typeSimilarityCache.Clear();
				m_typeMatchCache.Clear();
			}

			/// <summary>
			/// Scores only the lowercased resource name against the query, which the caller has
			/// already lowercased; a score of 0 means no match.
			/// </summary>
			public DriverSearchResult Matches(ResourceBase _resource, string _query, out bool _matches)
			{
				_matches = false;

				//Perpetually updating resources do not always update before the search request
				//for now check for null and just return false and re-search next time we get focus
				//to avoid a crash
				if (_resource == null)
					return null;

				Type resourceType = _resource.GetType();

				var searchResults = new DriverSearchResult(_resource)
				{
					Matches = new List<Match[]>(2)
				};

				#region Handle default/null queries

				// A blank query always matches here with two empty match arrays, though
				// FindResults builds blank-query results itself and does not call this for them.
				if (string.IsNullOrWhiteSpace(_query))
				{
					_matches = true;
                    searchResults.Matches.Add(new Match[0]);
                    searchResults.Matches.Add(new Match[0]);

                    return searchResults;
				}

				#endregion

				//Perform search
				float score = StringSimilarity(_resource.name.ToLower(), _query, SearchSettings, out Match[] matches);
                // Matches[0] holds the match positions that CreateSearchResult uses to highlight
                // the caption.
                searchResults.Matches.Add(matches);
                searchResults.SimilarityScore = score;

                _matches = score > 0;
				return searchResults;
			}
		}

		private class DriverGadget : IDriverGadget
		{
			public readonly GUIBase Gadget;
			public readonly Label ResourceLabel;
			public readonly Label TypeLabel;
			public readonly Image Icon;

			public DriverGadget(GUIBase _gadget)
			{
				Gadget = _gadget;

				ResourceLabel = _gadget.FindGadget<Label>("caption", true);
				TypeLabel = _gadget.FindGadget<Label>("type", true);
				Icon = _gadget.FindGadget<Image>("icon", true);
			}

			public GUIBase CategoryCell => TypeLabel.parent;
			/// <summary>
			/// Both tooltips are null, so result rows from this driver show no tooltip.
			/// </summary>
			public string CategoryTooltip => null;

			public GUIBase NameCell => ResourceLabel.parent;
			public string NameTooltip => null;

		}

		/// <summary>
		/// Shared by every blank-query result, so code reading Matches must not modify it; its two
		/// entries give it the same shape as results built by Matches.
		/// </summary>
		private static readonly IList<Match[]> m_defaultMatchCollection = new List<Match[]>{ new Match[0], new Match[0] };

		#region Creation

		private void OnLanguageUpdated()
		{
			SetupTypeDictionaryForCurrentLanguage();
		}

		private void SetupTypeDictionaryForCurrentLanguage()
		{
			// Replaced with a new dictionary on each call, so a language change refreshes every
			// type name.
			m_typeName = new Dictionary<Type, string>(10);

			// Metadata that is not ResourceMetaData, or that carries no IDEAssetData, becomes null
			// and is skipped below, as are non-primary assets.
			foreach (IDEAssetData assetData in SerialiseInfo.MetaData().Select(_meta => (_meta as ResourceMetaData)?.GetUserData<IDEAssetData>()))
			{
				if (assetData == null || !assetData.isPrimary)
					continue;

				string typeStr = string.Empty;
				if (Language.HasString(assetData.localisedName))
				{
					typeStr = Language.GetString(assetData.localisedName);
				}

				// Dictionary.Add throws on a duplicate key, so each primary asset type must appear
				// once in the metadata.
				m_typeName.Add(assetData.type, typeStr);
			}
		}

		#endregion

		/// <summary>
		/// Constructs a strip of gadgets for a resource result
		/// </summary>
		private GUIBase CreateSearchResult(DriverResult _result, DriverGadget _reusedItem)
		{
			#region Setup ui to be reused if necessary

			// With no pooled gadget a row is built from the GoTo_Resource_Driver layout; a missing
			// layout, or a first item that is not a GUIBase, is logged and returns null without
			// adding to the pool.
			if (_reusedItem == null)
			{
				IList<IGadget> newGadgets = LayoutManager.CreateLayout("GoTo_Resource_Driver");
				if (newGadgets == null)
				{
					YYDebug.MissingLayout("GoTo_Resource_Driver", nameof(CreateSearchResult));
					return null;
				}

				
				GUIBase newGadget = newGadgets[0] as GUIBase;
				if (newGadget == null)
				{
					YYDebug.MissingLayout("GoTo_Resource_Driver", nameof(CreateSearchResult));
					return null;
				}
				_reusedItem = new DriverGadget(newGadget);

				m_gadgetPool.Add(_reusedItem);
			}

			// Both labels are required to fill the row; the icon is optional.
			if (_reusedItem.ResourceLabel == null || _reusedItem.TypeLabel == null)
			{
				YYDebug.MissingLayout("GoTo_Resource_Driver", nameof(CreateSearchResult));
				return null;
			}
			#endregion

			var fuzzyResult = _result.FuzzyResult;
			if (GoToManager.Preferences.EnableStyling)
			{
				_reusedItem.ResourceLabel.StyleName = fuzzyResult.LabelStyleName;
				_reusedItem.ResourceLabel.Caption = FuzzySearch.HighlightSearchResult(
					fuzzyResult.Name,
					_reusedItem.ResourceLabel.ContentColour,
					GoToManager.HighlightStyle.ContentColour,
					fuzzyResult.Matches[0]);

				if (_reusedItem.Icon != null)
				{
					// The icon style depends on whether the path resolved to a font icon or a
					// bitmap.
					string resourceIcon = ResourcesHelper.GetResourceIcon(fuzzyResult.Resource);
					_reusedItem.Icon.FontImagePath = resourceIcon;
					_reusedItem.Icon.StyleName = _reusedItem.Icon.FontIcon != null ? "font_icon_colour" : "bitmap_icon_colour";
				}
				else
				{
					// A missing icon is logged, but the rest of the row is still filled.
					YYDebug.MissingLayout("GoTo_Resource_Driver", nameof(CreateSearchResult));
				}
				
				_reusedItem.TypeLabel.Caption = fuzzyResult.Category;
			}
			else
			{
				// Unstyled rows show the plain name and the normal style, with no highlight and
				// the icon left unchanged.
				_reusedItem.ResourceLabel.StyleName = NormalLabelStyle;
				_reusedItem.ResourceLabel.Caption = fuzzyResult.Name;
				_reusedItem.TypeLabel.Caption = fuzzyResult.Category;
			}

			// Tag points back at the wrapper, so the row gadget can be mapped to its DriverGadget.
			_reusedItem.Gadget.Tag = _reusedItem;

			return _reusedItem.Gadget;
		}

		#region IDisposable Support

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~GoToResourceDriver()
        {
            Dispose(false);
        }

        private bool m_disposed;
        /// <param name="_managed">If true, disposing from code, otherwise disposing from destructor</param>
        private void Dispose(bool _managed)
        {
            // Repeat calls do nothing once disposed.
            if (m_disposed) return;
            m_disposed = true;

            if (_managed)
            {
                // Drops the handler added in Initialise, so language updates no longer reach a
                // disposed driver.
                Language.OnLanguageUpdated.Remove(OnLanguageUpdated);

                if (m_gadgetPool != null)
                {
                    // Needs to destroy GUI gadgets to make sure sub-GUIs destruct too.
                    foreach (DriverGadget driverGadget in m_gadgetPool)
                    {
                        // Destroying each row gadget also destroys the GUIs nested inside it.
                        driverGadget.Gadget.Destroy();
                    }
                    m_gadgetPool = null;
                }
            }
        }
		#endregion
	}
}
