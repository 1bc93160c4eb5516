using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using FendaRen.Config;
using FendaRen;
using Core.CoreOS.Input;

namespace SolbeTec.Plugins.AssetBrowser.Gadgets
{
	class TagEditor : ICodeCompletionProvider
	{
		private Window m_window;
		private StackPanel m_tagStack;
		private ScrollPanel m_scrollPanel;
		private Image m_assetIcon;
		private Label m_assetLabel;
		private TextBox m_editBox;
		private static float ms_tagRowHeight = 30;

		private IWindowInterface WindowInterface { get; set; }
		private List<ResourceBase> SelectedAssets { get; set; }
		private TagGadget SelectedTagGadget => WindowInterface.ActiveGadget as TagGadget;
		private void SelectTagGadget( TagGadget g ) => WindowInterface.SetFocus( g, true );

		private List<string> m_initialTags;
		private List<string> m_addedTags = new List<string>();
		private List<string> m_removedTags = new List<string>();

		/// <summary>
		/// The edit box is always the last stacked gadget, so every index before it is a tag;
		/// AddTag inserts at Count - 1 to keep this.
		/// </summary>
		private int TagGadgetCount => m_tagStack.StackedGadgets.Count - 1;

		/// <summary>
		/// Returns window so calling thing can be attached/unattached from window manager as needed
		/// </summary>
		public static Window ShowWindow( GUIBase _gadget, List<ResourceBase> _selectedAssets, IWindowInterface _wi )
		{
			TagEditor tagEdit = new TagEditor( _wi, _selectedAssets );

			Window w = tagEdit.m_window;

			float winWidth = IDE.WindowManager.Width - w.Width.ToPixels( w );
			float winHeight = IDE.WindowManager.Height - w.Height.ToPixels( w );
			// Clamps the position so the whole window stays on screen, placing it just below the
			// gadget that opened it.
			float left = Math.Min( _gadget.AbsoluteContentRect.x + 4 * _gadget.DPIPixelToScreenConversion, winWidth );
			float top = Math.Min( _gadget.AbsoluteContentRect.bottom + 1, winHeight );

			w.Left = GUIMeasurement.NativePixels(left);
			w.Top = GUIMeasurement.NativePixels(top);

			return w;
		}

		public TagEditor( IWindowInterface _wi, List<ResourceBase> _selectedAssets )
		{
			// With no assets nothing is built, so m_window stays null and ShowWindow would fail
			// when reading its size.
			if ( !_selectedAssets.Any() )
				return;

			SelectedAssets = _selectedAssets;

			Init( _wi );
			Populate( _selectedAssets );
		}

		private void Init( IWindowInterface _wi )
		{
			WindowInterface = _wi;

			List<IGadget> layout = WindowInterface.CreateLayout( "TagEditorWindowEmpty" );
			m_window = layout[ 0 ] as Window;
			m_window.StyleName = "ab_drop_shadow";

			GUIBase icongadget = m_window.FindGadget( "icon_cell", true );
			if ( icongadget != null )
			{
				Image im = new Image();
				im.StyleName = "tag_editor_icon";
				icongadget.AddChildGadget( im );
			}

			m_scrollPanel = m_window.FindGadget<ScrollPanel>( "tag_panel", true );
			m_tagStack = m_window.FindGadget<StackPanel>( "tag_stack", true );

			m_assetIcon = m_window.FindGadget<Image>( "asset_icon", true );
			m_assetLabel = m_window.FindGadget<Label>( "asset_label", true );

			m_window.Tag = this;
			WindowInterface.AddWindow( m_window );
		}

