/*
 * Inspector test page for float, double, int and string members, given both as properties and as
 * fields and grouped into the Floats, Ints and Strings categories. PrintValues is itself marked
 * inspectable. It formats every member into one line and shows that line in a success dialog,
 * destroying any dialog it opened earlier. CreateGadget attaches a new instance to a label that is
 * inspected on every mouse release.
 */
using SolbeTec.Core.Utils; // eMouseButtons
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Styles;
using SolbeTec.Inspector; // InspectableAttribute, InspectorManager

namespace SolbeTec.Plugins.MiscPlugins.Inspector.Tests
{
    [InspectableAttribute ( "Primitives", "An inspector test of primitive types.", 6,
        IsLocalised = false )]
    class InspectorTest_Primitives : IInspectorTest
    {
        public Label CreateGadget ()
        {
            Label tester = new Label ( "Give me focus to test value types" );
            tester.HandleMouseEvents = true;
            tester.Inspectable = new InspectorTest_Primitives ( ); // Any data type that supports IInspectable
            tester.OnMouseUp.DoEveryTime ( ( _x, _y, _buttons ) => {
                InspectorManager.InspectGadget ( tester );
            } );

            return tester;
        }

        [InspectableAttribute ( "Float", "A floating-point number.", 18,
            IsLocalised = false, Category = "Floats" )]
        public float f1 { get; set; }

        [InspectableAttribute ( "Float (Field)", "A floating-point number.", 21,
            IsLocalised = false, Category = "Floats" )]
        public float f2 = 3.7F;

        [InspectableAttribute ( "Double", "A double precision floating-point number.", 24,
            IsLocalised = false, Category = "Floats" )]
        public double d1 { get; set; }

        [InspectableAttribute ( "Double (Field)", "A 32-bit integer.", 27,
            IsLocalised = false, Category = "Floats" )]
        public double d2 = 13.7E-06F;

        [InspectableAttribute ( "Integer", "A 32-bit integer.", 30,
            IsLocalised = false, Category = "Ints" )]
        public int i1 { get; set; } = 1;

        [InspectableAttribute ( "Integer (Field)", "A 32-bit integer.", 33,
            IsLocalised = false, Category = "Ints" )]
        public int i2 = 5;

        /// <summary>
        /// i3 has only a getter, so outside its initialiser or a constructor it can't be assigned
        /// and keeps 42.
        /// </summary>
        [InspectableAttribute ( "Integer (Getter Only)", "No setter for this field", 36,
            IsLocalised = false, Category = "Ints" )]
        public int i3 {get;} = 42;

        [InspectableAttribute ( "String", "A string.", 39,
            IsLocalised = false, Category = "Strings" )]
        public string s1 { get; set; }

        [InspectableAttribute ( "String (Field)", "A string.", 42,
            IsLocalised = false, Category = "Strings" )]
        public string s2 = "Hello, world!";

        /// <summary>
        /// Holds the dialog that PrintValues opened last, or null once that dialog has been
        /// destroyed.
        /// </summary>
        private MessageDialog meh = null;

        [InspectableAttribute ( "Show Values", "Show a pop-up with the property values.", 45,
            IsLocalised = false )]
        public void PrintValues ()
        {
            // Unset f1 and d1 print as 0, and a null s1 prints as nothing, because interpolation
            // writes null as an empty string.
            var str = $"{f1} - {f2} - {d1} - {d2} - {i1} - {i2} - {i3} - {s1} - {s2}";
            // Destroys any dialog still open from an earlier call before a new one takes its place
            // in meh.
            meh ?.Destroy ( );
            meh = MessageDialog.ShowSuccess ( "Inspector", str, null );
            // Clears meh when the dialog is destroyed, so a later call won't call Destroy on a
            // dialog that is already gone.
            meh.OnDestroyed.DoEveryTime ( _a => meh = null );
        }
    }
}
