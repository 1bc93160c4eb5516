/*
 * Supporting types for image tools. InputParams packs a canvas position and mouse buttons for an
 * input event, and EditResult carries the region an edit changed. ImageToolAttribute tags a tool
 * class with a priority, a category and an optional type string.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.Plugins.ImageEditor.Data;

namespace SolbeTec.Plugins.ImageEditor.Tools;

// internal private class container to capture info about the key and mouse event
internal class InputParams
{
	private int CanvasX;
	private int CanvasY;
	private eMouseButtons MouseButtons;

	public InputParams(int _px, int _py, eMouseButtons _buttons)
	{
		CanvasX = _px;
		CanvasY = _py;
		MouseButtons = _buttons;
	}
}

public sealed class EditResult
{
	public irect ModifiedRegion;

	public EditResult()
	{
	}

	/// <summary>
	/// The parameterless constructor leaves ModifiedRegion at its default value.
	/// </summary>
	public EditResult(irect _modifiedRegion)
	{
		ModifiedRegion = _modifiedRegion;
	}
}

// declare tools with an attribute
public class ImageToolAttribute : Attribute
{
	public enum eCategory
	{
		NONE = 0,
		DRAW,
		PRIMITIVES,
		SELECTION,
		TRANSFORM,
	}

	public int Priority
	{
		get;
		set;
	}

	public string Type
	{
		get;
		set;
	}

	public eCategory Category
	{
		get;
		set;
	}

	public ImageToolAttribute(int _priority, eCategory _category, string _type = null)
	{
		Priority = _priority;
		Category = _category;
		Type = _type;
	}
}
