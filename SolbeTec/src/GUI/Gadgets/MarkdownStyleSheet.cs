/*
 * A set of style names and paddings for rendering markdown. Each value is bound to a CSS key
 * through the CSS attribute, so a style sheet can replace any default listed here. Apart from the
 * task list entry, which uses the general "checkbox" style, every style default starts with
 * "markdown_". CodeBoxCreate has no CSS key and can only be changed from code.
 */
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Styles;

namespace SolbeTec.GUI.Gadgets
{
    public sealed class MarkdownStyleSheet
    {
        [CSS("paragraph_padding")]
        public int ParagraphBottomPadding { get; set; } = 0;

        [CSS("paragraph_padding")]
        public int ParagraphTopPadding { get; set; } = 16;

        [CSS("panel_style")]
        public string PanelStyle { get; set; } = "markdown_panel";

        [CSS("panel_line_style")]
        public string PanelLineStyle { get; set; } = "markdown_panel_line";

        [CSS("list_line_style")]
        public string ListLineStyle { get; set; } = "markdown_list_line";

        /// <summary>
        /// Inline code has a text style and a separate background style, in the same way that code
        /// blocks have CodeStyle and CodeBgStyle.
        /// </summary>
        [CSS("inline_code_style")]
        public string InlineCodeStyle { get; set; } = "markdown_code_inline";

        [CSS("inline_code_bg_style")]
        public string InlineCodeBgStyle { get; set; } = "markdown_code_inline_bg";

        [CSS("blockquote_style")]
        public string BlockquoteStyle { get; set; } = "markdown_blockquote";

        [CSS("blockquote_line_style")]
        public string BlockquoteLineStyle { get; set; } = "markdown_blockquote_line";

        /// <summary>
        /// The left-hand and right-hand sides of a blockquote line have their own keys, so each
        /// side can be styled separately from the line.
        /// </summary>
        [CSS("blockquote_line_lhs_style")]
        public string BlockquoteLineLhsStyle { get; set; } = "markdown_blockquote_lhs";

        [CSS("blockquote_line_rhs_style")]
        public string BlockquoteLineRhsStyle { get; set; } = "markdown_blockquote_rhs";

        [CSS("table_style")]
        public string TableStyle { get; set; } = "markdown_table";

        [CSS("list_style")]
        public string ListStyle { get; set; } = "markdown_list";

        [CSS("list_wrapper_style")]
        public string ListWrapperStyle { get; set; } = "markdown_list_wrapper";

        /// <summary>
        /// Each heading level from h1 to h6 has its own key and default, so the levels can be
        /// styled independently.
        /// </summary>
        [CSS("h1_style")]
        public string H1Style { get; set; } = "markdown_h1";

        [CSS("h2_style")]
        public string H2Style { get; set; } = "markdown_h2";

        [CSS("h3_style")]
        public string H3Style { get; set; } = "markdown_h3";

        [CSS("h4_style")]
        public string H4Style { get; set; } = "markdown_h4";

        [CSS("h5_style")]
        public string H5Style { get; set; } = "markdown_h5";

        [CSS("h6_style")]
        public string H6Style { get; set; } = "markdown_h6";

        [CSS("hr_style")]
        public string HRStyle { get; set; } = "markdown_hr";
        
        [CSS("p_style")]
        public string PStyle { get; set; } = "markdown_p";

        [CSS("b_style")]
        public string BStyle { get; set; } = "markdown_b";

        [CSS("i_style")]
        public string IStyle { get; set; } = "markdown_i";

        [CSS("s_style")]
        public string SStyle { get; set; } = "markdown_s";

        [CSS("sub_style")]
        public string SubStyle { get; set; } = "markdown_sub";

        /// <summary>
        /// The superscript style has its own "sup_style" key, so it is styled apart from subscript.
        /// </summary>
        [CSS("sup_style")]
        public string SupStyle { get; set; } = "markdown_sup";

        [CSS("code_default_style")]
        public string CodeDefaultStyle { get; set; } = "markdown_code_default";

        [CSS("code_style")]
        public string CodeStyle { get; set; } = "markdown_code";

        [CSS("code_bg_style")]
        public string CodeBgStyle { get; set; } = "markdown_code_bg";

        [CSS("code_container_style")]
        public string CodeContainerStyle { get; set; } = "markdown_code_container";

        /// <summary>
        /// Each call of the default factory returns a new DefaultCodeBox, so code boxes do not
        /// share one instance unless a replacement delegate reuses one.
        /// </summary>
        public CreateCodeBoxDelegate CodeBoxCreate { get; set; } = () => { return new DefaultCodeBox(); };

        [CSS("task_list_item_style")]
        public string TaskListItemStyle { get; set; } = "checkbox";
        
        [CSS("link_style")]
        public string LinkStyle { get; set; } = "markdown_link";
        
        [CSS("term_container_style")]
        public string TermContainerStyle { get; set; } = "markdown_term_container";

        [CSS("term_definition_style")]
        public string TermDefinitionStyle { get; set; } = "markdown_term_definition";

        [CSS("abbr_style")]
        public string AbbrStyle { get; set; } = "markdown_abbr";

        [CSS("image_style")]
        public string ImageStyle { get; set; } = "markdown_image";

        /// <summary>
        /// Rule styles bound to separate "h1hr" and "h2hr" keys, apart from the plain HRStyle.
        /// </summary>
        [CSS("h1hr_style")]
        public string H1HRStyle { get; set; } = "markdown_h1hr";

        [CSS("h2hr_style")]
        public string H2HRStyle { get; set; } = "markdown_h2hr";
    }
}
