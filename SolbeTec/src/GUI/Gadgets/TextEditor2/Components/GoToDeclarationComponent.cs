/*
 * Handles go-to-definition, inline definition preview and find-usages for a text editor panel,
 * triggered by hotkeys, Control-click or middle-click, and context-menu entries. GoToDefinition
 * asks the document's language client for a definition link and defers Open to the next
 * pre-process pass. Open sends help links to the help command or to a hover-based markdown
 * preview, web addresses to the browser, and project assets either to an inline preview window or
 * to a focused editor view. FindUsages sends a workspace-symbols query built from the file URI and
 * cursor position, maps each hit to a search Result with one line of context read from disk, and
 * writes the results to the search output after layout. The component also tracks a pushed hand
 * cursor while the modifier is held over a URL token, and one inline preview, cleared when that
 * window is destroyed.
 */
using Command = SolbeTec.Plugins.Command;
using Core.CoreOS.Graphics;
using Core.CoreOS.Input;
using Core.CoreOS.System;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.KeyboardShortcuts;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.TextEditor2;
using SolbeTec.TextEditor2.TextMate;
using static SolbeTec.Utils.SearchReplace;

namespace SolbeTec.GUI.Gadgets.TextEditor2.Components
{
	public sealed class GoToDeclarationComponent : TextEditorComponent
	{
		/// <summary>
		/// Two-row grid with a header row holding a caption and close button above the preview
		/// gadget; it is embedded in a host TextEditorPanel below the cursor line, whose
		/// VerticalOffset is raised to make room for it.
		/// </summary>
		private sealed class InlineDocumentPreviewWindow : Grid
		{
			/// <summary>
			/// Fallback colour for when the theme leaves the gutter background or document divider
			/// colour null.
			/// </summary>
			private static readonly Colour DefaultColor = new Colour(62, 184, 230, 255);

			private sealed class HeaderGadget : StackPanel
			{
				private readonly InlineDocumentPreviewWindow window;

				public HeaderGadget(InlineDocumentPreviewWindow window, string name, string iconPath) : base()
				{
					if (window == null) throw new ArgumentNullException(nameof(window));
					this.window = window;

					var color = TextEditorPanel.Theme.TmTheme.GutterBackground;
					color ??= DefaultColor;

					// Right-to-left stacking puts the close button, which is added first, at the
					// right edge, with the caption label to its left.
					StackOrder = eStackOrder.RightToLeft;
					Right = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel, false);
					Width = new GUIAlignmentInput(100, eGUIAlignmentMode.Pixel, true);
					ContentColour = color;

					var close = new Button(eButtonFlags.None, "tab_close_button");
					close.StyleName = "tab_close_" + close.StyleName;
					close.StyleName = "tab_item_close_button";
					// Clicking close runs the owning window's Close, which detaches it from the
					// host panel.
					close.OnButtonClick.DoEveryTime(window.Close);

					AddChildGadget(close);
					AddChildGadget(new IconLabel() { Caption = name, FontImagePath = iconPath, MarginRight = new GUIAlignmentInput(10, eGUIAlignmentMode.Pixel, true) });
				}
			}

			private TextEditorPanel attachedPanel;
			private SolbeTec.TextEditor2.Text.TextBufferLine attachedLine;

