/*
 * Inspector test page that groups nested test pages with the Category attribute property: Arrays
 * and Delegates go under "Complex", Enums and Primitives go under "Basic", and Embedded gets a
 * null category. CreateGadget gives a label a new instance and asks InspectorManager to inspect it
 * on every mouse release.
 */
using SolbeTec.Core.Utils; // eMouseButtons
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Inspector; // InspectableAttribute, InspectorManager

namespace SolbeTec.Plugins.MiscPlugins.Inspector.Tests
{
    [InspectableAttribute ( "Categories", "An inspector test of categories.", 6, IsLocalised = false )]
    class InspectorTest_Categories : IInspectorTest
    {
        public Label CreateGadget ()
        {
            Label tester = new Label ( "Give me focus to test categories" );
            tester.HandleMouseEvents = true;
            tester.Inspectable = new InspectorTest_Categories ( ); // Any data type that supports IInspectable
            tester.OnMouseUp.DoEveryTime ( ( _x, _y, _buttons ) => {
                InspectorManager.InspectGadget ( tester );
            } );

            return tester;
        }

        /// <summary>
        /// Each property starts with its own new page object, so two Categories instances share
        /// none of these nested pages.
        /// </summary>
        [InspectableAttribute ( "Arrays", "Arrays Test", 18, IsLocalised = false, Category = "Complex" )]
        public InspectorTest_Arrays Arrays { get; set; } = new InspectorTest_Arrays ( );

        [InspectableAttribute ( "Delegates", "Delegates Test", 21, IsLocalised = false, Category = "Complex" )]
        public InspectorTest_Delegates Delegates { get; set; } = new InspectorTest_Delegates ( );

        /// <summary>
        /// Category is set to null explicitly, which makes this the only member on the page without
        /// a group name.
        /// </summary>
        [InspectableAttribute ( "Embedded", "Embedded Test", 24, IsLocalised = false, Category = null )]
        public InspectorTest_Embedded Embedded { get; set; } = new InspectorTest_Embedded ( );

        [InspectableAttribute ( "Enums", "Enums Test", 27, IsLocalised = false, Category = "Basic" )]
        public InspectorTest_Enums Enums { get; set; } = new InspectorTest_Enums ( );

        [InspectableAttribute ( "Primitives", "Primitives Test", 30, IsLocalised = false, Category = "Basic" )]
        public InspectorTest_Primitives Primitives { get; set; } = new InspectorTest_Primitives ( );
    }
}
