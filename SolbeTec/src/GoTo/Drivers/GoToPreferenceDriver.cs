/*
 * Offers preferences as Go To search results. The first search after a reset builds a cached list
 * of preferences the user may access, plus extra match terms for each: localised enum value names
 * and string-array combobox options. Each query fuzzy-matches every cached preference on its
 * localised description, its current text value and its search terms, and yields DriverResult
 * items. Preferences picked before, recorded by UserSelectedResult, still appear for empty or
 * short queries. OnNewSearch must run before GetSearchResultGadget, because it creates the gadget
 * pool and resets the reuse counter that result gadgets are drawn from.
 */
using System;
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.Resources;
using System.Reflection;
using SolbeTec.Core.Utils.Preferences;
using System.Linq;

namespace SolbeTec.GoTo.Drivers
{
	class GoToPreferenceDriver : IGoToDriver, IDisposable
	{
		public string DriverName { get; } = "GoTo_Driver_Preferences";
		public string DriverDescription { get; } = "GoTo_Driver_PreferencesDesc";

		/// <summary>
		/// Cached accessible preferences in PreferencesManager order; null means the next
		/// FindResults rebuilds it.
		/// </summary>
		private List<KeyValuePair<string, Preference>> m_preferences;
		/// <summary>
		/// Localised descriptions by the same index as m_preferences, filled lazily and reset to
		/// all-null when the language changes.
		/// </summary>
		private string[] m_prefnames;

		private IList<DriverGadget> m_gadgetPool;
		/// <summary>
		/// Number of gadgets handed out in the current search, used as the next index into
		/// m_gadgetPool.
		/// </summary>
		private int m_createdGadgets;
		private bool m_initialised = false;
		/// <summary>
		/// An enum type used by this many preferences or more adds no value names as extra terms,
		/// so its common values do not pull in every preference that uses it.
		/// </summary>
		static int ms_maxEnumOccurrence = 10;
		private const string NormalLabelStyle = "label_item_normal";
		private const string RecentlyUsedLabelStyle = "label_item_recently_used";

		/// <summary>
		/// Preference name to the time it was last chosen; only written by UserSelectedResult.
		/// </summary>
		readonly IDictionary<string, DateTime> m_recentlyUsedLookup = new Dictionary<string, DateTime>(16);
		private IDictionary<Type, PrefEnumInfo> m_enumStrings = new Dictionary<Type, PrefEnumInfo>();
		/// <summary>
		/// Extra lowercase match terms keyed by preference index, scored at half weight in
		/// SearchCriteria.
		/// </summary>
		private IDictionary<int, List<string>> m_prefExtraTerms;

		class PrefEnumInfo
		{
			public Type enumType;
			public List<string> names;
			/// <summary>
			/// How many accessible preferences use enumType during the current rebuild.
			/// </summary>
			public int occurrences;
			
			public PrefEnumInfo(Type _enumType, List<string> _names)
			{
				enumType = _enumType;
				names = _names;
				occurrences = 1;
			}
		}
		
		/// <summary>
		/// Runs once from OnNewSearch. A licence change discards the cached list because
		/// UserCanAccessPreference may then give other answers.
		/// </summary>
		void Initialise()
		{
			m_initialised = true;
			m_gadgetPool = new List<DriverGadget>(64);
			Language.OnLanguageUpdated.DoEveryTime(OnLanguageUpdated);
			
			IDE.OnLicenseChanged.DoEveryTime(() =>
			{
				m_preferences = null;
			});
		}

		public void OnNewSearch()
		{
			if (!m_initialised)
				Initialise();
			m_createdGadgets = 0;
		}