			/// <summary>
			/// Private; instances come from the TryCreateNew overloads.
			/// </summary>
			private InlineDocumentPreviewWindow(GUIBase preview, string caption, string iconPath) : base(1, 2, "grid_container")
			{
				Left = new GUIAlignmentInput(0, eGUIAlignmentMode.Pixel, false);
				Width = new GUIAlignmentInput(100, eGUIAlignmentMode.Percentage, false);
				
				GridResizeMode = eGridResizeMode.ResizeGrid;
				// One full-width column; row 0 is fixed at 16 pixels for the header and row 1
				// takes the remaining height.
				GridColumnLayout[0] = new GridLayout(100, eGridLayoutMode.Percentage, false);
				GridRowLayout[0] = new GridLayout(16, eGridLayoutMode.Pixel, true);
				GridRowLayout[1] = new GridLayout(1, eGridLayoutMode.RemainderProportion, false);

				var gutterColor = TextEditorPanel.Theme.TmTheme.GutterDocumentDivider;
				gutterColor ??= DefaultColor;

				preview.ContentColour = TextEditorPanel.Theme.TmTheme.Background;
				// One-pixel insets and margins on every side, coloured with the divider colour,
				// draw a thin border around the preview.
				preview.Left = new GUIAlignmentInput(1, eGUIAlignmentMode.Pixel, true);
				preview.Top = new GUIAlignmentInput(1, eGUIAlignmentMode.Pixel, true);
				preview.Bottom = new GUIAlignmentInput(1, eGUIAlignmentMode.Pixel, true);
				preview.Right = new GUIAlignmentInput(1, eGUIAlignmentMode.Pixel, true);
				preview.Margin = [
					new GUIAlignmentInput(1, eGUIAlignmentMode.Pixel, true),
					new GUIAlignmentInput(1, eGUIAlignmentMode.Pixel, true),
					new GUIAlignmentInput(1, eGUIAlignmentMode.Pixel, true),
					new GUIAlignmentInput(1, eGUIAlignmentMode.Pixel, true)];
				preview.MarginColour = gutterColor;

				this[0, 0].AddChildGadget(new HeaderGadget(this, caption, iconPath));
				this[0, 1].AddChildGadget(preview);

				// Escape closes the window when it has key focus; AttachToTextEditorPanel also
				// hooks the same handler onto the host panel.
				OnKeyDown.DoEveryTime(InlineDocumentPreviewWindow_OnKeyDown);
			}

			private bool InlineDocumentPreviewWindow_OnKeyDown(Key key, Scancode _, KeyModifiers __, bool ___)
			{
				if (key == Key.Escape)
				{
					Close();
					return true;
				}
				return false;
			}

			public void AttachToTextEditorPanel(TextEditorPanel host)
			{
				if (host == null) throw new ArgumentNullException(nameof(host));
				if (attachedPanel != null) return;

				var previewHeight = (int)(host.LineHeight * 10);
				Left = new GUIAlignmentInput(host.Window.ScrollPanel.HorizontalScrollValue, eGUIAlignmentMode.Pixel, false);
				Top = new GUIAlignmentInput((host.Cursor.Line + 1) * host.LineHeight, eGUIAlignmentMode.Pixel, false);
				Height = new GUIAlignmentInput(previewHeight, eGUIAlignmentMode.Pixel, false);
				Width = new GUIAlignmentInput(host.Window.ScrollPanel.HorizontalPageSize, eGUIAlignmentMode.Pixel, false);
				
				// Setting the cursor line's VerticalOffset to the preview height reserves room for
				// the window; Close resets it to 0.
				host.Document.Lines[host.Cursor.Line].VerticalOffset = previewHeight;
				host.AddChildGadget(this);

				attachedPanel = host;
				// The line object is stored, not its index, so Close resets the offset on that
				// same line even if the cursor has moved.
				attachedLine = host.Document.Lines[host.Cursor.Line];
				// Close removes both of these handlers again.
				host.Window.ScrollPanel.OnScroll.DoEveryTime(Host_ScrollPanel_OnScroll);
				host.OnKeyDown.DoEveryTime(InlineDocumentPreviewWindow_OnKeyDown);
			}

			/// <summary>
			/// Only horizontal scrolls move the window, which keeps its left edge aligned with the
			/// visible area.
			/// </summary>
			private void Host_ScrollPanel_OnScroll(eGUIDirection scrollDirection, float value)
			{
				if (scrollDirection == eGUIDirection.Horizontal)
				{
					Left = new GUIAlignmentInput(value, eGUIAlignmentMode.Pixel, false);
				}
			}

