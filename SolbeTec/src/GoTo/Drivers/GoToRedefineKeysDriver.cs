/*
 * Lists keyboard shortcuts from every hotkey collection as Go To results and, when one is chosen,
 * opens the Redefine Keys preferences page at that hotkey. OnNewSearch must run before each
 * search, since it creates the gadget pool on first use and resets the pool cursor that
 * GetSearchResultGadget advances. FindResults scores each listed hotkey against several text terms
 * through SearchCriteria and yields DriverResult objects wrapping a DriverSearchResult;
 * GetSearchResultGadget later casts them back to fill pooled row gadgets. UserSelectedResult
 * records the hotkey name with a timestamp, and that entry lets the hotkey show for short or blank
 * queries with the recently used label style.
 */
using System.Collections.Generic;
using System.Linq;

using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;

using SolbeTec.KeyboardShortcuts;

using SolbeTec.Core.Utils;
using SolbeTec.Plugins;

using System;
using static SolbeTec.Core.Utils.FuzzySearch;

namespace SolbeTec.GoTo.Drivers
{
	/// <summary>
	/// Searches the shortcut list
	/// </summary>
	internal class GoToRedefineKeysDriver : IGoToDriver, IDisposable
    {
        public string DriverName { get; } = "GoTo_Driver_RedefineKeys";
		public string DriverDescription { get; } = "GoTo_Driver_RedefineKeysDesc";

        private const string NormalLabelStyle = "label_item_normal";
        private const string RecentlyUsedLabelStyle = "label_item_recently_used";

        /// <summary>
        /// Maps a hotkey name to the time it was last chosen; entries are only added or overwritten
        /// here, never removed, so a chosen hotkey stays recently used for the life of the driver.
        /// </summary>
        private readonly Dictionary<string, DateTime> m_recentlyUsedLookup = new Dictionary<string, DateTime>(16);

		/// <summary>
		/// Row gadgets kept across searches; index i is reused for the i-th gadget requested in a
		/// search. The list stays null until the first OnNewSearch.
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
		}

		private void Initialise()
		{
			// The flag keeps later searches from replacing the pool, which would drop gadgets that
			// Dispose has to destroy.
			m_initialised = true;
			m_gadgetPool = new List<DriverGadget>(64);
        }

		/// <inheritdoc cref="IGoToDriver.FindResults(string)"/>
		public IEnumerable<GoToResult> FindResults(string _query)
		{

			// Check if this driver is enabled
			if (!GoToManager.Preferences.PrefSearchRedefineKeys)
				yield break;

			// Go through our key bindings
			foreach (HotkeyCollection collection in KeyboardShortcutManager.HotkeyCollections)
			{
				// Hotkeys whose IsListed is false are never offered.
				foreach (Hotkey key in collection.Hotkeys.Where(hotkey => hotkey.IsListed))
				{
					// The timestamp is passed into DriverResult below; a hotkey never chosen gets
					// DateTime.MinValue instead.
					bool recentlyUsed = m_recentlyUsedLookup.TryGetValue(key.Name, out DateTime timestamp);
					string labelStyle;

					// Check to see if we should actually displaying a result

					if (recentlyUsed)
					{
						labelStyle = RecentlyUsedLabelStyle;
					}
					else
					{
						// A hotkey never chosen needs a query of at least MIN_QUERY_LENGTH
						// characters, while a recently used one is matched even for shorter or
						// blank queries.
						if (_query.Length < GoToManager.MIN_QUERY_LENGTH)
							continue;

						labelStyle = NormalLabelStyle;
						timestamp = DateTime.MinValue;
					}


					// Perform our own fuzzy search

					DriverSearchResult criteria = GetHotkeySearchTerms(key, collection)
						.Select(term => {
							// For a recently used hotkey and a blank query this returns a result
							// with score 0 and two empty match arrays, so the hotkey is still
							// listed.
							DriverSearchResult result = SearchCriteria.Matches(term.Item1, null, _query, recentlyUsed, out bool matches);
							if (!matches)
								return null;

							// Each term is scored on its own and scaled by its weight, and MaxBy
							// keeps the best one. Example: a name match scoring 20 beats a chord
							// string scoring 50, because the chord weight turns it into 50 × 0.3 =
							// 15.
							result.SimilarityScore *= term.Item2;
							return result;
						})
						.Where(result => result != null)
						.MaxBy(result => result.SimilarityScore);

					// A null here means no term produced a match, so the hotkey is skipped.
					if (criteria != null)
					{
						// The shown name prefers the localised string when the language has one,
						// otherwise the raw hotkey name.
						if (!string.IsNullOrEmpty(key.Localisation) && Language.HasString(key.Localisation))
						{
							criteria.CommandName = Language.GetString(key.Localisation);
						}
						else
						{
							criteria.CommandName = key.Name;
						}

						criteria.LabelStyleName = labelStyle;
						// HotkeyName keeps the raw name as the recently used key even when
						// CommandName is localised.
						criteria.HotkeyName = key.Name;

						yield return new DriverResult(this, timestamp, criteria);
					}
				}

			}
		}