		public IEnumerable<GoToResult> FindResults(string _query)
		{
			// With preference search switched off the cache is dropped, so turning it back on
			// rebuilds it.
			if (!GoToManager.Preferences.PrefSearchPreferences)
			{
				m_preferences = null;
				yield break;
			}
			
			if (!string.IsNullOrWhiteSpace(_query))
			{
				// A non-empty query shorter than MIN_QUERY_LENGTH can still list recently used
				// preferences, so it only ends early when there are none.
				if (_query.Length < GoToManager.MIN_QUERY_LENGTH && m_recentlyUsedLookup.Count == 0)
					yield break;

				// Lowercased once here; SearchCriteria lowercases the preference text, so matching
				// ignores case.
				_query = _query.ToLower();
			}
			else if (m_recentlyUsedLookup.Count == 0)
				yield break;
			
			if (m_preferences == null)
			{
				const PrefSearchOptions options = PrefSearchOptions.classes | PrefSearchOptions.individual;
				List<KeyValuePair<string, Preference>> prefs = PreferencesManager.Find("*", options);
				
				m_preferences = new List<KeyValuePair<string, Preference>>(prefs.Count);
				List<PrefEnumInfo> prefInfoTerms = new List<PrefEnumInfo>();
				m_prefExtraTerms = new Dictionary<int, List<string>>();
				// Occurrence counts start again from zero, as they are counted afresh on each
				// rebuild.
				m_enumStrings.Clear();
				int index = 0;
				foreach (var pref in prefs)
				{
					if (GoToManager.UserCanAccessPreference(pref.Value.Attributes))
					{
						m_preferences.Add(pref);
						PrefEnumInfo prefInfoTerm = null;
						Prefs attrib = pref.Value.Attributes;
						if (attrib != null)
						{
							if (attrib.GadgetType == ePrefType.Enum)
							{
								Type enumType = attrib.ReturnType;
								if (!m_enumStrings.TryGetValue(enumType, out prefInfoTerm))
								{
									var names = Enum.GetNames(enumType);
									var localisedNames = new List<string>(names.Length);
									foreach (var name in names)
									{
										// Uses the localised list-box caption when the language
										// has one, else the raw enum name, so users can search by
										// either the displayed value or the code name.
										var locString = "ListBoxEnum_" + enumType.Name + "_" + name;
										if (Language.HasString(locString))
											localisedNames.Add(Language.GetString(locString).ToLower());
										else
											localisedNames.Add(name.ToLower());
									}
									prefInfoTerm = new PrefEnumInfo(enumType, localisedNames);
									m_enumStrings[enumType] = prefInfoTerm;
								}
								else
								{
									// The same PrefEnumInfo object is shared by every preference
									// of this enum type, so the final count is the total for the
									// type.
									prefInfoTerm.occurrences++;
								}
							}
							else if (attrib.GadgetType == ePrefType.combobox_string_array) // gather options so users can search preferences by them
							{
								// The first attribute parameter is expected to be a type with a
								// StringArray property. An instance is made through its
								// parameterless constructor to read the options.
								Type arrayType = attrib.parameters.Any() ? attrib.parameters[0] as Type : null;

								if (arrayType != null)
								{
									string[] arrayOptions = null;
									PropertyInfo prop = Array.Find(arrayType.GetProperties(), _p => { return _p.Name == "StringArray"; });
									if (prop != null)
									{
										object inst = Activator.CreateInstance(arrayType);
										arrayOptions = prop.GetGetMethod().Invoke(inst, null) as string[];
									}

									if (arrayOptions != null && arrayOptions.Any())
									{
										m_prefExtraTerms[index] = arrayOptions.Select(_str => _str.ToLower()).ToList();
									}
								}
							}
							// Null is added for preferences that are not enums, which keeps the
							// list in step with the loop below that reads it by position.
							prefInfoTerms.Add(prefInfoTerm);
						}

						++index;
					}
				}
				
				m_prefnames = new string[m_preferences.Count];
				// Enum names are attached only after all preferences are counted. For example, an
				// enum used by 3 preferences adds its names to each of them, while one used by 12
				// adds nothing.
				for (int i = 0; i < prefInfoTerms.Count; ++i)
				{
					PrefEnumInfo pei = prefInfoTerms[i];
					if (pei != null && pei.occurrences < ms_maxEnumOccurrence)
					{
						m_prefExtraTerms[i] = pei.names;
					}
				}
			}

			for (int i = 0; i < m_preferences.Count; ++i)
			{
				var preference = m_preferences[i];

				if (m_prefnames[i] == null)
				{
					m_prefnames[i] = Language.GetString(preference.Value.Attributes.localised_description);
				}
				string name = m_prefnames[i];

				//cache last used dates
				DateTime lastUsed;
				bool recentlyUsed = m_recentlyUsedLookup.TryGetValue(preference.Value.name, out lastUsed);
				string labelStyle;
				if (recentlyUsed)
				{
					labelStyle = RecentlyUsedLabelStyle;
				}
				else
				{
					// For a short or empty query only recently used preferences are listed; the
					// rest are skipped.
					if (_query.Length < GoToManager.MIN_QUERY_LENGTH)
					{
						continue;
					}
					labelStyle = NormalLabelStyle;
					// MinValue makes non-recent results sort as never used in the lastUsed passed
					// to DriverResult.
					lastUsed = DateTime.MinValue;
				}

				List<string> extraTerms;
				m_prefExtraTerms.TryGetValue(i, out extraTerms);

				// extract extra terms from the preference itself
				if (preference.Value.Attributes != null)
				{
					ePrefType type = preference.Value.Attributes.GadgetType;
					if (type == ePrefType.text_string || type == ePrefType.text_multiline)
					{
						// A text preference's current value becomes its only extra term, replacing
						// any cached terms, so users can find it by what they typed into it.
						var text = PreferencesManager.Get<string>(preference.Value.name);
						if (!string.IsNullOrEmpty(text))
						{
							extraTerms = new List<string>(1) {text.ToLower()};
						}
					}
				}
				
				bool matches;
				DriverSearchResult fuzzySearchResult = SearchCriteria.Matches(name, _query, recentlyUsed, extraTerms,
					out matches);
				if (matches)
				{
					// These fields must be set before the DriverResult is built, because its base
					// constructor reads Name and Category from the fuzzy result.
					fuzzySearchResult.Preference = name;
					fuzzySearchResult.Namespace = preference.Value.name;
					fuzzySearchResult.LabelStyleName = labelStyle;
					fuzzySearchResult.Category = MakeCategoryString(fuzzySearchResult.Namespace);
					yield return new DriverResult(this, lastUsed, fuzzySearchResult);
				}

				// search terms (secondary tags for searching - can include words that helps to find more preferences)
				string[] searchTerms = preference.Value.Attributes?.SearchTerms;
				if (searchTerms != null)
				{
					// Each localised search term is matched on its own, without extra terms, and a
					// hit yields a separate result labelled with the term but pointing at the same
					// preference name.
					foreach (string searchTerm in searchTerms)
					{
						var term = Language.GetString(searchTerm);
						fuzzySearchResult = SearchCriteria.Matches(term, _query, recentlyUsed, null, out matches);
						if (matches)
						{
							fuzzySearchResult.Preference = term;
							fuzzySearchResult.Namespace = preference.Value.name;
							fuzzySearchResult.LabelStyleName = labelStyle;
							fuzzySearchResult.Category = MakeCategoryString(fuzzySearchResult.Namespace);
							yield return new DriverResult(this, lastUsed, fuzzySearchResult);
						}
					}
				}
			}
		}
		static string partEllip = "... > ";
		/// <summary>
		/// Drops the first and last dot-separated parts of the name and joins the rest, localised
		/// where possible, with '&gt;'. For example "a.b.c.d" gives "b&gt;c". A name of two parts
		/// or fewer gives the localised generic preference label instead.
		/// </summary>
		private string MakeCategoryString(string _namespace)
		{
			string[] categories = _namespace.Split('.');
			
			var builder = new System.Text.StringBuilder();
			
			for (int i = 1; i < categories.Length-1; i++)
			{
				if(i > 1)
					builder.Append(">");

				string cat = categories[i];
				if (Language.HasString(cat))
					builder.Append( Language.GetString(cat));
				else
					builder.Append(cat);
				
			}
			
			string category = builder.ToString();
			if (string.IsNullOrEmpty(category))
				category = Language.GetString("GoTo_Driver_PreferenceLabel");
			return category;
		}

