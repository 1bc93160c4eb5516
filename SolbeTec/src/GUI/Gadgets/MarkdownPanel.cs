/*
 * Turns a Markdown string into a tree of GUI gadgets inside a stack panel. Setting MarkdownContent
 * only marks the panel dirty. On the next window pre-process tick the text is parsed with a
 * Markdig pipeline that adds two custom block parsers: '#' followed by hex digits becomes a colour
 * swatch, and '@' followed by a name becomes an asset card. The nested GadgetRenderer then walks
 * the syntax tree, keeping a stack of container gadgets whose top is the write target and wrapping
 * inline content in horizontal line panels that EnsureLine and PopLine open and close. Headings
 * and footnotes are recorded in Headers so in-page links can scroll the parent ScrollPanel to
 * them, and the same source can be exported as HTML or plain text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Graphics.Text;
using Markdig;
using Markdig.Extensions.Abbreviations;
using Markdig.Extensions.AutoLinks;
using Markdig.Extensions.DefinitionLists;
using Markdig.Extensions.EmphasisExtras;
using Markdig.Extensions.Footnotes;
using Markdig.Extensions.SmartyPants;
using Markdig.Extensions.TaskLists;
using Markdig.Extensions.Tables;
using Markdig.Parsers;
using Markdig.Renderers;
using Markdig.Renderers.Html;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using Markdig.Helpers;
using SolbeTec.Core.Utils;
using SolbeTec.FileAPI;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Styles;
using SolbeTec.Graphics;
using SolbeTec.Plugins;
using SolbeTec.Resources;
using SolbeTec.Utils;
using FileIO = SolbeTec.Resources.FileIO;

namespace SolbeTec.GUI.Gadgets;

public class MarkdownPanel : StackPanel
{
    /// <summary>
    /// Signature of the optional syntax-highlighting hook used by code blocks. It returns true with
    /// the token list and the font whose line height spaces the lines, or false so the block falls
    /// back to plain per-line labels; a null entry in the token list marks a line break.
    /// </summary>
    public delegate bool ResolveCodeBlockTokensDelegate(string source, string langId, out IReadOnlyList<Token> tokens, out HbFontFace font);

    /// <summary>
    /// One coloured run of highlighted code; each non-null token becomes a Label2 with this colour
    /// and font style name.
    /// </summary>
    public sealed record Token(string Value, Colour FgColor, string FontStyle); 
   
    /// <summary>
    /// Markdig extension that makes a line starting with '#' directly followed by hex digits a
    /// colour block, which ColorRenderer later shows as a colour info card.
    /// </summary>
    public sealed class Color : IMarkdownExtension
    {
        private sealed class Parser : BlockParser
        {
            /// <summary>
            /// Registering '#' means Markdig offers this parser every line starting with '#', the
            /// same character headings use.
            /// </summary>
            public Parser()
            {
                OpeningCharacters = ['#',];
            }

            /// <summary>
            /// Claims the line only when the character right after '#' is a hex digit, so '# Title'
            /// (a space) and '#Title' ('T' is not hex) still reach the heading parser. NextChar
            /// steps past '#', and the loop gathers the hex run until a non-hex character or the
            /// end marker 0. If the run converts to a colour, a Block is pushed; otherwise None
            /// leaves the line to other parsers.
            /// </summary>
            public override BlockState TryOpen(BlockProcessor processor)
            {
                if (IsHexChar(processor.PeekChar(1)))
                {
                    var value = new StringBuilder(8);
                    for (var c = processor.NextChar(); c != 0 && IsHexChar(c); c = processor.NextChar())
                    {
                        value.Append(c);
                    }

                    var colorValue = ParseHexColor(value.ToString());
                    if (colorValue != null)
                    {
                        processor.NewBlocks.Push(new Block(colorValue, this));
                        return BlockState.Continue;
                    }
                }

                return BlockState.None;
            }
            
            
            /// <summary>
            /// Reads pairs of hex digits as red, green, blue and an optional alpha that defaults to
            /// 255. 'ff8000' gives (255, 128, 0, 255) and 'ff800080' gives alpha 128. Runs shorter
            /// than 6 digits or exactly 7 digits make Substring throw, and the catch turns that
            /// into null. Digits past the eighth are ignored.
            /// </summary>
            private static Colour ParseHexColor(string value)
            {
                if (string.IsNullOrEmpty(value))
                    return null;

                try
                {
                    int r = int.Parse(value.Substring(0, 2), NumberStyles.HexNumber);
                    int g = int.Parse(value.Substring(2, 2), NumberStyles.HexNumber);
                    int b = int.Parse(value.Substring(4, 2), NumberStyles.HexNumber);
                    int a = value.Length > 6
                        ? int.Parse(value.Substring(6, 2), NumberStyles.HexNumber)
                        : 255;
                    return new Colour(r, g, b, a);
                }
                catch
                {
                    return null;
                }
            }
            
            
            /// <summary>
            /// Accepts char.IsDigit plus the letters A–F and a–f. The unsigned subtraction wraps
            /// characters below each range to large values, so a single comparison checks each
            /// letter range.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private static bool IsHexChar(char ch)
            {
                return char.IsDigit(ch) || (uint) (ch - 65) <= 5U || (uint) (ch - 97) <= 5U;
            }           
        }
        
        /// <summary>
        /// Container block carrying the parsed colour for ColorRenderer.
        /// </summary>
        public sealed class Block(Colour color, BlockParser parser): ContainerBlock(parser)
        {
            public Colour Color { get; } = color;
        }
        
        
        /// <summary>
        /// Inserting at index 0 puts this parser ahead of the built-in ones, so it sees '#' lines
        /// before the heading parser. The Contains check stops repeated Setup calls from adding a
        /// second copy.
        /// </summary>
        public void Setup(MarkdownPipelineBuilder pipeline)
        {
            if (!pipeline.BlockParsers.Contains<Parser>())
            {
                pipeline.BlockParsers.Insert(0, new Parser());
            }
        }

        /// <summary>
        /// Nothing to set up on the renderer side; GadgetRenderer registers ColorRenderer in its
        /// own constructor.
        /// </summary>
        public void Setup(MarkdownPipeline pipeline, IMarkdownRenderer renderer) { }
    }
    
    /// <summary>
    /// Markdig extension that turns '@' followed by a resource name into an asset block, which
    /// AssetRenderer shows as an info card for sounds, shaders, fonts, objects, sprites or
    /// packages.
    /// </summary>
    public sealed class Asset : IMarkdownExtension
    {
        private sealed class Parser : BlockParser
        {
            public Parser()
            {
                OpeningCharacters = ['@',];
            }

            /// <summary>
            /// Collects letters, digits, '_' and '.' after '@' as the name. The current project's
            /// resources are searched first. If nothing matches, each prefab project is checked,
            /// first by package id (a match yields the prefab project itself) and then by resource
            /// name, stopping at the first hit. With no open project or no match, None hands the
            /// line to other parsers.
            /// </summary>
            public override BlockState TryOpen(BlockProcessor processor)
            {
                var value = new StringBuilder(8);
                for (var c = processor.NextChar(); c != 0 && (char.IsLetterOrDigit(c) || c == '_' || c == '.'); c = processor.NextChar())
                {
                    value.Append(c);
                }

                var assetName = value.ToString();
                if (ProjectInfo.Current is null)
                {
                    return BlockState.None;
                }

                var asset = ProjectInfo.Current.FindResourceByName(assetName);

                if (asset is null)
                {
                    foreach (var prefab in ProjectInfo.Current.PrefabProjects())
                    {
                        if (prefab.mPrefabMetadata.PackageId == assetName)
                        {
                            asset = prefab;
                            break;
                        }
                        else
                        {
                            asset = prefab.FindResourceByName(assetName);
                            if (asset is not null)
                                break;
                        }
                    }
                }

                if (asset is not null)
                {
                    processor.NewBlocks.Push(new Block(asset, this));
                    return BlockState.Continue;
                }

                return BlockState.None;
            }
        }
        
        /// <summary>
        /// Container block carrying the resolved resource for AssetRenderer.
        /// </summary>
        public sealed class Block(ResourceBase asset, BlockParser parser): ContainerBlock(parser)
        {
            public ResourceBase Asset { get; } = asset;
        }
                      
        /// <summary>
        /// Same registration rule as the colour extension: the parser goes in first and is added
        /// only once.
        /// </summary>
        public void Setup(MarkdownPipelineBuilder pipeline)
        {
            if (!pipeline.BlockParsers.Contains<Parser>())
            {
                pipeline.BlockParsers.Insert(0, new Parser());
            }
        }

        public void Setup(MarkdownPipeline pipeline, IMarkdownRenderer renderer) { }
    }
    
    /// <summary>
    /// Set when the content changes or a refresh is requested. MarkdownPanel_OnPreProcess rebuilds
    /// the gadgets on the next pre-process tick and clears it.
    /// </summary>
    private        bool                                                 isDirty;
    /// <summary>
    /// Raw Markdown source; may be null, which the pre-process parse treats as an empty document.
    /// </summary>
    private        string                                               content;
    /// <summary>
    /// Static, so one highlighter serves every MarkdownPanel; while it is null, code blocks are
    /// drawn as plain lines.
    /// </summary>
    private static ResolveCodeBlockTokensDelegate                       _resolveCodeBlockTokens;
    /// <summary>
    /// The setter only stores the hook and marks no panel dirty, so existing panels use it from
    /// their next rebuild.
    /// </summary>
    public static  ResolveCodeBlockTokensDelegate ResolveCodeBlockTokens
    {
        get => _resolveCodeBlockTokens;
        set
        {
            _resolveCodeBlockTokens = value;
        }
    }

    /// <summary>
    /// One renderer is reused for every rebuild; its Render method resets the stack and state each
    /// time.
    /// </summary>
    private readonly GadgetRenderer                                      renderer;
    /// <summary>
    /// Built once in the constructor and shared by rendering and HTML export.
    /// </summary>
    private readonly MarkdownPipeline                                    pipeline;
    /// <summary>
    /// Width limit in DPI-scaled pixels. When it is non-zero, the renderer caps lines, list
    /// wrappers and table column layout to it.
    /// </summary>
    private          int                                                 m_resizeMaxWidth;
    /// <summary>
    /// Anchor lookup filled while rendering. Cleaned heading text maps to the gadget that was the
    /// write target after the heading, and '#fn:' and '#fnref:' keys map to footnote numbers and
    /// reference links. Keys compare ignoring case, so '#intro' finds a heading keyed 'Intro'.
    /// </summary>
    public Dictionary<string, GUIBase>                                   Headers { get; }
    
    /// <summary>
    /// Exposed to the style system under the 'style' key. The renderer reads every style name and
    /// padding value from this sheet at render time.
    /// </summary>
    [CSS("style", "", eCSSMode.Style)]
    public MarkdownStyleSheet Style { get; set; } = new MarkdownStyleSheet();

    /// <summary>
    /// Alias for Style; both return the same sheet object.
    /// </summary>
    public MarkdownStyleSheet Settings => Style;

    /// <summary>
    /// The space above and below each paragraph, set both at once.
    /// </summary>
    public int ParagraphPadding
    {
        // The getter reports only the top value, which matches the bottom one as long as padding
        // is set through this property.
        get => Style.ParagraphTopPadding;
        set { Style.ParagraphTopPadding = value; Style.ParagraphBottomPadding = value; }
    }

    public string MarkdownContent
    {
        get => content;
        set
        {
            // Assigning text equal to the current value leaves the panel clean, so no rebuild
            // happens; any other value, null included, schedules one.
            if (value == content)
            {
                return;
            }
            content = value;
            isDirty = true;
        }
    }
    
    /// <summary>
    /// Values above 0 also set MaxWidth and make the panel resize to its content. Zero or less is
    /// stored but leaves MaxWidth and ResizeMode as they were.
    /// </summary>
    public int ResizeWidth
    {
        get => m_resizeMaxWidth;
        set
        {
            m_resizeMaxWidth = value;
            if (value > 0)
            {
                MaxWidth = GUIMeasurement.DpiPixels(value);
                ResizeMode = eStackPanelResizeMode.ResizeAll;
            }
        }
    }
    
    /// <summary>
    /// Kept so Destroy can unhook the window-wide pre-process callback; the other handlers are
    /// attached to the panel's own events.
    /// </summary>
    private SystemWeakEventRegistration<PreProcessEvent> m_eventRegistration_MarkdownPanel_OnPreProcess;

    public MarkdownPanel() : base("markdown_panel", "markdown_panel")
    {
        // Replaces the sheet created by the property initialiser. Headers ignores case so anchor
        // links match whatever the capitalisation.
        Style   = new MarkdownStyleSheet();
        Headers = new(StringComparer.OrdinalIgnoreCase);
        
        // The renderer keeps a reference to this panel and reads Style through it at render time,
        // so later Style changes apply on the next rebuild.
        renderer = new GadgetRenderer(this);
        // Standard Markdig extensions plus the two custom parsers above; during Build, Color and
        // Asset insert their parsers at the front of the block parser list.
        pipeline = new MarkdownPipelineBuilder()
            .UsePipeTables()
            .UseGridTables()
            .UseSmartyPants()
            .UseEmphasisExtras(EmphasisExtraOptions.Default)
            .UseAutoLinks()
            .UseEmojiAndSmiley()
            .UseAbbreviations()
            .UseFootnotes()
            .UseDefinitionLists()
            .UseTaskLists()
            .Use(new Color())
            .Use(new Asset())
            .Build();
        
        // Rebuilding happens on the pre-process tick rather than in the MarkdownContent setter, so
        // several edits within one frame cost only one parse.
        m_eventRegistration_MarkdownPanel_OnPreProcess = WindowManager.OnPreProcess.DoEveryTime(MarkdownPanel_OnPreProcess);
        OnMouseUp.DoEveryTime(MarkdownPanel_OnMouseUp);
        // Client rendering is bracketed: the pre-render handler opens a shared Label2 batch and
        // the post-render handler ends it.
        OnClientRender.DoEveryTime(MarkdownPanel_OnPreRender);
        OnPostClientRender.DoEveryTime(MarkdownPanel_OnPostRender);
        
        ContextMenu = new ContextMenu();
        // The dialog result is cast to a string path and handed to SaveAsHTML, which logs any
        // write error to the console.
        ContextMenu.AddEntry("Save as HTML",null, null, () =>
        {
            FileSystem.SaveFileDialog().ShowDialog((_result, _data) =>
            {
                var filePath = (string)_result;
                SaveAsHTML(filePath);
            }, null);
        });
        
        if (IDE.CurrentUser.InternalDeveloper)
        {
            // Reloads the markdown style file, waiting for the unload and then the load to finish.
            // It then marks the panel dirty and dirties its layout, so the next pre-process pass
            // rebuilds with the new styles.
            ContextMenu.AddEntry("[Developer] Refresh Style", null, null, () =>
            {
                var stylePath = @"X:\SolbeTec\IDE\Core\IDE\GUI\Skins\Dark\Styles\styles_markdown.json";
                StyleManager.Unload(stylePath).wait();
                StyleManager.Load(stylePath).wait();
                

                isDirty = true;
                DirtyLayout();
            });
        }
    }

    /// <summary>
    /// Removes the window-wide pre-process registration before the base teardown.
    /// </summary>
    public override void Destroy()
    {
        m_eventRegistration_MarkdownPanel_OnPreProcess?.Remove();
        base.Destroy();
    }
    
    /// <summary>
    /// Writes the gadget through LayoutManager and adds the stack order and resize mode as
    /// attributes on the saved element.
    /// </summary>
    public override XmlElement Save(XmlElement _parentNode, XmlDocument _parentDocument)
    {
        XmlElement result = LayoutManager.SaveGadget(this, _parentNode, _parentDocument);
        result.SetAttribute("stack_order", StackOrder.ToString());
        result.SetAttribute("stack_resize", ResizeMode.ToString());
        return result;
    }

    /// <summary>
    /// Runs on every pre-process tick and returns at once unless the panel is dirty. On any
    /// exception, the partial output is cleared and replaced with a label showing the message and
    /// stack trace. The flag is cleared even after an error, so a failing document is not retried
    /// until the content changes or ForceUpdateContent is called.
    /// </summary>
    private void MarkdownPanel_OnPreProcess(TimeSpan delta)
    {
        if (!isDirty)
        {
            return;
        }

        try
        {
            var document = Markdown.Parse(content ?? "", pipeline);
            renderer.Render(document);
        }
        catch (Exception e)
        {
            RemoveStackedGadgets(true);
            AddChildGadget(new Label($"Error processing markdown - {e.Message}\n{e.StackTrace}"));
        }
        isDirty = false;
    }
    
    private void MarkdownPanel_OnMouseUp(float _mousex, float _mousey, eMouseButtons _buttons)
    {
        // Opens the context menu on release: the system flags still record the right button while
        // the reported button state no longer includes it.
        if ((SysFlags & eSystemFlags.Mouse_Right) == eSystemFlags.Mouse_Right && (_buttons & eMouseButtons.Right) == 0)
        {
            ContextMenu.ActivateMenuAtMousePos(this, false);
        }
    }

    /// <summary>
    /// Starts a fresh static Label2 batch for this panel. Its origin is the panel's absolute
    /// content position relative to the area being drawn; content at (120, 80) inside an area at
    /// (100, 50) gives an origin of (20, 30).
    /// </summary>
    private void MarkdownPanel_OnPreRender(TimeSpan deltaTime, rect contentArea)
    {
        var absContent = AbsoluteContentRect;
        Label2.RenderBatchState = new global::Graphics.Text.Text.BatchState();
        Label2.RenderBatchState_OriginX = (int)(absContent.x - contentArea.x);
        Label2.RenderBatchState_OriginY = (int)(absContent.y - contentArea.y);
    }

    /// <summary>
    /// Ends the batch opened in the pre-render handler and resets the shared static state, so later
    /// gadgets render outside this batch.
    /// </summary>
    private void MarkdownPanel_OnPostRender(TimeSpan __deltatime, rect __contentarea)
    {
        Label2.RenderBatchState.End();
        Label2.RenderBatchState_OriginX = 0;
        Label2.RenderBatchState_OriginY = 0;
        Label2.RenderBatchState         = null;
    }

    /// <summary>
    /// Parses the current content with the same pipeline and writes the HTML to the path. Failures,
    /// including the file write, are logged to the studio console rather than thrown.
    /// </summary>
    public void SaveAsHTML(string path)
    {
        try
        {
            var html = Markdown.ToHtml(Markdown.Parse(content, pipeline), pipeline);
            File.WriteAllText(path, html);
        }
        catch (Exception e)
        {
            StudioConsole.WriteLine(e.Message);
        }
    }

    /// <summary>
    /// Calls Markdig's plain-text conversion without this panel's pipeline, so the extensions
    /// configured in the constructor do not apply. Errors are logged and an empty string is
    /// returned.
    /// </summary>
    public string GetCleanText()
    {
        var text = string.Empty;
        try
        {
            text = Markdown.ToPlainText(content);
        }
        catch (Exception e)
        {
            StudioConsole.WriteLine(e.Message);
        }
        return text;
    }

    /// <summary>
    /// Schedules a rebuild for the next pre-process tick even when the content has not changed.
    /// </summary>
    public void ForceUpdateContent()
    {
        isDirty = true;
    }
    
    /// <summary>
    /// Markdig renderer that builds gadgets instead of text. Block renderers push panels and grids
    /// onto its container stack, and inline renderers append labels to the current line panel.
    /// previousWasLine lets EnsureLine reuse a just-opened line and PopLine drop an unused one,
    /// which avoids blank rows between blocks.
    /// </summary>
    private sealed class GadgetRenderer : RendererBase
    {
        public sealed class CodeBlockRenderer : MarkdownObjectRenderer<GadgetRenderer, CodeBlock>
        {
            protected override void Write(GadgetRenderer renderer, CodeBlock obj)
            {
                // Fenced blocks pass their info string as the language; indented blocks use
                // 'plain'.
                var language = obj is FencedCodeBlock fcb ? fcb.Info : "plain";

                // Normalise "\t" → 4 spaces
                var builder = new StringBuilder();
                var lines = obj.Lines;
                for (var i = 0; i < lines.Count; i++)
                {
                    var line = obj.Lines.Lines[i];
                    var text = line.Slice.ToString();
                    text = text.Replace("\t", "    ");
                    builder.Append(text);
                    if (i < obj.Lines.Count - 1)
                    {
                        builder.AppendLine();
                    }
                }

                // The whole block with tabs expanded, used only by the highlighter: lines 'a' and
                // '\tb' become 'a', a newline, then '    b'.
                var source = builder.ToString();

                IMarkdownCodeBox codeBox = null;
                var wrapLines = true;
                // When the style sheet provides a code box factory, the box becomes its own block.
                // A pending empty line is removed, the box is written, and its content panel
                // becomes the target until the end of the method. The box's WrapLines setting
                // decides wrapping; without a box, lines always wrap.
                if (renderer.Style.CodeBoxCreate is not null)
                {
                    codeBox      = renderer.Style.CodeBoxCreate();
                    wrapLines    = codeBox.WrapLines;
                    
                    var codeGadget = codeBox as GUIBase;
                    // A code box that opens its container gets no top margin.
                    if(renderer.IsFirstInContainer){
                        codeGadget.MarginTop = GUIMeasurement.NativePixels(0);
                    }
                    
                    renderer.PopLine();
                    renderer.Write(codeGadget);
                    renderer.Push(codeBox.ContentPanel);
                }

                // Highlighter path. Tokens are written as coloured Label2s on the current line,
                // and a null token ends the line and opens the next. Every break except a final
                // one also gives the new line a minimum height equal to the font's line height at
                // size 10, so the line keeps one line of height before anything is written to it.
                if (ResolveCodeBlockTokens is not null &&
                    ResolveCodeBlockTokens(source, language, out var tokens, out var font))
                {
                    renderer.EnsureLine();

                    // Unwrapped code gets a non-wrapping line style, which is reapplied to every
                    // new line below.
                    if (!wrapLines)
                    {
                        StyleManager.Set(renderer.Target, "markdown_unwrapped_line");
                    }

                    var desktopDpi  = renderer.DesktopDPI;
                    var fontSize    = 10;
                    var lineHeight  = font.GetLineHeight(fontSize, desktopDpi);

                    for (var i = 0; i < tokens.Count; ++i)
                    {
                        var token = tokens[i];
                        if (token is not null)
                        {
                            renderer.Write(new Label2(token.Value, renderer.Style.CodeStyle)
                            {
                                ContentColour = token.FgColor,
                                FontStyleName = token.FontStyle,
                            });
                        }
                        else
                        {
                            renderer.EnsureLine();
                            if (!wrapLines)
                            {
                                StyleManager.Set(renderer.Target, "markdown_unwrapped_line");
                            }

                            if(i < (tokens.Count - 1))
                            {
                                renderer.Target.MinHeight = GUIMeasurement.NativePixels(lineHeight);
                            }
                        }

                    }
                }
                else
                {
                    // Fallback without a highlighter: one Label2 per source line, with tabs
                    // expanded to four spaces. When wrapping, each label is followed by a new line
                    // with a minimum height taken from the default face at size 10. Wrapping can
                    // only be off when a code box exists, so those labels go straight into the
                    // box's content panel with Left pinned to 0.
                    if (wrapLines)
                    {
                        renderer.EnsureLine();
                    }
                    var desktopDpi  = renderer.DesktopDPI;
                    var fontSize    = 10;
                    var lineHeight  = HbFontManager.DefaultFace.GetLineHeight(fontSize, desktopDpi);
                    for (var i = 0; i < obj.Lines.Count; i++)
                    {
                        var line = obj.Lines.Lines[i];
                        var text = line.Slice.ToString().Replace("\t", "    ");
                        var label = new Label2(text, renderer.Style.CodeStyle);
                        renderer.Write(label);
                        if (wrapLines)
                        {
                            renderer.EnsureLine();
                            renderer.Target.MinHeight = GUIMeasurement.NativePixels(lineHeight);
                        }
                        else
                        {
                            label.Left = GUIMeasurement.NativePixels(0f);
                        }
                    }
                }

                // Drops the trailing empty line left by the last break and pops back out of the
                // code box, then opens a line for whatever follows.
                if (codeBox is not null)
                {
                    renderer.PopLine();
                    renderer.Pop();
                }
                renderer.EnsureLine();
            }
        }

        /// <summary>
        /// Renders each list as a wrapper grid holding a vertical panel. Each item is a grid with
        /// the bullet in cell (0,0) and the item's blocks in a content panel.
        /// </summary>
        private sealed class ListRenderer : MarkdownObjectRenderer<GadgetRenderer, ListBlock>
        {
            /// <summary>
            /// Bullets cycle with nesting depth: depth 1 uses the first, depth 2 the second, depth
            /// 3 the third, and depth 4 starts again at the first.
            /// </summary>
            private static readonly string[] UnorderedListBullets = ["• ", "◦ ", "▪ ",];

            /// <summary>
            /// Current list nesting depth. It is static, so the count is shared by every renderer
            /// instance. Each Write raises it before rendering its items and lowers it afterwards.
            /// </summary>
            private static int bulletStack;

            protected override void Write(GadgetRenderer renderer, ListBlock obj)
            {
                // Removes an empty line left before the list, so the wrapper is not preceded by a
                // blank row.
                renderer.PopLine();
                
                // Only the outermost list, and only when it is not the first block in its
                // container, gets the paragraph top padding.
                var wrapper = new Grid
                {
                    StyleName = renderer.Style.ListWrapperStyle,
                    MarginTop = GUIMeasurement.DpiPixels(bulletStack == 0 && !renderer.IsFirstInContainer ? renderer.Style.ParagraphTopPadding : 0)
                };
                if (renderer.panel.ResizeWidth != 0)
                {
                    wrapper.MaxWidth          = GUIMeasurement.DpiPixels(renderer.panel.ResizeWidth);
                }               
                var list = new StackPanel
                {
                    StyleName = renderer.Style.ListStyle,
                };
                wrapper.AddChildGadget(list, 0, 1, 1, 1);
                renderer.Write(wrapper);
                renderer.Push(list);

                ++bulletStack;

                for (var i = 0; i < obj.Count; ++i)
                {
                    var item = (ListItemBlock)obj[i];

                    int    bulletOffset;
                    string bulletText;
                    if (obj.IsOrdered)
                    {
                        // Numbering starts from the list's start value, or 1 when none is given: a
                        // start of '3' gives '3. ', '4. ' and so on, drawn with a vertical offset
                        // of 2.
                        var order = int.Parse(obj.OrderedStart ?? "1") + i;
                        bulletText   = $"{order:G}. ";
                        bulletOffset = 2;
                    }
                    else
                    {
                        // Nesting depths 1, 2 and 3 pick bullets 0, 1 and 2, with vertical draw
                        // offsets of -8, -10 and -10 DPI pixels.
                        var listIndex = (bulletStack - 1) % UnorderedListBullets.Length;
                        bulletText = UnorderedListBullets[listIndex];
                        bulletOffset = listIndex switch
                        {
                            0 => -8,
                            1 => -10,
                            2 => -10,
                            _ => 0,
                        };
                    }

                    var itemWrapper = new Grid
                    {
                        StyleName = "markdown_list_item_wrapper",
                    };
                    var itemContent = new StackPanel
                    {
                        StyleName = renderer.Style.ListStyle,
                    };
                    itemWrapper.AddChildGadget(itemContent, 0, 1, 1, 1);
                    renderer.Write(itemWrapper);

                    // The bullet cell is pushed only long enough to write the label into it.
                    var itemList = itemWrapper.RetrieveGridCell(0, 0);
                    var bullet = new Label2(bulletText, renderer.Style.PStyle)
                    {
                        DrawOffsetY     = GUIMeasurement.DpiPixels(bulletOffset),
                        Height          = GUIMeasurement.DpiPixels(20f),
                        MarginTop       = null,
                        MarginBottom    = null,
                        Left            = GUIMeasurement.NativePixels(0f),
                        Top             = GUIMeasurement.NativePixels(0f),
                    };
                    if (!obj.IsOrdered)
                    {
                        // Unordered bullet glyphs are drawn at font size 19; numbers keep the
                        // paragraph style's size.
                        bullet.FontSize = 19f;
                    }

                    renderer.Push(itemList);
                    renderer.Write(bullet);
                    renderer.Pop();

                    // Opens the item's first line with a fixed 20-pixel height and no margins,
                    // then marks it as the current line so the item's first block writes into it
                    // rather than opening another.
                    renderer.Push(itemContent);
                    renderer.EnsureLine();
                    renderer.Target.Height       = GUIMeasurement.DpiPixels(20f);
                    renderer.Target.MarginTop    = null;
                    renderer.Target.MarginBottom = null;
                    renderer.previousWasLine     = true;
                    renderer.WriteChildren(item);
                    // The two pops leave the line left on top by the item's children and then the
                    // content panel, returning to the list panel.
                    renderer.Pop();
                    renderer.Pop();
                }
                // Restores the enclosing depth, then leaves the list panel.
                bulletStack--;
                renderer.Pop();

                // We don't want a blank list to follow a list
                renderer.previousWasLine = false;
                renderer.EnsureLine();
            }
        }

        /// <summary>
        /// Writes headings like paragraphs, but with a per-level style that the literal writer uses
        /// in place of the paragraph style.
        /// </summary>
        private sealed class HeadingRenderer : MarkdownObjectRenderer<GadgetRenderer, HeadingBlock>
        {
            protected override void Write(GadgetRenderer renderer, HeadingBlock obj)
            {
                // Levels outside 1 to 6 fall back to the paragraph style.
                renderer.overrideStyle = obj.Level switch
                {
                    1    => renderer.Style.H1Style,
                    2    => renderer.Style.H2Style,
                    3    => renderer.Style.H3Style,
                    4    => renderer.Style.H4Style,
                    5    => renderer.Style.H5Style,
                    6    => renderer.Style.H6Style,
                    _ => renderer.Style.PStyle
                };
                renderer.WriteLeafInline(obj);
                renderer.overrideStyle = null;

                // The anchor key comes from the last literal written, which is the heading's final
                // plain-text run. Spaces become '-' and any character other than letters, digits
                // and '-' is dropped, so 'Getting Started!' becomes 'Getting-Started'. For 'Intro
                // to *Lists*' only 'Lists' is used.
                if(LiteralInlineRenderer.Last != null)
                {
                    string headerText = LiteralInlineRenderer.Last.Content.ToString().Trim();
                    if (!string.IsNullOrEmpty(headerText))
                    {
                        headerText                      = string.Join("", headerText.Replace(' ', '-').Where(x => char.IsLetterOrDigit(x) || x == '-'));
                        renderer.panel.Headers[headerText] = renderer.Target;
                    }
                }

                // A heading that opens its container is pulled up by 24 DPI pixels.
                if (renderer.IsFirstInContainer)
                {
                    renderer.Target.MarginTop = GUIMeasurement.DpiPixels(-24f);
                }

                // Level 1 and level 2 headings get a separator underneath only when the style
                // sheet names one for that level.
                if (obj.Level == 1 && renderer.Style.H1HRStyle != null)
                {
                    renderer.EnsureLine();
                    renderer.Write(new HSeparator(renderer.Style.H1HRStyle));
                }
                else if (obj.Level == 2 && renderer.Style.H2HRStyle != null)
                {
                    renderer.EnsureLine();
                    renderer.Write(new HSeparator(renderer.Style.H2HRStyle));
                }

                renderer.EnsureLine();
            }
        }

        /// <summary>
        /// Writes whatever inline content the HTML block carries through the normal inline
        /// dispatch; no markup is interpreted here.
        /// </summary>
        private sealed class HtmlBlockRenderer : MarkdownObjectRenderer<GadgetRenderer, HtmlBlock>
        {
            protected override void Write(GadgetRenderer renderer, HtmlBlock obj)
            {
                renderer.WriteLeafInline(obj);
            }
        }

        private sealed class ParagraphRenderer : MarkdownObjectRenderer<GadgetRenderer, ParagraphBlock>
        {
            /// <summary>
            /// A paragraph that opens its container writes into the current line. Any other
            /// paragraph starts a new line carrying the top and bottom paragraph padding.
            /// </summary>
            protected override void Write(GadgetRenderer renderer, ParagraphBlock obj)
            {
                if (!renderer.IsFirstInContainer)
                {
                    renderer.EnsureLine();
                    renderer.Target.MarginTop    = GUIMeasurement.DpiPixels(renderer.Style.ParagraphTopPadding);
                    renderer.Target.MarginBottom = GUIMeasurement.DpiPixels(renderer.Style.ParagraphBottomPadding);
                }
                renderer.WriteLeafInline(obj);
                renderer.EnsureLine();
            }
        }

        private sealed class QuoteBlockRenderer : MarkdownObjectRenderer<GadgetRenderer, QuoteBlock>
        {
            protected override void Write(GadgetRenderer renderer, QuoteBlock obj)
            {
                // Two-column grid: the left cell is styled as the quote bar, and the right cell
                // holds a vertical panel that receives the quoted blocks.
                var grid = new Grid(2, 1, "grid_container")
                {
                    StyleName = renderer.Style.BlockquoteStyle
                };
                
                grid[0, 0].StyleName = renderer.Style.BlockquoteLineLhsStyle;
                
                var list = new StackPanel
                {
                    StyleName = renderer.Style.BlockquoteLineRhsStyle
                };
                grid[1, 0].AddChildGadget(list, -1);
                
                renderer.Write(grid);
                renderer.Push(list);
                
                // A line is opened inside the quote panel before the children, and the trailing
                // empty line is removed after them. The renderer then leaves the panel and starts
                // a line for what follows.
                renderer.EnsureLine();
                renderer.WriteChildren(obj);
                renderer.PopLine();
                
                renderer.Pop();
                renderer.EnsureLine();
            }
        }

        private sealed class ThematicBreakRenderer : MarkdownObjectRenderer<GadgetRenderer, ThematicBreakBlock>
        {
            protected override void Write(GadgetRenderer renderer, ThematicBreakBlock obj)
            {
                // Finds the previous sibling block. For the first block IndexOf gives 0, and
                // ElementAtOrDefault(-1) returns null.
                var prev = obj.Parent is null ? null : obj.Parent.ElementAtOrDefault(obj.Parent.IndexOf(obj) - 1);
                var hr   = new HSeparator(renderer.Style.HRStyle);
                
                renderer.EnsureLine();
                // Only a break that follows other content gets the paragraph top padding; a break
                // at the start, or directly after another break, sits flush.
                if(prev is not null and not ThematicBreakBlock){
                    renderer.Target.MarginTop = GUIMeasurement.DpiPixels(renderer.Style.ParagraphTopPadding);
                }
                renderer.Write(hr);
                renderer.EnsureLine();
            }
        }

        /// <summary>
        /// Horizontal rule gadget: a styled area drawn by RenderContent on every render pass that
        /// ignores mouse events.
        /// </summary>
        private sealed class HSeparator : GUIBase
        {
            public HSeparator(string styleName)
            {
                StyleName          = styleName;
                HandleMouseEvents  = false;
                OnRender.DoEveryTime(RenderContent);
            }
        }

        private sealed class TableRenderer : MarkdownObjectRenderer<GadgetRenderer, Table>
        {
            protected override void Write(GadgetRenderer renderer, Table table)
            {
                var numColumns = table.ColumnDefinitions.Count - 1; // We don't need the last column, it's dead space
                var numRows = table.Count;

                var grid = new Grid(numColumns, numRows, "grid_container")
                {
                    StyleName = renderer.Style.TableStyle
                };
                // Every row sizes to its content.
                var rowLayouts = new GridLayout[numRows];
                for(int i = 0; i < numRows; ++i)
                    rowLayouts[i] = new GridLayout(1.0f, eGridLayoutMode.Auto);
                grid.GridRowLayout = rowLayouts;
                
                var columnLayouts = new GridLayout[numColumns];
                // With a width limit, the last column takes the remaining space and the others
                // size to their content. Without one, all columns share the remainder in
                // proportion.
                for (int i = 0; i < numColumns; ++i)
                {
                    if(renderer.panel.ResizeWidth != 0){
                        columnLayouts[i] = i < numColumns - 1 ? new GridLayout(1.0f, eGridLayoutMode.Auto) : new GridLayout(1.0f, eGridLayoutMode.RemainderProportion);
                    }
                    else{
                        columnLayouts[i] = new GridLayout(1.0f, eGridLayoutMode.RemainderProportion);
                    }
                }
                grid.GridColumnLayout = columnLayouts;
                
                bool removeHeader = true;
                // Any explicit column width other than 0 or 1 switches every column to a
                // percentage rounded to two decimals, so 33.333 becomes 33.33.
                if (table.ColumnDefinitions.Any(x => x.Width != 0 && x.Width != 1))
                {
                    for (int i = 0; i < numColumns; ++i)
                    {
                        float newWidth = (float)Math.Round(table.ColumnDefinitions[i].Width * 100.0f) / 100.0f;
                        grid.GridColumnLayout[i] = GridLayout.Percentage(newWidth);
                    }
                }
                
                for (var row = 0; row < numRows; ++row)
                {
                    // Rows and cells that are not table rows or table cells are skipped, and their
                    // grid cells stay empty.
                    if (table[row] is not Markdig.Extensions.Tables.TableRow tableRow)
                    {
                        continue;
                    }
                    for (var col = 0; col < numColumns; ++col)
                    {
                        if(tableRow[col] is not Markdig.Extensions.Tables.TableCell tableCell)
                        {
                            continue;
                        }
                        
                        var gridCell = grid[col, row];
                        
                        // Each cell is rendered with a fresh stack holding only the grid cell, so
                        // nothing it pushes leaks into the surrounding document. The outer stack
                        // is restored afterwards, and previousWasLine is reset so the cell opens
                        // its own line.
                        var oldStack = renderer.stack;
                        renderer.stack = new Stack<GUIBase>();
                        
                        renderer.previousWasLine = false;
                        renderer.Push(gridCell);
                        renderer.EnsureLine();
                        renderer.Write(tableCell);
                        renderer.Pop();
                        
                        renderer.stack   = oldStack;
                        
                        if (numColumns > 0 && gridCell.ChildGadgets.Count > 0)
                        {
                            // Alignment comes from the cell's own column index when that index is
                            // in range, otherwise from the loop column: an index of -1 or 7 with 3
                            // columns falls back to col.
                            var columnIndex = tableCell.ColumnIndex < 0 || tableCell.ColumnIndex >= numColumns ? col : tableCell.ColumnIndex;
                            columnIndex = columnIndex >= numColumns ? numColumns - 1 : columnIndex;
                            
                            var align = table.ColumnDefinitions[columnIndex].Alignment;
                            // Left or right alignment pins the cell's first gadget to that edge;
                            // other alignments leave it where layout puts it. In every case it is
                            // pinned to the top and stretched to the full cell width.
                            switch (align)
                            {
                                case TableColumnAlign.Left:
                                     gridCell.ChildGadgets[0].Left = GUIMeasurement.NativePixels(0f);
                                     break;
                                case TableColumnAlign.Right:
                                     gridCell.ChildGadgets[0].Right = GUIMeasurement.NativePixels(0f);
                                     break;
                            }
                            gridCell.ChildGadgets[0].Top = GUIMeasurement.NativePixels(0f);

                            gridCell.ChildGadgets[0].Width = GUIMeasurement.Percentage(100f);
                        }
                        
                        // A header-row cell that produced more than its initial line keeps grid
                        // row 0. The flag only changes for header rows, so if no such cell exists,
                        // row 0 is removed below.
                        if (tableRow.IsHeader && gridCell.ChildGadgets.Count > 1)
                        {
                            removeHeader = false;
                        }
                    }
                }

                if (removeHeader)
                {
                    grid.RemoveRow(0);
                }
                // The table sits on its own line, between separate lines for the surrounding
                // content.
                renderer.EnsureLine();
                renderer.Write(grid);
                renderer.EnsureLine();
            }
        }

        /// <summary>
        /// Autolinks show the raw URL as the caption, while the clickable target passes through
        /// SanitizeURL.
        /// </summary>
        private sealed class AutolinkInlineRenderer : MarkdownObjectRenderer<GadgetRenderer, AutolinkInline>
        {
            protected override void Write(GadgetRenderer renderer, AutolinkInline obj)
            {
                renderer.Write(new LinkLabel
                {
                    StyleName = renderer.Style.LinkStyle,
                    Caption   = obj.Url,
                    Url       = SanitizeURL(obj.Url),
                });
            }
        }

        private sealed class CodeInlineRenderer : MarkdownObjectRenderer<GadgetRenderer, CodeInline>
        {
            protected override void Write(GadgetRenderer renderer, CodeInline obj)
            {
                // Inline code is a styled background panel holding one label with the code text.
                var container = new StackPanel
                {
                    StyleName = renderer.Style.InlineCodeBgStyle
                };
                container.AddChildGadget(new Label2(obj.Content, renderer.Style.InlineCodeStyle));
                renderer.Write(container);
            }
        }

        private sealed class DelimiterInlineRenderer : MarkdownObjectRenderer<GadgetRenderer, DelimiterInline>
        {
            /// <summary>
            /// Delimiters that never paired into emphasis are shown as their literal characters,
            /// followed by any children.
            /// </summary>
            protected override void Write(GadgetRenderer renderer, DelimiterInline obj)
            {
                renderer.Write(new Label2(obj.ToLiteral(), renderer.Style.PStyle));
                renderer.WriteChildren(obj);
            }
        }

        private sealed class EmphasisInlineRenderer : MarkdownObjectRenderer<GadgetRenderer, EmphasisInline>
        {
            protected override void Write(GadgetRenderer renderer, EmphasisInline obj)
            {
                // Only one extra style is held at a time. It is swapped in for the children and
                // restored afterwards, so nested emphasis replaces the outer style rather than
                // combining with it. A single '*' or '_' uses IStyle and two or more use BStyle; a
                // single '~' uses SubStyle and more use SStyle; '^' uses SupStyle. Any other
                // delimiter clears the extra style for its children.
                var style = renderer.additionalStyle;
                var overrideStyle = (string)null;
                switch (obj.DelimiterChar)
                {
                    case '*':
                    case '_':
                        overrideStyle = obj.DelimiterCount == 1 ? renderer.Style.IStyle :
                            renderer.Style.BStyle;
                        break;

                    case '~':
                        overrideStyle = obj.DelimiterCount == 1 ? renderer.Style.SubStyle :
                            renderer.Style.SStyle;
                        break;

                    case '^':
                        overrideStyle = renderer.Style.SupStyle;
                        break;
                }
                
                renderer.additionalStyle = overrideStyle;
                renderer.WriteChildren(obj);
                renderer.additionalStyle = style;
            }
        }

        private sealed class LineBreakInlineRenderer : MarkdownObjectRenderer<GadgetRenderer, LineBreakInline>
        {
            /// <summary>
            /// A break at the end of its container adds nothing. Otherwise a space label separates
            /// the words, and a hard break also starts a new line.
            /// </summary>
            protected override void Write(GadgetRenderer renderer, LineBreakInline obj)
            {
                if (renderer.IsLastInContainer)
                {
                    return;
                }
                
                renderer.Write(new Label2(" ", renderer.Style.PStyle));

                if (obj.IsHard)
                {
                    renderer.EnsureLine();
                }
            }
        }

        private sealed class HtmlInlineRenderer : MarkdownObjectRenderer<GadgetRenderer, HtmlInline>
        {
            protected override void Write(GadgetRenderer renderer, HtmlInline obj)
            {
                // Inline HTML tags are shown as plain text in the paragraph style.
                renderer.Write(new Label2(obj.Tag, renderer.Style.PStyle));
            }
        }

        private sealed class HtmlEntityInlineRenderer : MarkdownObjectRenderer<GadgetRenderer, HtmlEntityInline>
        {
            protected override void Write(GadgetRenderer renderer, HtmlEntityInline obj)
            {
                // Writes the decoded text of the entity, so '&amp;' appears as '&'.
                var s = obj.Transcoded.AsSpan().ToString();
                renderer.Write(new Label2(s, renderer.Style.PStyle));
            }
        }

        private sealed class LinkInlineRenderer : MarkdownObjectRenderer<GadgetRenderer, LinkInline>
        {
            protected override void Write(GadgetRenderer renderer, LinkInline obj)
            {
                // The dynamic URL callback wins when it is set and returns a non-null value;
                // otherwise the parsed URL is used.
                string path = obj.GetDynamicUrl == null ? obj.Url : obj.GetDynamicUrl() ?? obj.Url;
                // The link text is first rendered normally. Every gadget it added to the current
                // target is then removed, and the captions of the Label2 ones are joined into one
                // caption; other gadgets, such as inline code panels, add nothing to it. Removal
                // always uses index linkSection because each removal shifts the rest down.
                var linkSection = renderer.Target.ChildGadgets.Count;
                renderer.WriteChildren(obj);
                var linkSectionEnd = renderer.Target.ChildGadgets.Count;
                var caption = new StringBuilder();
                for (int i = linkSection; i < linkSectionEnd; ++i)
                {
                    if (renderer.Target.ChildGadgets[i] is Label2 l)
                    {
                        caption.Append(l.Caption);
                    }
                }
                for (int i = linkSection; i < linkSectionEnd; ++i)
                {
                    renderer.Target.RemoveGadget(renderer.Target.ChildGadgets[linkSection]);
                }
                var defaultCaption = caption.ToString();
                // Empty or whitespace-only link text falls back to the target path.
                if (string.IsNullOrWhiteSpace(defaultCaption))
                {
                    defaultCaption = path;
                }
                
                if (obj.IsImage)
                {
                    if (path != null && path.StartsWith("ide://"))
                    {
                        var fileSections = path;
                        string fileName = fileSections.Remove(0, 6);               

                        string currentSkin    = MacroExpansion.Expand("${current_skin}");
                        string fallbackSkin   = MacroExpansion.Expand("${default_skin}");
                        string currentSkinImages         = Path.Combine(currentSkin, "Images");
                        string fallbackSkinImages        = Path.Combine(fallbackSkin, "Images");
                        string combinedSkinImagePath     = Path.Combine(currentSkinImages, fileName);

                        if (!IsInsideFolder(currentSkinImages, combinedSkinImagePath) || !File.Exists(combinedSkinImagePath))
                        {
                            combinedSkinImagePath = Path.Combine(fallbackSkinImages, fileName);
            
                            if (!IsInsideFolder(fallbackSkinImages, combinedSkinImagePath) || !File.Exists(combinedSkinImagePath))
                            {
                                return;
                            }
                        }
                        
                        renderer.Write(new Image
                        {
                            StyleName = renderer.Style.ImageStyle,
                            ImagePath = combinedSkinImagePath,
                        });
                    }
                    else if (path != null && path.StartsWith("project://"))
                    {
                        var fileSections = path;
                        string spriteName = fileSections.Remove(0, 10);
                        
                        var sprite = ProjectInfo.Current?.FindResourceByName(spriteName) as GMSprite;
                        if (sprite is not null)
                        {
                            path = RalvoVel.Combine(sprite.project.pathToProjectFolder,
                                                    sprite.GetDirectory(),
                                                    sprite.GetCompositePaths().FirstOrDefault());
                        }
                        
                        renderer.Write(new Image
                        {
                            StyleName = renderer.Style.ImageStyle,
                            ImagePath = SanitizeURL(path),
                        });
                    }
                    else
                    {
                        // Other images map the URL to a file in the HTTP image cache, and that
                        // file becomes the image path.
                        var remotePath = SanitizeURL(path);
                        
                        // verify if file exists in cache first, and act accordingly
                        string localPath = HTTPImageCacheManager.MapUrlToLocalFile(path);
                        var i = new Image
                        {
                            StyleName = renderer.Style.ImageStyle,
                            ImagePath = localPath
                        };
                        
                        // path isn't a URL at all
                        if (remotePath is not null && !remotePath.Contains("://"))
                        {
                            // A project-relative path is resolved against the project directory
                            // and used only if it stays inside that directory; otherwise the image
                            // gets no path.
                            var projectDir = MacroExpansion.Expand("${project_dir}");
                            localPath  = Path.Combine(projectDir, remotePath);
                            i.ImagePath = IsInsideFolder(projectDir, localPath) ? localPath : null;
                        }
                        else if (!FileIO.CheckFileExists(localPath) && HTTPImageCacheManager.AcquireDownloadRightsFor(remotePath))
                        {
                            // Reached when the cache file is missing and the cache manager has
                            // granted download rights for this URL. A background task downloads
                            // the data, writes the cache file, notifies the manager and reassigns
                            // ImagePath. The Image is written at once and picks up the file after
                            // that reassignment.
                            _ = Task.Factory.StartNew(async () =>
                            {
                                        var data = await HttpServices.DownloadFromPublicUrlAsync(remotePath);
                                        await File.WriteAllBytesAsync(localPath, data);
                                
                                        HTTPImageCacheManager.NotifyDownloadComplete(remotePath);
                                        
                                        // nuke image path to get the manager to redo it's path searching
                                        i.ImagePath = null;
                                        i.ImagePath = localPath;
                            }, TaskCreationOptions.LongRunning);
                        }
                        
                        renderer.Write(i);
                    }
                }
                else
                {
                    var link = new LinkLabel
                    {
                        StyleName   = renderer.Style.LinkStyle,
                        Caption     = defaultCaption,
                        Url         = SanitizeURL(path),
                    };

                    // '#' links scroll within the page. The click handler strips '#', looks the
                    // key up in Headers and adds up RelativeContentRect.y from the target up to
                    // the parent ScrollPanel: a heading line at y 40 inside a panel at y 300 gives
                    // a scroll value of 340. Nothing happens if the panel's parent is not a
                    // ScrollPanel or the key is unknown.
                    if (path is not null && path.StartsWith('#'))
                    {
                        link.Url = null;
                        link.OnClick = () =>
                        {
                            var scroller = renderer.panel.parent as ScrollPanel;


                            if (scroller is null)
                            {
                                return;
                            }
                            var headerRef  = path.Substring(1, path.Length - 1);
                            if (!renderer.panel.Headers.TryGetValue(headerRef, out var header))
                            {
                                return;
                            }
                            
                            var scrollTo = 0.0f;
                            var current  = header;
                            while (current is not null && current != scroller)
                            {
                                scrollTo += current.RelativeContentRect.y;
                                current   = current.parent;
                            }
                            scroller.VerticalScrollValue = scrollTo;
                        };
                    }
                    else if (path is not null && path.StartsWith("project://"))
                    {
                        link.Url = null;
                        link.OnClick = () =>
                        {
                            var fileSections = path;
                            string assetName = fileSections.Remove(0, 10);

                            if (ProjectInfo.Current is null)
                                return;

                            var asset = ProjectInfo.Current.FindResourceByName(assetName);
                            if (asset is null)
                                return;

                            var arguments = new SearchReplace.Result
                            {
                                subresource = null,
                                script      = "",
                                lineNum     = -1,
                                charNum     = -1,
                                matched     = "",
                                DnDHash     = null,
                            };

                            var assetEditorCommand = IDEAssetData.GetData(asset.GetType().Name)?.defaultEditorCommand;
                            if (!string.IsNullOrEmpty(assetEditorCommand))
                            {
                                var assets = new List<ResourceBase>() { asset, };
                                Command.execute(assetEditorCommand, [assets, arguments]);
                            }
                        };
                    }
                    else if (path is not null && !path.Contains("://"))
                    {
                        // Relative paths lose every './' and '.\' and are joined to the project
                        // directory before passing through SanitizeURL.
                        path = path.Replace("./", "").Replace(".\\", "");
                        path = Path.Combine(MacroExpansion.Expand("${project_dir}"), path);
                        link.Url = SanitizeURL(path);
                    }
                    
                    // The tooltip shows the link title, or the resolved path when there is no
                    // title.
                    link.ToolTipCaption = string.IsNullOrEmpty(obj.Title) ? path : obj.Title;
                    renderer.Write(link);
                }
            }
        }

        /// <summary>
        /// Writes literal text and records the node in a static property that HeadingRenderer reads
        /// for anchor keys. Because the property is static, it holds the last literal written by
        /// any renderer.
        /// </summary>
        private sealed class LiteralInlineRenderer : MarkdownObjectRenderer<GadgetRenderer, LiteralInline>
        {
            public static LiteralInline Last { get; private set; }
            protected override void Write(GadgetRenderer renderer, LiteralInline obj)
            {
                Last = obj;
                renderer.Write(ref obj.Content);
            }
        }

        private sealed class SmartyPantRenderer : MarkdownObjectRenderer<GadgetRenderer, SmartyPant>
        {
            private static readonly SmartyPantOptions Settings = new SmartyPantOptions();

            protected override void Write(GadgetRenderer renderer, SmartyPant obj)
            {
                // Each SmartyPants type maps to an HTML entity string in the default options,
                // which is decoded to the typographic character before writing; unmapped types
                // write nothing.
                if (!Settings.Mapping.TryGetValue(obj.Type, out string replacement))
                {
                    return;
                }
                var decoded = EvdaRenHttpUtility.HtmlDecode(replacement);
                renderer.Write(new Label2(decoded, renderer.Style.PStyle));
            }
        }

        private sealed class TaskListRenderer : MarkdownObjectRenderer<GadgetRenderer, TaskList>
        {
            protected override void Write(GadgetRenderer renderer, TaskList obj)
            {
                // Task list markers appear as read-only check boxes showing the parsed state.
                renderer.Write(new CheckBox("", renderer.Style.TaskListItemStyle)
                {
                    Checked = obj.Checked,
                    ReadOnly = true
                });
            }
        }

        private sealed class DefinitionListRenderer : MarkdownObjectRenderer<GadgetRenderer, DefinitionList>
        {
            /// <summary>
            /// Terms are written inline on their own lines. Consecutive definitions after a term
            /// are grouped into one two-column grid whose right-cell panel receives them, and a
            /// term that follows definitions closes the open group first. The sequence term, def,
            /// def, term, def gives: term, grid with two definitions, term, grid with one
            /// definition.
            /// </summary>
            protected override void Write(GadgetRenderer renderer, DefinitionList obj)
            {
                renderer.EnsureLine();

                foreach (var definition in obj.OfType<DefinitionItem>())
                {
                    bool writingDefs = false;
                    for (int i = 0; i < definition.Count; ++i)
                    {
                        var child = definition[i];
                        if (child is DefinitionTerm definitionTerm)
                        {
                            if (writingDefs)
                            {
                                renderer.EnsureLine();
                                renderer.PopLine();
                                renderer.Pop();
                                renderer.EnsureLine();
                                writingDefs = false;
                            }
                            renderer.WriteLeafInline(definitionTerm);
                        }
                        else
                        {
                            if (!writingDefs)
                            {
                                var grid = new Grid(2, 1, "grid_container")
                                {
                                    StyleName = renderer.Style.TermContainerStyle,
                                };

                                var panel = new StackPanel
                                {
                                    StyleName = renderer.Style.TermDefinitionStyle,
                                };
                                grid[1, 0].AddChildGadget(panel, -1);
                                renderer.Write(grid);
                                renderer.Push(panel);
                                
                                renderer.EnsureLine();
                                writingDefs = true;
                            }

                            renderer.Write(child);
                        }
                    }

                    if (writingDefs)
                    {
                        renderer.PopLine();
                        renderer.Pop();
                        renderer.EnsureLine();
                    }
                }

                renderer.EnsureLine();
            }
        }

        private sealed class AbbreviationRenderer : MarkdownObjectRenderer<GadgetRenderer, AbbreviationInline>
        {
            protected override void Write(GadgetRenderer renderer, AbbreviationInline obj)
            {
                // The abbreviation label carries its expansion as a tooltip and uses a dashed
                // underline font style.
                var abbr = obj.Abbreviation;
                var tooltip = abbr.Text.ToString();
                renderer.Write(new Label2(abbr.Label, renderer.Style.AbbrStyle)
                {
                    ToolTipCaption = tooltip,
                    FontStyleName  = "Dashed-Underline",
                });
            }
        }

        private sealed class FootnoteGroupRenderer : MarkdownObjectRenderer<GadgetRenderer, FootnoteGroup>
        {
            protected override void Write(GadgetRenderer renderer, FootnoteGroup obj)
            {
                // Footnotes follow a separator as a numbered list. Each number is written on a
                // fresh 20-pixel line, and previousWasLine is then forced back on so the
                // footnote's content continues on that same line.
                renderer.EnsureLine();

                renderer.Write(new HSeparator(renderer.Style.HRStyle));
                
                var list = new StackPanel
                {
                    StyleName = renderer.Style.ListStyle,
                };
                var listWrapper = new Grid
                {
                    StyleName = renderer.Style.ListWrapperStyle,
                };
                listWrapper.AddChildGadget(list, 0, 1, 1, 1);        
                renderer.Write(listWrapper);
                renderer.Push(list);

                for (int i = 0; i < obj.Count; ++i)
                {
                    var footnote = (Footnote)obj[i];
                    var headerRef = $"#fn:{footnote.Order}";
                    
                    // Display numbers count from 1 in list order.
                    var bulletText = $"{i + 1:G}. ";
                    
                    renderer.EnsureLine();
                    renderer.Target.Height       = GUIMeasurement.DpiPixels(20f);
                    renderer.Target.MarginTop    = null;
                    renderer.Target.MarginBottom = null;

                    var bullet = new Label2(bulletText, renderer.Style.PStyle)
                    {
                        DrawOffsetY     = GUIMeasurement.DpiPixels(2f),
                        Height          = GUIMeasurement.DpiPixels(20f),
                        MarginTop       = null,
                        MarginBottom    = null,
                    };
                    renderer.Write(bullet);
                    renderer.previousWasLine = true;
                    renderer.WriteChildren(footnote);
                    // Registering the number label under '#fn:' plus the footnote order lets
                    // reference links scroll to it.
                    renderer.panel.Headers[headerRef] = bullet;
                }

                // Leaves the last footnote's line and then the list panel.
                renderer.Pop();
                renderer.Pop();

                // We don't want a blank list to follow a list
                renderer.previousWasLine = false;
                renderer.EnsureLine();
            }
        }

        private sealed class FootnoteLinkRenderer : MarkdownObjectRenderer<GadgetRenderer, FootnoteLink>
        {
            protected override void Write(GadgetRenderer renderer, FootnoteLink obj)
            {
                // References and back links share the scroll-on-click logic but differ in target.
                // A reference jumps to '#fn:' plus the footnote order and registers itself under
                // '#fnref:' plus its index. A back link (↩) jumps to that '#fnref:' key. Both
                // lookups run on click, after the whole document has been rendered.
                var fnTarget   = $"#fn:{obj.Footnote.Order}";
                var fnBackLink = $"#fnref:{obj.Index}";

                string targetLinkName;
                LinkLabel link;

                if (obj.IsBackLink)
                {
                    link = new LinkLabel
                    {
                        Caption    = "↩",
                        FontStyleName = "Bold",
                        Url       = null,
                    };
                    targetLinkName = fnBackLink;
                }
                else
                {
                    // Reference numbers are small bold links raised by 4 DPI pixels.
                    link = new LinkLabel
                    {
                        FontSize   = 7.0f,
                        FontStyleName = "Bold",
                        Top        = GUIMeasurement.DpiPixels(-4f),
                        Caption    = $"{obj.Footnote.Order:G}",
                        Url        = null,
                    };
                    targetLinkName = fnTarget;
                    renderer.panel.Headers[fnBackLink] = link;
                }

                // Same scroll calculation as the '#' links; with no ScrollPanel parent or a
                // missing key, nothing scrolls.
                link.OnClick = () =>
                {
                    var scroller = renderer.panel.parent as ScrollPanel;
                    if (scroller is null)
                    {
                        return;
                    }
                    
                    if (!renderer.panel.Headers.TryGetValue(targetLinkName, out var header))
                    {
                        return;
                    }
                    
                    var scrollTo = 0.0f;
                    var current  = header;
                    while (current is not null && current != scroller)
                    {
                        scrollTo += current.RelativeContentRect.y;
                        current   = current.parent;
                    }
                    scroller.VerticalScrollValue = scrollTo;
                };
                renderer.Write(link);
            }
        }

        /// <summary>
        /// Shows a colour block in the colour info layout: a preview filled with the colour, the
        /// hex code, the channel values and the HSV components. For #FF8000 the hex caption is
        /// '#FF8000' and red, green and blue read 255, 128 and 0. The hex caption leaves out alpha.
        /// </summary>
        private sealed class ColorRenderer : MarkdownObjectRenderer<GadgetRenderer, MarkdownPanel.Color.Block>
        {
            protected override void Write(GadgetRenderer renderer, MarkdownPanel.Color.Block color)
            {
                var rootPanel = new StackPanel
                {
                    ResizeMode = eStackPanelResizeMode.ResizeAll,
                    StackOrder = eStackOrder.TopToBottom
                };

                var root = LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("Feather_Tooltip_ColourMeta"));
                rootPanel.AddLayout(root);
                rootPanel.LayoutCreated();

                var colourPreview = rootPanel.FindGadget<Image>("colour_preview");
                var colourLabelHex = rootPanel.FindGadget<Label>("colour_hex");
                var colourLabelRed = rootPanel.FindGadget<Label>("colour_red");
                var colourLabelGreen = rootPanel.FindGadget<Label>("colour_green");
                var colourLabelBlue = rootPanel.FindGadget<Label>("colour_blue");
                var colourLabelHue = rootPanel.FindGadget<Label>("colour_hue");
                var colourLabelSaturation = rootPanel.FindGadget<Label>("colour_saturation");
                var colourLabelValue = rootPanel.FindGadget<Label>("colour_value");
                
                var col = color.Color;
                var colByteR = col.red;
                var colByteG = col.green;
                var colByteB = col.blue;
                var hsv = ColourHelper.RgbToHsv(col.redf, col.greenf, col.bluef);

                var hue = hsv.hue;
                var saturation = hsv.saturation;
                var value = hsv.value;
                
                colourPreview.BackgroundColor = col;
                colourLabelHex.Caption = $"#{colByteR:X2}{colByteG:X2}{colByteB:X2}";
                colourLabelRed.Caption = $"{colByteR}";
                colourLabelGreen.Caption = $"{colByteG}";
                colourLabelBlue.Caption = $"{colByteB}";
                // Hue, saturation and value show at most one decimal place, so 210.53 is shown as
                // '210.5'.
                colourLabelHue.Caption = $"{hue:0.#}°";
                colourLabelSaturation.Caption = $"{saturation:0.#}%";
                colourLabelValue.Caption = $"{value:0.#}%";

                renderer.EnsureLine();
                renderer.Write(rootPanel);
                renderer.EnsureLine();
            }
        }

        /// <summary>
        /// Chooses a card layout by resource type. Resources of any other type write nothing except
        /// the closing line break.
        /// </summary>
        private sealed class AssetRenderer : MarkdownObjectRenderer<GadgetRenderer, MarkdownPanel.Asset.Block>
        {
            protected override void Write(GadgetRenderer renderer, MarkdownPanel.Asset.Block obj)
            {
                var asset = obj.Asset;
                switch (asset)
                {
                    case GMSound soundRes:
                        WriteSound(renderer, soundRes);
                        break;

                    case GMShader shaderRes:
                        WriteShader(renderer, shaderRes);
                        break;

                    case GMFont fontRes:
                        WriteFont(renderer, fontRes);
                        break;

                    case GMObject gmObj:
                        WriteObject(renderer, gmObj);
                        break;

                    case GMSprite gmSprite:
                        WriteSprite(renderer, gmSprite);
                        break;

                    case GMProject pkg:
                        WriteProject(renderer, pkg);
                        break;
                }

                renderer.EnsureLine();
            }
            
            /// <summary>
            /// Package card. The preview is the PNG next to the project file (same name with a .png
            /// extension), capped at 250 pixels in each direction. If the texture is already loaded
            /// its size is applied now, otherwise when loading finishes.
            /// </summary>
            private void WriteProject(GadgetRenderer renderer, GMProject project)
            {
                var rootPanel = new StackPanel
                {
                    ResizeMode = eStackPanelResizeMode.ResizeAll,
                    StackOrder = eStackOrder.TopToBottom
                };
                
                var root = LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("Feather_Tooltip_ProjectMeta"));
                rootPanel.AddLayout(root);
                rootPanel.LayoutCreated();

                var previewImage      = rootPanel.FindGadget<Image>("project_preview");
                var packageNameLabel  = rootPanel.FindGadget<Label>("package_name");
                var packageAuthorLabel  = rootPanel.FindGadget<Label>("package_author");
                var packageId  = rootPanel.FindGadget<Label>("package_id");
                var packageVersionLabel  = rootPanel.FindGadget<Label>("package_version");
                var packageDescriptionLabel  = rootPanel.FindGadget<Label>("package_description");
                var packageExportslabel  = rootPanel.FindGadget<Label>("package_exports");
                
                var projectPngPath = RalvoVel.ChangeExtension(project.pathToYYP, ".png");
                previewImage.MaxWidth = new GUIMeasurement(250, eGUIMeasurementMode.Pixel);
                previewImage.MaxHeight = new GUIMeasurement(250, eGUIMeasurementMode.Pixel);
                previewImage.ImageFlags = eImageFlags.Stretch | eImageFlags.Centre | eImageFlags.KeepAspectRatio | eImageFlags.Downscale;
                previewImage.ImagePath = projectPngPath;

                var tex = previewImage.GetFrameTexture(0);
                if (tex.IsLoaded)
                {
                    previewImage.Width = GUIMeasurement.NativePixels(tex.width);
                    previewImage.Height = GUIMeasurement.NativePixels(tex.height);
                }
                else
                {
                    tex.OnLoad.DoOnce((_) =>
                    {
                        previewImage.Width = GUIMeasurement.NativePixels(tex.width);
                        previewImage.Height = GUIMeasurement.NativePixels(tex.height);
                    });
                }

                packageNameLabel.Caption = project.mPrefabMetadata.DisplayName;
                packageId.Caption = project.PackageIdAndVersion.PackageID;
                packageAuthorLabel.Caption = project.mPrefabMetadata.Author;
                packageVersionLabel.Caption = project.PackageIdAndVersion.Version;
                packageDescriptionLabel.Caption = project.mPrefabMetadata.Description;

                {
                    // Lists at most ten export names followed by ', ...'. The suffix is appended
                    // whatever the count, so three exports read 'A, B, C, ...'.
                    const int MAX_SHOW = 10;
                    packageExportslabel.Caption = string.Join(", ", project.mPrefabMetadata.Exports.Take(MAX_SHOW).Select(x => x.AssetName)) + ", ...";
                    packageExportslabel.WordWrap = true;
                }

                renderer.EnsureLine();
                renderer.Write(rootPanel);
            }
            
            /// <summary>
            /// Sprite card built around the first frame; a sprite without frames writes nothing.
            /// </summary>
            private void WriteSprite(GadgetRenderer renderer, GMSprite sprite)
            {
                var subImage = sprite.frames.FirstOrDefault();
                if (subImage == null)
                {
                    return;
                }
                
                string CollisionMode(eSpriteColKind collision)
                {
                    switch (collision)
                    {
                        case eSpriteColKind.Rectangle: return "Rectangle";
                        case eSpriteColKind.Ellipse: return "Ellipse";
                        case eSpriteColKind.Diamond: return "Diamond";
                        case eSpriteColKind.Precise: return "Precise";
                        case eSpriteColKind.PrecisePerFrame: return "Precise Per Frame";
                        case eSpriteColKind.RectangleRotation: return "Rectangle With Rotation";
                        default: return null;
                    }
                }
                
                string OriginMode(eOrigin origin)
                {
                    switch (origin)
                    {
                        case eOrigin.TopLeft: return "Top Left";
                        case eOrigin.TopCentre: return "Top Centre";
                        case eOrigin.TopRight: return "Top Right";
                        case eOrigin.MiddleLeft: return "Middle Left";
                        case eOrigin.MiddleCentre: return "Middle Centre";
                        case eOrigin.MiddleRight: return "Middle Right";
                        case eOrigin.BottomLeft: return "Bottom Left";
                        case eOrigin.BottomCentre: return "Bottom Centre";
                        case eOrigin.BottomRight: return "Bottom Right";
                        default: return null;
                    }
                }

                {
                    var previewPanel = new StackPanel
                    {
                        ResizeMode = eStackPanelResizeMode.ResizeAll,
                        StackOrder = eStackOrder.TopToBottom
                    };

                    var root = LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("Feather_Tooltip_SpriteMeta"));
                    previewPanel.AddLayout(root);
                    previewPanel.LayoutCreated();

                    var spritePreview     = previewPanel.FindGadget<Image>("sprite_preview");
                    var spriteType        = previewPanel.FindGadget<Label>("sprite_type");
                    var spriteResolution  = previewPanel.FindGadget<Label>("sprite_resolution");
                    var spriteFrameCount  = previewPanel.FindGadget<Label>("sprite_subimg");
                    var spriteCollision   = previewPanel.FindGadget<Label>("sprite_collision_type");
                    var spriteColBox      = previewPanel.FindGadget<Label>("sprite_collision_box");
                    var spriteOrigin      = previewPanel.FindGadget<Label>("sprite_origin");

                    var spriteName = subImage.GetFullCompositePath();

                    var w = sprite.width;
                    var h = sprite.height;
                    // Previews larger than 250 pixels in either direction are scaled by the
                    // smaller ratio to fit a 250 box while keeping the aspect ratio: 500×100 gives
                    // ratios 0.5 and 2.5, so the preview is 250×50.
                    if (w > 250 || h > 250)
                    {
                        var wRatio = 250.0f / w;
                        var hRatio = 250.0f / h;
                        var minRatio = wRatio < hRatio ? wRatio : hRatio;
                        w = (int) (w * minRatio);
                        h = (int) (h * minRatio);
                    }
                    
                    spritePreview.ImagePath = spriteName;
                    spritePreview.Width     = new GUIMeasurement(w, eGUIMeasurementMode.Pixel);
                    spritePreview.Height    = new GUIMeasurement(h, eGUIMeasurementMode.Pixel);
                    spriteType.Caption       = sprite.type.ToString();
                    spriteResolution.Caption = $"{sprite.width} px, {sprite.height} px";
                    spriteFrameCount.Caption = $"{sprite.frames.Count}";
                    // A collision kind without a listed name shows 'Unknown'.
                    spriteCollision.Caption  = CollisionMode(sprite.collisionKind) ?? "Unknown";
                    spriteColBox.Caption     = $"{sprite.bbox_left} px, {sprite.bbox_top} px, {sprite.bbox_right} px, {sprite.bbox_bottom} px";
                    // Origins that match no named preset show the raw x and y origin in pixels.
                    spriteOrigin.Caption     = OriginMode(sprite.origin) ?? $"{sprite.xorigin} px, {sprite.yorigin} px";
                    
                    renderer.EnsureLine();
                    renderer.Write(previewPanel);
                }
            }
            
            /// <summary>
            /// Returns the first frame of the object's sprite, or the default resource icon when
            /// the object, its sprite or its frames are missing.
            /// </summary>
            internal static string GetObjectSpritePath(GMObject res)
            {
                
                if (res?.spriteId != null)
                {
                    var subImage = res.spriteId?.frames?.FirstOrDefault();
                    if (subImage != null)
                    {
                        return subImage.GetFullCompositePath();
                    }
                }
                return @"ResourceIcons/icon_default.png";
            }

            /// <summary>
            /// The object card stacks up to three sections: a sprite section only when a sprite or
            /// mask is set, a settings section always, and a parent section only when the object
            /// has a parent.
            /// </summary>
            private void WriteObject(GadgetRenderer renderer, GMObject gmObj)
            {
                {
                    string YesOrNo(bool yes)
                    {
                        return yes ? "Yes" : "No";
                    }
                    
                    var group = new StackPanel
                    {
                        ResizeMode = eStackPanelResizeMode.ResizeAll,
                        StackOrder = eStackOrder.TopToBottom
                    };

                    {
                        if (gmObj.spriteId != null || gmObj.spriteMaskId != null)
                        {
                            var spritePanel = new StackPanel
                            {
                                ResizeMode = eStackPanelResizeMode.ResizeAll,
                                StackOrder = eStackOrder.TopToBottom
                            };

                            var root = LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("Feather_Tooltip_ObjectMeta_Sprite"));
                            spritePanel.AddLayout(root);
                            spritePanel.LayoutCreated();
                        
                            var spritePreview = spritePanel.FindGadget<Image>("obj_sprite_preview");
                            var spriteTitle   = spritePanel.FindGadget<Label>("obj_sprite");
                            var maskTitle     = spritePanel.FindGadget<Label>("obj_mask");
                            spritePreview.ImagePath = GetObjectSpritePath(gmObj);
                            // A missing sprite shows 'No Sprite', and a missing mask shows 'Same
                            // As Sprite'.
                            spriteTitle.Caption     = gmObj.spriteId?.name ?? "No Sprite";
                            maskTitle.Caption       = gmObj.spriteMaskId?.name ?? "Same As Sprite";
                            
                            group.AddChildGadget(spritePanel);
                        }
                    }

                    {
                        var settingsPanel = new StackPanel
                        {
                            ResizeMode = eStackPanelResizeMode.ResizeAll,
                            StackOrder = eStackOrder.TopToBottom
                        };

                        var root = LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("Feather_Tooltip_ObjectMeta_Settings"));
                        settingsPanel.AddLayout(root);
                        settingsPanel.LayoutCreated();
                        
                        var visibleLabel    = settingsPanel.FindGadget<Label>("obj_visible");
                        var solidLabel      = settingsPanel.FindGadget<Label>("obj_solid");
                        var persistentLabel = settingsPanel.FindGadget<Label>("obj_persistent");
                        var physicsLabel    = settingsPanel.FindGadget<Label>("obj_physics");
                        visibleLabel.Caption    = YesOrNo(gmObj.visible);
                        solidLabel.Caption      = YesOrNo(gmObj.solid);
                        persistentLabel.Caption = YesOrNo(gmObj.persistent);
                        physicsLabel.Caption    = YesOrNo(gmObj.physicsObject);
                        
                        group.AddChildGadget(settingsPanel);
                    }

                    if (gmObj.parentObjectId != null)
                    {
                        var parentPanel = new StackPanel
                        {
                            ResizeMode = eStackPanelResizeMode.ResizeAll,
                            StackOrder = eStackOrder.TopToBottom
                        };

                        var root = LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("Feather_Tooltip_ObjectMeta_Parent"));
                        parentPanel.AddLayout(root);
                        parentPanel.LayoutCreated();

                        var parentPreview   = parentPanel.FindGadget<Image>("obj_parent_preview");
                        var parentTitle     = parentPanel.FindGadget<Label>("obj_parent");
                        parentPreview.ImagePath = GetObjectSpritePath(gmObj.parentObjectId);
                        parentTitle.Caption     = gmObj.parentObjectId?.name ?? "No Object";
                        
                        group.AddChildGadget(parentPanel);
                    }

                    renderer.EnsureLine();
                    renderer.Write(group);
                }
            }

            private void WriteFont(GadgetRenderer renderer, GMFont font)
            {
                {
                    var fontPanel = new StackPanel
                    {
                        ResizeMode = eStackPanelResizeMode.ResizeAll,
                        StackOrder = eStackOrder.TopToBottom
                    };
                    var root = LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("Feather_Tooltip_FontMeta"));
                    fontPanel.AddLayout(root);
                    fontPanel.LayoutCreated();

                    var previewLabel = fontPanel.FindGadget<Label>("font_preview");
                    previewLabel.FontName      = font.fontName;
                    previewLabel.FontStyleName = font.styleName;
                    previewLabel.FontSize      = font.size;

                    // The preview text gets shorter as the size grows: under 24 the full sentence,
                    // 24 to 47 a short phrase, and 48 or more keeps whatever caption the layout
                    // defines.
                    if (font.size < 24)
                    {
                        previewLabel.Caption = "The quick brown fox jumps over the lazy dog.";
                    }
                    else if (font.size < 48)
                    {
                        previewLabel.Caption = "The quick brown fox.";
                    }

                    {
                        var fontFamily = fontPanel.FindGadget<Label>("font_family");
                        var fontStyle  = fontPanel.FindGadget<Label>("font_style");
                        var fontSize   = fontPanel.FindGadget<Label>("font_size");
                        fontFamily.Caption = font.fontName;
                        fontStyle.Caption  = font.styleName;
                        fontSize.Caption   = $"{font.size:G}";
                    }

                    renderer.EnsureLine();
                    renderer.Write(fontPanel);
                }
            }

            private void WriteShader(GadgetRenderer renderer, GMShader shader)
            {
                {
                    var shaderPanel = new StackPanel
                    {
                        ResizeMode = eStackPanelResizeMode.ResizeAll,
                        StackOrder = eStackOrder.TopToBottom
                    };
                    
                    var root = LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("Feather_Tooltip_ShaderMeta"));
                    shaderPanel.AddLayout(root);
                    shaderPanel.LayoutCreated();

                    var typeLabel = shaderPanel.FindGadget<Label>("shader_type");
                    // Shows the name of the shader type's enum member, or null if the value has no
                    // named member.
                    typeLabel.Caption = Enum.GetName(typeof(SolbeTec.Resources.eShaderType), shader.type);
                    
                    renderer.EnsureLine();
                    renderer.Write(shaderPanel);
                }
            }

            private void WriteSound(GadgetRenderer renderer, GMSound sound)
            {
                {
                    var soundPanel = new StackPanel
                    {
                        ResizeMode = eStackPanelResizeMode.ResizeAll,
                        StackOrder = eStackOrder.TopToBottom
                    };
                    
                    var root = LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID("Feather_Tooltip_SoundMeta"));
                    soundPanel.AddLayout(root);
                    soundPanel.LayoutCreated();

                    var volumeLabel     = soundPanel.FindGadget<Label>("sound_volume");
                    var audioGroupLabel = soundPanel.FindGadget<Label>("sound_audiogroup");
                    // Volume is shown as a truncated percentage, so 0.755 becomes '75%'.
                    volumeLabel.Caption = $"{(int)(sound.volume * 100)}%";
                    audioGroupLabel.Caption = sound.audioGroupId.name;
                    
                    renderer.EnsureLine();
                    renderer.Write(soundPanel);
                }
            }
        }

        /// <summary>
        /// Registers one object renderer per supported Markdig node type; Markdig picks the
        /// matching renderer as each node is written. A null panel throws.
        /// </summary>
        public GadgetRenderer(MarkdownPanel panel)
        {
            ObjectRenderers.Add(new CodeBlockRenderer());
            ObjectRenderers.Add(new ListRenderer());
            ObjectRenderers.Add(new HeadingRenderer());
            ObjectRenderers.Add(new HtmlBlockRenderer());
            ObjectRenderers.Add(new ParagraphRenderer());
            ObjectRenderers.Add(new QuoteBlockRenderer());
            ObjectRenderers.Add(new ThematicBreakRenderer());
            ObjectRenderers.Add(new TableRenderer());
            ObjectRenderers.Add(new AutolinkInlineRenderer());
            ObjectRenderers.Add(new CodeInlineRenderer());
            ObjectRenderers.Add(new DelimiterInlineRenderer());
            ObjectRenderers.Add(new EmphasisInlineRenderer());
            ObjectRenderers.Add(new LineBreakInlineRenderer());
            ObjectRenderers.Add(new HtmlInlineRenderer());
            ObjectRenderers.Add(new HtmlEntityInlineRenderer());
            ObjectRenderers.Add(new LinkInlineRenderer());
            ObjectRenderers.Add(new LiteralInlineRenderer());
            ObjectRenderers.Add(new SmartyPantRenderer());
            ObjectRenderers.Add(new TaskListRenderer());
            ObjectRenderers.Add(new DefinitionListRenderer());
            ObjectRenderers.Add(new AbbreviationRenderer());
            ObjectRenderers.Add(new FootnoteLinkRenderer());
            ObjectRenderers.Add(new FootnoteGroupRenderer());
            ObjectRenderers.Add(new ColorRenderer());
            ObjectRenderers.Add(new AssetRenderer());
            
            this.panel = panel ?? throw new ArgumentNullException(nameof(panel));
            this.stack = new Stack<GUIBase>();
        }

        /// <inheritdoc/>
        public override object Render(MarkdownObject markdownObject)
        {
            // Each render starts clean: state is reset, old gadgets are removed, the panel becomes
            // the only stack entry and a first line is opened. After writing, trailing panels at
            // the end of the panel are removed when their only child is a Label2 with an empty
            // caption, stopping at the first panel that does not match.
            previousWasLine = false;
            stack.Clear();
            panel.RemoveStackedGadgets(true);
            stack.Push(panel);
            
            EnsureLine();
            Write(markdownObject);

            // begone ye nefarious page enders
            while (panel.ChildGadgets.Count > 0)
            {
                var gadget = panel.ChildGadgets[panel.ChildGadgets.Count - 1];
                if (gadget is not StackPanel)
                {
                    break;
                }

                var lastPanel = (StackPanel) gadget;
                
                if (lastPanel.ChildGadgets.Count != 1)
                {
                    break;
                }

                var child = lastPanel.ChildGadgets[0];
                if (child is not Label2 label)
                {
                    break;
                }
                
                if (label.Caption != "")
                {
                    break;
                }

                panel.RemoveGadget(lastPanel);
            }
            
            return panel;
        }

        private void Push(GUIBase gadget)
        {
            stack.Push(gadget);
        }

        private void Pop()
        {
            stack.Pop();
        }

        /// <summary>
        /// Removes the current line only when it was just opened and uses the plain panel line
        /// style, destroying the empty gadget. Block renderers call this so a block is not preceded
        /// by a blank row.
        /// </summary>
        private void PopLine()
        {
            if (!previousWasLine)
            {
                return;
            }
            if (Target.StyleName == Style.PanelLineStyle)
            {
                Target.Destroy();
                stack.Pop();
                previousWasLine = false;
            }
        }

        /// <summary>
        /// Makes sure the target is an open line. A line that was just opened is reused. Otherwise
        /// a current panel or blockquote line is popped, and a new line panel is added to the
        /// container beneath it and pushed, so a new line is never placed inside another line. With
        /// a width limit, the line is capped to that width and resizes to fit.
        /// </summary>
        private void EnsureLine()
        {
            if (previousWasLine)
            {
                return;
            }
            if (Target.StyleName == Style.PanelLineStyle || Target.StyleName == Style.BlockquoteLineStyle)
            {
                stack.Pop();
            }

            var line = new StackPanel
            {
                StyleName = Style.PanelLineStyle
            };
            if (panel.ResizeWidth != 0)
            {
                line.MaxWidth   = GUIMeasurement.DpiPixels(panel.ResizeWidth);
                line.ResizeMode = eStackPanelResizeMode.ResizeAll;
            }
            Target.AddChildGadget(line);
            stack.Push(line);

            previousWasLine = true;
        }
        
        /// <summary>
        /// Splits literal text into one label per word, each carrying the space or tab that follows
        /// it: 'ab cd' gives 'ab ' and 'cd'. A whitespace-only piece is skipped when the previous
        /// written piece was also whitespace, so 'a   b' gives 'a ', ' ', 'b'. Tabs become spaces,
        /// and labels use the heading style or the paragraph style, plus any emphasis style.
        /// </summary>
        private void Write(ref StringSlice slice)
        {
            var chars = new[] { ' ', '\t' };
            var before = false;
            var str = slice.ToString();
            var symbol = 0;
            var next = str.IndexOfAny(chars);
            var first = true;

            while (symbol != -1)
            {
                var i = first ? 0 : symbol + 1;
                first = false;
                var length = (next == -1 ? str.Length : next) - i;
                if (i + length < str.Length){
                    length += 1;
                }
                if (length != 0)
                {
                    var text = str.Substring(i, length);
                    var whitespace = string.IsNullOrWhiteSpace(text);
                    if (!(before && whitespace))
                    {
                        text = text.Replace('\t', ' ');

                        var label = new Label2(text, overrideStyle ?? Style.PStyle);
                        if (additionalStyle is not null)
                        {
                            StyleManager.Set(label, additionalStyle);
                        }

                        Write(label);
                        before = whitespace;
                    }
                }
                symbol = next;
                next = str.IndexOfAny(chars, next + 1);
            }
        }

        /// <summary>
        /// Every written gadget goes into the current target and ends the just-opened-line state,
        /// so the next EnsureLine starts a new line.
        /// </summary>
        private void Write(GUIBase gadget)
        {
            previousWasLine = false;
            Target.AddChildGadget(gadget);
        }

        /// <summary>
        /// Writes a leaf block's root inline and any following siblings through the normal object
        /// dispatch; the heading, paragraph, HTML block and definition term renderers use it. A
        /// null block throws.
        /// </summary>
        public void WriteLeafInline(LeafBlock leafBlock)
        {
            if (leafBlock is null)
            {
                throw new ArgumentNullException(nameof(leafBlock));
            }

            for (Inline inline = leafBlock.Inline; inline is not null; inline = inline.NextSibling)
            {
                Write(inline);
            }
        }

        /// <summary>
        /// Checks that path resolves inside baseFolder after both are made absolute. A separator is
        /// appended to the root, so 'C:\Skins\Images' does not accept 'C:\Skins\ImagesOld\a.png',
        /// and the comparison ignores case. An empty base means the current directory, and any path
        /// error returns false.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            try
            {
                var root = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
                root = Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar;
                var full = Path.GetFullPath(path);
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Replaces every '..' with '.' and removes 'file:' in any letter case, so 'docs/../a.png'
        /// becomes 'docs/./a.png'.
        /// </summary>
        private static string SanitizeURL(string url)
        {
            url = url.Replace("..", ".");
            url = url.Replace("file:", "", StringComparison.InvariantCultureIgnoreCase);
            return url;
        }

        private MarkdownStyleSheet Style               => panel.Style;
        private Dpi                DesktopDPI          => Target.DesktopDPI;
        /// <summary>
        /// The top of the container stack receives every written gadget; DesktopDPI is read from
        /// it.
        /// </summary>
        private GUIBase            Target              => stack.Peek();
        
        /// <summary>
        /// Heading style that replaces the paragraph style for literal text; set only while a
        /// heading's inlines are being written.
        /// </summary>
        private string             overrideStyle;
        /// <summary>
        /// Extra style from the enclosing emphasis, applied on top of the base style of each
        /// literal label.
        /// </summary>
        private string             additionalStyle;
        /// <summary>
        /// True right after a line has been opened, or when a renderer forces it so the following
        /// content continues on the current line; any gadget Write clears it.
        /// </summary>
        private bool               previousWasLine;
        /// <summary>
        /// Container stack. It is not readonly because TableRenderer swaps in a fresh stack for
        /// each cell and restores the original afterwards.
        /// </summary>
        private Stack<GUIBase>     stack;
        
        private readonly MarkdownPanel panel;
    }
}
