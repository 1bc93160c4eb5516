/*
 * Describes built-in GML variables, constants, structures with their fields, and enumeration
 * members as XML-serializable records, and turns them into compiler types and code-completion
 * entries. Each item's declared type arrives as text in a Type attribute and is parsed into a
 * GmlType lazily, on first use. Locale and MaxIndex are written back out only when they hold
 * non-default values. The static ToCodeCompItem helpers map variables, constants and fields to
 * completion entries tagged with a symbol kind, the name and a lowercased type string.
 */
using System;
using System.Collections.Generic;
using FendaRen;

namespace DalroMex.Feather.GML {
	public sealed class GMLSpecVariable : IGMLHideableItem {
		[System.Xml.Serialization.XmlAttribute]
		public string Name { get; set; }

		/// <summary>
		/// Cache for Type: it is filled from TypeAsString on the first read of Type and then kept,
		/// so setting TypeAsString afterwards does not change Type.
		/// </summary>
		private Rule.Compiler.GmlType type = null;

		[System.Xml.Serialization.XmlIgnore]
		public Rule.Compiler.GmlType Type => type ??= Rule.Compiler.GmlType.FromString(TypeAsString);

		[System.Xml.Serialization.XmlAttribute("Type")]
		public string TypeAsString { get; set; }

		[System.Xml.Serialization.XmlAttribute]
		public bool Deprecated { get; set; }

		[System.Xml.Serialization.XmlAttribute]
		public bool Get { get; set; }

		[System.Xml.Serialization.XmlAttribute]
		public bool Set { get; set; }

		[System.Xml.Serialization.XmlAttribute]
		public bool Instance { get; set; }

		/// <summary>
		/// Whether the variable names a kind of asset (a resource class), so an argument of that type may name an asset to create.
		/// </summary>
		[System.Xml.Serialization.XmlAttribute]
		public bool ResourceClass { get; set; }

		[System.Xml.Serialization.XmlAttribute]
		public int MaxIndex { get; set; }

		[System.Xml.Serialization.XmlAttribute]
		public GmlLocale Locale { get; set; }

		[System.Xml.Serialization.XmlText]
		public string Description { get; set; }

		[System.Xml.Serialization.XmlAttribute]
		public string FeatureFlag { get; set; }

		/// <summary>
		/// XmlSerializer calls this to decide whether to write MaxIndex, so a zero or negative
		/// value leaves the attribute out of the output.
		/// </summary>
		public bool ShouldSerializeMaxIndex() {
			return MaxIndex > 0;
		}

		/// <summary>
		/// Leaves the Locale attribute out when it is GmlLocale.None.
		/// </summary>
		public bool ShouldSerializeLocale() {
			return Locale != GmlLocale.None;
		}

		public Rule.Compiler.GmlType ToRuntimeType() {
			return Type;
		}

		/// <summary>
		/// Throws on a null item. Otherwise it builds a variable-kind entry whose last argument is
		/// the parsed type, joined with commas and lowercased. Reading value.Type here also parses
		/// and caches the type.
		/// </summary>
		public static FendaRen.CodeCompItem ToCodeCompItem(GMLSpecVariable value) {
			if (value == null) {
				throw new ArgumentNullException(nameof(value));
			}
			return new CodeCompItem(
				(FendaRen.Config.eSymbolType) BuiltInGMLTypeCodeCompItemType.Variable,
				value.Name, "", string.Join(",", value.Type).ToLowerInvariant()
			);
		}
	}
	
	public sealed class GMLSpecConstant : IGMLHideableItem {
		[System.Xml.Serialization.XmlAttribute]
		public string Name { get; set; }
		[System.Xml.Serialization.XmlAttribute]
		public string Class { get; set; }
		
		/// <summary>
		/// Same lazy cache as on variables: it is parsed from TypeAsString once, on first access.
		/// </summary>
		private Rule.Compiler.GmlType type = null;

		[System.Xml.Serialization.XmlIgnore]
		public Rule.Compiler.GmlType Type => type ??= Rule.Compiler.GmlType.FromString(TypeAsString);

		[System.Xml.Serialization.XmlAttribute("Type")]
		public string TypeAsString { get; set; }

		[System.Xml.Serialization.XmlAttribute]
		public bool Deprecated { get; set; }

		[System.Xml.Serialization.XmlAttribute]
		public GmlLocale Locale { get; set; }

		[System.Xml.Serialization.XmlText]
		public string Description { get; set; }

		[System.Xml.Serialization.XmlAttribute]
		public string FeatureFlag { get; set; }

