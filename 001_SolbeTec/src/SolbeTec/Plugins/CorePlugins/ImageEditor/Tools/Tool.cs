/*
 * Shared types for the image editor tools. EditResult carries the region an input event changed,
 * and ToolKeybinding pairs a shortcut with a tool mode. ImageToolAttribute tags tool classes with
 * a priority, a category and an optional type string.
 */
using System;
using Core.CoreOS.Input;
using Core.W;
using SolbeTec.Core.Utils;
using SolbeTec.GUI;
using SolbeTec.GUI.Resources;
using SolbeTec.GUI.Windows;
using SolbeTec.Plugins.CorePlugins.ImageEditor.Data;
using SolbeTec.Utils;

namespace SolbeTec.Plugins.CorePlugins.ImageEditor.Tools
{
	public sealed class EditResult
	{
		/// <summary>
		/// Null when the result was built with the parameterless constructor.
		/// </summary>
		public irect ModifiedRegion;

		public EditResult()
		{
		}

		public EditResult(irect _modifiedRegion)
		{
			ModifiedRegion = _modifiedRegion;
		}
	}

	public class ToolKeybinding
	{
		public string KeyboardShortcut;
		public int Mode;

		public ToolKeybinding(string _shortcut, int _mode = 0)
		{
			KeyboardShortcut = _shortcut;
			Mode = _mode;
		}
	}

	public class ImageToolAttribute : Attribute
	{
		public int Priority { get; set; }
		public string Type { get; set; }
		public eCategory Category { get; set; }

		public enum eCategory
		{
			NONE,
			DRAW,
			PRIMITIVES,
			SELECTION,
			TRANSFORM
		};

		public ImageToolAttribute( int _priority, eCategory _category, string _type = null )
		{
			Priority = _priority;
			Category = _category;
			Type = _type;
		}
	}
}
