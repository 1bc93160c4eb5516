using System;
using System.Collections.Generic;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.TextEditor2;
using Folding = SolbeTec.TextEditor2.Folding;

namespace SolbeTec.GUI.Gadgets.TextEditor2.Components
{
    /// <summary>
    /// Widget for describing certain highlighted regions
    /// </summary>
    public sealed class HighlightComponent : TextEditorComponent
    {
        /// <summary>
        /// An individual region of highlighted text
        /// </summary>
        [System.Diagnostics.DebuggerDisplay("{StartLine}:{StartColumn}-{EndLine}:{EndColumn}")]
        public sealed class SelectionSpan
        {
            /// <summary>
            /// The start line number
            /// </summary>
            public int StartLine { get; set; }

            /// <summary>
            /// The start column number
            /// </summary>
            public int StartColumn { get; set; }

            /// <summary>
            /// The end line number
            /// </summary>
            public int EndLine { get; set; }

            /// <summary>
            /// The end column number
            /// </summary>
            public int EndColumn { get; set; }

            /// <summary>
            /// Creates a new selection element
            /// </summary>
            public SelectionSpan(int line, int startColumn, int endColumn)
            {
                // Single-line span: start and end share the one line, so only the columns differ.
                StartLine = line;
                StartColumn = startColumn;
                EndLine = line;
                EndColumn = endColumn;
            }

            /// <summary>
            /// Creates a new selection element
            /// </summary>
            public SelectionSpan(int startLine, int startColumn, int endLine, int endColumn)
            {
                StartLine = startLine;
                StartColumn = startColumn;
                EndLine = endLine;
                EndColumn = endColumn;
            }
        }

        /// <summary>
        /// A collection of <see cref="SelectionSpan"/>s with a common rendering
        /// </summary>
        public sealed class Group
        {
            /// <summary>
            /// The type name used for a selection span built from a user selection
            /// </summary>
            public const string SelectionTypeName = "Selection";

            /// <summary>
            /// The type name used for word occurrence highlights
            /// </summary>
            public const string OccurrencesTypeName = "Occurrences";

            /// <summary>
            /// The parent component
            /// </summary>
            private readonly HighlightComponent component;

            /// <summary>
            /// The type name of this group
            /// </summary>
            public string TypeName { get; }

            /// <summary>
            /// Gets the spans in this collection
            /// </summary>
            public List<SelectionSpan> Spans { get; }

            /// <summary>
            /// The highlight colour of this group
            /// </summary>
            public Colour Color { get; set; }

            /// <summary>
            /// Creates a new group
            /// </summary>
            public Group(HighlightComponent component, Colour color, string typeName)
            {
                // A group keeps its parent so that Discard can remove it from that parent's list
                // without the caller passing the component back in.
                this.component = component ?? throw new ArgumentNullException(nameof(component));

                TypeName = typeName;
                Spans = new List<SelectionSpan>();
                // The colour must be non-null, but RenderHighlights overwrites it from the theme
                // on every frame, so a colour set here or later does not last.
                Color = color ?? throw new ArgumentNullException(nameof(color));
            }

            /// <summary>
            /// Discards this group
            /// </summary>
            public void Discard()
            {
                // Removing a group that is already gone does nothing, so calling Discard twice is
                // harmless. The caller's reference stays alive, though, and must be cleared by the
                // caller.
                component.groups.Remove(this);
            }
        }

        /// <summary>
        /// The list of groups in this widget
        /// </summary>
        private readonly List<Group> groups;

        /// <inheritdoc />
        public override int Priority => -98;

        /// <summary>
        /// Gets the line height dependent on zoom factor
        /// </summary>
        private float LineHeight => Panel.LineHeight;

        /// <summary>
        /// Creates a new <see cref="HighlightComponent"/>
        /// </summary>
        public HighlightComponent(TextEditorPanel panel)
            : base(panel)
        {
            groups = new List<Group>();
        }

        /// <inheritdoc />
        public override void Render(TimeSpan deltaTime, rect contentArea, Folding.VirtualPage page)
        {
            // Highlights are drawn relative to the content area's top-left corner. Each span's row
            // is that corner plus its virtual line times the line height.
            float x = contentArea.x, y = contentArea.y;

            // Groups are drawn in the order they were created, so a later group's quads blend on
            // top of an earlier group's.
            foreach (var group in groups)
            {
                RenderHighlights(x, y, group, page);
            }
        }

        /// <summary>
        /// Checks whether this component contains a group with the specified name
        /// </summary>
        public bool HasGroupType(string typeName)
        {
            // Only the type name is compared, so any number of groups may share a name. This
            // reports whether at least one exists.
            return groups.Any(x => x.TypeName == typeName);
        }

        /// <summary>
        /// Creates a new group
        /// </summary>
        public Group NewGroup(string typeName)
        {
            // Every new group starts with the theme's match-highlight colour, and no colour is
            // taken from the caller.
            var group = new Group(
                this,
                TextEditorPanel.Theme.TmTheme.MatchHighlight,
                typeName
            );

            groups.Add(group);
            return group;
        }

