/*
 * Turns a room model graph into indented JSON-like text by reflection. SaveRoom fills the shared
 * per-type member cache on first use. SerialiseObject then walks the room, writing each
 * data-member field or property in the order BuildReflection fixed. Members with known names go to
 * dedicated writers for tile maps, GUID lists, layer, instance, asset and view lists and colours,
 * and these call back into SerialiseObject for their elements. A "__type" entry is written only
 * when an object's runtime type differs from the type its slot expects, and every writer takes the
 * indent depth by value and stops right after its closing bracket so the caller adds any comma and
 * newline.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using SolbeTec.MVCFormat;

namespace SolbeTec.MVC.ResourceManagement
{
    public static class RoomSaver
    {
        /// <summary>
        /// Yields the type itself, then each base type in turn up to and including object; a null
        /// type yields nothing and interfaces are never included. BuildReflection relies on this
        /// most-derived-first order.
        /// </summary>
        public static IEnumerable<Type> GetInheritanceHierarchy(this Type type)
        {
            for (Type current = type; current != null; current = current.BaseType)
                yield return current;
        }

        /// <summary>
        /// Cache from runtime type to its ordered member list. BuildReflectionLists fills it with a
        /// fixed set of room types and SerialiseObject adds any other type it meets; it stays null
        /// until the first SaveRoom.
        /// </summary>
        static Dictionary<Type, List<property_holder>> ms_TypeLookUp;

        /// <summary>
        /// Builds the ordered plan of what to emit for a type: OnSerializing hooks first, then an
        /// optional "__type" entry, then "name", then "id", then all other [DataMember] properties
        /// and fields sorted by member name. Hierarchy levels are visited from most derived to
        /// base, so a member already listed from a subclass is skipped when a base type reports it
        /// again.
        /// </summary>
        static List<property_holder> BuildReflection(Type _type)
        {
            property_holder idName=null;
            property_holder Name=null;
            List<property_holder> reflectedList = new List<property_holder>();
            List<property_holder> serialiseList = new List<property_holder>();
            IEnumerable<Type> items = _type.GetInheritanceHierarchy();

            // Set when any level of the hierarchy carries a KnownTypeAttribute whose method name
            // is "SerializationTypes"; only the first KnownTypeAttribute on each level is checked,
            // because both branches break.
            bool addedType = false;
            foreach (Type inh in items)
            {
                foreach (Attribute att in Attribute.GetCustomAttributes(inh))
                {
                    if (att.GetType() == typeof(KnownTypeAttribute))
                    {
                        if ((att as KnownTypeAttribute).MethodName != "SerializationTypes")
                            break;
                        addedType = true;
                        break;
                    }
                }
                // DeclaredOnly limits each level's hooks to its own methods, and the break below
                // keeps at most one OnSerializing method per level.
                MethodInfo[] methods = inh.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public|BindingFlags.NonPublic);
                foreach (MethodInfo method in methods)
                {
                    OnSerializingAttribute customAttribute = method.GetCustomAttribute<OnSerializingAttribute>();
                    if (customAttribute != null)
                    {
                        property_holder property = new property_holder();
                        property.PropertyName = method.Name;
                        property.OutName = null;
                        property.Details = null;
                        property.Get = method;
                        property.serialiseatt = customAttribute;
                        // Hook entries carry no output name; SerialiseObject invokes them instead
                        // of writing a value.
                        property.OnSerialise = true;
                        serialiseList.Add(property);
                        break;
                    }
                }
                // Without DeclaredOnly this also returns inherited public and protected
                // properties, hence the duplicate check against members gathered from lower
                // levels.
                foreach (var i in inh.GetProperties(BindingFlags.Instance | BindingFlags.Public|BindingFlags.NonPublic))
                {
                    DataMemberAttribute customAttribute = i.GetCustomAttribute<DataMemberAttribute>();
                    bool skip = false;
                    foreach (property_holder ph in reflectedList)
                    {
                        if (ph.PropertyName == i.Name)
                        {
                            skip = true;
                            break;
                        }
                    }
                    if (skip)
                        continue;
                    if (customAttribute != null)
                    {
                        property_holder property = new property_holder();
                        property.PropertyName = i.Name;
                        property.OutName = i.Name;
                        property.Details = i;
                        property.Get = i.GetMethod;
                        property.attrib = customAttribute;
                        if (customAttribute.Name!=null)
                            property.OutName = customAttribute.Name;
                        // "id" and "name" are held out of the sorted list so they can be pinned to
                        // the front after sorting; the match is on the member name, not the
                        // [DataMember] name.
                        if (i.Name == "id")
                        {
                            idName = property;
                            continue;
                        }
                        if (i.Name == "name")
                        {
                            Name = property;
                            continue;
                        }
                        reflectedList.Add(property);
                    }
                }
                // Fields become entries with FieldDetails set and no getter, which is how
                // SerialiseObject tells them apart from properties.
                foreach (FieldInfo fieldInfo in inh.GetFields(BindingFlags.Instance | BindingFlags.Public|BindingFlags.NonPublic))
                {
                    DataMemberAttribute customAttribute = fieldInfo.GetCustomAttribute<DataMemberAttribute>();
                    bool skip = false;
                    foreach (property_holder ph in reflectedList)
                    {
                        if (ph.PropertyName == fieldInfo.Name)
                        {
                            skip = true;
                            break;
                        }
                    }
                    if (skip)
                        continue;
                    if (customAttribute != null)
                    {
                        property_holder property = new property_holder();
                        property.PropertyName = fieldInfo.Name;
                        property.OutName = fieldInfo.Name;
                        property.FieldDetails = fieldInfo;
                        property.attrib = customAttribute;
                        if (customAttribute.Name != null)
                            property.OutName = customAttribute.Name;
                        reflectedList.Add(property);
                    }
                }
            }
            // Sorts by PropertyName through property_holder.CompareTo, so output order follows
            // member names even where a [DataMember] Name renames the key.
            reflectedList.Sort();
            if (idName!=null)
                reflectedList.Insert(0, idName);
            if (Name != null)
                reflectedList.Insert(0, Name);
            if (addedType)
            {
                // Builds the data-contract style tag "Name:#Namespace" from the full type name,
                // e.g. "Game.Rooms.Foo" gives "Foo:#Game.Rooms".
                string name=_type.ToString();
                int lastdot=name.LastIndexOf('.');
                string Name2=name.Substring(lastdot + 1);
                string NameSpace=name.Substring(0, lastdot);
                string typeString=Name2 + ":#" + NameSpace;
                property_holder type=new property_holder();
                type.PropertyName="__type";
                type.OutName=type.PropertyName;
                type.__TypeData = typeString;
                reflectedList.Insert(0, type);
            }
            if (serialiseList.Count > 0)
            {
                // Hooks go ahead of every output entry so SerialiseObject runs them before reading
                // any value.
                reflectedList.InsertRange(0, serialiseList); 
            }
            return reflectedList;
        }


        /// <summary>
        /// Fills the cache once with the room-related model types; the early return makes repeat
        /// calls do nothing.
        /// </summary>
        static void BuildReflectionLists()
        {
            if (ms_TypeLookUp != null)
                return;

            ms_TypeLookUp=new Dictionary<Type, List<property_holder>>();

            ms_TypeLookUp.Add(typeof(GMRoom_Model), BuildReflection(typeof(GMRoom_Model)));
            ms_TypeLookUp.Add(typeof(GMRLayer_Model), BuildReflection(typeof(GMRLayer_Model)));
            ms_TypeLookUp.Add(typeof(GMRInstanceLayer_Model), BuildReflection(typeof(GMRInstanceLayer_Model)));
            ms_TypeLookUp.Add(typeof(GMRTileLayer_Model), BuildReflection(typeof(GMRTileLayer_Model)));
            ms_TypeLookUp.Add(typeof(GMRBackgroundLayer_Model), BuildReflection(typeof(GMRBackgroundLayer_Model)));
            ms_TypeLookUp.Add(typeof(GMRAssetLayer_Model), BuildReflection(typeof(GMRAssetLayer_Model)));
            ms_TypeLookUp.Add(typeof(GMRInstance_Model), BuildReflection(typeof(GMRInstance_Model)));
            ms_TypeLookUp.Add(typeof(GMRoomSettings_Model), BuildReflection(typeof(GMRoomSettings_Model)));
            ms_TypeLookUp.Add(typeof(GMRoomViewSettings_Model), BuildReflection(typeof(GMRoomViewSettings_Model)));
            ms_TypeLookUp.Add(typeof(GMRoomPhysicsSettings_Model), BuildReflection(typeof(GMRoomPhysicsSettings_Model)));
            ms_TypeLookUp.Add(typeof(GMOverriddenProperty_Model), BuildReflection(typeof(GMOverriddenProperty_Model)));
        }

        /// <summary>
        /// Writes a tile map as an object holding a null SerialiseData, its height and width, and
        /// TileSerialiseData with one line per row of comma-separated tile values read as [x, y].
        /// For a 2×2 map with tiles 1,2 on row 0 and 3,4 on row 1, the array body is "1,2," then
        /// "3,4".
        /// </summary>
        static void OutputTilemap(TileMap _tilemap, StringBuilder _builder, int _depth)
        {
            _builder.AppendLine("{");
            _depth += 4;
            string indent=new string(' ', _depth);
            _builder.AppendLine(indent+"\"SerialiseData\": null,");
            _builder.AppendLine(indent+"\"SerialiseHeight\": " + _tilemap.Height.ToString() + ",");
            _builder.AppendLine(indent+"\"SerialiseWidth\": " + _tilemap.Width.ToString() + ",");
            _builder.AppendLine(indent+"\"TileSerialiseData\": [");
            _depth += 4;
            indent = new string(' ', _depth);
            int h = _tilemap.Height;
            int w = _tilemap.Width;
            for (int y = 0; y < h; y++)
            {
                _builder.Append(indent);
                bool first=true;
                for (int x = 0; x < w; x++)
                {
                    if (!first)
                    {
                        _builder.Append(",");
                    }
                    uint tiledata=_tilemap[x,y];
                    _builder.Append(tiledata);
                    first=false;
                }
                // A comma after every row but the last keeps all rows in one flat JSON array.
                if (y != (_tilemap.Height - 1))
                {
                    _builder.AppendLine(",");
                }
                else
                {
                    _builder.AppendLine();
                }
            }
            _depth -= 4;
            indent = new string(' ', _depth);
            _builder.AppendLine(indent + "]");
            _depth -= 4;
            indent = new string(' ', _depth);
            _builder.Append(indent + "}");
        }

        /// <summary>
        /// Writes the GUIDs as a JSON array of quoted strings in the default hyphenated form, one
        /// per line at depth + 4; an empty list yields "[" followed by an empty line and "]".
        /// </summary>
        static void OutputInstanceCreationOrder(List<Guid> _list, StringBuilder _builder, int _depth)
        {
            _builder.AppendLine("[");
            _depth += 4;
            string indent=new string(' ', _depth);
            bool first=true;
            foreach (Guid i in _list)
            {
                if (!first)
                {
                    _builder.AppendLine(",");
                }
                _builder.Append(indent);
                _builder.Append('\"');
                _builder.Append(i.ToString());
                _builder.Append('\"');
                first = false;
            }
            _depth -= 4;
            _builder.AppendLine();
            indent = new string(' ', _depth);
            _builder.Append(indent);
            _builder.Append("]");
        }

        /// <summary>
        /// Layers are written in block form, each on its own lines at depth + 4. Passing
        /// GMRLayer_Model as the expected type makes every derived layer type carry its "__type"
        /// tag.
        /// </summary>
        static void OutputAllLayers(List<GMRLayer_Model> _list, StringBuilder _builder, int _depth)
        {
            _builder.AppendLine("[");
            _depth += 4;
            string indent=new string(' ', _depth);
            bool first=true;
            foreach (var i in _list)
            {
                if (!first)
                {
                    _builder.AppendLine(",");
                }
                SerialiseObject(i, typeof(GMRLayer_Model), _builder, _depth, false);
                first = false;
            }
            _depth -= 4;
            _builder.AppendLine();
            indent = new string(' ', _depth);
            _builder.Append(indent);
            _builder.Append("]");
        }

        /// <summary>
        /// Instances are written one object per line in compact form; compact objects skip the
        /// leading indent, so each starts right after the previous line break.
        /// </summary>
        static void OutputInstance(List<GMRInstance_Model> _list, StringBuilder _builder, int _depth)
        {
            _builder.AppendLine("[");
            _depth += 4;
            string indent=new string(' ', _depth);
            bool first=true;
            foreach (var i in _list)
            {
                if (!first)
                {
                    _builder.AppendLine(",");
                }
                SerialiseObject(i, typeof(GMRInstance_Model), _builder, _depth, true);
                first = false;
            }
            _depth -= 4;
            _builder.AppendLine();
            indent = new string(' ', _depth);
            _builder.Append(indent);
            _builder.Append("]");
        }

        /// <summary>
        /// Same compact one-per-line layout as OutputInstance, with GMRItem_Model as the expected
        /// type so derived asset types get a "__type" tag.
        /// </summary>
        static void OutputAssets(List<GMRItem_Model> _list, StringBuilder _builder, int _depth)
        {
            _builder.AppendLine("[");
            _depth += 4;
            string indent=new string(' ', _depth);
            bool first=true;
            foreach (var i in _list)
            {
                if (!first)
                {
                    _builder.AppendLine(",");
                }
                SerialiseObject(i, typeof(GMRItem_Model), _builder, _depth, true);
                first = false;
            }
            _depth -= 4;
            _builder.AppendLine();
            indent = new string(' ', _depth);
            _builder.Append(indent);
            _builder.Append("]");
        }

        /// <summary>
        /// Same compact one-per-line layout for views, with GMRView_Model as the expected type.
        /// </summary>
        static void OutputViews(List<GMRView_Model> _list, StringBuilder _builder, int _depth)
        {
            _builder.AppendLine("[");
            _depth += 4;
            string indent=new string(' ', _depth);
            bool first=true;
            foreach (var i in _list)
            {
                if (!first)
                {
                    _builder.AppendLine(",");
                }
                SerialiseObject(i, typeof(GMRView_Model), _builder, _depth, true);
                first = false;
            }
            _depth -= 4;
            _builder.AppendLine();
            indent = new string(' ', _depth);
            _builder.Append(indent);
            _builder.Append("]");
        }

        /// <summary>
        /// Writes one object as braces around its cached member plan. _ExpectedType is the type the
        /// containing slot declares and decides whether "__type" is written. _oneline selects
        /// compact output with no newlines or indents inside the braces, and the opening brace is
        /// indented only in block form.
        /// </summary>
        static void SerialiseObject(object _obj, Type _ExpectedType, StringBuilder _builder, int _depth, bool _oneline)
        {
            string indent=new string(' ', _depth);
            if (!_oneline)
            {
                _builder.Append(indent);
            }
            _builder.Append("{");
            if (!_oneline)
                _builder.AppendLine();
            _depth += 4;
            indent = new string(' ', _depth);
            // Types outside the fixed set are reflected on first sight and cached for later calls;
            // this needs the cache to exist, which SaveRoom ensures.
            if (!ms_TypeLookUp.TryGetValue(_obj.GetType(), out var properties))
            {
                properties = BuildReflection(_obj.GetType());
                ms_TypeLookUp.Add(_obj.GetType(), properties);
            }

            bool first=true;
            foreach (var property in properties)
            {
                if (property.OutName == "__type")
                {
                    // Only polymorphic slots get the tag: the root room passed as GMRoom_Model has
                    // none, but a tile layer inside the layers list has one.
                    if (_ExpectedType != _obj.GetType())
                    {
                        if (!first)
                        {
                            _builder.Append(",");
                            if (!_oneline)
                                _builder.AppendLine();
                        }
                        first = false;
                        if (!_oneline)
                        {
                            _builder.Append(indent);
                        }
                        _builder.Append('"');
                        _builder.Append(property.OutName);
                        _builder.Append("\": ");
                        _builder.Append('"');
                        _builder.Append(property.__TypeData);
                        _builder.Append('"');
                    }
                    else
                    {
                        // Nothing has been written when the tag is skipped, so the next member
                        // still opens without a comma.
                        first = true;
                    }
                    continue;
                }
                if (property.OnSerialise)
                {
                    // Hooks come first in the plan, so they run on the object before any of its
                    // values are read, and they write nothing.
                    StreamingContext sc=new StreamingContext(StreamingContextStates.File);
                    property.Get.Invoke(_obj, new object[] { sc });
                    continue;
                }
                if (!first)
                {
                    _builder.Append(",");
                    if (!_oneline)
                        _builder.AppendLine();
                }
                first = false;
                if (!_oneline)
                {
                    _builder.Append(indent);
                }

                _builder.Append('"');
                _builder.Append(property.OutName);
                _builder.Append("\": ");
                object propertyValue;
                Type type;
                // Fields are read directly and properties through the getter saved by
                // BuildReflection. The declared member type is kept to choose between bare and
                // quoted output.
                if (property.FieldDetails != null)
                {
                    propertyValue = property.FieldDetails.GetValue(_obj);
                    type = property.FieldDetails.FieldType;
                }
                else
                {
                    propertyValue = property.Get.Invoke(_obj, null);
                    type = property.Details.PropertyType;
                }
                if (propertyValue == null)
                {
                    _builder.Append("null");
                    continue;
                }

                // Dispatch is on the member name, not the output key. The three settings cases
                // read Details, so members with those names must be properties. "properties"
                // passes the parent's compact flag down to SerialiseObjectList.
                switch (property.PropertyName)
                {
                    case "instanceCreationOrderIDs":
                        OutputInstanceCreationOrder(propertyValue as List<Guid>, _builder, _depth);
                        continue;
                    case "instances":
                        OutputInstance(propertyValue as List<GMRInstance_Model>, _builder, _depth);
                        continue;
                    case "assets":
                        OutputAssets(propertyValue as List<GMRItem_Model>, _builder, _depth);
                        continue;
                    case "tiles":
                        OutputTilemap(propertyValue as TileMap, _builder, _depth);
                        continue;
                    case "physicsSettings":
                        SerialiseObject(propertyValue, property.Details.PropertyType, _builder, _depth, false);
                        continue;
                    case "roomSettings":
                        SerialiseObject(propertyValue, property.Details.PropertyType, _builder, _depth, false);
                        continue;
                    case "viewSettings":
                        SerialiseObject(propertyValue, property.Details.PropertyType, _builder, _depth, false);
                        continue;
                    case "views":
                        OutputViews(propertyValue as List<GMRView_Model>, _builder, _depth);
                        continue;
                    case "layers":
                        OutputAllLayers(propertyValue as List<GMRLayer_Model>, _builder, _depth);
                        continue;
                    case "properties":
                        SerialiseObjectList(propertyValue as System.Collections.IEnumerable, _builder, _depth, _oneline);
                        continue;
                    case "colour":
                        var colour=propertyValue as SolbeTec.Core.Utils.Colour;
                        // Any value that is not a Colour falls back to white, written as an object
                        // holding its numeric Value.
                        if (colour==null)
                            colour = SolbeTec.Core.Utils.Colour.White;
                        _builder.Append("{ \"Value\": " + colour.Value.ToString() + " }");
                        continue;
                }


                string valstring;
                // Enums are reduced to their underlying number through long. The declared type is
                // the enum, not a numeric type, so the number is still quoted below: a member
                // equal to 3 is written "3".
                if (propertyValue.GetType().IsEnum)
                {
                    var value = Enum.Parse(propertyValue.GetType(), propertyValue.ToString());
                    valstring=((long)(dynamic)value).ToString();
                }
                else
                {
                    // Floats and doubles use the invariant culture so the decimal separator is a
                    // dot regardless of machine settings.
                    valstring=(propertyValue is float || propertyValue is double) ? ((IFormattable)propertyValue).ToString(null, CultureInfo.InvariantCulture) : propertyValue.ToString();
                }
                // Only declared int, long, bool, float and double are written bare, lower-cased so
                // True becomes true and 1E+20 becomes 1e+20. Every other type, including Guid and
                // uint, is written as a quoted string.
                if (type == typeof(int) || type == typeof(long) || type == typeof(bool) || type == typeof(float) || type == typeof(double))
                {
                    _builder.Append(valstring.ToLower());
                }
                else
                {
                    // Backslashes are escaped before quotes so the backslashes added for quotes
                    // are not doubled; no other characters are escaped.
                    string str=valstring.Replace("\\", "\\\\").Replace("\"", "\\\"");
                    _builder.Append('"');
                    _builder.Append(str);
                    _builder.Append('"');
                }
                continue;
            }
            // In block form the closing brace goes on its own line at the caller's depth. No
            // newline follows it, leaving the separator to the caller.
            if (!_oneline)
                _builder.AppendLine();
            _depth -= 4;
            if (!_oneline)
            {
                _builder.Append(new string(' ', _depth));
            }
            _builder.Append("}");
        }

        /// <summary>
        /// Writes a sequence as a JSON array. Each item is serialised in compact form with its own
        /// runtime type as the expected type, so items never carry a "__type" tag. In block form,
        /// items are separated by a comma and a newline.
        /// </summary>
        static void SerialiseObjectList(System.Collections.IEnumerable _obj, StringBuilder _builder, int _depth, bool _oneline)
        {
            string indent = new string(' ', _depth);
            if (!_oneline)
                _builder.Append(indent);
            _builder.Append("[");
            if (!_oneline)
                _builder.AppendLine();

            bool first=true;
            foreach (var item in _obj)
            {
                if (!first)
                {
                    _builder.Append(",");
                    if (!_oneline)
                        _builder.AppendLine();
                }
                SerialiseObject(item, item.GetType(), _builder, _depth, true);
                first=false;
            }
            if (!_oneline)
                _builder.AppendLine();
            if (!_oneline)
            {
                _depth -= 4;
                _builder.Append(new string(' ', _depth));
            }
            _builder.Append("]");
        }

        /// <summary>
        /// Entry point: it ensures the cache is built, then writes the room as the root object in
        /// block form at depth 0. The text starts with a line break, and the root has no "__type"
        /// because its expected type is its own.
        /// </summary>
        public static string SaveRoom(GMRoom_Model _room)
        {
            if (ms_TypeLookUp==null)
                BuildReflectionLists();
            // The initial capacity only presizes the builder; larger rooms grow it as needed.
            StringBuilder builder=new StringBuilder(32768);
            builder.AppendLine();
            int Depth = 0;
            SerialiseObject(_room, typeof(GMRoom_Model), builder, Depth, false);
            return builder.ToString();
        }

        /// <summary>
        /// One entry in a type's output plan. It is either a data-member property or field with its
        /// output key, a "__type" tag carrying __TypeData, or an OnSerializing hook whose method is
        /// held in Get.
        /// </summary>
        public class property_holder : IComparable<property_holder>
        {
            public string PropertyName;
            public string OutName;
            public PropertyInfo Details;
            public FieldInfo FieldDetails;

            public DataMemberAttribute attrib;
            public OnSerializingAttribute serialiseatt;
            public MethodInfo Get;
            public bool OnSerialise;
            public string __TypeData;

            public string ToString()
            {
                return OutName;
            }
            /// <summary>
            /// Orders entries by member name for List.Sort; a null other sorts before this entry.
            /// </summary>
            int IComparable<property_holder>.CompareTo(property_holder other)
            {
                if (other == null)
                    return 1;

                return this.PropertyName.CompareTo(other.PropertyName);
            }
        }
    }
}