		private void Populate( List<ResourceBase> _resources )
		{
			IDEAssetData assetData;
			if ( _resources.Count > 1 )
			{
				var resourceTypes = _resources.Select( _resId => _resId.GetType() ).Distinct().ToList();
				// One shared type uses that type's icon; mixed types fall back to the GMObject
				// icon.
				if ( resourceTypes.Count == 1 )
				{
					assetData = IDEAssetData.GetData( resourceTypes[ 0 ].Name );
				}
				else
				{
					assetData = IDEAssetData.GetData<GMObject>();// default to object
				}

				m_assetLabel.LocalisationCaption = "AssetBrowser_MultipleResourceSelection";
			}
			else
			{
				ResourceBase res = _resources[ 0 ];
				assetData = IDEAssetData.GetData( res.GetType().Name );
				m_assetLabel.Caption = res.name;
			}

			if ( assetData.fontIcon != null )
				m_assetIcon.FontIcon = new global::Graphics.IconTTF( assetData.fontIcon );
			else
				m_assetIcon.ImagePath = assetData.iconPath;

			// Build a list of existing tags on the asset
			Dictionary<string,int> tags = new Dictionary<string, int>();
			foreach ( ResourceBase res in _resources )
			{
				if ( res.tags == null )
					continue;

				foreach ( string tag in res.tags )
				{
					int outInt = 0;
					tags.TryGetValue( tag, out outInt );

					// Counts how many selected assets carry each tag; a tag listed twice on one
					// asset counts twice, which can make the count differ from the asset count.
					tags[ tag ] = ++outInt;
				}
			}

			var orderedTags = tags.OrderBy( kvp => kvp.Key ).ToList();
			m_initialTags = new List<string>();

			// Add the tags to the window, with style partial if they're not part of every selected object
			foreach( KeyValuePair<string,int> kvp in orderedTags )
			{
				string tag = kvp.Key;
				// A tag is partial when fewer than all selected assets carry it; e.g. three assets
				// with "enemy" on two gives a count of 2 against 3.
				bool partial = kvp.Value != _resources.Count();

				TagGadget g = new TagGadget( tag, this );
				if ( partial )
					g.StyleName = "tag_item_partial";

				m_tagStack.AddChildGadget( g );

				m_initialTags.Add( tag );
			}

			m_editBox = new TextBox();
			m_editBox.StyleName = "tag_edit_box";
			m_editBox.BlockEscapeCancel = true;
			m_editBox.ConsumeEnter = false;
			m_tagStack.AddChildGadget( m_editBox );

			// Don't allow commas or quotes in tag names
			m_editBox.InvalidChars = "\",";

			// Setup the code completion
			m_editBox.EnableCodeCompletion( true, null, this, "tag_editor_codecomp_style", false );

			// Key events
			m_editBox.OnKeyDown.DoEveryTime( KeyDownEvent );

			// Text changed
			m_editBox.OnTextChanged.DoEveryTime( ( _text ) =>
			{
				// Enforce max length and grow dynamically to match the number of chars
				const int kMaxTagLength = 20;
				if ( _text.Length > kMaxTagLength )
				{
					// Truncates to 20 characters and writes the text back, which raises this
					// handler again with the shorter text.
					_text = _text.Substring( 0, kMaxTagLength );
					m_editBox.Text = _text;
					m_editBox.SetTextCursorToEnd();
				}

				Vector2 editBoxSize;
				// Measures with one extra character so the box widens before the caret reaches its
				// edge; it only grows here and is reset in AddTag.
				m_editBox.StyleConfig.DpiFont.MeasureString( _text + "W", out editBoxSize.X, out editBoxSize.Y );

				if ( editBoxSize.X > m_editBox.Width.ToPixels( m_editBox ) )
				{
					m_editBox.Width = new GUIMeasurement( editBoxSize.X );
					AdjustWindowSize();
				}
			} );

			m_editBox.OnFocus.DoEveryTime( ( bool _focus ) =>
			{
				if ( _focus )
					ScrollToActiveGadget();
			} );

			// Make sure the text box stays within the scroll panel
			const float ms_scrollMarginRDpiPx = 20.0f;
			const float ms_scrollMarginLDpiPx = 6.0f;
			m_editBox.OnCursorMoved.DoEveryTime( ( DocumentView _doc, CursorMovedArgs _args ) =>
			{
				ScrollBar horzScrollbar = m_scrollPanel.ScrollBars[ 1 ] as ScrollBar;
				if ( horzScrollbar == null || horzScrollbar.Disabled )
					return;

				float cursorPos = _args.DisplayX + m_editBox.RelativeContentRect.x;
				float scrollPos = m_scrollPanel.HorizontalScrollValue;

				float dpiConv = m_editBox.DPIPixelToScreenConversion;

				// Keeps the caret at least 20 DPI pixels from the right edge and 6 from the left,
				// scrolling only as far as needed.
				float maxScrollPos = Math.Max( cursorPos - m_scrollPanel.RelativeContentRect.w + ms_scrollMarginRDpiPx * dpiConv, 0.0f );
				float minScrollPos = Math.Max( cursorPos - ms_scrollMarginLDpiPx * dpiConv, 0.0f );

				if ( scrollPos < maxScrollPos )
					m_scrollPanel.Scroll( eGUIDirection.Horizontal, maxScrollPos );
				else if ( scrollPos > minScrollPos )
					m_scrollPanel.Scroll( eGUIDirection.Horizontal, minScrollPos );
			} );

			// Work out the layout for the edit area
			// Need to handle key events, adding on enter (and return focus to edit box), removing on backspace (and shunting focus to last tag)
			// Layout algo: goes left to right until it hits the boundary, then wraps. Needs to resize Y to fit
			// Clicking in blank space in the panel should set focus to edit control
			m_tagStack.OnKeyDown.DoEveryTime( KeyDownEvent );

			// unalloc'ed space click should set focus to the edit control
			m_scrollPanel.HandleMouseEvents = true;
			m_scrollPanel.OnMouseDown.DoEveryTime( ( _mx, _my, _buttons ) =>
			{
				// _mx, _my should already be relative to the panel
				WindowInterface.SetFocus( m_editBox, true );
			} );

			// Add/remove notifications so tags ca be applied on close
			m_window.OnCloseBegin.DoEveryTime( () =>
			{
				ApplyChanges();
			} );

			// Closes the popup when focus moves elsewhere; the registration is removed in
			// OnDestroyed so the handler does not outlive the window.
			m_registration_ProcessFocus = WindowManager.OnPostInput.DoEveryTime( ProcessFocus );

			// Make sure the OnPostInput callback is removed when the window closes
			m_window.OnDestroyed.DoEveryTime( ( _g ) =>
			{
				m_registration_ProcessFocus?.Remove();
			} );

			// Need to dynamically adjust window size for initial selection
			float dpiScale = m_editBox.DPIPixelToScreenConversion;
			float wh = m_window.Height.ToPixels( m_window );
			float editBoxHeight = ms_tagRowHeight * dpiScale;
			// Caps growth at four and a half rows of tags above the base height; e.g. a 100 px
			// window at 30 px rows gives a base of 70 and a maximum of 205.
			m_maxWindowHeight = wh - editBoxHeight + editBoxHeight * 4.5f;
			m_baseWindowHeight = wh - editBoxHeight;

			AdjustWindowSize();

			// Give the edit box focus
			WindowInterface.SetFocus( m_editBox, true );
		}