		public GUIBase GetSearchResultGadget(GoToResult _result)
		{
			DriverGadget reusedItem = null;
			// Pooled gadgets are reused in order within a search; past the pool's end a new one is
			// made and added by CreateSearchResult, so the pool grows to the largest result count
			// seen.
			if (m_gadgetPool.Count > m_createdGadgets)
				reusedItem = m_gadgetPool[m_createdGadgets];
			++m_createdGadgets;
			return CreateSearchResult((DriverResult) _result, reusedItem);
		}

		public void UserSelectedResult(GoToResult _searchResult)
		{
			DriverResult driverResult = (DriverResult) _searchResult;
			if (driverResult.FuzzyResult.Namespace != null)
			{
				// Marks the preference as recently used, so later searches list it even for an
				// empty query and give it the recently used label style.
				m_recentlyUsedLookup[driverResult.FuzzyResult.Namespace] = DateTime.Now;
				// Main Options entries open in the project options editor with the project's main
				// options resource, and the name is passed along; every other preference opens the
				// preferences tree at that name.
				if (driverResult.FuzzyResult.Namespace.StartsWith("game.Main Options"))
				{
					var opts = ProjectInfo.Current.adapter<GMProjectAdapter>().GetMainOptions();
					Plugins.Command.execute("open_options_editor", new object[] { new List<ResourceBase>() { opts }, null, null, driverResult.FuzzyResult.Namespace });
				}
				else
					Plugins.Command.execute("open_prefs_tree", new object[] { driverResult.FuzzyResult.Namespace });
			}
			else
				Log.WriteLine(eLog.Default, "Go To search result failed to open preferences, preference is null");
			
		}
		