			/// <summary>
			/// Does nothing if the window was never attached; otherwise it unhooks the host
			/// handlers, clears the line offset, removes itself from the host and destroys itself.
			/// </summary>
			public void Close()
			{
				if (attachedPanel == null) return;
				attachedPanel.Window.ScrollPanel.OnScroll.Remove(Host_ScrollPanel_OnScroll);
				attachedPanel.OnKeyDown.Remove(InlineDocumentPreviewWindow_OnKeyDown);
				attachedLine.VerticalOffset = 0;
				attachedPanel.RemoveGadget(this);
				Destroy();
			}

			/// <summary>
			/// Returns null when the asset cannot be resolved to an element and owner. The caption
			/// and icon come from the owner's matching document link when the owner provides text;
			/// otherwise the caption is the element's path and there is no icon.
			/// </summary>
			public static InlineDocumentPreviewWindow TryCreateNew(ResourceBase asset, int line, int startColumn, int endColumn)
			{
				if (!DocumentWorkspaceManager.TryResolveAssetHierarchy(asset, out var element, out var owner))
					return null;

				string name;
				string icon;

				if (owner is IProvideText textProvider && textProvider.DocumentLinks.FirstOrDefault(x => x.Resource == element) is { } link)
				{
					name = Language.GetString(link.Name, link.NameArguments);
					icon = link.IconPath;
				}
				else
				{
					name = element.GetPath();
					icon = null;
				}

				// The preview is a DocumentPreviewWindow for the owner, and its text editor view,
				// if one exists, is looked up so the target can be shown once layout has run.
				var document = new DocumentPreviewWindow(owner, element);
				var inline = new InlineDocumentPreviewWindow(document, name, icon);
				
				var view = document.GetPanelForAsset<TextEditorPanel>(owner);
				// We need to wait for layout completion
				WindowManager.OnPostLayout.DoOnce(() =>
				{
					if (view != null)
					{
						// If we don't jitter the scroll position the whole window will be redrawn twice
						view.Cursor.Set(line + 10, startColumn, eCursorMode.Line);
						view.Cursor.Set(line, startColumn, eCursorMode.Line);
						// Equal start and end columns mark a position only, so no selection is
						// made.
						if (startColumn != endColumn)
						{
							view.Selection.Set(line, startColumn, line, endColumn);
						}
					}
				});

				return inline;
			}

			/// <summary>
			/// Wraps any gadget, such as the markdown hover preview, with a fixed caption and no
			/// icon; this overload never returns null.
			/// </summary>
			public static InlineDocumentPreviewWindow TryCreateNew(GUIBase panel)
			{
				return new InlineDocumentPreviewWindow(panel, "Manual", null);
			}
		}

		/// <summary>
		/// Id of the hand cursor pushed while the mouse is over a URL with the modifier held, or -1
		/// when none is pushed.
		/// </summary>
		private int cursorId;
		/// <summary>
		/// The inline preview currently open, if any; its OnDestroyed handler clears this field.
		/// </summary>
		private InlineDocumentPreviewWindow preview;

		public override int Priority => 100;

		public GoToDeclarationComponent(TextEditorPanel panel) : base(panel)
		{
			cursorId = -1;
		}

