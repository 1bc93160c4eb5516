/*
 * Inspector test page for inspectable objects nested inside another one. It holds a single
 * Primitives page, an array of three Primitives pages, and a read-only collection that mixes test
 * pages with a string and boxed numbers. CreateGadget gives a label a new instance and asks
 * InspectorManager to inspect it on every mouse release.
 */
using System.Collections.Generic;
using SolbeTec.Core.Utils; // eMouseButtons
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Inspector; // InspectableAttribute, InspectorManager

namespace SolbeTec.Plugins.MiscPlugins.Inspector.Tests
{
    [InspectableAttribute ( "Embedded", "An inspector test of embedded inspectables.", 7,
        IsLocalised = false )]
    class InspectorTest_Embedded : IInspectorTest
    {
        public Label CreateGadget ()
        {
            Label tester = new Label ( "Give me focus to test embedded inspectables" );
            tester.HandleMouseEvents = true;
            tester.Inspectable = new InspectorTest_Embedded ( ); // Any data type that supports IInspectable
            tester.OnMouseUp.DoEveryTime ( ( _x, _y, _buttons ) => {
                InspectorManager.InspectGadget ( tester );
            } );

            return tester;
        }

        [InspectableAttribute ( "Primitives", "Nested primitives", 19, IsLocalised = false )]
        public InspectorTest_Primitives Primitives { get; set; } = new InspectorTest_Primitives ( );

        /// <summary>
        /// The three elements are separate instances, so each one starts with the Primitives
        /// defaults on its own.
        /// </summary>
        [InspectableAttribute ( "Primitives Array", "Array of nested primitives",
            22, IsLocalised = false )]
        public InspectorTest_Primitives [ ] ArrayOfPrimitives { get; set; } =
            new InspectorTest_Primitives [ ]
                {
                    new InspectorTest_Primitives ( ), new InspectorTest_Primitives ( ),
                    new InspectorTest_Primitives ( )
                };

        /// <summary>
        /// The field is declared as IReadOnlyCollection&lt;object&gt;, but the object behind it is
        /// a List&lt;object&gt;; its elements are typed only as object.
        /// </summary>
        [InspectableAttribute ( "Read Only Boxed Array", "Read-only boxed array", 25,
            IsLocalised = false )]
        public IReadOnlyCollection<object> ReadOnlyArrays = new List<object> ( )
            {
                new InspectorTest_Arrays ( ), new InspectorTest_Primitives ( ),
                new InspectorTest_Enums ( ), "String", 42, 84M, 800.4F
            };
    }
}
