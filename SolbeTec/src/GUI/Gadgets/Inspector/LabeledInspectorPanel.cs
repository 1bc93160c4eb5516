/*
 * Builds one inspector row as a grid: a name label in column 0 at 40% width, with content filling
 * the rest. Every gadget passed to the one-argument AddChildGadget, including those loaded from
 * XML, goes into the content cell. ContentGadget is the last child of that cell. AddFieldContent
 * instead fills a shared SameLinePanel with captioned InspectorFieldPanels and tracks them in
 * m_fieldPanels, whose deactivation state decides the label's. AddSameLineContent appends more
 * columns or cells beside the content. Deactivation, the modified asterisk, search entries and
 * tooltip wrapping all act on the label and the current content gadget.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Styles;
using SolbeTec.Inspector;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Inspector
{
    public class LabeledInspectorPanel : Grid, IInspectorRootGadget, IInspectorSearchable, IInspectorSelectable
    {
        /// <summary>
        /// Created and placed in the constructor, so it is non-null for the life of the panel.
        /// </summary>
        protected Label m_label = null;
        private SameLinePanel m_sameLinePanel = null;
        /// <summary>
        /// Static and read only in the constructor. While it is true, each new panel tints its
        /// first two cells with translucent colours.
        /// </summary>
        public static bool bTestColour = false;
        #region Properties

        /// <summary>
        /// Becomes true after the first AddFieldContent call and stays true.
        /// </summary>
        public bool HasFieldContent => m_fieldPanels != null;
        public int NumFields => m_fieldPanels?.Count ?? 0;

        [CSS("label_style", "style to apply to name label")]
        public string LabelStyle
        {
            get => m_label?.StyleName;
            set { if (m_label != null) m_label.StyleName = value; }
        }

        public bool IsExpanded { get; set; } = true;

        #endregion Properties

        #region Member Variables

        /// <summary>
        /// Stays null until AddFieldContent runs. Whether it is null changes SearchElements,
        /// HasFieldContent and SetFieldDeactivated. Once created, it always holds at least one
        /// panel.
        /// </summary>
        protected List<InspectorFieldPanel> m_fieldPanels = null;

        private const string kTooltipWrapStyle = "tooltip_wrap";
        #endregion Member Variables

        #region Methods

        public LabeledInspectorPanel( )
        {
            StyleName = "labeled_inspector_panelgrid";
            // Column 0 takes 40% of the width for the label, and column 1 takes all of the
            // remainder.
            GridColumnLayout = new[] { new GridLayout(40f, eGridLayoutMode.Percentage), new GridLayout(1f, eGridLayoutMode.RemainderProportion) };

            m_label = new Label();
            m_label.StyleName = "inspector_panel_label_wrap";
            AddChildGadget( m_label, 0, 0, 1, 1 );

            if (bTestColour)
            {
                this[0, 0].ContentColour = new Colour(0x4000ff00);
                this[1, 0].ContentColour = new Colour(0x40ff00ff);
            }
        }

        /// <summary>
        /// The tooltip argument is ignored. A null or empty name clears the caption, and any other
        /// name is passed through InspectorHelper.PrettyPrint.
        /// </summary>
        public void SetNameAndTooltip( string _name, string _tooltip )
        {
            if (string.IsNullOrEmpty( _name ))
            {
                m_label.Caption = string.Empty;
            }
            else
            {
                m_label.Caption = InspectorHelper.PrettyPrint( _name );
            }
        }

        public override void BindInspectable(InspectableAttribute _inspectable, bool _recurse = true)
        {
            // Binding the same inspectable again returns early, so neither the base bind nor the
            // deactivation below runs twice.
            if (BoundInspectable == _inspectable)
                return;

            base.BindInspectable(_inspectable, _recurse);

            // This path only deactivates. A later bind to a writable inspectable does not
            // reactivate gadgets already deactivated here.
            if (_inspectable != null && SolbeTec.Inspector.InspectorManager.IsInspectableReadOnly(_inspectable))
            {
                // Set Label and caption cells as disabled
                DeactivateContentGadgets();
            }
        }

        /// <summary>
        /// With _allCells false, only column 1 is changed along with the label. Extra same-line
        /// columns keep their state.
        /// </summary>
        public void SetDeactivated(bool _deactivate, bool _allCells = true)
        {
            Deactivated = _deactivate;
            DeactivateContentGadgets(_deactivate, _allCells);
        }

        public void SetFieldDeactivated(string propName, bool _deactivate)
        {
            if (m_fieldPanels != null)
            {
                // The first panel whose PropertyName matches is used. An unknown name changes no
                // field, but the label state below is still recomputed.
                var fieldPanel = m_fieldPanels.FirstOrDefault(_fp => _fp.PropertyName == propName);

                if (fieldPanel != null)
                {
                    fieldPanel.Deactivated = _deactivate;

                    fieldPanel?.TraverseGadgets(_g =>
                    {
                        _g.Deactivated = _deactivate;
                        return true;
                    });
                }

                // The label is deactivated only while every field panel is deactivated.
                // Reactivating any one field reactivates the label.
                m_label.Deactivated = m_fieldPanels.All(_g => _g.Deactivated);
            }
        }
        private void DeactivateContentGadgets(bool _deactivate = true, bool _allCells = true)
        {
            // Column 0 holds the label and is handled separately at the end. For example, with 3
            // columns and _allCells, columns 1 and 2 of row 0 are traversed; otherwise only column
            // 1 is.
            int cells = _allCells ? NumColumns - 1 : 1;
            for (int cell = 1; cell <= cells; ++cell)
            {
                RetrieveGridCell(0, cell)?.TraverseGadgets(_g =>
                {
                    _g.Deactivated = _deactivate;
                    return true;
                });
            }
            m_label.Deactivated = _deactivate;
        }

        /// <summary>
        /// Word wrap is switched on only when SplitWordsOnly is set and the caption has a space
        /// after its first character. A leading space alone does not count.
        /// </summary>
        public void SetLocalisedNameAndTooltip( string _name, string _tooltip, params string[] _args )
        {
            m_label.LocalisationCaption = _name;
            m_label.LocalisationArguments = _args;
            if (m_label.SplitWordsOnly)
            {
                if(m_label.Caption.IndexOf(' ') > 0)
                {
                    m_label.WordWrap = true;
                }
            }

            if (!string.IsNullOrEmpty(_tooltip))
            {
                bool wrapTooltip = false;
                m_label.ToolTipLocalisationCaption = _tooltip;

                // The length check uses the localised text, not the key. For example, a
                // 120-character tooltip gets the wrap style and a 99-character one does not.
                if (Language.GetString(_tooltip).Length >= 100)
                {
                    wrapTooltip = true;
                }

                if (wrapTooltip)
                {
                    m_label.ToolTipStyle = kTooltipWrapStyle;
                }

                GUIBase contentGadget = ContentGadget;
                // ComboBox content gets neither the tooltip nor the wrap style. For a
                // NumericTextBox, the inner TextBox also receives the wrap style.
                if (contentGadget != null && !(contentGadget is ComboBox))
                {
                    contentGadget.ToolTipLocalisationCaption = _tooltip;

                    if (wrapTooltip)
                    {
                        if (contentGadget is NumericTextBox numericTextBox)
                        {
                            numericTextBox.TextBox.ToolTipStyle = kTooltipWrapStyle;
                        }
                        contentGadget.ToolTipStyle = kTooltipWrapStyle;
                    }
                }
            }
        }

        #endregion Methods

        #region Properties - IInspectorIdentifierName 

        public bool IsNameGadget( GUIBase _gadget )
        {
            return _gadget == m_label;
        }

        #endregion Properties - IInspectorIdentifierName 

        #region Properties - IInspectorSearchable

        /// <summary>
        /// A new list is built on every read. It always starts with the label caption. The
        /// content's value is added only when there are no field panels and the content is an input
        /// gadget that is not itself IInspectorSearchable.
        /// </summary>
        public IEnumerable<InspectorSearchElement> SearchElements
        {
            get
            {
                List<InspectorSearchElement> searchElements = new List<InspectorSearchElement>();
                searchElements.Add(new InspectorSearchElement(m_label, m_label.Caption));
                if (m_fieldPanels == null)
                {
                    GUIBase content = ContentGadget;
                    if ((content is IInputGadget inputGadget) && !(content is IInspectorSearchable))
                    {
                        searchElements.Add(new InspectorSearchElement(ContentGadget, inputGadget.ValueToString()));
                    }
                }
                return searchElements;
            }
        }

        #endregion Properties - IInspectorSearchable

        #region Methods - IInspectorSelectable

        /// <summary>
        /// Does nothing unless the content gadget is itself selectable.
        /// </summary>
        public void Select()
        {
            (ContentGadget as IInspectorSelectable)?.Select();
        }

        #endregion Methods - IInspectorSelectable

        #region Properties

        /// <summary>
        /// _index is ignored, and every gadget is placed in row 0, column 1. Earlier children stay
        /// in that cell, and ContentGadget reports only the last one.
        /// </summary>
        public override void AddChildGadget( GUIBase _gadget, int _index = -1 )
        {
            AddChildGadget( _gadget, 0, 1, 1, 1);

            if (_gadget is CheckBox && m_label != null) // special case for attaching a tickbox to the label
            {
                // For a CheckBox, the label's parent cell is made to handle mouse events, and the
                // checkbox hooks that cell's mouse events. Both gadgets are moved to a zero top
                // offset.
                m_label.parent.HandleMouseEvents = true;
                m_label.SplitWordsOnly = true;

                m_label.Top = GUIMeasurement.NativePixels(0.0f);

                (_gadget as CheckBox).Top = GUIMeasurement.NativePixels(0.0f);

                (_gadget as CheckBox).HookMouseEvents(m_label.parent);
                return;
            }
        }

        /// <summary>
        /// Returns null when the content cell is missing or empty.
        /// </summary>
        public GUIBase ContentGadget
        {
            get
            {
                GUIBase contentCell = this[1, 0];
                return contentCell?.ChildGadgets.LastOrDefault();
            }
        }

        #endregion Properties

        #region Server 
        
        /// <summary>
        /// The first call creates the SameLinePanel in the content cell. Each call wraps
        /// _contentGadget in a new InspectorFieldPanel, clears its width, appends it to
        /// m_fieldPanels and adds it as a new column. The field panel is returned so callers can
        /// configure it further.
        /// </summary>
        public virtual InspectorFieldPanel AddFieldContent(string _locFieldCaption, GUIBase _contentGadget, string _fieldStyle = null, string _fieldIconStyle = null)
        {
            if (m_sameLinePanel == null)
            {
                m_sameLinePanel = new SameLinePanel();
                AddChildGadget(m_sameLinePanel, 0, 1, 1, 1);
            }

            InspectorFieldPanel fieldPanel = new InspectorFieldPanel(_fieldStyle, _fieldIconStyle);
            fieldPanel.LocalisedFieldCaption = _locFieldCaption;
            _contentGadget.Width = null;
            fieldPanel.AddChildGadget(_contentGadget, 0, 1, 1, 1);

            if (m_fieldPanels == null)
                m_fieldPanels = new List<InspectorFieldPanel>( 2 );
            m_fieldPanels.Add( fieldPanel );

            m_sameLinePanel.InsertChildGadget( fieldPanel );

            return fieldPanel;
        }

        #endregion //Server

        #region Methods
        
        /// <summary>
        /// There are three cases. A child LabeledInspectorPanel whose content is a CheckBox is
        /// placed whole into cell (0, 2). For any other child panel, only its content is moved into
        /// a newly appended column, and the child's label is not used. Any other gadget causes the
        /// columns to be reset to 33% plus two equal remainder columns and goes into cell (0, 2).
        /// Both paths that read ContentGadget expect content to have been added already.
        /// </summary>
        public void AddSameLineContent(GUIBase _contentGadget)
        {
            if (_contentGadget is LabeledInspectorPanel childPanel)
            {
                GUIBase content = childPanel.ContentGadget;

                if (content is CheckBox)
                {
                    StyleName = "labeled_inspector_sameline_root";

                    GUIBase targetCell = RetrieveGridCell(0, 2);
                    _contentGadget.StyleName = "labeled_inspector_sameline_child";

                    targetCell.AddChildGadget(_contentGadget);
                }
                else
                {
                    ContentGadget.Width = null;

                    // A new remainder column is appended each time, so the existing and added
                    // columns share the free width equally.
                    InsertColumn(NumColumns, new GridLayout(1.0f, eGridLayoutMode.RemainderProportion));

                    content.Left = GUIMeasurement.DpiPixels(8.0f);
                    content.Right = GUIMeasurement.NativePixels(0.0f);

                    AddChildGadget(content, 0, NumColumns - 1, 1, 1);
                }
            }
            else
            {
                GridColumnLayout = new[]
                {
                    new GridLayout(33.0f, eGridLayoutMode.Percentage),
                    new GridLayout(1.0f, eGridLayoutMode.RemainderProportion),
                    new GridLayout(1.0f, eGridLayoutMode.RemainderProportion),
                };

                ContentGadget.Width = null;
                _contentGadget.Left = GUIMeasurement.DpiPixels(10f);

                RetrieveGridCell(0, 2).AddChildGadget(_contentGadget);
            }

        }

        /// <summary>
        /// Style attributes are applied before children are added. Every child from the XML goes
        /// through the one-argument AddChildGadget, so it lands in the content cell.
        /// </summary>
        public override void Load(System.Xml.XmlElement _node)
        {
            SolbeTec.GUI.Layout.LayoutManager.LoadStyleAttributes(this, _node, true);

            SolbeTec.GUI.Layout.LayoutManager.AddGadgets(this, _node, OwnerLayout, _x => AddChildGadget(_x));
        }

        /// <summary>
        /// The asterisk is added at most once and removed at most once. For example, "Speed"
        /// becomes "Speed*" and stays "Speed*" on a repeat call, then clearing restores "Speed".
        /// </summary>
        public void SetModifiedState( bool _modified )
        {
            if (_modified)
            {
                m_label.StyleName = "ins_label_modified";
                if (!m_label.Caption.EndsWith("*"))
                {
                    m_label.Caption += "*";
                }
            }
            else
            {
                m_label.StyleName = "ins_label_unmodified";
                if (m_label.Caption.EndsWith("*"))
                    m_label.Caption = m_label.Caption.Substring(0, m_label.Caption.Length - 1);
            }
        }
        #endregion Methods
    }
}