		public override bool OnKeyDown(Key key, Scancode scanCode, KeyModifiers modifiers, bool repeat)
		{
			// The modifier is Control on Windows and Meta elsewhere; a key event without it drops
			// the pushed hand cursor, because the hover state needs the modifier held.
			var modifierType = global::Core.CoreOS.System.Platform.OSType == global::Core.CoreOS.System.OSType.Windows ? (KeyModifiers.Control | KeyModifiers.RightControl) : (KeyModifiers.Meta | KeyModifiers.RightMeta);
			if ((modifiers & modifierType) == 0 && cursorId != -1)
			{
				IDE.WindowManager.RemoveCursor(cursorId);
				cursorId = -1;
			}

			// The preview hotkey is tested before go-to, so it wins if both match. The method
			// returns true only when one of the three hotkeys matched.
			if (Hotkey.IsPressed("PreviewDefinitionHotkey"))
			{
				GoToDefinition(Cursor.Line, Cursor.Character, true);
			}
			else if (Hotkey.IsPressed("GoToDefinitionHotkey"))
			{
				GoToDefinition(Cursor.Line, Cursor.Character, false);
			}
			else if (Hotkey.IsPressed("FindUsagesHotkey"))
			{
				FindUsages();
			}
			else
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Leaving the panel drops any pushed hand cursor.
		/// </summary>
		public override void OnMouseLeave(float _mousex, float _mousey, Core.Utils.eMouseButtons _buttons)
		{
			if (cursorId != -1)
			{
				IDE.WindowManager.RemoveCursor(cursorId);
				cursorId = -1;
			}
		}

		public override void OnMouseDown(float mousex, float mousey, Core.Utils.eMouseButtons buttons)
		{
			// && binds tighter than ||, so either Control plus left click or a middle click on its
			// own jumps to the definition under the mouse.
			if (buttons.HasFlag(Core.Utils.eMouseButtons.ControlMod) && buttons.HasFlag(Core.Utils.eMouseButtons.Left) || buttons.HasFlag(Core.Utils.eMouseButtons.Middle))
			{
				Panel.XyToLineColumn(mousex, mousey, out int line, out int column, false);
				GoToDefinition(line, column, false);
			}
		}

		public override void OnMouseMove(float mousex, float mousey, Core.Utils.eMouseButtons buttons)
		{
			bool showCursor;
			if (buttons.HasFlag(Core.Utils.eMouseButtons.ControlMod))
			{
				// Converts to gadget-relative coordinates before hit-testing the line and column.
				Panel.Layout.ConvertRelativePositionToGadgetOrigin((int)mousex, (int)mousey, out mousex, out mousey);

				Panel.XyToLineColumn(mousex, mousey, out int line, out int column, false);

				// Only tokens whose scope starts with comment.url show the hand cursor.
				if (Document.Lines.GetWordAtPosition(line, column, false, out _, out _, out var token)
					&& token != null
					&& token.StartsWith("comment.url"))
				{
					showCursor = true;
				}
				else
				{
					showCursor = false;
				}
			}
			else
			{
				showCursor = false;
			}

			// A cursor is pushed only when none is held and removed only when one is held, so
			// pushes and removals stay paired across moves.
			if (cursorId == -1 && showCursor)
			{
				cursorId = IDE.WindowManager.PushCursor(MouseCursor.Hand);
			}
			else if (cursorId != -1 && !showCursor)
			{
				IDE.WindowManager.RemoveCursor(cursorId);
				cursorId = -1;
			}
		}

		public override void OnBuildContextMenu(List<ContextMenuItem> entries)
		{
			// No entries are added unless there is a word at the cursor.
			if (!Document.Lines.GetWordAtPosition(Cursor.Line, Cursor.Character, true, out _, out _, out _))
			{
				return;
			}

			// Each entry is added only when the language client reports the matching capability.
			if (Document.Client != null && Document.Client.HasCapability("RequestDefinition"))
			{
				entries.Add(new ContextMenuItem("TextEditor_GoToDeclaration", () => GoToDefinition(Cursor.Line, Cursor.Character, false), "GoToDefinitionHotkey", null, false, 0));
				entries.Add(new ContextMenuItem("TextEditor_PreviewDeclaration", () => GoToDefinition(Cursor.Line, Cursor.Character, true), "PreviewDefinitionHotkey", null, false, 1));
			}

			if (Document.Client != null && Document.Client.HasCapability("WorkspaceSymbols"))
			{
				entries.Add(new ContextMenuItem("TextEditor_FindUsages", FindUsages, "FindUsagesHotkey", null, false, 2));
			}
		}

		/// <summary>
		/// Request failures are caught and logged. Because of ConfigureAwait(false), work after the
		/// await can continue off the calling context, and the console output is queued onto
		/// WindowManager.OnPostLayout.
		/// </summary>
		private async void FindUsages()
		{
			if (Document.Client == null || !Document.Client.HasCapability("WorkspaceSymbols"))
			{
				return;
			}

			if (!Document.Lines.GetWordAtPosition(Cursor.Line, Cursor.Character, true, out var word, out _, out _))
			{
				return;
			}

			var uri = new Uri(Document.SourceFile, UriKind.Absolute);
			var query = $"{uri}@{Cursor.Line}:{Cursor.Character}";

			IEnumerable<SymbolInformation> results;
			try
			{
				results = await Document.Client.AsyncRequestWorkspaceSymbols(query).ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				StudioConsole.WriteLine("ERROR FindUsages - " + ex.Message);
				return;
			}
			
			// Results are sorted by symbol name, then by start line.
			results = results.OrderBy(x => x.Name).ThenBy(x => x.Location.Range.Start.Line);

			var parsedResults = new List<Result>();
			foreach (var symbol in results)
			{
				var asset = LanguageManager.ResolveAssetFromPath(symbol.Location.Uri.GetFileSystemPath());
				// Hits that do not resolve to a project asset are skipped.
				if (asset == null) continue;

				var parsedResult = new Result
				{
					type = ResultType.NONE,
					// A location query returns reference lines one-based (see ResolveFromLocationQuery in the
					// language server), so one is taken off.
					lineNum = (int)symbol.Location.Range.Start.Line - 1,
					charNum = symbol.Location.Range.Start.Character
				};

				// The parent decides the kind first (script, object event or timeline moment);
				// otherwise the asset itself is checked as a room, room instance or script.
				// Unmatched assets keep type NONE and have no file path, so they get no context
				// line but are still listed.
				if (asset.parent is GMScript)
				{
					var script = (GMScript)asset.parent;
					parsedResult.type = ResultType.SCRIPT;
					parsedResult.resource = script;
					parsedResult.name = script.name;
					parsedResult.script = script.adapter<GMScriptAdapter>().GetScriptPath();
				}
				else if (asset.parent != null && asset.parent is GMObject)
				{
					var @object = (GMObject)asset.parent;
					var target = (GMEvent)asset;
					parsedResult.type = ResultType.OBJECT;
					parsedResult.resource = @object;
					parsedResult.subresource = target;
					var evTuple = EventNames.GetShortName(target, out var gmEvNameTag, out var gmEvNum);
					// The event label is an optional localized tag followed by the localized short
					// name, with the event number (or an empty string) formatted in.
					var evStr = string.Format((string.IsNullOrEmpty(gmEvNameTag) ? ("") : Language.GetString(gmEvNameTag) + " ") + Language.GetString(evTuple), gmEvNum ?? string.Empty);
					parsedResult.name = @object.name + "-" + evStr;
					parsedResult.script = target.adapter<GMEventAdapter>().GetCodePath();
				}
				else if (asset.parent != null && asset.parent is GMTimeline)
				{
					var timeline = (GMTimeline)asset.parent;
					var evnt = (GMEvent)asset;
					parsedResult.type = ResultType.TIMELINE;
					parsedResult.resource = timeline;
					parsedResult.subresource = evnt;
					// For example, timeline t with event number 30 gives t-moment(30).
					parsedResult.name = timeline.name + "-moment(" + evnt.eventNum + ")";
					parsedResult.script = evnt.adapter<GMEventAdapter>().GetCodePath();
				}
				else if (asset is GMRoom)
				{
					var room = (GMRoom)asset;
					parsedResult.type = ResultType.ROOM_CODE;
					parsedResult.resource = room;
					parsedResult.name = room.name;
					parsedResult.script = room.adapter<GMRoomAdapter>().GetCreationCodePath();
				}
				else if (asset is GMRInstance)
				{
					var instance = (GMRInstance)asset;
					// A room instance takes its parent room as the resource, and no name is set.
					var room = (GMRoom)asset.parent;
					parsedResult.type = ResultType.ROOM_INST;
					parsedResult.resource = room;
					parsedResult.subresource = instance;
					parsedResult.script = instance.adapter<GMRInstanceAdapter>().GetCreationCodePath();
				}
				else if (asset is GMScript)
				{
					var script = (GMScript)asset;
					parsedResult.type = ResultType.SCRIPT;
					parsedResult.resource = script;
					parsedResult.name = script.name;
					parsedResult.script = script.adapter<GMScriptAdapter>().GetScriptPath();
				}

				var filePath = parsedResult.script;

				if (!string.IsNullOrEmpty(filePath))
				{
					try
					{
						// Macros in the path are expanded before the file is opened; any failure
						// in expanding or reading leaves context unset and the result is still
						// added.
						filePath = MacroExpansion.Expand(filePath);
						await using (var stream = File.OpenRead(filePath))
						using (var reader = new StreamReader(stream))
						{
							string context = null;
							// Reads lineNum+1 lines and keeps the last one: lineNum 2 reads three
							// lines and keeps the third. If the file is shorter, or lineNum is
							// negative so the loop never runs, context is null and becomes "...".
							for (int line = parsedResult.lineNum + 1; line > 0 && (context = await reader.ReadLineAsync()) != null; --line) ;
							parsedResult.context = context ?? "...";
						}
					}
					catch
					{
						// ignored
					}
				}

				parsedResults.Add(parsedResult);
			}

			// Clears the search results stream, writes a header with the searched word, then the
			// results and the completion key, and opens the search output panel.
			WindowManager.OnPostLayout.DoOnce(() =>
			{
				StudioConsole.Clear(eOutputStream.SearchResults);
				StudioConsole.Write(eOutputStream.SearchResults, StudioConsole.GetKey(eOutputStream.SearchResults), Language.GetString("TextEditor_SearchOutput_FindAllReferences", word));
				StudioConsole.Write(eOutputStream.SearchResults, StudioConsole.GetKey(eOutputStream.SearchResults), parsedResults);
				StudioConsole.Write(eOutputStream.SearchResults, StudioConsole.GetKey(eOutputStream.SearchResults), "SearchReplace_Complete");
				Command.execute("open_search_output_panel");
			});
		}

		private async void GoToDefinition(int line, int character, bool showAsInlinePreview)
		{
			if (Document.Client == null || !Document.Client.HasCapability("RequestDefinition"))
			{
				return;
			}

			// A URL token under the position is opened in the browser, and the definition request
			// still runs after that.
			if (Document.Lines.GetWordAtPosition(line, character, false, out var word, out _, out var word_token))
			{
				if (word_token != null && word_token.StartsWith("comment.url"))
				{
					// The URL is the line text from the token's StartIndex up to its EndIndex.
					IDE.OpenBrowser(Document.Lines[line].Text.Substring(word_token.StartIndex, word_token.EndIndex - word_token.StartIndex));
				}
			}

			try
			{
				var link = await Document.RequestDefinitionLink(line, character);
				
				// When no definition is found, a non-preview request with no word under the
				// position opens help instead.
				if (link == null)
				{
					if (!showAsInlinePreview && string.IsNullOrEmpty(word))
					{
						WindowManager.OnPreProcess.DoOnce(_ =>
						{
							Command.execute("show_help");
						});
					}
					return;
				}

				// Open runs on the next pre-process pass, not in the continuation after the await.
				WindowManager.OnPreProcess.DoOnce(_ =>
				{
					Open(link.SourceFile, link.Line, link.StartColumn, link.EndColumn, showAsInlinePreview);
				});
			}
			catch (Exception ex)
			{
				StudioConsole.WriteLine("ERROR GoToDefinition - " + ex.Message);
			}
		}
		
		private void Open(string sourceFile, int line, int startColumn, int endColumn, bool asPreview)
		{
			if (asPreview && preview != null)
			{
				preview.Close();
				preview = null;
			}

			// Navigate to built-in help
			if (sourceFile.StartsWith("help://"))
			{
				if (asPreview)
				{
					// The hover text is requested synchronously at the current cursor position.
					var hover = Document.RequestHover(Cursor.Line, Cursor.Character, default).Result;
					var markupContent = hover?.Contents;
					string content;

					// Markup content is used as it is; each marked string is wrapped in a fenced
					// code block tagged with its language, and the blocks are joined with
					// newlines.
					if (markupContent?.MarkupContent != null)
					{
						content = markupContent.MarkupContent.Value;
					}
					else if (markupContent?.MarkedStrings != null)
					{
						content = string.Join(Environment.NewLine, markupContent.MarkedStrings.Select(x => $"```{x.Language}\r\n{x.Value}\r\n```\r\n"));
					}
					else
					{
						content = null;
					}

					// With empty hover text, the method falls through to the help command below.
					if (!string.IsNullOrWhiteSpace(content))
					{
						var scrollpanel = new ScrollPanel() { ScrollPanelFlags = eScrollPanelFlags.VerticalScroll };
						var mdpanel = new MarkdownPanel { MarkdownContent = content };
						scrollpanel.AddChildGadget(mdpanel);
						preview = InlineDocumentPreviewWindow.TryCreateNew(scrollpanel);
						if (preview != null)
						{
							preview.OnDestroyed.DoEveryTime(s => {
								preview = null;
							});
							preview.AttachToTextEditorPanel(Panel);
							return;
						}
					}
				}

				var function = sourceFile.Substring("help://".Length);
				Command.execute("show_function_help", function, "F1");
				return;
			}

			// Open URL
			if (sourceFile.StartsWith("http://") || sourceFile.StartsWith("https://"))
			{
				IDE.OpenBrowser(sourceFile);
				return;
			}

			// Paths that resolve to no asset are ignored.
			var asset = LanguageManager.ResolveAssetFromPath(sourceFile);
			if (asset == null)
			{
				return;
			}

			if (asPreview)
			{
				// TryCreateNew returns null when the asset hierarchy cannot be resolved, and in
				// that case nothing opens.
				preview = InlineDocumentPreviewWindow.TryCreateNew(asset, line, startColumn, endColumn);
				if (preview != null)
				{
					preview.OnDestroyed.DoEveryTime(s => {
						preview = null;
					});
					preview.AttachToTextEditorPanel(Panel);
				}
				return;
			}

			// History is pushed on the current cursor before the jump and again on the target view
			// after it is positioned, so both places end up in the navigation history.
			Cursor.PushHistory();
			var panel = DocumentWorkspaceManager.OpenExistingOrNew(asset);
			if (panel != null)
			{
				var view = panel.GetPanelForAsset<TextEditorPanel>(asset);
				if (view != null)
				{
					IDE.WindowManager.SetFocus(view);
					view.Cursor.Set(line, startColumn, eCursorMode.Line);
					if (startColumn != endColumn)
					{
						view.Selection.Set(line, startColumn, line, endColumn);
					}

					view.Cursor.PushHistory();

					// Scrolling the cursor to the top of the view and refocusing wait for the next
					// pre-process pass.
					WindowManager.OnPreProcess.DoOnce(_ =>
					{
						view.Cursor.ScrollToCursor(eCursorMoveType.ViewTop);
						IDE.WindowManager.SetFocus(view);
					});
				}
				else
				{
					IDE.WindowManager.SetFocus(panel);
				}
			}
			else
			{
				// An asset with no workspace panel is opened through its type's default editor
				// command, which receives a one-item list and an empty filter Result whose line
				// and character are -1.
				var filter = new Result
				{
					subresource = null,
					script = "",
					lineNum = -1,
					charNum = -1,
					matched = "",
					DnDHash = null
				};

				var defaultEditor = IDEAssetData.GetData(asset.GetType().Name)?.defaultEditorCommand;
				if (!string.IsNullOrEmpty(defaultEditor))
				{
					var list = new List<ResourceBase> { asset };
					Command.execute(defaultEditor, list, filter);
				}
			}
		}
	}
}
