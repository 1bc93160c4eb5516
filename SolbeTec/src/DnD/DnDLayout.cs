using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.DnD.Gadgets;

namespace SolbeTec.DnD
{
	public delegate void NodeNameOverridden(string _name);
	public delegate void NodeInputChanged(string _name, string _value);
	public delegate void NodeInputAdded(int _index);
	public delegate void NodeInputRemoved(int _index, float _heightChange);

	/// <summary>
	/// One gadget of a node layout file: which gadget, its layout id and the properties set on it.
	/// </summary>
	public class DnDLayoutItem
	{
		[JsonProperty("gadget")]
		public string Gadget { get; set; }

		[JsonProperty("id")]
		public string LayoutID { get; set; }

		[JsonProperty("properties")]
		public Dictionary<string, object> Properties { get; set; } = new Dictionary<string, object>();

		[JsonProperty("can_be_relative")]
		public bool CanBeRelative { get; set; }

		[JsonProperty("is_temp")]
		public bool IsTemp { get; set; }

		/// <summary>
		/// Added to the tag names of a copied row, so every copy has its own tags.
		/// </summary>
		[JsonIgnore]
		public string TagSuffix { get; set; } = string.Empty;

		public DnDLayoutItem Clone()
		{
			var clone = (DnDLayoutItem)MemberwiseClone();
			clone.Properties = new Dictionary<string, object>(Properties);
			return clone;
		}
	}

	/// <summary>
	/// Reads node layout files (a JSON list of layout items) and builds the node's gadgets from them.
	/// </summary>
	public static class DnDLayoutHelper
	{
		public static IList<DnDLayoutItem> ParseLayoutItems(string _file)
		{
			string file = MacroExpansion.Expand(_file);
			if (!File.Exists(file))
				return new List<DnDLayoutItem>();
			try
			{
				return JsonConvert.DeserializeObject<List<DnDLayoutItem>>(File.ReadAllText(file)) ?? new List<DnDLayoutItem>();
			}
			catch (Exception e)
			{
				Log.WriteLine(eLog.Critical, "DnD: cannot read layout {0}: {1}", file, e.Message);
				return new List<DnDLayoutItem>();
			}
		}

		/// <summary>
		/// A stack panel holding one gadget per item, in order; items whose gadget is not installed
		/// are left out.
		/// </summary>
		public static GUIBase GenerateNodeLayout(IList<DnDLayoutItem> _items)
		{
			var root = new DnDStackPanel();
			foreach (DnDLayoutItem item in _items)
			{
				if (item.Gadget == null || !DnDManager.GadgetTable.TryGetValue(item.Gadget, out Type type))
				{
					Log.WriteLine(eLog.Developer, "DnD: layout gadget not installed: " + item.Gadget);
					continue;
				}
				var gadget = Activator.CreateInstance(type) as GUIBase;
				if (gadget == null)
					continue;
				if (item.LayoutID != null)
					SetProperty(gadget, "LayoutID", item.LayoutID);
				foreach (var pair in item.Properties)
				{
					object value = pair.Key == "TagName" ? pair.Value + item.TagSuffix : pair.Value;
					SetProperty(gadget, pair.Key, value);
				}
				root.AddChildGadget(gadget);
			}
			return root;
		}

		static void SetProperty(object _target, string _name, object _value)
		{
			PropertyInfo prop = _target.GetType().GetProperty(_name);
			if (prop == null || !prop.CanWrite)
				return;
			try
			{
				object value = _value;
				if (value != null && !prop.PropertyType.IsInstanceOfType(value))
				{
					value = prop.PropertyType.IsEnum ? Enum.Parse(prop.PropertyType, value.ToString(), true)
						: value is string && prop.PropertyType.GetConstructor(new[] { typeof(string) }) != null ? Activator.CreateInstance(prop.PropertyType, value)
						: Convert.ChangeType(value, prop.PropertyType, System.Globalization.CultureInfo.InvariantCulture);
				}
				prop.SetValue(_target, value);
			}
			catch (Exception e)
			{
				Log.WriteLine(eLog.Developer, "DnD: cannot set " + _name + ": " + e.Message);
			}
		}
	}
}