		/// <summary>
		/// Maps buffer data-type constants by exact, case-sensitive name to the GML type a value of
		/// that format holds. For example, buffer_u64 or buffer_f16 give Real, buffer_bool gives
		/// Bool, and buffer_text or buffer_string give String. Every other name, including all
		/// non-buffer constants, gives Undefined.
		/// </summary>
		public Rule.Compiler.GmlType BackingType {
			get {
				switch (Name) {
					case "buffer_u8":
					case "buffer_s8":
					case "buffer_u16":
					case "buffer_s16":
					case "buffer_u32":
					case "buffer_s32":
					case "buffer_u64":
					case "buffer_f16":
					case "buffer_f32":
					case "buffer_f64":
						return Rule.Compiler.eGmlType.Real;
					case "buffer_bool":
						return Rule.Compiler.eGmlType.Bool;
					case "buffer_text":
					case "buffer_string":
						return Rule.Compiler.eGmlType.String;
				}
				return Rule.Compiler.eGmlType.Undefined;
			}
		}

		public bool ShouldSerializeLocale() {
			return Locale != GmlLocale.None;
		}

		/// <summary>
		/// A constant with a Class is typed as a Constant of that class name rather than by its
		/// parsed Type. Without a Class, the parsed Type is returned.
		/// </summary>
		public Rule.Compiler.GmlType ToRuntimeType() {
			if (Class != null) {
				return new Rule.Compiler.GmlType(Rule.Compiler.eGmlType.Constant, Class);
			}
			return Type;
		}

		public static FendaRen.CodeCompItem ToCodeCompItem(GMLSpecConstant value) {
			if (value == null) {
				throw new ArgumentNullException(nameof(value));
			}
			return new CodeCompItem(
				(FendaRen.Config.eSymbolType) BuiltInGMLTypeCodeCompItemType.Constant,
				value.Name, "", string.Join(",", value.Type).ToLowerInvariant()
			);
		}
	}

	public sealed class GMLSpecStructure {
		[System.Xml.Serialization.XmlAttribute]
		public string Name { get; set; }

		[System.Xml.Serialization.XmlElement("Field")]
		public List<GMLSpecStructureField> Fields { get; set; }

		/// <summary>
		/// Structures carry no Type attribute, so their compiler type is a Struct named after the
		/// structure itself.
		/// </summary>
		public Rule.Compiler.GmlType ToRuntimeType() {
			return new Rule.Compiler.GmlType(Rule.Compiler.eGmlType.Struct, Name);
		}
	}

	public sealed class GMLSpecStructureField {
		[System.Xml.Serialization.XmlAttribute]
		public string Name { get; set; }
		
		/// <summary>
		/// Lazily parsed from TypeAsString on the first read of Type, then reused.
		/// </summary>
		private Rule.Compiler.GmlType type = null;

		[System.Xml.Serialization.XmlIgnore]
		public Rule.Compiler.GmlType Type => type ??= Rule.Compiler.GmlType.FromString(TypeAsString);

		[System.Xml.Serialization.XmlAttribute("Type")]
		public string TypeAsString { get; set; }

		[System.Xml.Serialization.XmlAttribute]
		public bool Get { get; set; }

		[System.Xml.Serialization.XmlAttribute]
		public bool Set { get; set; }

		[System.Xml.Serialization.XmlAttribute]
		public GmlLocale Locale { get; set; }

		[System.Xml.Serialization.XmlText]
		public string Description { get; set; }
		
		public bool ShouldSerializeLocale() {
			return Locale != GmlLocale.None;
		}
		
		/// <summary>
		/// Works like the variable and constant helpers, but tags the entry as a field and throws
		/// on null the same way.
		/// </summary>
		public static FendaRen.CodeCompItem ToCodeCompItem(GMLSpecStructureField value) {
			if (value == null) {
				throw new ArgumentNullException(nameof(value));
			}
			return new CodeCompItem(
				(FendaRen.Config.eSymbolType) BuiltInGMLTypeCodeCompItemType.Field,
				value.Name, "", string.Join(",", value.Type).ToLowerInvariant()
			);
		}
	}

	/// <summary>
	/// Enumeration members hold an explicit integer Value and, unlike the other items, have no type
	/// or locale.
	/// </summary>
	public sealed class GMLSpecEnumerationMember {
		[System.Xml.Serialization.XmlAttribute]
		public string Name { get; set; }

		[System.Xml.Serialization.XmlAttribute]
		public int Value { get; set; }

		[System.Xml.Serialization.XmlAttribute]
		public bool Deprecated { get; set; }

		[System.Xml.Serialization.XmlText]
		public string Description { get; set; }
	}
}
