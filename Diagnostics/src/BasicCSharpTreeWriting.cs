/*
 * Writes a BasicCSharpTree as indented C# lines through a callback supplied by the caller, and
 * gives trees structural equality. The public writer passes the caller's indents to
 * WriteTreeLines, which starts in no special context and emits every line through the same
 * callback. Equality checks the case tag first and then compares that case's fields, recursing
 * into subtrees with the same comparer.
 */
using System;
using System.Collections;
using Microsoft.FSharp.Core;

public static partial class BasicCSharpTreeModule
{
    /// <summary>
    /// Writes one line: the indent, then the text, through writeLine.
    /// </summary>
    internal static void WriteIndentedLine(FSharpFunc<string, Unit> writeLine, string currentIndent, string text)
    {
        // The indent and the text are joined into one string, so each callback call receives one
        // complete line.
        writeLine.Invoke(currentIndent + text);
    }

    /// <summary>
    /// Writes a tree at the given indent, starting in no special context.
    /// </summary>
    internal static void WriteTreeAtIndent(
        FSharpFunc<string, Unit> writeLine,
        CSharpTreeWrittenStyle cSharpTreeWrittenStyle,
        string indentationUnit,
        string currentIndent,
        BasicCSharpTree tree
    )
    {
        WriteTreeLines(writeLine, cSharpTreeWrittenStyle, indentationUnit, currentIndent, CSharpTreeWriterOuterContextIndicator.NoSpecialContext, tree);
    }

    /// <summary>
    /// Writes the whole tree as C# text, one line per call of output, starting at baseIndent;
    /// nested blocks are one indentationUnit deeper.
    /// </summary>
    public static void WriteCSharpTreeToTextTo(
        FSharpFunc<string, Unit> output,
        CSharpTreeWrittenStyle cSharpTreeWrittenStyle,
        string baseIndent,
        string indentationUnit,
        BasicCSharpTree tree
    )
    {
        // The public signature takes baseIndent before indentationUnit, but WriteTreeAtIndent
        // takes them the other way round. This call swaps them so that baseIndent becomes the
        // current indent.
        WriteTreeAtIndent(output, cSharpTreeWrittenStyle, indentationUnit, baseIndent, tree);
    }

    /// <summary>
    /// Structural equality of two trees of the same tag, field by field.
    /// </summary>
    internal static bool TreesEqual(BasicCSharpTree tree, BasicCSharpTree obj, IEqualityComparer comp)
    {
        // The casts below rely on this check: once the tags match, both objects are the same case.
        if (tree._tag != obj._tag)
        {
            return false;
        }
        switch (tree._tag)
        {
            case 0:
                // A CodeScope holds a nested tree, so this recurses through Equals with the same
                // comparer.
                return ((BasicCSharpTree.CodeScope)tree).item.Equals(((BasicCSharpTree.CodeScope)obj).item, comp);
            case 1:
                // String payloads are compared with string.Equals, which is ordinal and treats two
                // nulls as equal; comp is not involved.
                return string.Equals(((BasicCSharpTree.Comment)tree).item, ((BasicCSharpTree.Comment)obj).item);
            case 2:
                return string.Equals(((BasicCSharpTree.Statement)tree).item, ((BasicCSharpTree.Statement)obj).item);
            case 3:
                {
                    BasicCSharpTree.IfStatement a = (BasicCSharpTree.IfStatement)tree;
                    BasicCSharpTree.IfStatement b = (BasicCSharpTree.IfStatement)obj;
                    return string.Equals(a._condition, b._condition) && a._ifCode.Equals(b._ifCode, comp);
                }
            case 4:
                {
                    BasicCSharpTree.IfElseStatement a = (BasicCSharpTree.IfElseStatement)tree;
                    BasicCSharpTree.IfElseStatement b = (BasicCSharpTree.IfElseStatement)obj;
                    return string.Equals(a._condition, b._condition) && a._ifCode.Equals(b._ifCode, comp) && a._elseCode.Equals(b._elseCode, comp);
                }
            case 5:
                {
                    BasicCSharpTree.TwoTreeJoint a = (BasicCSharpTree.TwoTreeJoint)tree;
                    BasicCSharpTree.TwoTreeJoint b = (BasicCSharpTree.TwoTreeJoint)obj;
                    return a._left.Equals(b._left, comp) && a._right.Equals(b._right, comp);
                }
            case 6:
                return string.Equals(((BasicCSharpTree.CompileError)tree)._message, ((BasicCSharpTree.CompileError)obj)._message);
            default:
                // Tags above 6 carry no fields to compare, so two trees with the same such tag are
                // equal.
                return true;
        }
    }

    public partial class BasicCSharpTree
    {
        public int CompareTo(object obj, IComparer comp)
        {
            // Casts obj and delegates to the typed CompareTo.
            return this.CompareTo((BasicCSharpTree)obj);
        }

        public bool Equals(object obj, IEqualityComparer comp)
        {
            BasicCSharpTree other = obj as BasicCSharpTree;
            // The as-cast yields null for anything that is not a BasicCSharpTree, so such objects
            // compare unequal instead of throwing.
            return other != null && TreesEqual(this, other, comp);
        }

        public bool Equals(BasicCSharpTree obj)
        {
            // Uses the F# generic equality comparer for the nested-tree comparisons.
            return obj != null && TreesEqual(this, obj, LanguagePrimitives.GenericEqualityComparer);
        }
    }
}
