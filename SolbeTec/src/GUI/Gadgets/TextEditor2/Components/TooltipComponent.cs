using System;
using System.Collections.Generic;
using Core.CoreOS.Input;
using Graphics;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Layout;
using SolbeTec.GMDebug;
using SolbeTec.GUI.Styles;
using SolbeTec.Resources;
using SolbeTec.TextEditor2;
using SolbeTec.TextEditor2.TextMate;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OmniSharp.Extensions.LanguageServer.Protocol.Document;
using OmniSharp.Extensions.LanguageServer.Protocol.Models;

namespace SolbeTec.GUI.Gadgets.TextEditor2.Components
{
/// <summary>
/// A component which handles tooltip events from hovering code, and displaying information like mark and compiler warnings
/// </summary>
public sealed class TooltipComponent : TextEditorComponent
{
	/// <summary>
	/// The mouse must stay still this long, in milliseconds, before hover info is requested.
	/// </summary>
	private const int TICK_HOVER_MS = 100;
	private const int MAX_WINDOW_WIDTH = 800;

	public override int Priority => 100;

	private readonly PopupWindow window;
	private readonly StackPanel m_rootPanel;

	private readonly StackPanel diagnosticsPanel;
	private readonly MarkdownPanel markdownPanel;

	private string requestedSymbolUnderCursor;
	private string      hoverContents;
	private List<DocumentDiagnostic> diagnostics;


	private bool windowIsActive, windowIsAbove;

	private bool m_mouseMoved;
	private DateTime? m_hoverStartTime;
	private point m_lastMousePos = new point();
	
	private float m_displayPosTop;
	private CancellationTokenSource cts;


	private static readonly Dictionary<DocumentDiagnosticSeverity, string> lintIcons = new Dictionary<DocumentDiagnosticSeverity, string>
	{
		{DocumentDiagnosticSeverity.Error, RalvoVel.Combine("Feather", "LintError.png") },
		{DocumentDiagnosticSeverity.Warn, RalvoVel.Combine("Feather", "LintWarn.png") },
		{DocumentDiagnosticSeverity.Suggestion, RalvoVel.Combine("Feather", "LintSuggestion.png") }
	};

	public TooltipComponent(TextEditorPanel panel)
		: base(panel)
	{
		// Create layout
		var layoutId = LayoutManager.RetrieveLayoutID("Feather_Tooltip");
		var layoutRoot = LayoutManager.RetrieveLayout(layoutId);

		// Without the layout the window and panels are never created, so the component stays inert
		// and dismissals end at the null window check.
		if(layoutRoot == null)
		{
			YYDebug.Assert(false, "Failed to retrieve Feather tooltip layout");
			return;
		}

		window = new PopupWindow
		{
				StyleName = "feather_tooltip",
				ClampToView = false,
				Tag = nameof(TooltipComponent),
				ContentFlags = GUIContentFlags.From(0),
		};
		window.AddLayout(layoutRoot);
		window.LayoutCreated();

		// Build a container to house the diagnostics error messages and markdown message display
		m_rootPanel = window.FindGadget<StackPanel>("root_panel");
		m_rootPanel.OnRender.DoEveryTime(m_rootPanel.RenderContent);

		diagnosticsPanel = new StackPanel
		{
				StyleName = "feather_message_panel",
				Left = new GUIAlignmentInput(0.0f, eGUIAlignmentMode.Pixel, false),
				Top = new GUIAlignmentInput(0.0f, eGUIAlignmentMode.Pixel, false),
		};

		markdownPanel = new MarkdownPanel
		{
				StyleName = "feather_intelli_panel",
				Left = new GUIAlignmentInput(0.0f, eGUIAlignmentMode.Pixel, false),
				Top = new GUIAlignmentInput(0.0f, eGUIAlignmentMode.Pixel, false),
				ResizeWidth = MAX_WINDOW_WIDTH,
				ParagraphPadding = 0
		};
        // Passes code boxes through as plain markdown, with no special gadget created for them.
        markdownPanel.Settings.CodeBoxCreate = null;

		// Append panels to root
		m_rootPanel.AddChildGadget(diagnosticsPanel);
		m_rootPanel.AddChildGadget(markdownPanel);
	}


	public override void Destroy() => DismissWindow();

	public override bool OnKeyDown(Key key, Scancode scanCode, KeyModifiers modifiers, bool repeat)
	{
		// With Ctrl held, and while Shift is held to peek, the popup stays open; any other key
		// dismisses it.
		if((modifiers & KeyModifiers.Control) != 0) // Skip move word operation
			return false;

		if(key == Key.LeftShift || key == Key.RightShift) // Hold to peek
			return false;

		DismissWindow();

		return false;
	}

