/*
 * Bundles a group class name, a property name, a string value and a System.Type, all assigned once
 * by the constructor.
 */
namespace SolbeTec.GUI
{
    public class EditingGadgetProperty
    {
        public string GroupClassName;
        public string PropertyName;
        /// <summary>
        /// The value is kept only as text, whatever PropertyType holds.
        /// </summary>
        public string PropertyValue;
        public System.Type PropertyType;

        public EditingGadgetProperty(string _group, string _name, string _value, System.Type _type)
        {
            GroupClassName = _group;
            PropertyName = _name;
            PropertyValue = _value;
            PropertyType = _type;
        }
    }
}