		private GUIBase CreateSearchResult(DriverResult _result, DriverGadget _reusedItem)
		{
			if (_reusedItem == null)
			{
				IList<IGadget> gadgetTree = LayoutManager.CreateLayout("GoTo_Preference_Driver");
				if (gadgetTree == null)
				{
					YYDebug.MissingLayout("GoTo_Preference_Driver");
					return null;
				}
			
				GUIBase gadgetBase = gadgetTree[0] as GUIBase;
				if (gadgetBase == null)
				{
					YYDebug.MissingLayout("GoTo_Preference_Driver");
					return null;
				}
			
				_reusedItem = new DriverGadget(gadgetBase);
				m_gadgetPool.Add(_reusedItem);
			}

			// A layout without a "caption" label cannot show a result, so no gadget is returned.
			if (_reusedItem.Label == null)
			{
				YYDebug.MissingLayout("GoTo_Preference_Driver");
				return null;
			}

			DriverSearchResult fuzzyResult = _result.FuzzyResult;

			//make the fuzzyResult highlight
			if (GoToManager.Preferences.EnableStyling)
			{
				_reusedItem.Label.StyleName = fuzzyResult.LabelStyleName;
				// Matches[0] holds the description match positions, or an empty array for a
				// recently used hit on an empty query, so nothing is highlighted then.
				_reusedItem.Label.Caption = FuzzySearch.HighlightSearchResult(fuzzyResult.Preference,
					_reusedItem.Label.ContentColour,
					GoToManager.HighlightStyle.ContentColour,
					fuzzyResult.Matches[0]);
			}
			else
			{
				_reusedItem.Label.StyleName = NormalLabelStyle;
				_reusedItem.Label.Caption = fuzzyResult.Preference;
			}
			_reusedItem.m_nameTooltip = fuzzyResult.Preference;
			
			// Only the deepest category is shown. For "b>c" the scope shows "... > c" and the full
			// "b>c" becomes the tooltip; a single category shows no tooltip.
			string[] categoryHierarchy = _result.Category.Split('>');
			bool hasTooltip = false;

			string lastCategory = categoryHierarchy.Last();

			if (categoryHierarchy.Length > 1)
			{
				lastCategory = partEllip + lastCategory;
				hasTooltip = true;
			}
			
			_reusedItem.ScopeLabel.Caption = lastCategory;
			_reusedItem.m_categoryTooltip = hasTooltip ? _result.Category : null;
			_reusedItem.Gadget.Tag = _reusedItem;
			
			return _reusedItem.Gadget;
		}

		/// <summary>
		/// Clearing the names makes FindResults fetch each description again in the new language on
		/// its next pass.
		/// </summary>
		private void OnLanguageUpdated()
		{
			if (m_preferences != null)
				m_prefnames = new string[m_preferences.Count];
		}
		
