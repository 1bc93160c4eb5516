/*
 * Supplies game-option preferences as results for the Go To search. FindResults walks the
 * project's licensed options and fuzzy-matches each accessible preference against the query, using
 * its localised description, enum or boolean parameter text, current value and extra search terms,
 * then yields scored results. Preference lists, localised names and extra terms for each options
 * resource are cached across searches, and the names are cleared when the language changes.
 * OnNewSearch must run before GetSearchResultGadget, because it creates the gadget pool and resets
 * the index that lets result rows reuse pooled gadgets. Choosing a result records it as recently
 * used and opens the options editor for it.
 */
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.Resources;
using SolbeTec.Plugins;
using System;
using System.Linq;

namespace SolbeTec.GoTo.Drivers
{
	internal class GoToGameOptionsDriver : IGoToDriver, IDisposable
	{
		private class DriverResult : GoToResult
		{
			public GoToGameOptionsDriver.DriverSearchResult FuzzyResult;
			/// <summary>
			/// Passes the fuzzy score, display name and category to the base result and keeps the
			/// full match data for drawing and opening.
			/// </summary>
			public DriverResult(IGoToDriver _driver, DateTime _lastused, GoToGameOptionsDriver.DriverSearchResult _fuzzyResult) : base(_driver, _lastused, _fuzzyResult.SimilarityScore, _fuzzyResult.Name, _fuzzyResult.Category)
			{
				this.FuzzyResult = _fuzzyResult;
			}
		}

		private static class SearchCriteria
		{
			private static readonly FuzzySearch.SearchSettings SearchSettings = new FuzzySearch.SearchSettings(true, false, 0, true);

			/// <summary>
			/// Scores one candidate text against an already lowercased query. A null text gives
			/// null with no match. An empty or whitespace query matches only recently used entries,
			/// returning a zero score and two empty match arrays, and gives null otherwise. For a
			/// real query the text is lowercased and scored, each extra term scores at half weight,
			/// and the best value wins: a text score of 30 and an extra score of 80 give max(40,
			/// 30) = 40. Any score above zero counts as a match.
			/// </summary>
			public static GoToGameOptionsDriver.DriverSearchResult Matches(string _preference, List<string> _extras, string _query, bool _recentlyused, out bool _matches)
			{
				_matches = false;
				if (_preference == null)
				{
					return null;
				}
				GoToGameOptionsDriver.DriverSearchResult driverSearchResult = new GoToGameOptionsDriver.DriverSearchResult
				{
					Matches = new List<FuzzySearch.Match[]>(2)
				};
				if (string.IsNullOrWhiteSpace(_query))
				{
					if (_recentlyused)
					{
						_matches = true;
						driverSearchResult.Matches.Add(new FuzzySearch.Match[0]);
						driverSearchResult.Matches.Add(new FuzzySearch.Match[0]);
						return driverSearchResult;
					}
					return null;
				}
				FuzzySearch.Match[] _matches2;
				driverSearchResult.SimilarityScore = FuzzySearch.StringSimilarity(_preference.ToLower(), _query, SearchSettings, out _matches2, false);
				// Only the main text's match positions are stored; CreateSearchResult highlights
				// from index 0.
				driverSearchResult.Matches.Add(_matches2);
				if (_extras != null)
				{
					foreach (string extra in _extras)
					{
						int extraScore = FuzzySearch.StringSimilarity(extra, _query, SearchSettings, out _matches2, true);
						if (extraScore > 0)
						{
							driverSearchResult.SimilarityScore = Math.Max(extraScore * 0.5f, driverSearchResult.SimilarityScore);
						}
					}
				}
				_matches = (driverSearchResult.SimilarityScore > 0f);
				return driverSearchResult;
			}
		}

		private class DriverSearchResult
		{
			public string Preference;
			public string Namespace;
			public GMOptionsBase Options;
			public string LabelStyleName;
			public float SimilarityScore;
			public IList<FuzzySearch.Match[]> Matches;
			public string Category;
			public string Name
			{
				get
				{
					return this.Preference;
				}
			}
		}

