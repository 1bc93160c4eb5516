/*
 * Describes how a type is serialised: the type, the name it is recorded under and the JSON
 * converter to use. Instances are built only through the static factories, which fall back to the
 * shared DefaultConverter when no converter is passed.
 */
using System;

using Newtonsoft.Json;

namespace SolbeTec.Resources;
public class SerialiseMetaData 
{
    public readonly static ConverterBase DefaultConverter = new ConverterBase();

    public Type type { get; protected set; }
    public string name { get; protected set; }
    public JsonConverter jsonConverter { get; protected set; }

    protected SerialiseMetaData(Type _type, string _name, JsonConverter _converter)
    {
        type = _type;
        name = _name;
        jsonConverter = _converter;
    }

    public static SerialiseMetaData Create<T>(string _name, JsonConverter? _converter = null)
    {
        return new SerialiseMetaData(typeof(T), _name, _converter ?? DefaultConverter);
    }

    /// <summary>
    /// The recorded name is the type's short Name, without its namespace.
    /// </summary>
    public static SerialiseMetaData Create(Type _type, JsonConverter? _converter = null)
    {
        return new SerialiseMetaData(_type, _type.Name, _converter ?? DefaultConverter);
    }
}
