/*
 * Popup that edits the tags common to one or more assets, with chips for tags every asset shares,
 * a combo of the other known tags, and a text box whose completion suggestions come from the
 * window itself. Populate works out the shared set, rebuilds the chips and then refills the combo.
 * AddTag writes a tag into every asset that lacks it and repopulates; RemoveTag strips a tag from
 * each asset and updates only the chip and the combo. m_currentTags feeds m_availableTags, which
 * drives both the combo and the suggestions, so the two are refreshed together. A post-input hook
 * destroys the window once focus moves elsewhere.
 */
using Core.CoreOS.Input;

using SolbeTec.Graphics;

using System;
using System.Collections.Generic;
using System.Linq;

using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.Resources;

using FendaRen;

namespace SolbeTec.GUI.Gadgets.Inspector
{
	public class InspectorTagsWindow : PopupWindow, FendaRen.ICodeCompletionProvider
	{
		StackPanel m_stack;
		TextBox m_textbox;
		ComboBox m_combo;

		List<ResourceBase> m_assets;

		/// <summary>
		/// Column width in DPI units for the separator lines drawn behind the chips; sepMargins
		/// holds their top and bottom insets.
		/// </summary>
		static float cwidth = 170;
		static float[] sepMargins = { 10, 4 };
		Colour m_sepColour;

		List<string> m_currentTags;
		List<string> m_availableTags;

		Label m_comboLabel;

		SystemWeakEventRegistration<PostInputEvent> m_eventRegistration_ProcessFocus;

		public InspectorTagsWindow( List<ResourceBase> _targetAssets )
		{
			DestroyOnClose = true;
			StyleName = "ab_drop_shadow";
			StyleName = "inspector_tag_window";
			m_clientStyle = "ab_borderless_client_panel";
			LocaliseTitle = "AssetBrowser_Tags";
			AddLayout( LayoutManager.RetrieveLayout( LayoutManager.RetrieveLayoutID( "ABBorderlessWindowFrame" ) ), null );

			OnLayoutCreated.Throw();

			IList<IGadget> gadgets = LayoutManager.CreateLayout( "InspectorTagEditor" );
			GUIBase titleBar = gadgets[0] as GUIBase;

			ClientPanel.AddChildGadget( titleBar, -1 );

			m_stack = FindGadget<StackPanel>( "wrap_panel", true );
			m_textbox = FindGadget<TextBox>( "add_tag_textbox", true );
			m_combo = FindGadget<ComboBox>( "tags_combo", true );
			ScrollPanel scroll = FindGadget<ScrollPanel>( "scroll_panel", true );
			Separator sep = FindGadget<Separator>( "separator", true );

			m_sepColour = sep.ContentColour;
			m_combo.PopupWindow.MaxHeight = GUIMeasurement.DpiPixels( 400 );

			m_comboLabel = new Label();
			m_comboLabel.LocalisationCaption = "Inspector_SelectExistingTag";
			m_comboLabel.HandleMouseEvents = true;

			// Quotes and commas cannot be typed into a tag.
			m_textbox.InvalidChars = "\",";
			// This window is the completion provider, so suggestions come from
			// RequestCodeCompletion below.
			m_textbox.EnableCodeCompletion( true, null, this, "tag_editor_codecomp_style" );
			m_textbox.ConsumeEnter = false;

			m_textbox.OnKeyDown.DoEveryTime( TextBoxKeyDown );

			scroll.OnClientRender.DoEveryTime( StackClientRender );

			// Closing is left to ProcessFocus, which also keeps the window open while the combo's
			// popup or the completion list has focus.
			CloseOnFocusLost = false;
			m_eventRegistration_ProcessFocus = WindowManager.OnPostInput.DoEveryTime( ProcessFocus );

			if ( _targetAssets.Count > 1 )
			{
				WindowTitleBar.LocaliseTitle = "Inspector_TagsWindowMulti";
			}
			else
			{
				WindowTitleBar.LocaliseTitle = "Inspector_TagsWindowTitleArg";
				string assetName = _targetAssets.FirstOrDefault()?.name ?? string.Empty;
				WindowTitleBar.LocalisationArguments = new string[] { assetName };
			}

			Populate( _targetAssets );
		}