		private class DriverGadget : IDriverGadget
		{
			public readonly GUIBase Gadget;
			public readonly Label Label;
			public readonly Label OptionsLabel;
			internal string m_categoryTooltip;
			internal string m_nameTooltip;
			public GUIBase CategoryCell
			{
				get
				{
					return this.OptionsLabel.parent;
				}
			}
			public GUIBase NameCell
			{
				get
				{
					return this.Label.parent;
				}
			}
			public string CategoryTooltip
			{
				get
				{
					return this.m_categoryTooltip;
				}
			}
			public string NameTooltip
			{
				get
				{
					// A name tooltip is offered only when the label's text is cut off.
					if (!this.Label.IsEllipsed)
					{
						return null;
					}
					return this.m_nameTooltip;
				}
			}
			public DriverGadget(GUIBase _gadget)
			{
				this.Gadget = _gadget;
				this.Label = _gadget.FindGadget<Label>("caption", true);
				this.OptionsLabel = _gadget.FindGadget<Label>("type", true);
			}
		}

		/// <summary>
		/// Keyed by preference name; UserSelectedResult adds entries, and they let a preference
		/// appear even with an empty or short query.
		/// </summary>
		private readonly IDictionary<string, DateTime> m_recentlyUsedLookup = new Dictionary<string, DateTime>(16);
		/// <summary>
		/// Per options resource, the preferences the user may access, filled the first time
		/// FindResults meets that resource.
		/// </summary>
		private IDictionary<ResourceBase, IList<Preference>> m_preferences = new Dictionary<ResourceBase, IList<Preference>>(8);
		/// <summary>
		/// Localised descriptions parallel by index to m_preferences, filled lazily and cleared by
		/// OnLanguageUpdated.
		/// </summary>
		private IDictionary<ResourceBase, string[]> m_prefnames = new Dictionary<ResourceBase, string[]>();

		private IDictionary<string, string> m_formattedOptionsName;

		private IList<GoToGameOptionsDriver.DriverGadget> m_gadgetPool;

		/// <summary>
		/// Index of the next pooled gadget to hand out in the current search; OnNewSearch resets
		/// it.
		/// </summary>
		private int m_createdGadgets;

		private bool m_initialised;

		/// <summary>
		/// Set once FindResults has run to the end; after that, extra terms come from m_extraTerms
		/// instead of being rebuilt.
		/// </summary>
		private bool m_bCached;

		private bool m_disposed;

		private IDictionary<ResourceBase, IDictionary<int, List<string>>> m_extraTerms = new Dictionary<ResourceBase, IDictionary<int, List<string>>>();
		private const string NormalLabelStyle = "label_item_normal";
		private const string RecentlyUsedLabelStyle = "label_item_recently_used";
		public string DriverName
		{
			get;
		} = "GoTo_Driver_GameOptions";
		public string DriverDescription
		{
			get;
		} = "GoTo_Driver_GameOptionsDesc";

		private void Initialise()
		{
			this.m_initialised = true;
			this.m_gadgetPool = new List<GoToGameOptionsDriver.DriverGadget>(64);
			// Registers for language changes so cached descriptions are looked up again; Dispose
			// removes this handler.
			Language.OnLanguageUpdated.DoEveryTime(new LocalisationStringsUpdatedDelegate(this.OnLanguageUpdated));
		}

		public void OnNewSearch()
		{
			if (!this.m_initialised)
			{
				this.Initialise();
			}
			this.m_createdGadgets = 0;
			this.m_formattedOptionsName = new Dictionary<string, string>(8);
		}