	/// <summary>
	/// Async void because it is an event override; the await can yield, so fields may change
	/// between the request and the display below.
	/// </summary>
	public override async void OnMouseOver(float _mousex, float _mousey, eMouseButtons _buttons)
	{
		// We're actually sitting on a breakpoint; ignore opening tooltip window (or disable the window, but carry on updating the hover info)
		if(Panel.Window.Workspace.WorkspaceTab?.Tag == DocumentWorkspace.DebuggerTag &&
		    DebuggerManager.Connection == GMDebug.Networking.eConnectionState.Connected)
			return;

		Panel.Layout.ConvertRelativePositionToGadgetOrigin((int)_mousex, (int)_mousey, out _mousex, out _mousey);
		Panel.XyToLineColumn(_mousex, _mousey, out int line, out int column, false);

		// If the mouse ends up within the left rail, ignore "goto" requests
		if(_mousex - Panel.GutterWidth - TextEditorPanel.ContentAreaMargin < 0)
			line = -1;

		// Respond to left clicking by dismissing.
		if((_buttons & eMouseButtons.Left) != 0)
		{
			DismissWindow();
			return;
		}

		CancellationToken cancellationToken = CancellationToken.None;

		// If the mouse has moved, reset the mouse's hover timer
		bool mouseMovedThisFrame =
			Math.Abs(_mousex - m_lastMousePos.x) > Single.Epsilon || Math.Abs(_mousey - m_lastMousePos.y) > Single.Epsilon;

		// Hover timing: a move resets the timer, the first still frame after a move starts it, and
		// later still frames check whether the delay has passed.
		if(!windowIsActive)
		{
			if(mouseMovedThisFrame)
			{
				m_hoverStartTime = null;
			}
			else if(m_mouseMoved)
			{
				if(m_hoverStartTime == null)
				{
					m_hoverStartTime = DateTime.UtcNow;
				}
				else
				{
					TimeSpan hoverSpan = DateTime.UtcNow - m_hoverStartTime.Value;
					if(hoverSpan.TotalMilliseconds >= TICK_HOVER_MS)
					{
						// Cleared at once, so one rest triggers only one lookup until the mouse
						// moves again.
						m_mouseMoved = false;
						Document.Lines.GetWordAtPosition(line, column, true, out string symbol, out int _, out TmToken _);
						if(symbol != requestedSymbolUnderCursor)
						{
                            requestedSymbolUnderCursor = symbol;

                            // Any request still in flight for the previous symbol is cancelled
                            // before a new one starts.
                            cts?.Cancel();
                            cts = null;
							if(requestedSymbolUnderCursor != null)
                            {
								cts = new CancellationTokenSource();
								cancellationToken = cts.Token;
								await ResolveHoverInfo(line, column, cancellationToken);
							}
						}

						// Receive diagnostics matching cursor
						if(LanguageManager.Diagnostics.TryGetValue(Document.Link.Resource, out var diags))
						{
							var lineLength = line >= 0 ? Document.Lines[line].Length : 0;
							// A diagnostic matches when the cursor is past its start on the start
							// line and before its end on the end line; multi-line diagnostics
							// match any column inside the line text for lines they span.
							this.diagnostics = diags
								.Where(x =>
									((x.StartLine == line && x.StartColumn <= column) ||
									(x.StartLine != x.EndLine && x.StartLine <= line && column < lineLength)) &&
									((x.EndLine == line && x.EndColumn >= column) ||
									(x.StartLine != x.EndLine && x.EndLine >= line && column < lineLength)))
								.ToList();
						}

						// Show tooltip
						if((requestedSymbolUnderCursor != null && hoverContents != null) ||
						    (diagnostics != null && diagnostics.Count > 0))
						{
							Panel.LineColumnToXy(line, column, out float x, out float y);

							x += Panel.Layout.AbsoluteClipRect.x;
							y = y + Panel.Layout.AbsoluteClipRect.y + Panel.LineHeight;

							DisplayWindow(x, y);
						}
					}
				}
			}
		}
		// Check if we should dismiss the window (not being hovering and the mouse moved)
		else if(mouseMovedThisFrame)
		{
			// While the popup is shown, it closes once the word under the cursor changes or the
			// set of diagnostics under the cursor differs from the one displayed.
			bool shouldDismiss = false;

			Document.Lines.GetWordAtPosition(line, column, true, out string symbol, out int _, out TmToken _);
			// Technically not a wordy thing, just a position change
			if(symbol != requestedSymbolUnderCursor)
				shouldDismiss = true;
			else // Check whether we've suddenly moved away from a diagnostic -> dismiss
			{
				int len = line >= 0 ? Document.Lines[line].Length : 0;

                if (diagnostics != null)
                {
                    // SequenceEqual on the filtered list tells whether every displayed diagnostic
                    // is still under the cursor.
                    shouldDismiss = !diagnostics
                        .Where(x =>
                            ((x.StartLine == line && x.StartColumn <= column) ||
                             (x.StartLine != x.EndLine && x.StartLine <= line && column < len)) &&
                            ((x.EndLine == line && x.EndColumn >= column) ||
                             (x.StartLine != x.EndLine && x.EndLine >= line && column < len)))
                        .SequenceEqual(diagnostics);
                }
            }

			if(shouldDismiss)
				DismissWindow();
		}
		
		m_lastMousePos.x  = _mousex;
		m_lastMousePos.y = _mousey;

		m_mouseMoved |= mouseMovedThisFrame;
	}