		void StackClientRender( TimeSpan _deltatime, rect _contentArea )
		{
			float screenScale = DPIPixelToScreenConversion;

			float gridWidth = cwidth * screenScale;
			float top = sepMargins[ 0 ] * screenScale;
			float bottom = sepMargins[ 1 ] * screenScale;

			// Draws one line at each whole column boundary. For example, a 400-wide area at scale
			// 1 gives 400/170, truncated to 2, so lines sit at x 170 and 340, inset 10 from the
			// top and 4 from the bottom.
			int intervalCount = (int)( _contentArea.w / gridWidth );
			for ( int i = 1; i <= intervalCount; ++i )
			{
				Scene.DrawQuad( i * gridWidth, top, 2, _contentArea.h - top - bottom, m_sepColour );
			}
		}

		public override void Destroy()
		{
			// Unhooked first so ProcessFocus cannot run against a destroyed window.
			m_eventRegistration_ProcessFocus?.Remove();

			base.Destroy();
		}

		void ProcessFocus()
		{
			GUIBase parentWindow = IDE.WindowManager.ActiveWindow;
			// Because && binds tighter than ||, the window survives if it is active and focused
			// itself, or if the active window is the combo's popup or a window owned by the text
			// box, such as its completion list.
			bool bActiveWindowValid = parentWindow != null && ( parentWindow == this && parentWindow.HasFocus || parentWindow == m_combo.PopupWindow || parentWindow.Owner == m_textbox );

			if ( !bActiveWindowValid )
			{
				Destroy();
			}
		}

		bool TextBoxKeyDown( global::Core.CoreOS.Input.Key _key, Scancode _scanCode, KeyModifiers _modifiers, bool _repeat )
		{
			// While the completion list is open, Enter and Escape are left to it.
			if ( !m_textbox.CodeCompletionWin.Active )
			{
				if ( _key == global::Core.CoreOS.Input.Key.Enter )
				{
					string text = m_textbox.Text.Trim();
					if ( text.Length > 0 )
					{
						AddTag( text );
					}

					// Enter is consumed even when the trimmed text is empty.
					return true;
				}
				else if ( _key == global::Core.CoreOS.Input.Key.Escape )
				{
					m_textbox.Text = string.Empty;
					m_textbox.SetTextCursorToEnd();

					return true;
				}
			}

			return false;
		}

		private void PopulateTagsCombo()
		{
			var list = m_combo.SelectionListBox;
			list.RemoveAllListItems( true );

			// Offers every known tag not already shared by all targets, sorted by name.
			IEnumerable<string> elements = TagsManager.AllTags.Except( m_currentTags );

			m_availableTags =
				elements
					.OrderBy( _name => _name )
					.ToList();

			Label label = new Label();
			foreach ( string tag in m_availableTags )
			{				
				label = new Label();
				label.Caption = tag;
				label.Tag = tag;

				list.AddListItem( label );
			}

			m_combo.SetDisplayGadget( m_comboLabel );

			// Choosing an entry adds its tag and restores the placeholder label as the combo's
			// display.
			list.OnGadgetSelected.DoEveryTime(
				( GUIBase _gadget, int _listIndex ) =>
				{
					if ( _gadget.Tag is string tag )
					{
						AddTag( tag );
						m_combo.SetDisplayGadget( m_comboLabel );
					}
				} );
		}

		void Populate( List<ResourceBase> _assets )
		{
			m_assets = _assets;

			// Removes chips from the end until none remain, which relies on Destroy detaching each
			// chip from the stack.
			while ( m_stack.ChildGadgets.Any() )
			{
				GUIBase destroyedTag = m_stack.ChildGadgets.Last();
				destroyedTag.Destroy();
			}

			Dictionary<string, int> tagsToCounts = new();

			foreach ( ResourceBase asset in _assets )
			{
				List<string> assetTags = asset.tags;
				if ( assetTags == null )
				{
					continue;
				}

				foreach ( string assetTag in assetTags )
				{
					// Counts occurrences of each tag across the assets; assets with no tag list
					// are skipped.
					int oldCount = 0;
					tagsToCounts.TryGetValue( assetTag, out oldCount );
					tagsToCounts[ assetTag ] = ++oldCount;
				}
			}

			int assetCount = _assets.Count;

			// A tag counts as shared when its count equals the asset count. With three assets, a
			// tag on all three is shown and a tag on two is not.
			List<string> sharedTags =
				tagsToCounts
					.Where( _kvp => _kvp.Value == assetCount )
					.Select( _kvp => _kvp.Key )
					.ToList()
					.OrderBy( _name => _name )
					.ToList();

			m_currentTags = sharedTags;

			foreach ( string tag in sharedTags )
			{
				var elements = LayoutManager.CreateLayout( "InspectorTagCell" );
				GUIBase titleBar = elements[ 0 ] as GUIBase;

				var label = titleBar.FindGadget<Label>( "label", true );
				var icon = titleBar.FindGadget<Image>( "tag_icon", true );
				var closeButton = titleBar.FindGadget<Button>( "close_button", true );

				Colour colour = TagsManager.GetTagColour( tag );
				// Tags with no configured colour keep the layout's icon colour.
				if ( colour != null )
				{
					icon.ContentColour = colour;
				}

				label.Caption = tag;

				// Each close button captures its own tag and chip.
				closeButton.OnButtonClick.DoEveryTime(
					() =>
					{
						RemoveTag( tag, titleBar );
					} );

				m_stack.AddChildGadget( titleBar, -1 );
			}

			PopulateTagsCombo();
		}