		private Core.Utils.SystemWeakEventRegistration<PostInputEvent> m_registration_ProcessFocus;

		private void ProcessFocus()
		{
			GUIBase focusedWindow = WindowInterface.ActiveWindow;
			// Focus on the popup itself, on a window owned by the edit box such as the completion
			// list, or on its context menu still counts as active.
			if ( focusedWindow != null && ( focusedWindow == m_window || focusedWindow.Owner == m_editBox || focusedWindow == m_editBox.ContextMenu ) )
			{
				// window is still active, good
			}
			else
			{
				// ok, lost focus, close this
				m_window.Close();
			}
		}

		/// <summary>
		/// Resize the window so it flexes based on the size of the tags section.
		/// </summary>
		private void AdjustWindowSize()
		{
			// Runs after the next layout pass so the stack's content height reflects the tags just
			// added or removed.
			m_tagStack.OnPostLayoutUpdate.DoOnce( ( bool _updated, rect _contentArea, rect _clipArea ) =>
			{
				float h = m_window.AbsoluteContentRect.h;
				// Adds half a row of slack below the tags; the height only grows here and never
				// shrinks.
				float req_h = _contentArea.h + m_baseWindowHeight + ms_tagRowHeight * 0.5f;
				req_h = Math.Min( req_h, m_maxWindowHeight );
				if ( h < req_h )
				{
					m_window.Height = GUIMeasurement.NativePixels( req_h );

					float screenHeight = IDE.WindowManager.Height;
					float windowTop = m_window.Top.ToPixels( m_window );
					// Moves the window up when the taller height would run past the bottom of the
					// screen.
					if ( windowTop > ( screenHeight - req_h ) )
						m_window.Top = GUIMeasurement.NativePixels( screenHeight - req_h );

				}

				ScrollToActiveGadget();
			} );
		}

