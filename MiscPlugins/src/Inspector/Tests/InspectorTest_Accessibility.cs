using SolbeTec.Core.Utils; // eMouseButtons
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Inspector; // InspectableAttribute, InspectorManager

namespace SolbeTec.Plugins.MiscPlugins.Inspector.Tests
{
    [InspectableAttribute ( "Public, private, internal", "An inspector test of accessibilities.", 6, IsLocalised = false )]
    class InspectorTest_Accessibility : IInspectorTest
    {
        /// <summary>
        /// The label inspects its own Inspectable on every mouse-up, so the inspector shows a fresh
        /// instance, not this one.
        /// </summary>
        public Label CreateGadget ()
        {
            Label tester = new Label ( "Give me focus to test accessibilities" );
            tester.HandleMouseEvents = true;
            // A separate instance is inspected, so edits in the inspector never touch the object
            // that built the label.
            tester.Inspectable = new InspectorTest_Accessibility ( ); // Any data type that supports IInspectable
            tester.OnMouseUp.DoEveryTime ( ( _x, _y, _buttons ) => {
                InspectorManager.InspectGadget ( tester );
            } );

            return tester;
        }

        /// <summary>
        /// Only members with the attribute are listed, whatever their access level; the third
        /// argument differs per member and sets where each row sits.
        /// </summary>
        [InspectableAttribute ( "Private Field", "", 18, IsLocalised = false )]
        private string PrivateString = "Private"; // Private fields can be inspectable

        // Won't be displayed as no attribute
        private string PrivateFieldString2 = "Private2";

        [InspectableAttribute ( "Protected Field", "", 23, IsLocalised = false )]
        protected string ProtectedString = "Protected"; // Protected fields can be inspectable

        // Won't be displayed as no attribute
        protected string ProtectedFieldString2= "Protected2";

        [InspectableAttribute ( "Internal Field", "", 28, IsLocalised = false )]
        internal string InternalString= "Internal"; // Internal field can be inspectable

        // Won't be displayed as no attribute
        internal string InternalFieldString2= "Internal2";

        [InspectableAttribute ( "Public Field", "", 33, IsLocalised = false )]
        public string PublicString= "Public"; // Public fields can be inspectable

        // Won't be displayed as no attribute
        public string PublicFieldString2= "Public2";

        /// <summary>
        /// Properties are covered at every access level as well as fields, since the inspector
        /// reads both kinds of member.
        /// </summary>
        [InspectableAttribute("Private Property", "", 38, IsLocalised = false)]
        private string PrivateStringProp { get; set; } = "Private"; // Private properties can be inspectable

        // Won't be displayed as no attribute
        private string PrivatePropertyString2 { get; set; } = "Private2";

        [InspectableAttribute("Protected Property", "", 43, IsLocalised = false)]
        protected string ProtectedStringProp { get; set; } = "Protected"; // Protected properties can be inspectable

        // Won't be displayed as no attribute
        protected string ProtectedPropertyString2 { get; set; } = "Protected2";

        [InspectableAttribute("Internal Property", "", 48, IsLocalised = false)]
        internal string InternalStringProp { get; set; } = "Internal"; // Internal properties can be inspectable

        // Won't be displayed as no attribute
        internal string InternalPropertyString2 { get; set; } = "Internal2";

        [InspectableAttribute("Public Property", "", 53, IsLocalised = false)]
        public string PublicStringProp { get; set; } = "Public"; // Public properties can be inspectable

        // Won't be displayed as no attribute
        public string PublicPropertyString2 { get; set; } = "Public2";
    }
}