        /// <summary>
        /// Yields each text a hotkey can be found by, with a weight: its name, its localised name
        /// if any, and its collection's localised name or else the collection source, all at full
        /// weight, plus one string per chord at 0.3 so key-combination matches rank below text
        /// matches.
        /// </summary>
        private IEnumerable<(string, float)> GetHotkeySearchTerms(Hotkey hotkey, HotkeyCollection collection)
        {
            yield return (hotkey.Name, 1);

            if (!string.IsNullOrEmpty(hotkey.Localisation) && Language.HasString(hotkey.Localisation))
                yield return (Language.GetString(hotkey.Localisation), 1);
            
            if (!string.IsNullOrEmpty(collection.LocalisedName) && Language.HasString(collection.LocalisedName))
                yield return (Language.GetString(collection.LocalisedName), 1);
            else
                yield return (collection.Source, 1);

            foreach (HotkeyCombo chord in hotkey.Chords)
                yield return (chord.ToSearchString(), 0.3f);
        }

        /// <inheritdoc cref="IGoToDriver.GetSearchResultGadget(GoToResult)"/>
        public GUIBase GetSearchResultGadget(GoToResult _result)
		{
			DriverGadget reusedItem = null;

            // A pooled gadget at this index is reused; otherwise null makes CreateSearchResult
            // build one and append it, so the pool grows to the largest result count seen.
            // Example: with 3 pooled gadgets, the 4th request in a search passes null and the new
            // gadget becomes index 3.
            if (m_gadgetPool.Count > m_createdGadgets)
			{
				reusedItem = m_gadgetPool[m_createdGadgets];
			}
			m_createdGadgets++;
            
            // The cast assumes the result came from this driver's FindResults.
            return CreateSearchResult((DriverResult)_result, reusedItem);
		}

		private class DriverResult : GoToResult
		{
			public DriverSearchResult FuzzyResult;

			/// <summary>
			/// The base reads Name, which is CommandName, at construction, so FindResults sets
			/// CommandName before creating the result.
			/// </summary>
			public DriverResult(IGoToDriver _driver, DateTime _lastused, DriverSearchResult _fuzzyResult)
				: base(_driver, _lastused, _fuzzyResult.SimilarityScore, _fuzzyResult.Name, _fuzzyResult.Category)
			{
				FuzzyResult = _fuzzyResult;
			}
		}

		/// <summary>
		/// Determines whether a key matches our search query
		/// </summary>
		private static class SearchCriteria
        {
            private static readonly SearchSettings SearchSettings = new SearchSettings(true, false, 0, true);

			public static DriverSearchResult Matches(string _preference, List<string> _extras, string _query, bool _recentlyused, out bool _matches)
            {
				_matches = false;

				// Perpetually updating resources do not always update before the search request
				// for now check for null and just return false and re-search next time we get focus
				// to avoid a crash
				if (_preference == null)
					return null;

				var searchResults = new DriverSearchResult()
				{
					Matches = new List<Match[]>(2),
				};

				#region Handle default/null queries

				// A blank query matches only for a recently used key; the two empty match arrays
				// keep Matches[0] valid for highlighting.
				if (string.IsNullOrWhiteSpace(_query))
                {
                    if (_recentlyused)
                    {
                        _matches = true;
                        searchResults.Matches.Add(new Match[0]);
                        searchResults.Matches.Add(new Match[0]);

                        return searchResults;
                    }

                    return null;
                }

				#endregion

                //Perform search
                searchResults.SimilarityScore = StringSimilarity(_preference.ToLower(), _query.ToLower(), SearchSettings, out Match[] matches);
				// Matches[0] holds the match positions in the lowercased name, which
				// CreateSearchResult uses to highlight the caption.
				searchResults.Matches.Add(matches);

				if (_extras != null)
                {
                    foreach (var extra in _extras)
                    {
                        // Each extra that scores above zero adds 90% of its score. Example: a base
                        // score of 40 plus an extra scoring 10 gives 49.
                        int score = StringSimilarity(extra, _query, SearchSettings, out _, true);
                        if (score > 0)
                            searchResults.SimilarityScore += (score * 0.9f);
                    }
                }

                // A score of zero means no match, and the caller drops the result.
                _matches = searchResults.SimilarityScore > 0;
                return searchResults;
            }
        }

		private class DriverSearchResult
		{
			public string CommandName;

			public string Namespace;
            public string LabelStyleName;
            public string HotkeyName;

			public float SimilarityScore;
			public IList<Match[]> Matches;

            public string Category;
            public string Name => CommandName;
		}

