/*
 * Inspector test page for enum members: a plain GUI enum, a value that combines two eGUIFlags with
 * bitwise or, and an object property type enum from the resources library. CreateGadget attaches a
 * new instance to a label that is inspected on every mouse release.
 */
using SolbeTec.Core.Utils; // eMouseButtons
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Inspector; // InspectableAttribute, InspectorManager
using SolbeTec.Resources; // eObjectPropertyType

namespace SolbeTec.Plugins.MiscPlugins.Inspector.Tests
{
    [InspectableAttribute ( "Enums", "An inspector test of enums.", 8,
        IsLocalised = false )]
    class InspectorTest_Enums : IInspectorTest
    {
        public Label CreateGadget ()
        {
            Label tester = new Label ( "Give me focus to test enums" );
            tester.HandleMouseEvents = true;
            tester.Inspectable = new InspectorTest_Enums ( ); // Any data type that supports IInspectable
            tester.OnMouseUp.DoEveryTime ( ( _x, _y, _buttons ) => {
                InspectorManager.InspectGadget ( tester );
            } );

            return tester;
        }

        /// <summary>
        /// Direction has no initialiser, so it starts at the enum's zero value.
        /// </summary>
        [InspectableAttribute ( "GUI Direction", "GUI Direction enum", 23, IsLocalised = false )]
        public eGUIDirection Direction { get; set; }

        /// <summary>
        /// Starts with two flags set at once: HandleMouseEvents and AllowRender.
        /// </summary>
        [InspectableAttribute ( "GUI Flags", "GUI Flags enum", 20, IsLocalised = false )]
        public eGUIFlags GuiFlags { get; set; } = eGUIFlags.HandleMouseEvents |
            eGUIFlags.AllowRender;

        [InspectableAttribute ( "Variable Type", "Object var type enum", 26,
            IsLocalised = false )]
        public eObjectPropertyType PropType { get; set; } = eObjectPropertyType.Expression;
    }
}
