using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using SolbeTec.DnD.Gadgets;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using SolbeTec.Core.Utils;
using SolbeTec.DnD.Definitions;
using SolbeTec.Resources;

namespace SolbeTec
{
	/// <summary>
	/// What a DnD action allows besides its arguments, read from its definition.
	/// </summary>
	[Flags]
	public enum eActionProperties
	{
		None = 0,
		ApplyTo = 1,
		RelativeToSelf = 2,
		AllowAddFields = 4,
		Resource = 8,
	}
}

namespace SolbeTec.Core.Logging
{
	/// <summary>
	/// The directions of a DnD direction picker, one bit each, so several can be chosen at once.
	/// </summary>
	[Flags]
	public enum eDnDDirectionalInput : short
	{
		None = 0,
		UpLeft = 1,
		Up = 2,
		UpRight = 4,
		Left = 8,
		Right = 16,
		DownLeft = 32,
		Down = 64,
		DownRight = 128,
	}
}

namespace SolbeTec.DnD
{
	/// <summary>
	/// What every DnD gadget, argument or layout, can say about itself.
	/// </summary>
	public interface IDnDGadgetBase
	{
		string LocalisedGadgetName { get; }
		void Destroy();
	}

	/// <summary>
	/// A layout gadget of a DnD node (grid, label, stack panel), saved with the node's layout.
	/// </summary>
	public interface IDnDGadget : IDnDGadgetBase
	{
		int GroupIndex { get; set; }
		List<PropertyInfo> GetEditableProperties();
		System.Xml.XmlElement Save(System.Xml.XmlElement _parentNode, System.Xml.XmlDocument _document);
	}

	/// <summary>
	/// A library of DnD actions as the GUI shows it: its name and sections.
	/// </summary>
	public class DnDLibrary
	{
		public string Name { get; internal set; }
		public ReadOnlyCollection<DnDSection> Sections { get; internal set; }
	}

	/// <summary>
	/// Whom an action applies to: self (the default), other, all, an expression, or a resource.
	/// </summary>
	public class DnDActionApplyTo
	{
		public const string Self = "self";

		public WeakEventStruct<Action<string>> OnApplyToChanged = new WeakEventStruct<Action<string>>();

		string m_expression = Self;
		ResourceBase m_resource;

		public string Expression
		{
			get { return m_expression; }
			set
			{
				m_resource = null;
				m_expression = string.IsNullOrEmpty(value) ? Self : value;
				Changed(nameof(Expression));
			}
		}

		public ResourceBase Resource
		{
			get { return m_resource; }
			set
			{
				m_resource = value;
				m_expression = value == null ? Self : value.name;
				Changed(nameof(Resource));
			}
		}

		public bool ApplyToResource => m_resource != null;
		public bool AppliesToSelf => !ApplyToResource && m_expression == Self;

		void Changed(string _property)
		{
			if (OnApplyToChanged.HasListeners)
				OnApplyToChanged.Throw(_property);
		}

		/// <summary>
		/// The target as code: the resource's name or the expression.
		/// </summary>
		public string ToCodeString()
		{
			return ApplyToResource ? m_resource.name : m_expression;
		}

		/// <summary>
		/// The target as saved in a DnD script; a resource is written in braces.
		/// </summary>
		public override string ToString()
		{
			return ApplyToResource ? "{" + m_resource.name + "}" : m_expression;
		}
	}
}

namespace SolbeTec.DnD.Gadgets
{
	/// <summary>
	/// The category of a DnD action, which picks its colour style.
	/// </summary>
	public enum eActionCategory
	{
		None,
		Variables,
		Conditionals,
		Functions,
		Constants,
		Drawing,
		Audio,
		Particles,
	}
}

namespace SolbeTec.DnD.Definitions
{
	/// <summary>
	/// How an action takes part in the flow of a DnD script: blocks, branches and chains.
	/// </summary>
	[Flags]
	public enum eActionType
	{
		Empty = 0,
		If = 1 << 0,
		Else = 1 << 1,
		e_elseif = 1 << 2,
		eT_StartBlock = 1 << 3,
		eT_ElseBlock = 1 << 4,
		e_end = 1 << 5,
		eT_ControlFlowBlock = 1 << 6,
		NESTABLE = 1 << 7,
		BRACKETS = 1 << 8,
		CanContainBranch = 1 << 9,
		Possible = 1 << 10,
		ApplyTo = 1 << 11,
		NodeStacking = 1 << 12,
		MultiArg = 1 << 13,
		OtherChainHolder = 1 << 14,
		TRUE_CHAIN = 1 << 15,
		FALSE_CHAIN = 1 << 16,
		Switch = 1 << 17,
		Case = 1 << 18,
		PARAMETER = 1 << 19,
		FUNCTION = 1 << 20,
		CONDITION_TRUE = 1 << 21,
		CONDITION_FALSE = 1 << 22,
		BranchContainer = 1 << 23,
		HasChildContainer = 1 << 24,

	}

