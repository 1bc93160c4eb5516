/*
 * System.Text.Json converter for SemVersionRange. It parses the JSON string with strict range
 * options and serialises a range back to text through ToString.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using Semver;

namespace SolbeTec.Plugins.Loading;

public class SemVersionRangeConverter : JsonConverter<SemVersionRange>
{
    public override SemVersionRange Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => SemVersionRange.Parse(reader.GetString(), SemVersionRangeOptions.Strict);

    public override void Write(Utf8JsonWriter writer, SemVersionRange value, JsonSerializerOptions options) 
        => writer.WriteStringValue(value.ToString());
}
