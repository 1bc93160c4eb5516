/*
 * Shows a fixed, localised label as the inspector root when there is nothing to inspect. The name
 * and tooltip setters ignore their arguments, so the caption set in the constructor never changes.
 * The label itself is the only gadget treated as the name gadget.
 */
using SolbeTec.Inspector;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Inspector
{
    /// <summary>
    /// No Selection
    /// </summary>
    public class NullInspectorPanel : Label, IInspectorRootGadget
    {

        #region Properties

        public bool IsExpanded { get; set; } = true;

        #endregion Properties

        #region Methods

        public NullInspectorPanel()
        {
            Left = GUIMeasurement.NativePixels( 0.0f );
            // AutoSize lets the label size itself to the localised caption.
            AutoSize = true;
            LocalisationCaption = "InspectorGadget_Null";
            StyleName = "inspector_null_label";
        }

        public void SetNameAndTooltip( string _name, string _tooltip )
        {
        }

        public void SetLocalisedNameAndTooltip( string _name, string _tooltip, params string[] _args )
        {
        }

        public bool IsNameGadget( GUIBase _gadget )
        {
            return _gadget == this;
        }


        #endregion Methods
    }
}