		private bool KeyDownEvent( Key _key, Scancode _scanCode, KeyModifiers _modifiers, bool _repeat )
		{
			GUIBase focused = WindowInterface.ActiveGadget;
			if ( focused == m_editBox )
			{
				// Might need to select the tag gadget
				if ( _key == Key.Left || _key == Key.BackSpace )
				{
					// Only on a fresh press with the caret at the start, so holding Backspace to
					// clear text does not jump onto the last tag.
					if ( !_repeat && m_editBox.CaretPos.x <= 0 )
						SelectLastTag();
				}

				// While the completion list is open, Enter picks a suggestion through
				// InsertCodeCompletion instead of adding the typed text.
				if ( _key == Key.Enter && !m_editBox.CodeCompletionWin.Active)	// also check if the code completion window is active (if it is, use enter to complete a tag
				{
					string txt = m_editBox.Text.Trim();
					if ( txt.Length > 0 )
						AddTag( txt );
					else
						m_window.Close();	// Don't consume the event on a blank input
				}
				else if ( _key == Key.Comma )
				{
					// Don't bother eating anything after the comma
					string txt = m_editBox.Text.Trim();
					if ( txt.Length > 0 )
						AddTag( txt );
				}

				ScrollToActiveGadget();
			}
			else if ( focused is TagGadget tg )
			{
				if ( _key == Key.Left )
					SelectNextPrevTag( false );
				else if ( _key == Key.Right )
					SelectNextPrevTag( true );
				else if ( _key == Key.BackSpace || _key == Key.Delete )
				{
					bool selNext = _key == Key.Delete;
					RemoveTag( tg, selNext );
				}
			}

			// Always lets the key continue, so the edit box still receives the comma or Enter
			// itself.
			return false;
		}

		/// <summary>
		/// If the current selected gadget isn't visible, scroll it into view
		/// </summary>
		private void ScrollToActiveGadget()
		{
			GUIBase activeGadget = WindowInterface.ActiveGadget;
			// Tags and the edit box sit one level inside a wrapper under the stack, so anything
			// else has no row to scroll to.
			if ( activeGadget?.parent?.parent as StackPanel != m_tagStack )	// If the parent isn't the stack panel, either it's no focus or the mouse and keyboard focus are disconnected (not going to scroll in this case either)
				return;

			float clipTop = m_scrollPanel.VerticalScrollValue;
			float clipBottom = clipTop + m_scrollPanel.AbsoluteClipRect.h;

			rect activeRect = activeGadget.parent.RelativeContentRect;	// Assuming that these things will always be wrapped in a grid for the StackPanel

			if ( activeRect.top < clipTop )
			{
				float scrollPos = activeRect.top;
				m_scrollPanel.Scroll( eGUIDirection.Vertical, scrollPos );
			}
			else if ( activeRect.bottom > clipBottom )
			{
				// Scrolls so the gadget's bottom sits inside the view with half a row of space
				// below it.
				float newScrollPos = ( activeRect.bottom - m_scrollPanel.AbsoluteClipRect.h ) + ms_tagRowHeight * 0.5f;
				m_scrollPanel.Scroll( eGUIDirection.Vertical, newScrollPos );
			}
		}

		private void SelectNextPrevTag( bool _bNext )
		{
			TagGadget g = SelectedTagGadget;
			if ( g == null )
				return;

			var sg = m_tagStack.StackedGadgets;
			int idx = sg.IndexOf( g );
			if ( idx >= 0 )
			{
				int last = sg.Count - 1;
				// Moving right from the last tag goes to the edit box, which occupies the final
				// index.
				if ( idx >= (last - 1) && _bNext ) // Reserved for selecting the edit box at the end of the row
				{
					WindowInterface.SetFocus( m_editBox, true );
				}
				else
				{
					int newIdx = _bNext ? idx + 1 : idx - 1;
					newIdx = MathHelper.Clamp( newIdx, 0, last - 1 );

					g = sg[ newIdx ] as TagGadget;
					WindowInterface.SetFocus( g, true );
				}

				ScrollToActiveGadget();
			}
		}

		private void SelectLastTag()
		{
			var sg = m_tagStack.StackedGadgets;
			int last = sg.Count - 1;
			if ( last > 0 )
			{
				WindowInterface.SetFocus( sg[ last - 1 ], true );
				ScrollToActiveGadget();
			}
		}

		private void AddTag( string _tag )
		{
			var sg = m_tagStack.StackedGadgets;
			TagGadget g = new TagGadget( _tag, this );

			m_tagStack.AddChildGadget( g, sg.Count - 1 );

			m_editBox.Text = string.Empty;
			// Shrinks the emptied edit box to a square of its own height.
			m_editBox.Width = new GUIMeasurement( m_editBox.Height.ToPixels( m_editBox ) );

			WindowInterface.SetFocus( m_editBox, true );
			m_editBox.SetTextCursorToBeginning();

			AdjustWindowSize();

			// Duplicates are skipped in the change list, though a second gadget with the same text
			// is still added to the stack.
			if ( !m_addedTags.Contains( _tag ) )
				m_addedTags.Add( _tag );
		}