	public override void OnMouseLeave(float _mousex, float _mousey, eMouseButtons _buttons) => DismissWindow();
	public override void OnMouseDown(float mousex, float mousey, eMouseButtons buttons) => DismissWindow();

	private void Window_LayoutUpdate(bool _updated, rect _contentArea, rect _clipArea)
	{
		if(!_updated)
			return;

		// Detect the layout updating twice which reports a width and height of 1.
		// The width and height will be 1 initially, but then sometime on the next frame it updates itself correctly.
		// So skip those buggy layout updates.
		if(_contentArea.w <= 1 || _contentArea.h <= 1)
			return;

		float horizontalPad = 50.0f * GUILayout.DPIPixelToScreenConversion;

		// Clamp the display horizontally
		float? windowSnappedX = null;
		float? windowSnappedY = null;

		// Compute right side
		float right = _contentArea.left + _contentArea.w + horizontalPad;
		float bottom = _contentArea.top + _contentArea.h;
		// When the right edge plus padding passes the screen, the window shifts left so its right
		// side stays fifty scaled pixels inside.
		if(right > IDE.WindowManager.Width)
		{
			windowSnappedX = IDE.WindowManager.Width - horizontalPad - _contentArea.w;
			window.Left = new GUIAlignmentInput(windowSnappedX.Value, eGUIAlignmentMode.Pixel, false);
		}

		// Compute bottom side
		if(!windowIsAbove)
		{
			if(bottom > IDE.WindowManager.Height)
			{
				// Compute the top and try to fit. If the entire window fits within the workspace, then fine.
				windowSnappedY = m_displayPosTop - _contentArea.h - Panel.LineHeight;
				if(windowSnappedY >= 0)
				{
					windowIsAbove = true;
				}
				else // If not, clamp it
				{
					windowSnappedY = IDE.WindowManager.Height - _contentArea.h;
				}

				window.Top = new GUIAlignmentInput(windowSnappedY.Value, eGUIAlignmentMode.Pixel, false);
			}
		}
		else // Else snap the lower part above the line
		{
			float y = m_displayPosTop - _contentArea.h - Panel.LineHeight;
			if(y != window.Top.value)
				windowSnappedY = y;
		}

		// Adjust layout area positions to re-align properly, rendering this layout invalid
		if(windowSnappedX != null || windowSnappedY != null)
		{
			// Clipping adjustment
			float xAdjust = windowSnappedX != null ? windowSnappedX.Value - _contentArea.left : 0;
			float yAdjust = windowSnappedY != null ? windowSnappedY.Value - _contentArea.top : 0;

			// The laid-out areas are shifted by the same offset as the window, so this frame stays
			// aligned without a second layout pass.
			window.Layout.AdjustAreaPositions(xAdjust, yAdjust);
		}
	}

	private void DisplayWindow(float x, float y)
	{
		if(windowIsActive)
			return;

		m_mouseMoved = false;
		windowIsActive = true;

		// Content is attached after the window manager has done its layout; the check inside drops
		// the work when a dismissal comes first.
		WindowManager.OnPostLayout.DoOnce(delegate
		{
			if(!windowIsActive)
				return;

			// Store the position before  attaching content to the window
			m_displayPosTop = y;

			// Attach content
			AttachDiagnosticsToWindow();

			// Markdown
			if(!String.IsNullOrWhiteSpace(hoverContents))
			{
				// Append to window if not present
				if(markdownPanel.parent == null)
				{
					m_rootPanel.AddChildGadget(markdownPanel);
				}

				// Set content to render
				markdownPanel.MarkdownContent = hoverContents;
			}
			else
			{
				// Remove from window
				markdownPanel.RemoveFromParent();
			}

			// Update content
			markdownPanel.ForceUpdateContent();

			// Clear invalid size transforms
			ForgetGadgetScaling(window);

			// Disable mouse events for window
			window.TraverseGadgets(delegate(GUIBase _g)
			{
				// Mouse events are off so the popup never takes the hover away from the editor
				// beneath it.
				_g.HandleMouseEvents = false;
				return true;
			});

			// Activate the window
			window.ActivateAt(
				new point(x, y),
				null,
				false, false, WindowManager.MouseOverDesktopID, false);

			// Begin tracking the boundary of the window to display it correctly
			windowIsAbove = false;
			window.OnLayoutUpdate.DoEveryTime(Window_LayoutUpdate);

			// Handle antiflicker correction
			window.AllowRender = false;
			window.OnPostLayoutUpdate.DoOnce(delegate(bool _updated, rect _contentArea, rect _clipArea)
			{
				window.AllowRender = true;
			});
		});
	}

