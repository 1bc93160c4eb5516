/*
 * Stores one eGUIAlignmentFlags value per edge in an immutable struct, read or replaced by
 * eGUIEdge through matching if/else chains, alongside string parsing for the flags and a mutable
 * class grouping flags with input measurements. Changing an edge returns a new GUIContentFlags
 * rather than altering the existing one.
 */
namespace SolbeTec.GUI;

//-----------------------------------------------------------------------------
//
// Alignment Support for gadgets.
//
//-----------------------------------------------------------------------------

using System;

public struct GUIContentFlags {
    public readonly eGUIAlignmentFlags Left;
    public readonly eGUIAlignmentFlags Top;
    public readonly eGUIAlignmentFlags Right;
    public readonly eGUIAlignmentFlags Bottom;

    /// <summary>
    /// Gives all four edges the same value, so From(eGUIAlignmentFlags.None) matches Default.
    /// </summary>
    public static GUIContentFlags From(eGUIAlignmentFlags allSides) {
        return From(allSides, allSides, allSides, allSides);
    }

    public static GUIContentFlags From(
        eGUIAlignmentFlags left, eGUIAlignmentFlags top, eGUIAlignmentFlags right, eGUIAlignmentFlags bottom
    ) {
        return new GUIContentFlags(left, top, right, bottom);
    }

    /// <summary>
    /// Private, so instances come only from From, WithSideAtIndexChanged, Default or the
    /// parameterless struct default.
    /// </summary>
    private GUIContentFlags(
        eGUIAlignmentFlags left, eGUIAlignmentFlags top, eGUIAlignmentFlags right, eGUIAlignmentFlags bottom
    ) {
        this.Left = left;
        this.Top = top;
        this.Right = right;
        this.Bottom = bottom;
    }

    /// <summary>
    /// Any eGUIEdge value other than the four tested edges, such as a cast integer, throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public eGUIAlignmentFlags AtIndex(eGUIEdge edge) {
        if (edge == eGUIEdge.Left) {
            return this.Left;
        }

        else if (edge == eGUIEdge.Top) {
            return this.Top;
        }

        else if (edge == eGUIEdge.Right) {
            return this.Right;
        }

        else if (edge == eGUIEdge.Bottom) {
            return this.Bottom;
        }

        else {
            throw new ArgumentOutOfRangeException(nameof(edge));
        }
    }

    /// <summary>
    /// Copies the three untouched edges into a new value; the receiver keeps its old flags.
    /// </summary>
    public GUIContentFlags WithSideAtIndexChanged(eGUIEdge edge, eGUIAlignmentFlags value) {
        if (edge == eGUIEdge.Left) {
            return new GUIContentFlags(value, this.Top, this.Right, this.Bottom);
        }

        else if (edge == eGUIEdge.Top) {
            return new GUIContentFlags(this.Left, value, this.Right, this.Bottom);
        }

        else if (edge == eGUIEdge.Right) {
            return new GUIContentFlags(this.Left, this.Top, value, this.Bottom);
        }

        else if (edge == eGUIEdge.Bottom) {
            return new GUIContentFlags(this.Left, this.Top, this.Right, value);
        }

        else {
            throw new ArgumentOutOfRangeException(nameof(edge));
        }
    }

    public static GUIContentFlags Default = new GUIContentFlags(
        eGUIAlignmentFlags.None, eGUIAlignmentFlags.None, eGUIAlignmentFlags.None, eGUIAlignmentFlags.None
    );
}

public static class GUIAlignmentFlagsParser {
    public static eGUIAlignmentFlags Parse(string s) {
        // This overload matches names case-sensitively; a numeric string also succeeds, even
        // without a matching named member.
        if (Enum.TryParse(s, out eGUIAlignmentFlags result)) {
            return result;
        }
        else {
            throw new Exception("Cannot parse string as eGUIAlignmentFlags");
        }
    }
}

// Helper class to hold all alignment information
public class GUIAlignmentInfo {
    /// <summary>
    /// Plain public fields with no checks; callers set each one directly.
    /// </summary>
    public GUIMeasurement inputValue;
    public GUIMeasurement inputMinValue;
    public GUIMeasurement inputMaxValue;
    public eGUIAlignmentFlags flags;
}