		/// <summary>
		/// Wraps one row gadget with its "caption" and "type" labels, found by name when the
		/// wrapper is built.
		/// </summary>
		private class DriverGadget : IDriverGadget
		{
			public readonly GUIBase Gadget;
			public readonly Label Label;

			public readonly Label OptionsLabel;

			internal string m_categoryTooltip;
			internal string m_nameTooltip;

			public DriverGadget(GUIBase _gadget)
			{
				Gadget = _gadget;

				Label = _gadget.FindGadget<Label>("caption", true);
				OptionsLabel = _gadget.FindGadget<Label>("type", true);
			}

			public GUIBase CategoryCell { get => OptionsLabel.parent; }
			public GUIBase NameCell { get => Label.parent; }

			public string CategoryTooltip => m_categoryTooltip;
			/// <summary>
			/// The name tooltip appears only when the caption is cut off with an ellipsis, since
			/// otherwise the full name is already visible.
			/// </summary>
			public string NameTooltip => Label.IsEllipsed ? m_nameTooltip : null;
		}

		/// <summary>
		/// Constructs a search result gadget
		/// </summary>
		private GUIBase CreateSearchResult(DriverResult _result, DriverGadget _reusedItem)
		{
			#region Setup gadget to reuse if necessary
			// With no pooled gadget a row is built from the GoTo_GameOption_Driver layout; a
			// missing layout, or a first item that is not a GUIBase, is logged and returns null
			// without adding to the pool.
			if (_reusedItem == null)
			{
				IList<IGadget> newGadgets = LayoutManager.CreateLayout("GoTo_GameOption_Driver");
				if (newGadgets == null)
				{
					YYDebug.MissingLayout("GoTo_GameOption_Driver", nameof(CreateSearchResult));
					return null;
				}

				GUIBase newGadget = newGadgets[0] as GUIBase;
				if (newGadget == null)
				{
					YYDebug.MissingLayout("GoTo_GameOption_Driver", nameof(CreateSearchResult));
					return null;
				}
				_reusedItem = new DriverGadget(newGadget);

				m_gadgetPool.Add(_reusedItem);
			}

			// A layout without a "caption" label leaves Label null, and the row cannot be filled.
			if (_reusedItem.Label == null)
			{
				YYDebug.MissingLayout("GoTo_GameOption_Driver", nameof(CreateSearchResult));
				return null;
			}
			#endregion

			var fuzzyResult = _result.FuzzyResult;
			// With styling on, matched characters are highlighted in the highlight style colour;
			// with it off, the plain name and the normal style are used, even for recently used
			// hotkeys.
			if (GoToManager.Preferences.EnableStyling)
			{
				_reusedItem.Label.StyleName = fuzzyResult.LabelStyleName;
				_reusedItem.Label.Caption = FuzzySearch.HighlightSearchResult(
					fuzzyResult.Name,
					_reusedItem.Label.ContentColour,
					GoToManager.HighlightStyle.ContentColour,
					fuzzyResult.Matches[0]);
			}
			else
			{
				_reusedItem.Label.StyleName = NormalLabelStyle;
				_reusedItem.Label.Caption = fuzzyResult.Name;
			}
            
			// The category column always shows the same fixed caption for this driver.
			_reusedItem.OptionsLabel.Caption = "Redefine Keys";
			_reusedItem.m_nameTooltip = fuzzyResult.CommandName;

			// Tag points back at the wrapper, so the row gadget can be mapped to its DriverGadget.
			_reusedItem.Gadget.Tag = _reusedItem;

			return _reusedItem.Gadget;
		}


		public void UserSelectedResult(GoToResult _searchResult)
		{
			var result = (DriverResult)_searchResult;
            if (result.FuzzyResult.Name != null)
            {
                m_recentlyUsedLookup[result.FuzzyResult.HotkeyName] = DateTime.Now;
                // Opens the preferences tree at the Redefine Keys page, passing the name shown for
                // the result.
                Command.execute("open_prefs_tree", "Redefine Keys", _searchResult.Name);
            }
            else
            {
                Log.WriteLine(eLog.Critical, "Go To search result failed to open redefine keys, key is null");
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~GoToRedefineKeysDriver()
        {
            Dispose(false);
        }

        private bool m_disposed;
        /// <param name="_managed">If true, disposing from code, otherwise disposing from destructor</param>
        public void Dispose(bool _managed)
        {
            // Repeat calls do nothing once disposed.
            if (m_disposed) return;
            m_disposed = true;

            // Gadgets are destroyed only on an explicit Dispose; the finaliser path leaves other
            // managed objects alone.
            if (_managed)
            {
                if (m_gadgetPool != null)
                {
                    // Needs to destroy GUI gadgets to make sure sub-GUIs destruct too.
                    foreach (DriverGadget driverGadget in m_gadgetPool)
                    {
                        driverGadget.Gadget.Destroy();
                    }
                    m_gadgetPool = null;
                }
            }
        }
    }
}