	/// <summary>
	/// The change event of an argument gadget: which property changed and its new value.
	/// </summary>
	public delegate void DnDArgumentPropertyChanged(IDnDArgumentGadget _sender, string _property, object _newValue);

	/// <summary>
	/// An argument gadget of a DnD node: it turns its input into code and back.
	/// </summary>
	public interface IDnDArgumentGadget : IDnDGadgetBase
	{
		string Name { get; }
		string Organization { get; }
		string TagName { get; }
		string TagName2 { get; }
		DnDNode Node { get; set; }
		WeakEventStruct<DnDArgumentPropertyChanged> OnPropertyChanged { get; }
		string GetCodeString();
		void LoadFromCodeString(string _codeString);
		string SaveSupplementaryInfo();
		void LoadSupplementaryInfo(string _info);
		FendaRen.Document GetDocument();
	}

	/// <summary>
	/// One action of a DnD library as its JSON file defines it.
	/// </summary>
	[DataContract]
	public class DnDActionDefinition
	{
		[DataMember(Name = "action_name")]
		public string Name { get; private set; }

		[DataMember(Name = "display_name")]
		public string DisplayName { get; private set; }

		[DataMember(Name = "full_name")]
		public string QualifiedName { get; private set; }

		[DataMember(Name = "version")]
		public double Version { get; private set; }

		[DataMember(Name = "category")]
		public eActionCategory Category { get; private set; }

		[DataMember(Name = "type")]
		public eActionType ActionType { get; private set; }

		[DataMember(Name = "properties")]
		public eActionProperties ActionProperties { get; private set; }

		[DataMember(Name = "image")]
		public string ImageFileName { get; private set; }

		[DataMember(Name = "description")]
		public string Description { get; private set; }

		[DataMember(Name = "tags")]
		public string Tags { get; private set; }

		[DataMember(Name = "story")]
		public string Story { get; private set; }

		[DataMember(Name = "show_story")]
		public bool ShowStory { get; private set; }

		[DataMember(Name = "layout")]
		public string LayoutName { get; private set; }

		[DataMember(Name = "input_items")]
		public string InputItems { get; private set; }

		[DataMember(Name = "codes")]
		public Dictionary<string, DnDActionDefinitionCode> Codes { get; private set; }
	}
}

namespace SolbeTec.DnD.Definitions.Utils
{
	/// <summary>
	/// Called with the nodes of a DnD script once it has loaded.
	/// </summary>
	public delegate void DnDLoadComplete(IList<DnDNode> _nodes);

	/// <summary>
	/// An installed DnD gadget: its name, localised name and type.
	/// </summary>
	public class DndGadgetInfo
	{
		public string GadgetName { get; set; }
		public string LocalisedName { get; set; }
		public TypeInfo Type { get; set; }
	}
}

namespace SolbeTec.Core.Utils
{
	/// <summary>
	/// The localisation lookups of DnD stories: a story key leads to the localisation entries that
	/// can stand for it, each chosen when the macros it names have the values it gives.
	/// </summary>
	public static class DnDLanguage
	{
		public class DNDLocalisationEntry
		{
			[JsonProperty("name")]
			public string LocalisationName { get; set; }

			[JsonProperty("conditions")]
			public Dictionary<string, string> Conditions { get; set; }
		}

		static readonly Dictionary<string, List<DNDLocalisationEntry>> ms_lookups = new Dictionary<string, List<DNDLocalisationEntry>>();

		/// <summary>
		/// Adds the lookups of one library's lookup file; a missing file adds nothing.
		/// </summary>
		public static void LoadLanguageLookups(string _file)
		{
			if (!File.Exists(_file))
				return;
			try
			{
				var lookups = JsonConvert.DeserializeObject<Dictionary<string, List<DNDLocalisationEntry>>>(File.ReadAllText(_file));
				if (lookups == null)
					return;
				foreach (var pair in lookups)
					ms_lookups[pair.Key] = pair.Value;
			}
			catch (Exception e)
			{
				Log.WriteLine(eLog.Critical, "DnD: cannot read language lookups {0}: {1}", _file, e.Message);
			}
		}

		public static IEnumerable<DNDLocalisationEntry> GetDNDLocalisationEntries(string _key)
		{
			if (_key != null && ms_lookups.TryGetValue(_key, out var entries))
				return entries;
			return Enumerable.Empty<DNDLocalisationEntry>();
		}

		/// <summary>
		/// The localisation name for a story key: the first entry whose conditions all hold for the
		/// macros, else the key itself.
		/// </summary>
		public static string RetrieveLocalisation(string _key, Dictionary<string, string> _macros)
		{
			foreach (var entry in GetDNDLocalisationEntries(_key))
			{
				if (entry.Conditions == null || entry.Conditions.All(_c => _macros != null && _macros.TryGetValue(_c.Key, out var v) && v == _c.Value))
					return entry.LocalisationName;
			}
			return _key;
		}
	}
}