		class DriverResult : GoToResult
		{
			public DriverSearchResult FuzzyResult;
			
			public DriverResult(IGoToDriver _driver, DateTime _lastused, DriverSearchResult _fuzzyResult)
				: base(_driver, _lastused, _fuzzyResult.SimilarityScore, _fuzzyResult.Name, _fuzzyResult.Category)
			{
				FuzzyResult = _fuzzyResult;
			}
		}

		static class SearchCriteria
		{
			static readonly FuzzySearch.SearchSettings SearchSettings = new FuzzySearch.SearchSettings(true, false, 0, true);
			
			/// <summary>
			/// Returns a result with matches set when the score is above zero. The score is the
			/// description's similarity or half of the best extra term similarity, whichever is
			/// higher: a term scoring 80 gives 40, which wins only if the description scored below
			/// 40. An empty query matches only when recently used, with score 0.
			/// </summary>
			public static DriverSearchResult Matches(string _preference, string _query, bool _recentlyused, List<string> _extraTerms, out bool _matches)
			{
				_matches = false;
				if (_preference == null)
					return null;
				
				DriverSearchResult searchResult = new DriverSearchResult
				{
					Matches = new List<FuzzySearch.Match[]>(1)
				};
			
				if (string.IsNullOrWhiteSpace(_query))
				{
					if (_recentlyused)
					{
						_matches = true;
						searchResult.Matches.Add(new FuzzySearch.Match[] { });
						return searchResult; // Don't need enough to fuzzy search, lets return if it's recently used
					}
					return null;
				}

				FuzzySearch.Match[] matchesArray;
				searchResult.SimilarityScore = FuzzySearch.StringSimilarity(_preference.ToLower(), _query, SearchSettings, out matchesArray);
				searchResult.Matches.Add(matchesArray);
				
				if (_extraTerms != null)
				{
					foreach (string term in _extraTerms)
					{
						int similarity = FuzzySearch.StringSimilarity(term, _query, SearchSettings, out matchesArray, matchJumps:true);
						if (similarity > 0)
							searchResult.SimilarityScore = Math.Max(similarity * 0.5f, searchResult.SimilarityScore);
					}
				}
				
				_matches = searchResult.SimilarityScore > 0;
				return searchResult;
			}
		}

		class DriverSearchResult
		{
			public string Preference;
			public string Namespace;
			public string LabelStyleName;
			public float SimilarityScore;
			public IList<FuzzySearch.Match[]> Matches;
			public string Category;
			public string Name => Preference;
		}
		
		class DriverGadget : IDriverGadget
		{
			public readonly GUIBase Gadget;
			public readonly Label Label;
			public readonly Label ScopeLabel;

			internal string m_categoryTooltip;
			internal string m_nameTooltip;

			public DriverGadget(GUIBase _gadget)
			{
				Gadget = _gadget;
				Label = _gadget.FindGadget<Label>("caption");
				ScopeLabel = _gadget.FindGadget<Label>("scope");
			}

			public GUIBase CategoryCell { get { return ScopeLabel.parent; } }
			public GUIBase NameCell { get { return Label.parent; } }
			public string CategoryTooltip { get { return m_categoryTooltip; } }
			/// <summary>
			/// The full name is offered as a tooltip only when the label is cut short with an
			/// ellipsis.
			/// </summary>
			public string NameTooltip { get { return Label.IsEllipsed ? m_nameTooltip : null; } }
		}
		
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		
		~GoToPreferenceDriver()
		{
			Dispose(false);
		}

		private bool m_disposed;
		/// <summary>
		/// Only the managed path unsubscribes from language updates and destroys pooled gadgets;
		/// the finalizer just sets the flag. A driver that was never initialised has no pool and
		/// does nothing here.
		/// </summary>
		private void Dispose(bool _managed)
		{
			if (m_disposed)
				return;
			
			m_disposed = true;

			if (_managed && m_gadgetPool != null)
			{
				Language.OnLanguageUpdated.Remove(OnLanguageUpdated);
				
				foreach (DriverGadget gadget in m_gadgetPool)
					gadget.Gadget.Destroy();
				m_gadgetPool = null;
			}
		}
	}
}
