/*
 * Inspector test page for Action members whose values change when they are invoked. D1 and D2 form
 * a toggle: the constructor and each of the private methods leave exactly one of them set, and
 * invoking the one that is set moves a method to the other. D3 always holds Swap, which flips the
 * toggle whichever side is set.
 */
using SolbeTec.Core.Utils; // eMouseButtons
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Inspector; // InspectableAttribute, InspectorManager

namespace SolbeTec.Plugins.MiscPlugins.Inspector.Tests
{
    [InspectableAttribute ( "Delegates", "An inspector test of delegates.", 7, IsLocalised = false )]
    class InspectorTest_Delegates : IInspectorTest
    {
        [InspectableAttribute ( "A - Enable B", "Enable button B", 19, IsLocalised = false )]
        public System.Action D1;

        [InspectableAttribute ( "B - Enable A", "Enable button A", 22, IsLocalised = false )]
        public System.Action D2;

        [InspectableAttribute ( "Swap", "Swap the buttons", 25, IsLocalised = false )]
        public System.Action D3;

        public Label CreateGadget ()
        {
            Label tester = new Label ( "Give me focus to test delegates" );
            tester.HandleMouseEvents = true;
            tester.Inspectable = new InspectorTest_Delegates ( ); // Any data type that supports IInspectable
            tester.OnMouseUp.DoEveryTime ( ( _x, _y, _buttons ) => {
                InspectorManager.InspectGadget ( tester );
            } );

            return tester;
        }

        public InspectorTest_Delegates ( )
        {
            D1 = EnableB;
            D2 = null;
            D3 = Swap;
        }

        private void EnableA ()
        {
            D1 = EnableB;
            D2 = null;
        }

        private void EnableB ()
        {
            D1 = null;
            D2 = EnableA;
        }

        /// <summary>
        /// Example: from the constructor state D1 = EnableB, Swap sees D1 set and calls EnableB,
        /// which leaves D1 null and D2 = EnableA; the next Swap sees D1 null and reverses that.
        /// </summary>
        private void Swap ()
        {
            if ( D1 == null )
            {
                EnableA ( );
                return;
            }

            EnableB ( );
        }
    }
}