		void RemoveTag( string _tag, GUIBase tagGadget )
		{
			if ( string.IsNullOrEmpty( _tag ) )
			{
				return;
			}

			foreach ( ResourceBase asset in m_assets )
			{
				if ( asset == null )
				{
					continue;
				}

				// The list is assigned back only when something was removed.
				List<string> tags = asset.tags;
				if ( tags != null && tags.Remove( _tag ) )
				{
					asset.tags = tags;
				}
			}

			IDE.WindowManager.SetFocus( this, true );

			tagGadget.Destroy();
			m_stack.DirtyLayout();

			// Updates the shared list in place and refills only the combo, not the whole panel.
			m_currentTags.Remove( _tag );
			PopulateTagsCombo();
		}

		void AddTag( string _tag )
		{
			bool bNewTagAdded = false;

			foreach ( ResourceBase asset in m_assets )
			{
				if ( asset == null )
				{
					continue;
				}

				// Assets with no tag list get a new one, which is assigned back only when the tag
				// was missing.
				List<string> tags = asset.tags ?? new List<string>();

				if ( tags.Contains( _tag ) == false )
				{
					tags.Add( _tag );
					asset.tags = tags;

					bNewTagAdded = true;
				}
			}

			m_textbox.Text = string.Empty;
			m_textbox.SetTextCursorToBeginning();

			// If every asset already had the tag, nothing is rebuilt, though the text box is still
			// cleared.
			if ( bNewTagAdded )
			{
				Populate( m_assets );
			}
		}

		public int MinCandidateLength => 1;
		public int PresentationDelay => 50;

		/// <summary>
		/// Empty input still invokes the callback, with an empty list.
		/// </summary>
		public void RequestCodeCompletion( string candidate, CompletionResultsCB _callback )
		{
			var list = new List<CodeCompItem>();

			if ( candidate != null && candidate.Length > 0 )
			{
				List<string> suggestions = GetSuggestions( candidate );

				if ( suggestions.Any() )
				{
					// Prefix matches sort first, since true comes before false in descending
					// order, then names sort alphabetically. For 'ui', 'ui_main' comes before
					// 'menu_ui'.
					var ordered = suggestions.OrderByDescending( _str => _str.StartsWith( candidate, StringComparison.OrdinalIgnoreCase ) ).ThenBy( _str => _str );
					foreach ( string sugg in ordered )
					{
						list.Add( new CodeCompItem( FendaRen.Config.eSymbolType.eNone, sugg, null, null ) );
					}
				}

			}

			_callback( list );
		}

		/// <summary>
		/// Uses the whole trimmed text-box content as the candidate and ignores the view and the
		/// positions.
		/// </summary>
		public string GetCandidateWord( DocumentView _view, ref int _startPos, ref int _endPos, ref string context )
		{
			return m_textbox.Text.Trim();
		}

		public void InsertCodeCompletion( CodeCompItem _item )
		{
			AddTag( _item.Name );
		}

		/// <summary>
		/// Case-insensitive substring match against the available tags, so tags already shared by
		/// all assets are never suggested.
		/// </summary>
		private List<string> GetSuggestions( string candidate )
		{
			List<string> suggs = new List<string>();

			foreach ( string item in m_availableTags )
			{
				if ( item.IndexOf( candidate, StringComparison.OrdinalIgnoreCase ) >= 0 )
				{
					suggs.Add( item );
				}
			}

			return suggs;
		}
	}
}
