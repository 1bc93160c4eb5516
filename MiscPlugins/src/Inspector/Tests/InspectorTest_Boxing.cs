/*
 * Inspector test page for members declared as object, so each value sits behind the object type,
 * and value types such as int and decimal are boxed. CreateGadget attaches a new instance to a
 * label and asks InspectorManager to inspect the label on every mouse release.
 */
using System;
using SolbeTec.Core.Utils; // eMouseButtons
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Inspector; // InspectableAttribute, InspectorManager

namespace SolbeTec.Plugins.MiscPlugins.Inspector.Tests
{
    [InspectableAttribute ( "Boxing", "An inspector test of boxed inspectables.", 7, IsLocalised = false )]
    class InspectorTest_Boxing : IInspectorTest
    {
        public Label CreateGadget ()
        {
            Label tester = new Label ( "Give me focus to test boxed inspectables" );
            tester.HandleMouseEvents = true;
            tester.Inspectable = new InspectorTest_Boxing ( ); // Any data type that supports IInspectable
            tester.OnMouseUp.DoEveryTime ( ( _x, _y, _buttons ) => {
                InspectorManager.InspectGadget ( tester );
            } );

            return tester;
        }

        /// <summary>
        /// A GMObject resource held in a field that is typed only as object.
        /// </summary>
        [InspectableAttribute ( "Boxed GMObject", "", 19, IsLocalised = false )]
        public object BoxedGMObject = new SolbeTec.Resources.GMObject ( );

        [InspectableAttribute ( "Boxed string (class)", "", 22, IsLocalised = false )]
        public object BoxedString="Hello, world!";

        [InspectableAttribute ( "Boxed int (primitive)", "", 25, IsLocalised = false )]
        public object BoxedInt = 42;

        [InspectableAttribute ( "Boxed decimal (value type)", "", 28, IsLocalised = false )]
        public object BoxedDecimal = 84M;

        /// <summary>
        /// Puts other test pages, a string, an int, a decimal and a float side by side in one
        /// object array, so every element has a different runtime type from its neighbours.
        /// </summary>
        [InspectableAttribute ( "Boxed Array", "", 31, IsLocalised = false )]
        public object [ ] BoxedArray = new object [ ] { new InspectorTest_Arrays ( ), "String", 42, new InspectorTest_Primitives ( ),
                                            new InspectorTest_Enums ( ), 84M, 800.4F, };
    }
}
