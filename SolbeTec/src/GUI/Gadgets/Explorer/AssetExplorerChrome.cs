/*
 * Provides the explorer's title bar, which shows a localised title and a stack holding a filter
 * label and, when needed, a filter icon. The filter label's localised caption is formatted with
 * two arguments, the filtered count first and the total count second. Setting either count
 * rebuilds these arguments at once. The icon is created the first time a non-empty style is set,
 * and afterwards is only enabled or disabled.
 */
using SolbeTec.Core.Utils;
using SolbeTec.Graphics;
using SolbeTec.GUI.Styles;

namespace SolbeTec.GUI.Gadgets.Explorer
{
    /// <summary>
    /// The base TitleBar is built with the chrome and label style names. The title text goes into
    /// the inherited m_label.
    /// </summary>
    internal class AssetExplorerChrome : TitleBar
    {
        private Label m_filterLabel;
        private StackPanel m_stack;
        private Image m_filterImage;
        private int m_filterLabelTotalCount;
        private int m_filterLabelFilteredCount;

        private bool m_filterLabelVisible;
        private string m_filterLabelCaption = string.Empty;
        private string m_filterIconStyle;

        public string FilterIconStyle
        {
            get { return m_filterIconStyle; }
            set
            {
                if (value != m_filterIconStyle)
                {
                    m_filterIconStyle = value;
                    // A null or empty style disables the icon instead of removing it, so a later
                    // non-empty style simply enables it again.
                    if ( string.IsNullOrEmpty(value) )
                    {
                        if ( m_filterImage != null )
                        {
                            m_filterImage.RequestDisabled = true;
                        }
                    }
                    else
                    {
                        // The first non-empty style creates the image and adds it to the stack,
                        // after the filter label.
                        if (m_filterImage == null)
                        {
                            m_filterImage = new Image();
                            m_filterImage.StyleName = value;
                            m_stack.AddChildGadget(m_filterImage);
                        }
                        m_filterImage.RequestDisabled = false;
                        m_filterImage.StyleName = value;
                    }
                }
            }
        }

        public bool FilterLabelVisible
        {
            get { return m_filterLabelVisible; }
            set
            {
                m_filterLabelVisible = value;
                if (m_filterLabel != null)
                {
                    m_filterLabel.AllowRender = m_filterLabelVisible;
                }
            }
        }

        public string FilterLabelCaption
        {
            get { return m_filterLabelCaption; }
            set {
                m_filterLabelCaption = value;
                if (m_filterLabel != null)
                {
                    m_filterLabel.LocalisationCaption = m_filterLabelCaption;
                }
            }
        }
        public int FilterLabelTotalCount
        {
            get { return m_filterLabelTotalCount; }
            set
            {
                m_filterLabelTotalCount = value;
                UpdateFilterLabel();
            }
        }
        public int FilterLabelFilteredCount
        {
            get { return m_filterLabelFilteredCount; }
            set
            {
                m_filterLabelFilteredCount = value;
                UpdateFilterLabel();
            }
        }

        public AssetExplorerChrome(Window owner, string _localisedTitle, string[] _locArgs, string _filterLabelCaption)
            : base(null, "listviewexplorer_chrome", "listviewexplorer_chrome_label")
        {
            // The owning explorer window is set as the drag gadget.
            DragGadget = owner;

            m_label.LocalisationCaption = _localisedTitle;
            if (_locArgs != null)
                m_label.LocalisationArguments = _locArgs;

            m_filterLabelCaption = _filterLabelCaption;
            InitFilterLabel();
        }

        /// <summary>
        /// Must run from the constructor, because UpdateFilterLabel and the count setters use
        /// m_filterLabel without a null check.
        /// </summary>
        private void InitFilterLabel()
        {
            // stack panel
            m_stack = new StackPanel();
            m_stack.StyleName = "listviewexplorer_title_stack";
            AddChildGadget(m_stack);

            // add filter label
            m_filterLabel = new Label();
            m_filterLabel.StyleName = "listviewexplorer_chrome_filter_label";
            m_filterLabel.LocalisationCaption = m_filterLabelCaption;
            m_filterLabel.AllowRender = m_filterLabelVisible;
            m_stack.AddChildGadget(m_filterLabel);

            UpdateFilterLabel();
        }

        private void UpdateFilterLabel()
        {
            // For example, 3 filtered items out of 10 gives the arguments {"3", "10"}.
            m_filterLabel.LocalisationArguments = new string[2] { m_filterLabelFilteredCount.ToString(), m_filterLabelTotalCount.ToString() };
        }
    }
}