		private void RemoveTag( TagGadget _tagGadget, bool _bSelectNext = false )
		{
			if ( _tagGadget == null )
				return;

			var sg = m_tagStack.StackedGadgets;

			int idx = sg.IndexOf( _tagGadget );
			bool active = WindowInterface.ActiveGadget == _tagGadget;

			string removedTag = _tagGadget.m_tag;

			_tagGadget.Destroy();

			if ( idx >= 0 && active )
			{
				sg = m_tagStack.StackedGadgets;

				int last = sg.Count - 1;
				// With no tags left, or deleting forward from the final tag, focus returns to the
				// edit box.
				if ( last <= 0 || ( _bSelectNext && idx >= last ) )
				{
					WindowInterface.SetFocus( m_editBox, true );
				}
				else
				{
					// After destroying, the next tag has shifted into the old index, so Delete
					// keeps idx while Backspace steps back one.
					int newIdx = _bSelectNext ? idx : idx - 1;
					newIdx = MathHelper.Clamp( newIdx, 0, last - 1 );

					TagGadget g = sg[ newIdx ] as TagGadget;
					if ( g != null )
					{
						WindowInterface.SetFocus( g, true );
					}
				}
			}

			ScrollToActiveGadget();

			// Removing a tag added in this session only cancels the addition, so the assets never
			// see it; otherwise the removal is recorded once for ApplyChanges.
			if ( !m_addedTags.Remove( removedTag ) )
				if ( !m_removedTags.Contains( removedTag ) )
					m_removedTags.Add( removedTag );
		}

		/// <summary>
		/// Removals run before additions, so a tag both removed and re-added ends up present. Both
		/// lists are cleared afterwards, so a second close event applies nothing again.
		/// </summary>
		private void ApplyChanges()
		{
			// Any changes at all?
			if ( !m_addedTags.Any() && !m_removedTags.Any() )
				return;

			foreach ( var res in SelectedAssets )
			{
				// Works on a copy so an asset's tag list is replaced only when something actually
				// changed.
				var tags = res.tags != null ? new List<string>( res.tags ) : new List<string>();
				bool changed = false;
				foreach ( string removed in m_removedTags )
				{
					if ( tags.Remove( removed ) )
						changed = true;
				}

				foreach ( string added in m_addedTags )
				{
					if ( !tags.Contains( added ) )
					{
						tags.Add( added );
						changed = true;
					}
				}

				if ( changed )
				{
					res.tags = tags;
				}
			}

			m_addedTags.Clear();
			m_removedTags.Clear();
		}

		#region Nested Classes
		private class TagGadget : GUIBase
		{
			public string m_tag;
			private Label m_label;
			public CloseButton m_closeButton;
			private TagEditor m_owner;
			private Colour m_tagColour;

			private bool m_bMouseOver;

			private const float kMargin = 20;
			private const float kLabelLeft = 4;

			private bool MouseOverState
			{
				get { return m_bMouseOver; }
				set
				{
					if ( m_bMouseOver != value )
					{
						m_bMouseOver = value;
						m_closeButton.RequestDisabled = !m_bMouseOver;

						RequireRender = true;
					}
				}
			}

			public bool Selected => m_owner.WindowInterface.ActiveGadget == this;

