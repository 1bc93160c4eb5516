/*
 * Shows language diagnostics as a scrollable, sortable and filterable list of rows whose columns
 * line up with a header grid. Refresh pulls every diagnostic from LanguageManager.Diagnostics,
 * tallies totals per severity, drops the ones hidden by the text or severity filters, sorts the
 * rest by the current mode and marks layout dirty. The layout handler then sizes the gadget to row
 * count times row height, and the render handler draws only the rows inside the scroll panel's
 * visible range. Mouse and keyboard handlers turn positions into row indices using the same row
 * height (font line height plus RowMargin) and keep a selection set and a hovered row. A context
 * menu offers copy, select all, navigation and per-code severity settings, and the diagnostics
 * list is read and written only under padLock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Core.CoreOS.Input;
using Graphics;
using Graphics.Text;
using SharpFont;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Gadgets.TextEditor2;
using TextEditorPanel = SolbeTec.GUI.Gadgets.TextEditor2.TextEditorPanel;
using SolbeTec.GUI.Styles;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.TextEditor2;
using SolbeTec.Utils;
using Colour = SolbeTec.Core.Utils.Colour;
using irect = SolbeTec.Core.Utils.irect;
using rect = SolbeTec.Core.Utils.rect;

namespace SolbeTec.Plugins.MiscPlugins
{
	public sealed class DiagnosticsListBox : GUIBase
	{
		private DiagnosticSortBy sortByMethod;
		private string filterText;
		private bool filterErrors;
		private bool filterWarns;
		private bool filterSuggestions;

		private DocumentDiagnostic mouseOverDiagnostic;

		/// <summary>
		/// The filtered, sorted rows on screen; row index i is drawn at i times the row height.
		/// Every access in this class takes padLock.
		/// </summary>
		private readonly List<DocumentDiagnostic> diagnostics;
		/// <summary>
		/// A set, so selection has no order. Clipboard output and keyboard navigation follow its
		/// enumeration order, not the row order.
		/// </summary>
		private readonly HashSet<DocumentDiagnostic> selectedDiagnostics;

		private readonly Grid headerGrid;
		private readonly ScrollPanel scrollPanel;
		private readonly HbFontFace font;
		/// <summary>
		/// Guards diagnostics. Refresh rebuilds the list and then routes its layout update through
		/// UiDispatcher_Local, while the handlers read the list for hit tests and drawing.
		/// </summary>
		private readonly object padLock;

		/// <summary>
		/// Extra pixels added to the font line height to get each row's height. Hit testing,
		/// scrolling, layout and drawing all use that same height.
		/// </summary>
		private const int RowMargin = 8;

		/// <summary>The IDE's default font, which the rows are measured and drawn in.</summary>
		private static FontTTF Font => FontManager.GetFont( IDE.DefaultFont, IDE.DefaultFontSize );

		public DiagnosticSortBy SortByMethod
		{
			get => sortByMethod;
			// Re-sorts the rows already in the list in place, without re-reading diagnostics from
			// LanguageManager. Setting the current mode again returns early and does nothing.
			set
			{
				if( sortByMethod == value )
				{
					return;
				}

				sortByMethod = value;

				lock( padLock )
				{
					SortMessages( diagnostics, value );
				}

				DirtyLayout();
			}
		}

		public string FilterText
		{
			get => filterText;
			// Null or empty is stored as null, which turns the text filter off; anything else is
			// stored trimmed. A whitespace-only value becomes an empty string, which IndexOf finds
			// at position 0, so every row passes.
			set
			{
				if( filterText == value )
				{
					return;
				}

				filterText = string.IsNullOrEmpty( value ) ? null : value.Trim();
				Refresh();
			}
		}

		/// <summary>
		/// True hides errors: IsDiagnosticFiltered returns this flag for error rows, and a true
		/// result drops the row. The warn and suggestion flags work the same way.
		/// </summary>
		public bool FilterErrors
		{
			get => filterErrors;
			set
			{
				if( filterErrors == value )
				{
					return;
				}

				filterErrors = value;
				Refresh();
			}
		}

		public bool FilterWarns
		{
			get => filterWarns;
			set
			{
				if( filterWarns == value )
				{
					return;
				}

				filterWarns = value;
				Refresh();
			}
		}

		public bool FilterSuggestions
		{
			get => filterSuggestions;
			set
			{
				if( filterSuggestions == value )
				{
					return;
				}

				filterSuggestions = value;
				Refresh();
			}
		}

		/// <summary>
		/// Totals counted before filtering, so they still include rows hidden by the filters.
		/// </summary>
		public int ErrorCount { get; private set; }
		public int WarnCount { get; private set; }
		public int SuggestionCount { get; private set; }

		[CSS( "selection_colour", "controls the colour of the highlight behind the selected gadget" )]
		public Colour HighlightColour { get; set; } = Colour.DarkBlue;

		[CSS( "mouse_over_colour", "controls the colour of the highlight behind the gadget the dragged gadget is currently over" )]
		public Colour MouseOverColour { get; set; } = Colour.Blue;

		/// <summary>
		/// Severity icons, loaded once when the type is first used and keyed by the three
		/// severities the list counts.
		/// </summary>
		private static readonly Dictionary<DocumentDiagnosticSeverity, TextureRef> Icons = new()
		{
			[DocumentDiagnosticSeverity.Error] = LoadTexture( "${current_skin}", "Images", "Feather", "LintError.png" ),
			[DocumentDiagnosticSeverity.Warn] = LoadTexture( "${current_skin}", "Images", "Feather", "LintWarn.png" ),
			[DocumentDiagnosticSeverity.Hint] = LoadTexture( "${current_skin}", "Images", "Feather", "LintSuggestion.png" )
		};

		/// <summary>
		/// headerGrid is required because rendering reads its column positions. The handlers
		/// registered here make up all of the gadget's input and drawing behaviour.
		/// </summary>
		public DiagnosticsListBox( Grid headerGrid, ScrollPanel scrollPanel ) : base( "grid_container" )
		{
			this.headerGrid = headerGrid ?? throw new ArgumentNullException( nameof( headerGrid ) );
			this.scrollPanel = scrollPanel;
			this.font = HbFontManager.GetFont( Font.FamilyName );
			this.diagnostics = new List<DocumentDiagnostic>( 256 );
			this.selectedDiagnostics = new HashSet<DocumentDiagnostic>( 4 );
			this.padLock = new object();

			OnLayoutUpdate.DoEveryTime( HandleOnLayoutUpdate );
			OnRender.DoEveryTime( HandleOnRender );
			OnMouseLeftDoubleClick.DoEveryTime( HandleMouseLeftDoubleClick );
			OnMouseDown.DoEveryTime( HandleMouseDown );
			OnMouseOver.DoEveryTime( HandleMouseOver );
			OnMouseMove.DoEveryTime( HandleMouseMove );
			OnKeyDown.DoEveryTime( HandleKeyDown );
		}

		/// <summary>
		/// Rebuilds the rows from scratch under the lock. It also resets the severity counts, so
		/// call it after the filters or LanguageManager's diagnostics change. Pass false to skip
		/// the layout update.
		/// </summary>
		public void Refresh( bool refreshUi = true )
		{
			lock( padLock )
			{
				this.diagnostics.Clear();

				var errorCount = 0;
				var warnCount = 0;
				var suggestionCount = 0;

				foreach( List<DocumentDiagnostic> diagnostics in LanguageManager.Diagnostics.Values )
				{
					for( var i = 0; i < diagnostics.Count; i++ )
					{
						DocumentDiagnostic diagnostic = diagnostics[ i ];

						if( diagnostic.Severity == DocumentDiagnosticSeverity.Error )
						{
							errorCount++;
						}
						else if( diagnostic.Severity == DocumentDiagnosticSeverity.Warn )
						{
							warnCount++;
						}
						else if( diagnostic.Severity == DocumentDiagnosticSeverity.Hint )
						{
							suggestionCount++;
						}

						// Counting happens before this check, so a hidden diagnostic still adds to
						// its severity total.
						if( IsDiagnosticFiltered( diagnostic ) )
						{
							continue;
						}

						this.diagnostics.Add( diagnostic );
					}
				}

				ErrorCount = errorCount;
				WarnCount = warnCount;
				SuggestionCount = suggestionCount;

				// The new list must be sorted before the lock is released, or readers would
				// briefly see rows in source order.
				SortMessages( this.diagnostics, sortByMethod );
			}

			if( refreshUi )
			{
				// The layout update is handed to UiDispatcher_Local instead of calling DirtyLayout
				// directly.
				UiDispatcher_Local.Invoke( Invoke );
				return;
			}

			void Invoke() => DirtyLayout();
		}

		/// <summary>
		/// Empties the rows but leaves selectedDiagnostics untouched. ClearAll does the opposite.
		/// </summary>
		public void Clear()
		{
			lock( padLock )
			{
				this.diagnostics.Clear();
			}

			DirtyLayout();
		}

		/// <summary>
		/// Writes one line per selected diagnostic: the first letter of the severity name, then
		/// code, message, asset name and start line:column. Line and column are written as stored,
		/// without the +1 the rows show. For example, "E X12 msg asset 4:2".
		/// </summary>
		public void CopySelectedMessagesToClipboard()
		{
			var builder = new StringBuilder( this.selectedDiagnostics.Count * 64 );

			foreach( DocumentDiagnostic diagnostic in this.selectedDiagnostics )
			{
				builder.Append( diagnostic.Severity.ToString()[ 0 ] );
				builder.Append( ' ' );
				builder.Append( diagnostic.Code );
				builder.Append( ' ' );
				builder.Append( diagnostic.Message );
				builder.Append( ' ' );
				builder.Append( diagnostic.AssetName );
				builder.Append( ' ' );
				builder.Append( diagnostic.StartLine );
				builder.Append( ':' );
				builder.Append( diagnostic.StartColumn );
				builder.Append( '\n' );
			}

			SystemClipboard.SetText( builder.ToString() );
		}

		/// <summary>
		/// Selects only the rows currently shown, so diagnostics hidden by filters are not
		/// included.
		/// </summary>
		public void SelectAll()
		{
			this.selectedDiagnostics.Clear();

			lock( padLock )
			{
				foreach( DocumentDiagnostic diagnostic in this.diagnostics )
				{
					this.selectedDiagnostics.Add( diagnostic );
				}
			}

			DirtyLayout();
		}

		/// <summary>
		/// Clears the selection only; the rows stay.
		/// </summary>
		public void ClearAll()
		{
			this.selectedDiagnostics.Clear();

			DirtyLayout();
		}

		/// <summary>
		/// Moves a single selection with the arrow, page, Home and End keys, wrapping past either
		/// end, then scrolls the parent so the row is fully visible. Enter jumps to each selected
		/// diagnostic. It returns false on every path.
		/// </summary>
		private bool HandleKeyDown(Key key, global::Core.CoreOS.Input.Scancode scancode, KeyModifiers modifiers, bool repeat )
		{
			lock( padLock )
			{
				if( this.diagnostics.Count == 0 )
				{
					return false;
				}

				var textHeight = ( int )Font.RequestedSize;
				var boxHeight = this.font.GetLineHeight( textHeight ) + RowMargin;
				// With nothing selected, FirstOrDefault gives null and IndexOf gives -1. Down then
				// lands on row 0, and Up gives -2, which wraps to the last row.
				int selectionIndex = this.diagnostics.IndexOf( this.selectedDiagnostics.FirstOrDefault() );

				switch( key )
				{
					case Key.Down:
						selectionIndex += 1;
						break;
					case Key.Up:
						selectionIndex -= 1;
						break;
					case Key.PageDown:
						// Moves by as many whole rows as fit in the page. For example, a 400 px
						// page with 20 px rows moves 20 rows.
						selectionIndex += ( int )this.parent.VerticalPageSize / boxHeight;
						break;
					case Key.PageUp:
						selectionIndex -= ( int )this.parent.VerticalPageSize / boxHeight;
						break;
					case Key.Home:
						selectionIndex = 0;
						break;
					case Key.End:
						selectionIndex = this.diagnostics.Count - 1;
						break;
					case Key.Enter:
					case Key.NumPadEnter:
						foreach( DocumentDiagnostic diagnostic in this.selectedDiagnostics )
						{
							diagnostic.GoToInDocument();
						}

						return false;
					default:
						return false;
				}

				if( selectionIndex < 0 )
				{
					selectionIndex = this.diagnostics.Count - 1;
				}
				else if( selectionIndex >= this.diagnostics.Count )
				{
					selectionIndex = 0;
				}

				this.selectedDiagnostics.Clear();
				this.selectedDiagnostics.Add( this.diagnostics[ selectionIndex ] );

				// The selected row's top relative to the viewport. For example, row 25 with 20 px
				// rows and scroll 100 gives 400. With a 400 px page, remainder is 400 - 420 = -20,
				// so the scroll grows by 20 to 120.
				float selectedLocation = selectionIndex * boxHeight - this.parent.VerticalScrollValue;
				float remainder = this.parent.VerticalPageSize - ( selectedLocation + boxHeight );
				if( selectedLocation < 0 )
				{
					this.parent.VerticalScrollValue += selectedLocation;
				}
				else if( remainder < 0.0f )
				{
					this.parent.VerticalScrollValue -= remainder;
				}

				return false;
			}
		}

		private void HandleMouseMove( float mouseX, float mouseY, eMouseButtons buttons )
		{
			// Uses the window manager's mouse position instead of the handler's arguments, and
			// clears the hover only once the pointer is outside this gadget.
			if( !WindowManager.MouseIsOverGadget( this, SolbeTec.IDE.WindowManager.MouseX, SolbeTec.IDE.WindowManager.MouseY ) && this.mouseOverDiagnostic != null )
			{
				this.mouseOverDiagnostic = null;
				DirtyLayout();
			}
		}

		private void HandleMouseDown( float mouseX, float mouseY, eMouseButtons buttons )
		{
			if( buttons.HasFlag( eMouseButtons.Left ) )
			{
				// Without Ctrl, a left click replaces the selection, and a click below the last
				// row leaves nothing selected. With Ctrl, the clicked row is added; an already
				// selected row stays selected.
				if( !KeyboardManager.IsKeyDown( Key.LeftControl ) && !KeyboardManager.IsKeyDown( Key.RightControl ) )
				{
					this.selectedDiagnostics.Clear();
				}

				DocumentDiagnostic message = GetMouseOverGadget( mouseX, mouseY );
				if( message != null )
				{
					this.selectedDiagnostics.Add( message );
				}

				DirtyLayout();
			}
			else if( buttons.HasFlag( eMouseButtons.Right ) )
			{
				DocumentDiagnostic message = GetMouseOverGadget( mouseX, mouseY );

				// if only one item is selected, unselect it
				if( this.selectedDiagnostics.Count == 1 )
				{
					this.selectedDiagnostics.Clear();
				}

				if( message != null )
				{
					this.selectedDiagnostics.Add( message );
				}

				DirtyLayout();
				// The menu is built after the selection changes, because its single-selection
				// entries depend on the new selection.
				InvokeContextMenu();
			}
		}

		private void HandleMouseOver( float mouseX, float mouseY, eMouseButtons buttons )
		{
			DocumentDiagnostic message = GetMouseOverGadget( mouseX, mouseY );
			if( message != this.mouseOverDiagnostic )
			{
				this.mouseOverDiagnostic = message;
				DirtyLayout();
			}
		}

		private void HandleMouseLeftDoubleClick( float mouseX, float mouseY, eMouseButtons buttons )
		{
			DocumentDiagnostic message = GetMouseOverGadget( mouseX, mouseY );
			if( message != null )
			{
				message.GoToInDocument();

				// Navigation happens before the selection is updated, using the clicked row
				// whatever else is selected.
				if( !KeyboardManager.IsKeyDown( Key.LeftControl ) && !KeyboardManager.IsKeyDown( Key.RightControl ) )
				{
					this.selectedDiagnostics.Clear();
				}

				this.selectedDiagnostics.Add( message );
				DirtyLayout();
			}
		}

		/// <summary>
		/// The row under the mouse, or null. It ignores its arguments and uses the window manager's
		/// Y minus the content top, divided by the row height. For example, 65 px down with 20 px
		/// rows gives row 3.
		/// </summary>
		private DocumentDiagnostic GetMouseOverGadget( float mouseX, float mouseY )
		{
			var textHeight = ( int )Font.RequestedSize;
			var hoverIndex = ( int )( ( SolbeTec.IDE.WindowManager.MouseY - Layout.AbsoluteContentRect.y ) / ( this.font.GetLineHeight( textHeight ) + RowMargin ) );
			lock( padLock )
			{
				return hoverIndex >= 0 && hoverIndex < this.diagnostics.Count ? this.diagnostics[ hoverIndex ] : null;
			}
		}

		/// <summary>
		/// Resizes the gadget's area so its height equals row count times row height, which lets
		/// the surrounding scroll panel scroll through every row.
		/// </summary>
		private void HandleOnLayoutUpdate( bool updated, rect contentArea, rect clipArea )
		{
			if( !updated )
			{
				return;
			}

			float contentHeight;
			lock( padLock )
			{
				contentHeight = this.diagnostics.Count * ( this.font.GetLineHeight( Font.FontHeight ) + RowMargin );
			}

			Layout.AdjustAreaDimensions( GUILayout.DPIPixelToScreenConversion, 0, contentHeight - contentArea.h, true );
			Layout.AdjustAreaPositions( 0, -( contentArea.y - ( contentHeight - contentArea.h ) ) );
		}

		private void HandleOnRender( TimeSpan deltaTime, rect contentArea )
		{
			var textHeight = ( int )Font.RequestedSize;

			// The visible band comes from scrollPanel, in the same coordinates as the row tops
			// (index times row height).
			float visibleTop = this.scrollPanel.VerticalScrollValue;
			float visibleBottom = visibleTop + this.scrollPanel.VerticalPageSize;

			float rowHeight = this.font.GetLineHeight( textHeight ) + RowMargin;

			// Each column's text starts 6 px right of the matching header grid column, columns 1
			// to 5. Column 0 holds the severity icon at a fixed 8 px inset.
			float aLeft = this.headerGrid[ 1, 0 ].Left.value + 6;
			float bLeft = this.headerGrid[ 2, 0 ].Left.value + 6;
			float cLeft = this.headerGrid[ 3, 0 ].Left.value + 6;
			float dLeft = this.headerGrid[ 4, 0 ].Left.value + 6;
			float eLeft = this.headerGrid[ 5, 0 ].Left.value + 6;

			lock( padLock )
			{
				// Starts one row before the first visible row and ends one row past the last
				// visible one, capped at the row count. For example, scroll 100, page 400 and 20
				// px rows draw indices 4 to 25. The check below skips rows that fall fully
				// outside.
				int firstMessageIndex = Math.Max( 0, ( int )( visibleTop / rowHeight ) - 1 );
				int visibleCount = Math.Min( this.diagnostics.Count, ( int )( visibleBottom / rowHeight ) + 1 );
				for( int messageIndex = firstMessageIndex; messageIndex < visibleCount; messageIndex++ )
				{
					float top = messageIndex * rowHeight;
					DocumentDiagnostic message = this.diagnostics[ messageIndex ];
					if( top + rowHeight < visibleTop || top > visibleBottom )
					{
						continue;
					}

					// Hover takes priority over selection. Rows that are neither get no fill, but
					// MarginColour is still used for the back plates.
					Colour backColor = MarginColour;
					if( message == this.mouseOverDiagnostic )
					{
						backColor = MouseOverColour;

						Scene.DrawQuad( contentArea.left, top, contentArea.w, rowHeight, backColor );
					}
					else if( this.selectedDiagnostics.Contains( message ) )
					{
						backColor = HighlightColour;

						Scene.DrawQuad( contentArea.left, top, contentArea.w, rowHeight, backColor );
					}

					float baseline = top + 4;

					RenderTexture( Icons[ message.Severity ], contentArea.left + 8, baseline, null, null, null, Colour.White );

					// Text.Draw returns the drawn width. If a column's text is wider than its
					// column, RenderBackPlate paints over the overflow from 18 px before the next
					// column to the right edge, and the later columns are drawn on top of it.
					RenderBackPlate( Text.Draw( ( int )aLeft, ( int )baseline, message.Code ?? "-", this.font, textHeight, ContentColour ), rowHeight, top, aLeft, bLeft - 18, contentArea.right, backColor );
					RenderBackPlate( Text.Draw( ( int )bLeft, ( int )baseline, message.Message, this.font, textHeight, ContentColour ), rowHeight, top, bLeft, cLeft - 18, contentArea.right, backColor );

					if( AssetIconCache.TryGetOrCreate( message.SourceAsset, out TextureRef? texture, out irect? region ) )
					{
						int targetWidth, targetHeight, targetOffsetX, targetOffsetY;
						// Fits the asset icon inside a 16 px square, keeping its aspect ratio and
						// centring it. For example, a 32x64 region becomes 8x16 with an X offset
						// of 4.
						if( region.w < region.h )
						{
							targetWidth = ( int )( ( float )region.w / region.h * 16 );
							targetHeight = 16;
							targetOffsetX = ( 16 - targetWidth ) / 2;
							targetOffsetY = 0;
						}
						else
						{
							targetWidth = 16;
							targetHeight = ( int )( ( float )region.h / region.w * 16 );
							targetOffsetX = 0;
							targetOffsetY = ( 16 - targetHeight ) / 2;
						}

						RenderTexture( texture, cLeft + targetOffsetX, baseline + targetOffsetY, targetWidth, targetHeight, region, StyleManager.DefaultFontIconColour );
					}

					// The asset name is pushed right by one row height plus 4 px to clear the
					// icon.
					RenderBackPlate( Text.Draw( ( int )( cLeft + rowHeight + 4 ), ( int )baseline, message.AssetName, this.font, textHeight, ContentColour ), rowHeight, top, cLeft + rowHeight + 4, dLeft - 18, contentArea.right, backColor );
					// Lines and columns are stored zero-based and shown one-based. The last column
					// has no back plate because nothing follows it.
					RenderBackPlate( Text.Draw( ( int )dLeft, ( int )baseline, ( message.StartLine + 1 ).ToString(), this.font, textHeight, ContentColour ), rowHeight, top, dLeft, eLeft - 18, contentArea.right, backColor );
					Text.Draw( ( int )eLeft, ( int )baseline, ( message.StartColumn + 1 ).ToString(), this.font, textHeight, ContentColour );
				}
			}
		}

		private void InvokeContextMenu()
		{
			var menu = new ContextMenu();
			menu.AddEntry( "Copy", null, KeyboardShortcutManager.GetHotkeyByName( "Copy" )?.Name, CopySelectedMessagesToClipboard );
			menu.AddEntry( "Select All", null, KeyboardShortcutManager.GetHotkeyByName( "Select All" )?.Name, SelectAll );

			// Navigation and severity entries are offered only when exactly one row is selected;
			// Copy and Select All are always present.
			DocumentDiagnostic message = this.selectedDiagnostics.Count == 1 ? this.selectedDiagnostics.First() : null;
			if( message != null )
			{
				menu.AddSeparator();
				menu.AddEntry( "Go to Issue", message.GoToInDocument );

				ContextMenu severityMenu = menu.AddSubMenu( $"Configure '{message.Code}' Severity" );
				severityMenu.AddEntry( "Error", () =>
				{
					// Each severity choice updates the lint rule for this code and saves the
					// settings at once. The list itself is not refreshed here.
					TextEditorPanel.FeatherSettings.LintRule.Get( message.Code ).Type = LintType.Error;
					TextEditorPanel.FeatherSettings.Save();
				} );
				severityMenu.AddEntry( "Warn", () =>
				{
					TextEditorPanel.FeatherSettings.LintRule.Get( message.Code ).Type = LintType.Warn;
					TextEditorPanel.FeatherSettings.Save();
				} );
				severityMenu.AddEntry( "Suggestion", () =>
				{
					TextEditorPanel.FeatherSettings.LintRule.Get( message.Code ).Type = LintType.Suggestion;
					TextEditorPanel.FeatherSettings.Save();
				} );
				severityMenu.AddEntry( "Ignore", () =>
				{
					TextEditorPanel.FeatherSettings.LintRule.Get( message.Code ).Type = LintType.Ignore;
					TextEditorPanel.FeatherSettings.Save();
				} );
				severityMenu.AddSeparator();
				severityMenu.AddEntry( "Go To Preference", () =>
				{
					// Open to the specific diagnostic node
					Command.execute( "open_prefs_tree", $"cloud.Feather Settings.Message Severity.{message.Code}" );
				} );
			}

			menu.ActivateMenuAtMousePos( this );
		}

		/// <summary>
		/// Paints from bLeft to cLeft across the row, but only when the text width exceeds the
		/// space between aLeft and bLeft.
		/// </summary>
		private static void RenderBackPlate( float width, float height, float top, float aLeft, float bLeft, float cLeft, Colour backColor )
		{
			if( width > bLeft - aLeft )
			{
				Scene.DrawQuad( bLeft, top, cLeft - bLeft, height, backColor );
			}
		}

		/// <summary>
		/// A null region maps the whole texture (UVs 0 to 1); otherwise the region's pixels are
		/// divided by the texture size. A null width or height falls back to the texture's own
		/// size.
		/// </summary>
		private static void RenderTexture( TextureRef texture, float x, float y, float? width, float? height, irect? region, Colour color )
		{
			if( texture == null )
			{
				throw new ArgumentNullException( nameof( texture ) );
			}

			float u0, v0, u1, v1;
			if( region is null )
			{
				u0 = 0;
				v0 = 0;
				u1 = 1;
				v1 = 1;
			}
			else
			{
				float w = texture.width;
				float h = texture.height;
				u0 = region.x / w;
				v0 = region.y / h;
				u1 = ( region.x + region.w ) / w;
				v1 = ( region.y + region.h ) / h;
			}

			// Six vertices, enough for the two triangles that RenderImage adds.
			var builder = new PrimitiveBuilder<VertexFormatXYCUV>( ePrimType.TriList, 6, "Icon" ).SetTexture1( texture );
			RenderImage( builder, x, y, x + ( width ?? texture.width ), y + ( height ?? texture.height ), u0, v0, u1, v1, color );
			builder.End();
		}

		private static void RenderImage( PrimitiveBuilder<VertexFormatXYCUV> builder, float left, float top, float right, float bottom, float u0, float v0, float u1, float v1, Colour col )
		{
			// Corners are floored to whole pixels before the quad is split along its top-left to
			// bottom-right diagonal into two triangles.
			left = ( float )Math.Floor( left );
			top = ( float )Math.Floor( top );
			right = ( float )Math.Floor( right );
			bottom = ( float )Math.Floor( bottom );
			builder.AddXYCUV( left, top, col, u0, v0 );
			builder.AddXYCUV( right, top, col, u1, v0 );
			builder.AddXYCUV( right, bottom, col, u1, v1 );
			builder.AddXYCUV( right, bottom, col, u1, v1 );
			builder.AddXYCUV( left, bottom, col, u0, v1 );
			builder.AddXYCUV( left, top, col, u0, v0 );
		}

		/// <summary>
		/// Sorts in place. Descending modes reverse only the primary key; tie-breakers (asset, then
		/// line, then column, and so on) stay ascending. Code and asset compare ordinally, messages
		/// compare with the invariant culture, and an unlisted mode leaves the order unchanged.
		/// </summary>
		private static void SortMessages( List<DocumentDiagnostic> diagnostics, DiagnosticSortBy sortByMethod )
		{
			switch( sortByMethod )
			{
				case DiagnosticSortBy.Code:
					diagnostics.Sort( ( x, y ) =>
					{
						int result = string.Compare( x.Code, y.Code, StringComparison.Ordinal );
						result = result != 0 ? result : string.CompareOrdinal( x.AssetName, y.AssetName );
						result = result != 0 ? result : x.StartLine.CompareTo( y.StartLine );
						result = result != 0 ? result : x.StartColumn.CompareTo( y.StartColumn );
						return result;
					} );
					break;
				case DiagnosticSortBy.CodeDescending:
					diagnostics.Sort( ( x, y ) =>
					{
						int result = string.Compare( y.Code, x.Code, StringComparison.Ordinal );
						result = result != 0 ? result : string.CompareOrdinal( x.AssetName, y.AssetName );
						result = result != 0 ? result : x.StartLine.CompareTo( y.StartLine );
						result = result != 0 ? result : x.StartColumn.CompareTo( y.StartColumn );
						result = result != 0 ? result : string.Compare( x.Message, y.Message, StringComparison.InvariantCulture );
						return result;
					} );
					break;
				case DiagnosticSortBy.Message:
					diagnostics.Sort( ( x, y ) =>
					{
						int result = string.Compare( x.Message, y.Message, StringComparison.InvariantCulture );
						result = result != 0 ? result : string.CompareOrdinal( x.AssetName, y.AssetName );
						result = result != 0 ? result : x.StartLine.CompareTo( y.StartLine );
						result = result != 0 ? result : x.StartColumn.CompareTo( y.StartColumn );
						result = result != 0 ? result : string.Compare( x.Code, y.Code, StringComparison.Ordinal );
						return result;
					} );
					break;
				case DiagnosticSortBy.MessageDescending:
					diagnostics.Sort( ( x, y ) =>
					{
						int result = string.Compare( y.Message, x.Message, StringComparison.InvariantCulture );
						result = result != 0 ? result : string.CompareOrdinal( x.AssetName, y.AssetName );
						result = result != 0 ? result : x.StartLine.CompareTo( y.StartLine );
						result = result != 0 ? result : x.StartColumn.CompareTo( y.StartColumn );
						result = result != 0 ? result : string.Compare( x.Code, y.Code, StringComparison.Ordinal );
						return result;
					} );
					break;
				case DiagnosticSortBy.Resource:
					diagnostics.Sort( ( x, y ) =>
					{
						int result = string.CompareOrdinal( x.AssetName, y.AssetName );
						result = result != 0 ? result : x.StartLine.CompareTo( y.StartLine );
						result = result != 0 ? result : x.StartColumn.CompareTo( y.StartColumn );
						result = result != 0 ? result : string.Compare( x.Code, y.Code, StringComparison.Ordinal );
						result = result != 0 ? result : string.Compare( x.Message, y.Message, StringComparison.InvariantCulture );
						return result;
					} );
					break;
				case DiagnosticSortBy.ResourceDescending:
					diagnostics.Sort( ( x, y ) =>
					{
						int result = string.CompareOrdinal( y.AssetName, x.AssetName );
						result = result != 0 ? result : x.StartLine.CompareTo( y.StartLine );
						result = result != 0 ? result : x.StartColumn.CompareTo( y.StartColumn );
						result = result != 0 ? result : string.Compare( x.Code, y.Code, StringComparison.Ordinal );
						result = result != 0 ? result : string.Compare( x.Message, y.Message, StringComparison.InvariantCulture );
						return result;
					} );
					break;
			}
		}

		/// <summary>
		/// Returns true when the row should be hidden. A text mismatch hides a row first, severity
		/// None is always hidden, and severities other than the named ones are shown.
		/// </summary>
		[MethodImpl( MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization )]
		private bool IsDiagnosticFiltered( DocumentDiagnostic diagnostic )
		{
			if( filterText != null && !CheckMessageMatchesFilterText( diagnostic ) )
			{
				return true;
			}

			return diagnostic.Severity switch
			{
				DocumentDiagnosticSeverity.None => true,
				DocumentDiagnosticSeverity.Error => FilterErrors,
				DocumentDiagnosticSeverity.Warn => FilterWarns,
				DocumentDiagnosticSeverity.Hint => FilterSuggestions,
				_ => false
			};
		}

		/// <summary>
		/// A row matches if the filter text appears anywhere, ignoring case, in its code (ordinal),
		/// message or asset name (invariant culture).
		/// </summary>
		private bool CheckMessageMatchesFilterText( DocumentDiagnostic diagnostic )
		{
			if( diagnostic.Code.IndexOf( filterText, StringComparison.OrdinalIgnoreCase ) >= 0 )
			{
				return true;
			}

			if( diagnostic.Message.IndexOf( filterText, StringComparison.InvariantCultureIgnoreCase ) >= 0 )
			{
				return true;
			}

			if( diagnostic.AssetName.IndexOf( filterText, StringComparison.InvariantCultureIgnoreCase ) >= 0 )
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Joins the segments with RalvoVel.Combine, then loads the image and wraps it as a
		/// texture. It runs during static initialisation for Icons.
		/// </summary>
		private static TextureRef LoadTexture( params string[] paths )
		{
			if( paths == null )
			{
				throw new ArgumentNullException( nameof( paths ) );
			}

			return TextureManager.Create( ImageManager.Load( RalvoVel.Combine( paths ), false ) );
		}
	}
}
