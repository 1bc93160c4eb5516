/*
 * Builds a search field from the SearchBar_Content layout and turns typing and button presses into
 * two weak events, one carrying the search text and one carrying the selected match index. Callers
 * report the number of matches through SearchCount. The bar then shows a 1-based "index/count"
 * label, enables or disables the step buttons, and wraps the index when stepping. Filter style
 * detaches the button stack so only the text box remains.
 */
using System.Xml;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;

namespace SolbeTec.GUI.Gadgets
{
	public class SearchBar : Grid
	{
		public TextBox SearchBox { get; private set; }

		public WeakEventStruct<SearchTextUpdate> OnSearchTextUpdated = new WeakEventStruct<SearchTextUpdate>();
		public WeakEventStruct<SearchIndexUpdate> OnSearchIndexUpdated = new WeakEventStruct<SearchIndexUpdate>();

		private Label m_searchCountLabel;
		private GUIBase mButtonStack;
		private GUIBase mButtonCell;
		private int mSearchIndex = 0;
		private int mSearchCount = 0;
		private bool mFilterStyle = false;
		private Button mSearchPrev;
		private Button mSearchNext;

		public int SearchIndex
		{
			get => mSearchIndex;
			set
			{
				mSearchIndex = value;
				UpdateSearchCountLabel();
			}
		}

		public int SearchCount
		{
			get => mSearchCount;
			set
			{
				mSearchCount = value;

				// Zero or negative counts deactivate both step buttons. This needs the buttons
				// already found, which is why the constructor sets SearchCount last.
				mSearchNext.Deactivated = mSearchPrev.Deactivated = value <= 0;
				UpdateSearchCountLabel();
			}
		}
		[CSS("filter", "is this a filter-style searchbox (just text entry) or not (has next,previous buttons", eCSSMode.Style)]
		public bool FilterStyle
		{
			get => mFilterStyle;
			set
			{
				if (value != mFilterStyle)
				{
					mFilterStyle = value;
					if (value)
					{
						mButtonStack.RemoveFromParent();
					}
					else
					{
						mButtonCell.AddChildGadget(mButtonStack);
					}
				}
			}
		}

		public SearchBar()
		{
			StyleName = "searchbar_grid";
			LayoutManager.AddLayout(this, LayoutManager.RetrieveLayoutID("SearchBar_Content"));

			// These lookups rely on the layout added above, since they search the gadgets it
			// created.
			SearchBox = FindGadget<TextBox>("search_box");
			mButtonStack = FindGadget("button_stack");
			mButtonCell = FindGadget("buttons_cell");

			var searchCancel = SearchBox.FindGadget<Button>("search_cancel");
			var searchIcon = SearchBox.FindGadget<Image>("search_icon");
			m_searchCountLabel = FindGadget<Label>("search_count_label");
			mSearchPrev = FindGadget<Button>("search_prev");
			mSearchNext = FindGadget<Button>("search_next");

			// Captured once, before any typing, so the original offset can be restored whenever
			// the box is emptied.
			var searchOffset = SearchBox.TextHorizontalOffset;
			SearchBox.OnTextChanged.DoEveryTime((_value) =>
			{
				var search = !string.IsNullOrEmpty(_value);
				if (search)
				{
					searchIcon.RequestDisabled = true;
					searchCancel.RequestDisabled = false;
					SearchBox.TextHorizontalOffset = GUIMeasurement.NativePixels(0);
				}
				else
				{
					searchIcon.RequestDisabled = false;
					searchCancel.RequestDisabled = true;
					SearchBox.TextHorizontalOffset = searchOffset;
				}
			});

			searchCancel.RequestDisabled = true;
			// Clearing here raises OnSearchTextUpdated straight away with an empty string instead
			// of waiting for the delayed change event.
			searchCancel.OnButtonClick.DoEveryTime(() =>
			{
				SearchBox.TextHorizontalOffset = searchOffset;
				SearchBox.Text = string.Empty;
				OnSearchTextUpdated.Throw(SearchBox.Text);
			});

			SearchBox.DelayTime = 250;
			// Typed text reaches OnSearchTextUpdated only through this delayed event, timed by
			// DelayTime.
			SearchBox.OnDelayedTextChanged.DoEveryTime((_value) => { OnSearchTextUpdated.Throw(_value); });

			mSearchPrev.OnButtonClick.DoEveryTime(() => { SearchNextPrev(_bNext: false); });
			mSearchNext.OnButtonClick.DoEveryTime(() => { SearchNextPrev(_bNext: true); });

			SearchCount = 0;
		}

		public override void Destroy()
		{
			base.Destroy();
			// The button stack is destroyed here as well, since filter style can leave it detached
			// from the grid.
			mButtonStack?.Destroy();
			OnSearchIndexUpdated.ClearListeners();
			OnSearchTextUpdated.ClearListeners();
		}


		public void ClearSearch()
		{
			if (!string.IsNullOrEmpty(SearchBox.Text))
			{
				// slight lifehack to keep the text offset if already opened
				var searchOffset = SearchBox.TextHorizontalOffset;
				SearchBox.TextHorizontalOffset = searchOffset;
				SearchBox.Text = string.Empty;
				OnSearchTextUpdated.Throw(SearchBox.Text);
			}
		}

		public void SearchNextPrev(bool _bNext)
		{
			if (SearchCount > 0)
			{
				var newIndex = _bNext ? SearchIndex + 1 : SearchIndex - 1;
				// GM's logic is odd e.g negative will move you to the last if count is 8
				newIndex = (newIndex + SearchCount) % SearchCount; 

				SearchIndex = newIndex;
				OnSearchIndexUpdated.Throw(SearchIndex);
			}
		}
		private void UpdateSearchCountLabel()
		{
			// The shown index is 1-based, so index 2 of 5 reads "3/5". With no matches the label
			// reads "0/0" at half opacity.
			int currentCount = SearchCount > 0 ? SearchIndex + 1 : 0;
			m_searchCountLabel.Caption = $"{currentCount}/{SearchCount}";
			
			m_searchCountLabel.ContentColour.alphaf = SearchCount == 0 ? 0.5f : 1;
		}

		public override XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
		{
			var node = LayoutManager.SaveGadget(this, _parentNode, _parentDocument);
			// Written as "True" or "False" under the same name as the CSS property on FilterStyle.
			node.SetAttribute("filter", FilterStyle.ToString());
			return node;
		}
	}
}