			public TagGadget( string _tag, TagEditor _owner )
			{
				m_tag = _tag;
				m_owner = _owner;

				StyleName = "tag_item_style";
				HandleMouseEvents = true;
				m_label = new Label();
				m_label.Caption = _tag;
				m_label.Left = GUIMeasurement.DpiPixels( kLabelLeft );

				Vector2 size;
				m_label.Font.FontForCurrentDPI().MeasureString( _tag, out size.X, out size.Y );

				Width = GUIMeasurement.DpiPixels( size.X + kMargin * DPIPixelToScreenConversion );

				AddChildGadget( m_label );

				m_closeButton = new CloseButton();
				m_closeButton.StyleName = "close_button_up";// MUST be default close button!
				GUI.Styles.StyleManager.Set( m_closeButton, "tag_item_button" );

				// Mouse input reaches the close button only while the pointer is over this tag,
				// set through MouseOverState.
				m_closeButton.HandleMouseEvents = false;	// only enable btn when mouse is over this gadget
				AddChildGadget( m_closeButton );

				m_tagColour = TagsManager.GetTagColour( m_tag );

				OnEnter.DoEveryTime( ( _mx, _my, _buttons ) =>
				{
					MouseOverState = true;
				} );

				OnLeave.DoEveryTime( ( _mx, _my, _buttons ) =>
				{
					MouseOverState = false;
				} );

				OnMouseMove.DoEveryTime( ( _mx, _my, _buttons ) =>
				{
					bool over = WindowManager.MouseIsOverGadget( m_closeButton, WindowManager.MouseX, WindowManager.MouseY );
					m_closeButton.DrawHighlighted = over;	// not sure why style alone doesn't cut it...
				} );

				OnMouseDown.DoEveryTime( ( _mx, _my, _buttons ) =>
				{
					// A click on the close button area removes the tag and moves focus forward;
					// anywhere else selects the tag.
					bool overClose = WindowManager.MouseIsOverGadget( m_closeButton, WindowManager.MouseX, WindowManager.MouseY );

					// Are we over the close button?
					if ( overClose )
					{
						// Remove tag
						m_owner.RemoveTag( this, true );
					}
					else
					{
						// select tag
						m_owner.SelectTagGadget( this );
					}
				} );

				OnFocus.DoEveryTime( ( bool _bFocus ) =>
				{
					RequireRender = true;	// shouldn't be necessary, but visual glitches happen when focus outside the window, then back inside to click on another item without this.

					// Ensure this item is visible in the scroll panel
					if ( _bFocus )
						m_owner.ScrollToActiveGadget();
				} );

				OnRender.DoEveryTime( MyRenderContent );

				OnKeyDown.DoEveryTime( ( Key _key, Scancode _scancode, KeyModifiers _modifiers, bool _repeat ) =>
				{
					// Forward to owner window
					m_owner.KeyDownEvent( _key, _scancode, _modifiers, _repeat );
					// Returning false lets the key continue to the stack panel's own handler.
					return false;
				} );
			}

			private void MyRenderContent( TimeSpan _deltatime, rect _contentArea )
			{
				// Draw the colour
				rect adjRa = _contentArea;
				if ( m_tagColour != null )
				{
					Scene.DrawQuad( adjRa.x, adjRa.y, adjRa.w, adjRa.h, m_tagColour );

					// Insets the content by 3 pixels on each side so a coloured border stays
					// visible around it.
					adjRa = new rect( adjRa.x + 3.0f, adjRa.y + 3.0f, adjRa.w - 6.0f, adjRa.h - 6.0f );
				}

				RenderContent( _deltatime, adjRa );

				if ( Selected )
					Scene.DrawBox( _contentArea.x, _contentArea.y, _contentArea.w, _contentArea.h, Colour.White );
			}
		}
		#endregion

		#region Code Completion

		private float m_baseWindowHeight;
		private float m_maxWindowHeight;
		public int MinCandidateLength => 1;
		public int PresentationDelay => 50;// ms

		public void RequestCodeCompletion( string candidate, CompletionResultsCB _callback )
		{
			var results = new List<CodeCompItem>();

			// do it
			if ( candidate != null && candidate.Length > 0 )
			{
				// find possible tags in the global list
				List<string> suggestions = GetSuggestions( candidate );
				if ( suggestions.Any() )
				{
					// output in some sort of order
					var orderedSuggestions = suggestions.OrderByDescending( _str => _str.StartsWith( candidate, StringComparison.OrdinalIgnoreCase ) ).ThenBy( _str => _str );

					foreach ( var str in orderedSuggestions )
					{
						results.Add( new CodeCompItem( eSymbolType.eVariable, str, null, null ) );
					}
				}
			}

			_callback( results );
		}

		public string GetCandidateWord( DocumentView _view, ref int _startPos, ref int _endPos, ref string context )
		{
			// Use the whole edit box text
			return m_editBox.Text.Trim();
		}

		public void InsertCodeCompletion( CodeCompItem _item )
		{
			AddTag( _item.Name );
		}

		List<string> GetSuggestions( string candidate )
		{
			List<string> allTags = TagsManager.AllTags;

			// Try a dumb string.contains first
			List<string> ret = new List<string>();
			foreach( string tag in allTags )
			{
				// Matches anywhere in the tag, ignoring case.
				if ( tag.IndexOf( candidate, StringComparison.OrdinalIgnoreCase ) >= 0 )
					ret.Add( tag );
			}

			return ret;
		}
		#endregion
	}
}
