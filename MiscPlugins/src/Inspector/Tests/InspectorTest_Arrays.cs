/*
 * Inspector test page for array and collection members. CreateGadget builds a label that holds a
 * new instance as its inspectable and, on every mouse release, asks InspectorManager to inspect
 * the label. The members cover null, empty and filled arrays, collections typed as read-only, a
 * mixed ArrayList, a readonly field and a member marked read-only by attribute. It also has
 * fixed-size lists with and without reordering, and a list whose add and remove run through static
 * callbacks named by type and method name.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using SolbeTec.Core.Utils; // eMouseButtons
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Inspector; // InspectableAttribute, InspectorManager

namespace SolbeTec.Plugins.MiscPlugins.Inspector.Tests
{
    [InspectableAttribute ( "Arrays", "An inspector test of array types.", 9, IsLocalised = false )]
    class InspectorTest_Arrays : IInspectorTest
    {
        public Label CreateGadget ()
        {
            Label tester = new Label ( "Give me focus to test arrays" );
            tester.HandleMouseEvents = true;
            // The label inspects this separate new object, not the instance that built the label.
            tester.Inspectable = new InspectorTest_Arrays ( ); // Any data type that supports IInspectable
            tester.OnMouseUp.DoEveryTime ( ( _x, _y, _buttons ) => {
                InspectorManager.InspectGadget ( tester );
            } );

            return tester;
        }

        [InspectableAttribute ( "Null Array", "A null array.", 27, IsLocalised = false )]
        public string[] NullArray { get; set; } = null;

        [InspectableAttribute ( "Populated Array", "An array of items.", 21, IsLocalised = false )]
        public string[] FilledArray = new [ ] { "Item 1", "Item 2", "Item 3", "Item 4" };

        [InspectableAttribute ( "Empty Array", "An empty array.", 24, IsLocalised = false )]
        public string[] EmptyArray { get; set; } = new string[ ] { };

        /// <summary>
        /// The property is typed as IReadOnlyCollection, but the object behind it is a
        /// List&lt;string&gt;.
        /// </summary>
        [InspectableAttribute ( "ReadOnlyCollection of Strings", "A list of strings.", 30, IsLocalised = false )]
        public IReadOnlyCollection<string> FilledList { get; set; }
            = new List<string> ( ) { "Item 1", "Item 2", "Item 3" };

        [InspectableAttribute ( "Collection of Integers", "A collection of integers.", 33, IsLocalised = false )]
        public Collection<int> FilledCollection { get; set; }
            = new Collection<int> ( ) { 57, 42, 34 };

        /// <summary>
        /// Holds a string, an int and a double, so the elements have different runtime types.
        /// </summary>
        [InspectableAttribute ( "Array List", "An array list of objects.", 36, IsLocalised = false )]
        public ArrayList FilledArrayList = new ArrayList ( )
            { "Hello", 5, 3.45 };

        [InspectableAttribute ( "Readonly Array (readonly modifier)",
            "An array of strings with the readonly modifier.", 39,
            IsLocalised = false )]
        public readonly string[] ReadOnlyArray = new [ ] { "Item 1",
            "Item 2" };

        [InspectableReadOnly ( "Readonly Attribute", "InspectableReadOnly attribute", 42,
            IsLocalised = false )]
        public int [ ] Numbers { get; set; } = new int [ ] { 0, 1, 2, 3 };

        [InspectableFixedSizeArray ( "Reorderable, fixed-size list", "InspectableFixedSizeArray attribute", true, 45,
            IsLocalised = false )]
        public List<int> FixedSizeList = new List<int> { 10, 20, 30 };

        [InspectableFixedSizeArray ( "Non-reorderable, fixed-size list", "InspectableFixedSizeArray attribute", false, 48,
            IsLocalised = false )]
        public List<int> FixedSizeList2 = new List<int> { 10, 20, 30 };

        /// <summary>
        /// Each callback is given as a type plus a method name; nameof keeps those names in step if
        /// AddNew or Remove is renamed.
        /// </summary>
        [InspectableArray ( "Custom add/remove functions", "InspectableArray attribute",
        new object [ ] { typeof ( InspectorTest_Arrays ), nameof ( AddNew ) },
        new object [ ] { typeof ( InspectorTest_Arrays ), nameof ( Remove ) },
        51, AllowReorder = true, IsLocalised = false )]
        public List<int> CustomAddRemove = new List<int> { 10, 20, 30 };

        /// <summary>
        /// Add callback: appends 42 and then 84 to the list it is given, so a list holding 10, 20,
        /// 30 ends up with five items, the last two being 42 and 84.
        /// </summary>
        private static void AddNew ( List<object> _member )
        {
            _member.Add ( 42 );
            _member.Add ( 84 );
        }

        /// <summary>
        /// Remove callback: removes the item at _index and returns true; an index outside the list
        /// makes RemoveAt throw ArgumentOutOfRangeException.
        /// </summary>
        private static bool Remove ( List<object> _member, int _index )
        {
            _member.RemoveAt ( _index );
            return true;
        }
    }
}