	private void DismissWindow()
	{
		// State is cleared even when no window is shown, so the next hover always starts a fresh
		// lookup.
		diagnostics = null;
		hoverContents = null;
		requestedSymbolUnderCursor = null;

		m_hoverStartTime = null;
		m_mouseMoved = false;

		// Assume closed.
		if(window == null || window.Closed || !windowIsActive)
			return;

		windowIsActive = false;

		// Sometimes we can set the mouse position which dismisses the popup before the window has updated its layout;
		// we need to let the window update before telling it to disband otherwise it will kill itself before updating
		// the layout which causes major issues for the popup to display again.
		WindowManager.OnPostLayout.DoOnce(delegate
		{
			// Skipped if the popup was shown again before this deferred close ran.
			if(windowIsActive)
				return;

			window.OnLayoutUpdate.Remove(Window_LayoutUpdate);
			window.DeactivatePopup();
		});
	}

	private int previousDiagnosticsHash=0;
    
	private void AttachDiagnosticsToWindow()
	{
		if(diagnostics == null || diagnostics.Count == 0)
		{
			diagnosticsPanel.RemoveFromParent();
			return;
		}

		// An order-sensitive hash of the diagnostics; the gadgets are rebuilt only when it
		// changes.
		var hash = diagnostics.Aggregate(1, (int current, DocumentDiagnostic msg) => 
		{
			// http://stackoverflow.com/a/263416
			return current * 31 + msg.GetHashCode();
		});

		// Replace child gadgets
		if(previousDiagnosticsHash != hash)
		{
			diagnosticsPanel.RemoveStackedGadgets(true);

			// Populate diagnostics panel
			for(int i = 0; i < diagnostics.Count; i++)
			{
				// Append interactive panel for displaying action messages
				var diag = diagnostics[i];
				var currentHoverPanel = new StackPanel
				{
					StyleName = "error_msg_stack"
				};

				// Populate with icon and message
				var icon = new Image
				{
					StyleName = "error_msg_icon"
				};

				// Attach attributed icon
				if(lintIcons.TryGetValue(diag.Severity, out var iconPath))
				{
					icon.ImagePath = GUIStyle.ResolveGUIPath(iconPath);
				}

				var content = new Label(diag.Code == null ? diag.Message : $"{diag.Code} - {diag.Message}");

				currentHoverPanel.AddChildGadget(icon);
				currentHoverPanel.AddChildGadget(content);

				if(i > 0)
					currentHoverPanel.MarginTop = new GUIAlignmentInput(4.0f, eGUIAlignmentMode.Pixel, true);

				diagnosticsPanel.AddChildGadget(currentHoverPanel);
			}

			previousDiagnosticsHash = hash;
		}

		// Attach to window
		if(diagnosticsPanel.parent == null)
			m_rootPanel.AddChildGadget(diagnosticsPanel, windowIsAbove ? -1 : 0);
	}

	/// <summary>
	/// Retrieves hover information from the source document via the language server
	/// </summary>
	private async Task ResolveHoverInfo(int line, int column, CancellationToken cancellationToken)
	{
		// Disallow Negative indexes
		if(column < 0 || line < 0 || line >= Panel.Document.Lines.Count)
			return;

		if(cancellationToken.IsCancellationRequested)
			return;

		var hover = await Document.RequestHover(line, column, cancellationToken);
		var content = hover?.Contents;

		if(content == null)
		{
			hoverContents = null;
			return;
		}

		// NOTE: We're expecting MarkedStrings to be deprecated very soon, but they need some conversions to become MarkupContents
		hoverContents = content.MarkupContent != null
			? content.MarkupContent.Value
			: content.MarkedStrings == null
				? null
				: String.Join(Environment.NewLine, content.MarkedStrings.Select(x => $"```{x.Language}\r\n{x.Value}\r\n```\r\n"));
	}

	private static void ForgetGadgetScaling(GUIBase gadget)
	{
		// Forcefully set width and height as pixels so it doesn't maintain scaling and need a glitchy refresh to fix it
		gadget.Width = new GUIAlignmentInput(MAX_WINDOW_WIDTH, eGUIAlignmentMode.Pixel, true);
		gadget.Height = new GUIAlignmentInput(1, eGUIAlignmentMode.Pixel, false);
	}
}
}