		/// <summary>
		/// Yields nothing when the feature is off or the project is still loading. An empty query
		/// returns only recently used preferences. A query shorter than MIN_QUERY_LENGTH also
		/// returns only recent ones, and returns nothing at all if there are none. The query is
		/// lowercased once here to match the lowercased texts in SearchCriteria.
		/// </summary>
		public IEnumerable<GoToResult> FindResults(string _query)
		{
			if (!GoToManager.Preferences.PrefSearchGameOptions)
			{
				yield break;
			}
			if (!IDE.IsProjectLoadingComplete)
			{
				yield break;
			}
			if (string.IsNullOrWhiteSpace(_query))
			{
				if (this.m_recentlyUsedLookup.Count == 0)
				{
					yield break;
				}
			}
			else
			{
				if (_query.Length < GoToManager.MIN_QUERY_LENGTH && this.m_recentlyUsedLookup.Count == 0)
				{
					yield break;
				}
				_query = _query.ToLower();
			}
			List<GMOptionsBase> licensedOptions = ProjectManager.Current.adapter<GMProjectAdapter>().GetLicensedOptions();
			foreach (GMOptionsBase options in licensedOptions)
			{
				GMOptionsAdapter adapter = options.adapter<GMOptionsAdapter>();
				IList<Preference> preferences;
				// Builds the caches for a resource on first sight and keeps only accessible
				// preferences; the name and term tables are sized to this filtered list so their
				// indices line up.
				if (!this.m_preferences.TryGetValue(options, out preferences))
				{
					IList<Preference> preferenceList = adapter.GetPreferenceList();
					preferences = new List<Preference>(preferenceList.Count);
					foreach (Preference p in preferenceList)
					{
						if (GoToManager.UserCanAccessPreference(p.Attributes))
						{
							preferences.Add(p);
						}
					}
					this.m_preferences[options] = preferences;
					this.m_prefnames[options] = new string[preferences.Count];
					this.m_extraTerms[options] = new Dictionary<int, List<string>>();
				}
				if (preferences.Count != 0)
				{
					// The category label is taken from the first preference's name, which
					// GetLocalisedNamespace requires to contain a '.'.
					string localisedName = Language.GetString(GoToGameOptionsDriver.GetLocalisedNamespace(preferences[0].name));
					string gameOptions = string.Format(Language.GetString("GoTo_Driver_GameOptionLabel"), localisedName);
					string[] prefNames = this.m_prefnames[options];
					IDictionary<int, List<string>> extraTerms = this.m_extraTerms[options];
					for (int i = 0; i < preferences.Count; i++)
					{
						Preference pref = preferences[i];
						if (prefNames[i] == null)
						{
							prefNames[i] = Language.GetString(preferences[i].Attributes.localised_description);
						}
						string prefName = prefNames[i];
						List<string> _extraTerms = null;
						// Before caching is complete, enum parameters that have localised strings,
						// or all boolean parameters, become lowercased localised terms stored by
						// index.
						if (!this.m_bCached)
						{
							Prefs attributes = preferences[i].Attributes;
							if (attributes != null)
							{
								object[] parameters;
								if (attributes.GadgetType == ePrefType.Enum && (parameters = attributes.parameters) != null)
								{
									_extraTerms = (from _str in (from _prm in parameters.Select(delegate(object _prm)
																				  {
																					  return _prm as string;
																				  })
														 where _prm != null && Language.HasString(_prm)
														 select _prm).Select(delegate(string _str)
																	{
																		return Language.GetString(_str).ToLower();
																	}) select _str).ToList<string>();
									extraTerms[i] = _extraTerms;
								}
								else if (attributes.GadgetType == ePrefType.boolean && attributes.parameters != null)
								{
									extraTerms[i] = (_extraTerms = (from _p in attributes.parameters
																	select Language.GetString(_p.ToString()).ToLower()).ToList<string>());
								}
							}
						}
						else
						{
							extraTerms.TryGetValue(i, out _extraTerms);
						}
						if (pref.Attributes != null)
						{
							ePrefType gadgetType = pref.Attributes.GadgetType;
							// For enum and weblink preferences, the current value read through the
							// getter on the adapter replaces the extra terms for this pass only. A
							// getter that throws is ignored, and the earlier terms remain.
							if (gadgetType == ePrefType.Enum || gadgetType == ePrefType.weblink)
							{
								string currentValue = null;
								try
								{
									currentValue = pref.Attributes.GetMethod.Invoke(adapter, null)?.ToString();
								}
								catch (Exception)
								{
								}
								if (!string.IsNullOrEmpty(currentValue))
								{
									_extraTerms = new List<string>
									{
										currentValue.ToLower()
									};
								}
							}
						}
						DateTime _lastused;
						bool recentlyUsed = this.m_recentlyUsedLookup.TryGetValue(preferences[i].name, out _lastused);
						string labelStyle;
						if (recentlyUsed)
						{
							labelStyle = "label_item_recently_used";
						}
						else
						{
							// When the query is too short, entries that are not recently used are
							// skipped, so short queries list only recent ones.
							if (_query.Length < GoToManager.MIN_QUERY_LENGTH)
							{
								continue;
							}
							labelStyle = "label_item_normal";
							_lastused = DateTime.MinValue;
						}
						bool matched;
						GoToGameOptionsDriver.DriverSearchResult result = GoToGameOptionsDriver.SearchCriteria.Matches(prefName, _extraTerms, _query, recentlyUsed, out matched);
						if (matched)
						{
							result.Options = options;
							result.Preference = prefName;
							result.Namespace = preferences[i].name;
							result.LabelStyleName = labelStyle;
							result.Category = gameOptions;
							yield return new DriverResult(this, _lastused, result);
						}
						string[] searchTerms;
						// Each extra search term is matched on its own and yields a separate
						// result that shows that term but opens the same preference.
						if ((searchTerms = pref.Attributes?.SearchTerms) != null)
						{
							foreach (string searchName in searchTerms)
							{
								string name = Language.GetString(searchName);
								result = GoToGameOptionsDriver.SearchCriteria.Matches(name, null, _query, recentlyUsed, out matched);
								if (matched)
								{
									result.Options = options;
									result.Preference = name;
									result.Namespace = preferences[i].name;
									result.LabelStyleName = labelStyle;
									result.Category = gameOptions;
									yield return new DriverResult(this, _lastused, result);
								}
							}
						}
					}
				}
			}
			// Reached only when the caller enumerates to the end; stopping early leaves the extra
			// terms to be built again on the next search.
			this.m_bCached = true;
			yield break;
		}

