/*
 * Converts between JSON text and the GMNode tree. The reader parses a file with System.Text.Json
 * and copies each element into a GMRecord, GMArray or leaf node. The writer walks a tree back out
 * as indented UTF-8 JSON. Both sides recurse over the same node kinds, so a tree keeps its shape
 * when it is read and written again, although every number passes through double.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using GMSCJsonTree;

namespace GMSCJsonLibrary
{
	public static class GMSCJsonReader
	{
		/// <summary>
		/// Reads a JSON file into a tree of GMNodes (trailing commas and comments allowed).
		/// </summary>
		public static GMNode ParseToDynamicTree(string path)
		{
			var options = new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };
			using JsonDocument document = JsonDocument.Parse(File.ReadAllBytes(path), options);
			return ToNode(document.RootElement);
		}

		static GMNode ToNode(JsonElement e)
		{
			switch (e.ValueKind)
			{
				case JsonValueKind.Object:
					var record = new GMRecord();
					foreach (JsonProperty p in e.EnumerateObject())
						record.Add(p.Name, ToNode(p.Value));
					return record;
				case JsonValueKind.Array:
					var array = new GMArray();
					foreach (JsonElement item in e.EnumerateArray())
						array.Elements.Add(ToNode(item));
					return array;
				case JsonValueKind.String: return GMString.Of(e.GetString());
				// Every number becomes a double, so an integer above 2^53 is rounded:
				// 9007199254740993 reads back as 9007199254740992.
				case JsonValueKind.Number: return GMNumber.Of(e.GetDouble());
				case JsonValueKind.True: return GMBool.Of(true);
				case JsonValueKind.False: return GMBool.Of(false);
				// Null, and any other kind, maps to the shared GMNull.Instance.
				default: return GMNull.Instance;
			}
		}
	}

	/// <summary>
	/// Writes a tree as indented JSON; FileImage holds the UTF-8 bytes of the last tree written.
	/// </summary>
	public sealed class GMSCJsonWriter
	{
		public string Name { get; }
		/// <summary>
		/// This is empty until the first WriteTree, and each call replaces it with the whole new
		/// image.
		/// </summary>
		public byte[] FileImage { get; private set; } = Array.Empty<byte>();

		public GMSCJsonWriter(string name, object options = null)
		{
			Name = name;
		}

		public void WriteTree(GMNode root) => FileImage = Encoding.UTF8.GetBytes(ToJson(root));

		internal static string ToJson(GMNode root)
		{
			using var stream = new MemoryStream();
			// The inner using disposes the writer, which flushes its buffered output into the
			// stream before ToArray reads it.
			using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
				Write(writer, root);
			return Encoding.UTF8.GetString(stream.ToArray());
		}

		static void Write(Utf8JsonWriter w, GMNode node)
		{
			switch (node)
			{
				case GMRecord record:
					w.WriteStartObject();
					foreach (var field in record)
					{
						w.WritePropertyName(field.Key);
						Write(w, field.Value);
					}
					w.WriteEndObject();
					break;
				case GMArray array:
					w.WriteStartArray();
					foreach (GMNode item in array)
						Write(w, item);
					w.WriteEndArray();
					break;
				case GMString s: w.WriteStringValue(s.Value); break;
				// Utf8JsonWriter throws for NaN and infinities, so a tree holding one cannot be
				// written.
				case GMNumber n: w.WriteNumberValue(n.Value); break;
				case GMBool b: w.WriteBooleanValue(b.Value); break;
				// Anything that is not a record, array, string, number or bool is written as null,
				// and that includes GMNull.
				default: w.WriteNullValue(); break;
			}
		}
	}
}