        /// <summary>
        /// Creates a group from the current selection
        /// </summary>
        public Group NewGroupFromSelection(Selection selection)
        {
            // An invalid (empty) selection produces no group, and the caller receives null.
            if (!selection.IsValid())
            {
                return null;
            }

            var group = NewGroup(Group.SelectionTypeName);
            var area = selection.GetSelectionArea();
            group.Spans.Add(new SelectionSpan(
                area.Start.Line,
                area.Start.Column,
                area.End.Line,
                area.End.Column
            ));

            return group;
        }

        /// <summary>
        /// Highlights a single group
        /// </summary>
        /// <param name="x">Gutter x offset</param>
        /// <param name="y">Gutter y offset</param>
        /// <param name="group">The group to render</param>
        /// <param name="page">The virtual page</param>
        private void RenderHighlights(float x, float y, Group group, Folding.VirtualPage page)
        {
            if (group == null)
            {
                throw new ArgumentNullException(nameof(group));
            }
            
            // The colour is re-read from the theme on every render, so a theme change takes effect
            // without rebuilding the groups.
            group.Color = TextEditorPanel.Theme.TmTheme.MatchHighlight;
            var spans = group.Spans;
            var hColor = group.Color;

            // The return happens before the render states are saved, so an empty group leaves the
            // blend states untouched.
            if (spans.Count == 0)
            {
                return;
            }

            // Configure states
            var states = States.GetCurrent();
            // The four blend states are captured first so they can be put back after drawing.
            // Other components rendering later depend on their own states.
            uint dBlendType = states.GetRenderState(eRenderState.SrcColourBlend);
            uint dDestBlend = states.GetRenderState(eRenderState.DestColourBlend);
            uint dAlphaBlendType = states.GetRenderState(eRenderState.SrcAlphaBlend);
            uint dAlphaDestBlend = states.GetRenderState(eRenderState.DestAlphaBlend);

            States.Set(eRenderState.SrcColourBlend, 4u);
            States.Set(eRenderState.DestColourBlend, 3u);
            States.Set(eRenderState.SrcAlphaBlend, 4u);
            States.Set(eRenderState.DestAlphaBlend, 3u);

            // Draw triangles
            var prim = new PrimitiveBuilder<VertexFormatXYC>(ePrimType.TriList, 6 * spans.Count, $"{nameof(HighlightComponent)}::{nameof(RenderHighlights)}");

            var tBuf = Document.Lines;

            for (int i = 0, cnt = spans.Count; i < cnt; i++)
            {
                var matchThing = spans[i];

                for (int line = matchThing.StartLine, max = matchThing.EndLine; line <= max; line++)
                {
                    // Lines hidden by folding map to -1 and are skipped, so a span inside a folded
                    // region draws nothing.
                    var visLine = page.ToVirtualLine(line);

                    if (visLine == -1)
                    {
                        continue;
                    }

                    var buffLine = tBuf[line];
                    var visual = buffLine.Visual;
                    
                    float lstart, lend;

                    if (matchThing.StartLine == matchThing.EndLine)
                    {
                        // Single-line span: highlight exactly the given range
                        lstart = visual.GetXOffsetFromColumn(matchThing.StartColumn);
                        lend = visual.GetXOffsetFromColumn(matchThing.EndColumn);
                    }
                    else if (line == matchThing.StartLine)
                    {
                        // First line: start at the given location and extend to the end of this line
                        lstart = visual.GetXOffsetFromColumn(matchThing.StartColumn);
                        lend = visual.GetXOffsetFromColumn(buffLine.Length);
                    }
                    else if (line == matchThing.EndLine)
                    {
                        // End line: start at the beginning of the line and highlight up to the given location
                        lstart = 0;
                        lend = visual.GetXOffsetFromColumn(matchThing.EndColumn);
                    }
                    else
                    {
                        // Middle line: highlight the whole line
                        lstart = 0;
                        lend = visual.GetXOffsetFromColumn(buffLine.Length);
                    }

                    float width = lend - lstart;

                    // An empty single-line range still gets one space width so it stays visible.
                    // Multi-line spans are widened by one space on every line to show the line
                    // break, so a fully empty middle line still shows one space.
                    if (width == 0 || matchThing.StartLine != matchThing.EndLine)
                    {
                        width += TextEditorPanel.Theme.SpaceWidth;
                    }

                    // Width can be negative if the end column comes before the start column, and
                    // then nothing is drawn.
                    if (width > 0)
                    {
                        Scene.DrawQuad(x + lstart, y + visLine * LineHeight, width, LineHeight, hColor, prim);
                    }
                }
            }

            prim.End(true);

            // Reset states
            States.Set(eRenderState.SrcColourBlend, dBlendType);
            States.Set(eRenderState.SrcAlphaBlend, dAlphaBlendType);
            States.Set(eRenderState.DestColourBlend, dDestBlend);
            States.Set(eRenderState.DestAlphaBlend, dAlphaDestBlend);
        }
    }
}