		public GUIBase GetSearchResultGadget(GoToResult _result)
		{
			GoToGameOptionsDriver.DriverGadget driverGadget = null;
			// Reuses the pooled gadget at the current index when one exists; otherwise
			// CreateSearchResult builds one and adds it to the pool.
			if (this.m_gadgetPool.Count > this.m_createdGadgets)
			{
				driverGadget = this.m_gadgetPool[this.m_createdGadgets];
			}
			this.m_createdGadgets++;
			return this.CreateSearchResult((GoToGameOptionsDriver.DriverResult)_result, driverGadget);
		}

		public void UserSelectedResult(GoToResult _searchResult)
		{
			GoToGameOptionsDriver.DriverResult driverResult = (GoToGameOptionsDriver.DriverResult)_searchResult;
			if (driverResult.FuzzyResult.Namespace != null)
			{
				// Recording the time makes this preference appear as recently used in later
				// searches, including empty ones.
				this.m_recentlyUsedLookup[driverResult.FuzzyResult.Namespace] = DateTime.Now;
				Command.execute("open_options_editor", new object[]
				{
					new List<ResourceBase>
					{
						driverResult.FuzzyResult.Options
					},
					null,
					null,
					driverResult.FuzzyResult.Namespace
				});
				return;
			}
			Log.WriteLine(eLog.Critical, "Go To search result failed to open preferences, preference is null", new object[0]);
		}

