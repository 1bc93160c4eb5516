/*
 * System.Text.Json converter that reads a JSON string into a SemVersion with strict parsing and
 * writes the version back as its string form.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using Semver;

namespace SolbeTec.Plugins.Loading;

public class SemVersionConverter : JsonConverter<SemVersion>
{
    public override SemVersion Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => SemVersion.Parse(reader.GetString(), SemVersionStyles.Strict);

    public override void Write(Utf8JsonWriter writer, SemVersion value, JsonSerializerOptions options) 
        => writer.WriteStringValue(value.ToString());
}