		private GUIBase CreateSearchResult(GoToGameOptionsDriver.DriverResult _result, GoToGameOptionsDriver.DriverGadget _reusedItem)
		{
			// A new gadget is built from the named layout and pooled. A missing layout, or a first
			// item that is not a GUIBase, is logged and gives null.
			if (_reusedItem == null)
			{
				IList<IGadget> list = LayoutManager.CreateLayout("GoTo_GameOption_Driver");
				if (list == null)
				{
					YYDebug.MissingLayout("GoTo_GameOption_Driver", "CreateSearchResult", "D:\\a\\SolbeTec\\SolbeTec\\SolbeTec\\IDE\\Core\\IDE\\GoTo\\Drivers\\GoToGameOptionsDriver.cs", 267);
					return null;
				}
				GUIBase gUIBase = list[0] as GUIBase;
				if (gUIBase == null)
				{
					YYDebug.MissingLayout("GoTo_GameOption_Driver", "CreateSearchResult", "D:\\a\\SolbeTec\\SolbeTec\\SolbeTec\\IDE\\Core\\IDE\\GoTo\\Drivers\\GoToGameOptionsDriver.cs", 274);
					return null;
				}
				_reusedItem = new GoToGameOptionsDriver.DriverGadget(gUIBase);
				this.m_gadgetPool.Add(_reusedItem);
			}
			if (_reusedItem.Label == null)
			{
				YYDebug.MissingLayout("GoTo_GameOption_Driver", "CreateSearchResult", "D:\\a\\SolbeTec\\SolbeTec\\SolbeTec\\IDE\\Core\\IDE\\GoTo\\Drivers\\GoToGameOptionsDriver.cs", 285);
				return null;
			}
			string localisedName = Language.GetString(GoToGameOptionsDriver.GetLocalisedNamespace(_result.FuzzyResult.Namespace));
			string optionsCaption = string.Format(Language.GetString("GoTo_Driver_GameOptionLabel"), localisedName);
			GoToGameOptionsDriver.DriverSearchResult fuzzyResult = _result.FuzzyResult;
			// With styling on, the caption highlights the positions in Matches[0], which were
			// found in the same text that Preference holds; for an empty-query recent result that
			// array is empty, so nothing is highlighted.
			if (GoToManager.Preferences.EnableStyling)
			{
				_reusedItem.Label.StyleName = fuzzyResult.LabelStyleName;
				_reusedItem.Label.Caption = FuzzySearch.HighlightSearchResult(fuzzyResult.Preference, _reusedItem.Label.ContentColour, GoToManager.HighlightStyle.ContentColour, fuzzyResult.Matches[0]);
				_reusedItem.OptionsLabel.Caption = optionsCaption;
			}
			else
			{
				_reusedItem.Label.StyleName = "label_item_normal";
				_reusedItem.Label.Caption = fuzzyResult.Preference;
				_reusedItem.OptionsLabel.Caption = optionsCaption;
			}
			_reusedItem.m_nameTooltip = fuzzyResult.Preference;
			// Tag points back to the pooled wrapper for this row.
			_reusedItem.Gadget.Tag = _reusedItem;
			return _reusedItem.Gadget;
		}

		private void OnLanguageUpdated()
		{
			// Clearing the arrays makes FindResults look each description up again in the new
			// language.
			if (this.m_preferences != null)
			{
				foreach (KeyValuePair<ResourceBase, string[]> current in this.m_prefnames)
				{
					Array.Clear(current.Value, 0, current.Value.Length);
				}
			}
		}

		private static string GetLocalisedNamespace(string _namespace)
		{
			// Takes the second '.'-separated part of the name and maps "Main Options" to "Main",
			// so "a.Main Options.b" gives "Main"; the name must contain at least one '.'.
			string segment = _namespace.Split('.', StringSplitOptions.None)[1];
			if (segment == "Main Options")
			{
				segment = "Main";
			}
			return segment;
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		~GoToGameOptionsDriver()
		{
			this.Dispose(false);
		}

		private void Dispose(bool _managed)
		{
			// Runs only once. Explicit disposal unhooks the language handler and destroys every
			// pooled gadget, and does so only if Initialise created the pool; the finalizer path
			// only sets the flag.
			if (this.m_disposed)
			{
				return;
			}
			this.m_disposed = true;
			if (_managed)
			{
				if (this.m_gadgetPool != null)
				{
					Language.OnLanguageUpdated.Remove(new LocalisationStringsUpdatedDelegate(this.OnLanguageUpdated));
					foreach (GoToGameOptionsDriver.DriverGadget current in this.m_gadgetPool)
					{
						current.Gadget.Destroy();
					}
					this.m_gadgetPool = null;
				}
			}
		}
	}
}
