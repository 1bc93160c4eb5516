/*
 * Models generated C# source as an immutable tagged tree and writes it out line by line.
 * BasicCSharpTree has eight cases told apart by an integer tag: scoped blocks, comments, single
 * statements, if and if-else nodes, a two-way join, compile-error markers and the shared empty
 * NoTree value. JoinTrees and ListToTree build sequences from parts. WriteTreeLines then walks a
 * finished tree depth-first, left before right, passing each output line to a writeLine callback
 * and going one indentation unit deeper per nested block through WriteNestedTree.
 * CSharpTreeWrittenStyle decides whether comments are written, and
 * CSharpTreeWriterOuterContextIndicator records whether the current if follows an else so that
 * chains print as else if.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Linq.RuntimeHelpers;
using Microsoft.FSharp.Quotations;

[CompilationMapping(SourceConstructFlags.Module)]
public static partial class BasicCSharpTreeModule
{
    /// <summary>
    /// Compares two trees whose tags the caller has already found equal, so each pair of casts
    /// below targets the right subclass. Fields are compared in declaration order and the first
    /// nonzero result wins. Text fields use ordinal comparison, so "B" sorts before "a" by
    /// character code, and a null string sorts before any non-null one. Child trees are compared
    /// structurally, with the comparer picked below passed down to them.
    /// </summary>
    internal static int CompareTrees(BasicCSharpTree tree, BasicCSharpTree obj, Unit unitVar)
    {
        // One F# generic comparer is handed to every child-tree comparison, so nested trees at any
        // depth are ordered by the same rules.
        IComparer comparer = LanguagePrimitives.GenericComparer;
        // Tags 0 to 6 match the case subclasses below. Any other tag falls to the default branch;
        // of the cases defined here, only NoTree (tag 7) does.
        switch (tree.Tag)
        {
            case 0:
                {
                    // Both casts succeed only because CompareTo calls this method after the tags
                    // match; a direct call with trees of differing cases would throw
                    // InvalidCastException here.
                    BasicCSharpTree.CodeScope codeScope = (BasicCSharpTree.CodeScope)tree;
                    BasicCSharpTree.CodeScope otherCodeScope = (BasicCSharpTree.CodeScope)obj;
                    // A CodeScope has no text of its own, so its order comes entirely from the
                    // wrapped trees.
                    return codeScope.item.CompareTo(otherCodeScope.item, comparer);
                }
            case 1:
                {
                    BasicCSharpTree.Comment comment = (BasicCSharpTree.Comment)tree;
                    BasicCSharpTree.Comment otherComment = (BasicCSharpTree.Comment)obj;
                    // Ordinal comparison works on UTF-16 code units and ignores culture, so the
                    // resulting order is the same on every machine and locale.
                    return string.CompareOrdinal(comment.item, otherComment.item);
                }
            case 2:
                {
                    BasicCSharpTree.Statement statement = (BasicCSharpTree.Statement)tree;
                    BasicCSharpTree.Statement otherStatement = (BasicCSharpTree.Statement)obj;
                    return string.CompareOrdinal(statement.item, otherStatement.item);
                }
            case 3:
                {
                    BasicCSharpTree.IfStatement ifStatement = (BasicCSharpTree.IfStatement)tree;
                    BasicCSharpTree.IfStatement otherIfStatement = (BasicCSharpTree.IfStatement)obj;
                    // The condition decides first: IfStatement("a", X) sorts before
                    // IfStatement("b", Y) whatever X and Y are. The bodies are compared only when
                    // the condition texts are identical.
                    int result = string.CompareOrdinal(ifStatement._condition, otherIfStatement._condition);
                    if (result != 0)
                    {
                        return result;
                    }

                    return ifStatement._ifCode.CompareTo(otherIfStatement._ifCode, comparer);
                }
            case 4:
                {
                    BasicCSharpTree.IfElseStatement ifElseStatement = (BasicCSharpTree.IfElseStatement)tree;
                    BasicCSharpTree.IfElseStatement otherIfElseStatement = (BasicCSharpTree.IfElseStatement)obj;
                    int result = string.CompareOrdinal(ifElseStatement._condition, otherIfElseStatement._condition);
                    if (result != 0)
                    {
                        return result;
                    }

                    result = ifElseStatement._ifCode.CompareTo(otherIfElseStatement._ifCode, comparer);
                    if (result != 0)
                    {
                        return result;
                    }

                    // The else branch breaks the tie only when both the condition and the if body
                    // compare equal.
                    return ifElseStatement._elseCode.CompareTo(otherIfElseStatement._elseCode, comparer);
                }
            case 5:
                {
                    BasicCSharpTree.TwoTreeJoint twoTreeJoint = (BasicCSharpTree.TwoTreeJoint)tree;
                    BasicCSharpTree.TwoTreeJoint otherTwoTreeJoint = (BasicCSharpTree.TwoTreeJoint)obj;
                    // The left subtree is compared first and the right only on a tie, giving a
                    // lexicographic order over the two sides.
                    int result = twoTreeJoint._left.CompareTo(otherTwoTreeJoint._left, comparer);
                    if (result != 0)
                    {
                        return result;
                    }

                    return twoTreeJoint._right.CompareTo(otherTwoTreeJoint._right, comparer);
                }
            case 6:
                {
                    BasicCSharpTree.CompileError compileError = (BasicCSharpTree.CompileError)tree;
                    BasicCSharpTree.CompileError otherCompileError = (BasicCSharpTree.CompileError)obj;
                    return string.CompareOrdinal(compileError._message, otherCompileError._message);
                }
            default:
                {
                    // Reached for NoTree. Two NoTree values carry no data and so compare equal.
                    return 0;
                }
        }
    }

    /// <summary>
    /// Joins two trees into a sequence and drops NoTree, so the empty value never ends up inside a
    /// TwoTreeJoint built here. JoinTrees(NoTree, s) returns s itself, JoinTrees(s, NoTree) returns
    /// s, and JoinTrees(NoTree, NoTree) returns the NoTree singleton. Only two non-empty trees
    /// allocate a new joint, and its left side is written first.
    /// </summary>
    public static BasicCSharpTree JoinTrees(BasicCSharpTree left, BasicCSharpTree right)
    {
        // When the left side is empty, the result is whatever right is, and that includes NoTree
        // when both sides are empty.
        if (left.IsNoTree)
        {
            if (right.IsNoTree)
            {
                return BasicCSharpTree.NoTree;
            }

            return right;
        }

        if (right.IsNoTree)
        {
            return left;
        }

        // Both sides carry content, so a joint is needed. The argument order fixes which side is
        // written first.
        return BasicCSharpTree.NewTwoTreeJoint(left, right);
    }

    /// <summary>
    /// Folds a list into a right-leaning chain of joints: [a; b; c] becomes TwoTreeJoint(a,
    /// TwoTreeJoint(b, c)). The last element is used as is rather than joined with NoTree, so an
    /// n-element list yields n - 1 joints. Unlike JoinTrees, this does not filter out NoTree
    /// elements; such an element stays as a leaf in the chain, where WriteTreeLines writes nothing
    /// for it. Recursion depth grows with list length.
    /// </summary>
    public static BasicCSharpTree ListToTree(FSharpList<BasicCSharpTree> lst)
    {
        // The empty F# list has a null tail, so a list with no elements gives NoTree.
        if (lst.TailOrNull == null)
        {
            return BasicCSharpTree.NoTree;
        }

        // A one-element list has the empty list as its tail, and that tail's own tail is null, so
        // the single element is returned without wrapping.
        if (lst.TailOrNull.TailOrNull == null)
        {
            return lst.HeadOrDefault;
        }

        // With two or more elements, the head goes on the left and the rest is built recursively
        // on the right, which keeps the list's order in the written output.
        return BasicCSharpTree.NewTwoTreeJoint(lst.HeadOrDefault, ListToTree(lst.TailOrNull));
    }

    /// <summary>
    /// Writes a tree as source lines through writeLine at currentIndent, going one indentationUnit
    /// deeper for each nested block. hostingContext only changes how If and IfElse nodes begin
    /// their first line. The loop stands in for tail recursion: the right side of a joint, and an
    /// else branch that is itself an if, are handled by reassigning tree and hostingContext and
    /// continuing. Long right-leaning chains, such as those from ListToTree, and long else-if
    /// chains therefore do not deepen the call stack. Only left subtrees and block bodies recurse.
    /// </summary>
    internal static void WriteTreeLines(
        FSharpFunc<string, Unit> writeLine,
        CSharpTreeWrittenStyle cSharpTreeWrittenStyle,
        string indentationUnit,
        string currentIndent,
        CSharpTreeWriterOuterContextIndicator hostingContext,
        BasicCSharpTree tree
    )
    {
        // Each pass handles one node. Cases that finish return, and only the joint's right side
        // and a chained else-if branch go round the loop again.
        while (true)
        {
            switch (tree.Tag)
            {
                case 0:
                    {
                        // A CodeScope writes a bare brace pair at the current indent. Its contents
                        // go through WriteNestedTree, which passes currentIndent plus
                        // indentationUnit.
                        BasicCSharpTree scopedCode = ((BasicCSharpTree.CodeScope)tree).item;
                        WriteIndentedLine(writeLine, currentIndent, "{");
                        WriteNestedTree(writeLine, cSharpTreeWrittenStyle, indentationUnit, currentIndent, scopedCode);
                        WriteIndentedLine(writeLine, currentIndent, "}");
                        return;
                    }
                case 6:
                    {
                        // A CompileError becomes a #error directive carrying the message, so any
                        // output that still contains one makes the C# compiler report an error
                        // with that text.
                        string message = ((BasicCSharpTree.CompileError)tree)._message;
                        WriteIndentedLine(writeLine, currentIndent, "#error " + message);
                        return;
                    }
                case 1:
                    {
                        string commentText = ((BasicCSharpTree.Comment)tree).item;
                        // Comments are skipped only when the style is WithCommentsRemovedFromTree;
                        // TreeIncludingComments writes them with a "// " prefix. Either way the
                        // case returns, so a skipped comment produces no line at all rather than a
                        // blank one.
                        if (!cSharpTreeWrittenStyle.IsWithCommentsRemovedFromTree)
                        {
                            WriteIndentedLine(writeLine, currentIndent, "// " + commentText);
                        }

                        return;
                    }
                case 2:
                    {
                        string statementText = ((BasicCSharpTree.Statement)tree).item;
                        // Statement text is written verbatim as one line. No semicolon, brace or
                        // other syntax is added here.
                        WriteIndentedLine(writeLine, currentIndent, statementText);
                        return;
                    }
                case 3:
                    {
                        BasicCSharpTree ifCode = ((BasicCSharpTree.IfStatement)tree)._ifCode;
                        string condition = ((BasicCSharpTree.IfStatement)tree)._condition;
                        // ParentIsElseClause is set only by the IfElse case below, when it hands
                        // its else branch back to the loop. The if then begins with "else if" on
                        // its own line, straight after the previous closing brace.
                        if (hostingContext.IsParentIsElseClause)
                        {
                            WriteIndentedLine(writeLine, currentIndent, "else if (" + condition + ")");
                        }
                        else
                        {
                            WriteIndentedLine(writeLine, currentIndent, "if (" + condition + ")");
                        }

                        // The body always gets braces, even when it is a single statement, and is
                        // written one unit deeper.
                        WriteIndentedLine(writeLine, currentIndent, "{");
                        WriteNestedTree(writeLine, cSharpTreeWrittenStyle, indentationUnit, currentIndent, ifCode);
                        WriteIndentedLine(writeLine, currentIndent, "}");
                        return;
                    }
                case 4:
                    {
                        BasicCSharpTree ifCode = ((BasicCSharpTree.IfElseStatement)tree)._ifCode;
                        BasicCSharpTree elseCode = ((BasicCSharpTree.IfElseStatement)tree)._elseCode;
                        string condition = ((BasicCSharpTree.IfElseStatement)tree)._condition;
                        if (hostingContext.IsParentIsElseClause)
                        {
                            WriteIndentedLine(writeLine, currentIndent, "else if (" + condition + ")");
                        }
                        else
                        {
                            WriteIndentedLine(writeLine, currentIndent, "if (" + condition + ")");
                        }

                        WriteIndentedLine(writeLine, currentIndent, "{");
                        WriteNestedTree(writeLine, cSharpTreeWrittenStyle, indentationUnit, currentIndent, ifCode);
                        WriteIndentedLine(writeLine, currentIndent, "}");

                        // An else branch that is itself an If or IfElse is not wrapped in an else
                        // block. The loop writes it next with ParentIsElseClause, which gives a
                        // flat chain. For example, IfElse("a", s1, IfElse("b", s2, s3)) yields if
                        // (a) {s1} else if (b) {s2} else {s3}, all at one indent level. Any other
                        // else branch, including a joint that happens to start with an if, gets a
                        // plain else block.
                        if (elseCode.IsIfStatement || elseCode.IsIfElseStatement)
                        {
                            hostingContext = CSharpTreeWriterOuterContextIndicator.ParentIsElseClause;
                            tree = elseCode;
                            // Using continue rather than a recursive call keeps else-if chains of
                            // any length at a constant stack depth.
                            continue;
                        }

                        // Here the else branch is some other kind of tree, NoTree included, and
                        // the else line and its braces are written unconditionally.
                        WriteIndentedLine(writeLine, currentIndent, "else");
                        WriteIndentedLine(writeLine, currentIndent, "{");
                        WriteNestedTree(writeLine, cSharpTreeWrittenStyle, indentationUnit, currentIndent, elseCode);
                        WriteIndentedLine(writeLine, currentIndent, "}");
                        return;
                    }
                case 5:
                    {
                        // The left part is written by a recursive call and the right part by the
                        // next loop pass, so the output order is left then right.
                        BasicCSharpTree right = ((BasicCSharpTree.TwoTreeJoint)tree)._right;
                        BasicCSharpTree left = ((BasicCSharpTree.TwoTreeJoint)tree)._left;
                        // The left side always gets NoSpecialContext, whatever context reached
                        // this joint, so an if at the start of a joint is never written as else
                        // if.
                        WriteTreeLines(writeLine, cSharpTreeWrittenStyle, indentationUnit, currentIndent, CSharpTreeWriterOuterContextIndicator.NoSpecialContext, left);
                        // Resetting the context matters for the right side too: an if that follows
                        // the joint's left part starts a fresh statement, not an else if.
                        hostingContext = CSharpTreeWriterOuterContextIndicator.NoSpecialContext;
                        tree = right;
                        continue;
                    }
                default:
                    {
                        // NoTree, and any tag outside 0 to 6, writes nothing.
                        return;
                    }
            }
        }
    }

    /// <summary>
    /// Writes a child tree one indentation unit deeper than currentIndent. For example, a
    /// currentIndent of four spaces with a four-space unit passes eight spaces to
    /// WriteTreeAtIndent.
    /// </summary>
    internal static void WriteNestedTree(
        FSharpFunc<string, Unit> writeLine,
        CSharpTreeWrittenStyle cSharpTreeWrittenStyle,
        string indentationUnit,
        string currentIndent,
        BasicCSharpTree tree
    )
    {
        WriteTreeAtIndent(writeLine, cSharpTreeWrittenStyle, indentationUnit, currentIndent + indentationUnit, tree);
    }

    /// <summary>
    /// Basic realisation of a Tree data structure for creating C# code in a Monomorphic first order functional style.
    /// </summary>
    [Serializable]
    [DebuggerDisplay("{__DebugDisplay(),nq}")]
    [CompilationMapping(SourceConstructFlags.SumType)]
    public partial class BasicCSharpTree : IEquatable<BasicCSharpTree>, IStructuralEquatable, IComparable<BasicCSharpTree>, IComparable, IStructuralComparable
    {
        /// <summary>
        /// The case number shared by BasicCSharpTree and its nested subclasses: 0 CodeScope, 1
        /// Comment, 2 Statement, 3 IfStatement, 4 IfElseStatement, 5 TwoTreeJoint, 6 CompileError,
        /// 7 NoTree. It is set once in the constructor and drives every switch, Is property,
        /// comparison and hash in this type.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly int _tag;

        /// <summary>This special case record is elimated by the <c>JoinTrees</c> operator</summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly BasicCSharpTree _unique_NoTree = new BasicCSharpTree(
            7
        );

        /// <summary>
        /// DynamicDependency asks the .NET trimmer to keep this type's fields, properties and
        /// nested types, which reflection-based F# %A formatting reads at run time. The constructor
        /// is internal, so cases are made through the New factory methods, and the empty case
        /// through NoTree.
        /// </summary>
        [DynamicDependency(
            DynamicallyAccessedMemberTypes.PublicFields |
            DynamicallyAccessedMemberTypes.NonPublicFields |
            DynamicallyAccessedMemberTypes.PublicNestedTypes |
            DynamicallyAccessedMemberTypes.NonPublicNestedTypes |
            DynamicallyAccessedMemberTypes.PublicProperties |
            DynamicallyAccessedMemberTypes.NonPublicProperties,
            typeof(BasicCSharpTree))]
        [DebuggerNonUserCode]
        internal BasicCSharpTree(
            int _tag
        )
        {
            this._tag = _tag;
        }

        /// <summary>Create a block of code with a new indentation</summary>
        [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
        public static BasicCSharpTree NewCodeScope(BasicCSharpTree item)
        {
            // Each factory allocates a fresh subclass instance, and the subclass constructor
            // passes its fixed tag to the base constructor. The other factories below follow the
            // same pattern.
            return new BasicCSharpTree.CodeScope(
                item
            );
        }

        /// <summary>Create a block of code with a new indentation</summary>
        [DebuggerNonUserCode]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool IsCodeScope
        {
            [DebuggerNonUserCode]
            get
            {
                // The Is properties test only the tag. They agree with the runtime subclass
                // because each subclass constructor passes one fixed tag.
                return this._tag == 0;
            }
        }

        /// <summary>Create a Comment form that may be ignored in the output</summary>
        [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
        public static BasicCSharpTree NewComment(string item)
        {
            return new BasicCSharpTree.Comment(
                item
            );
        }

        /// <summary>Create a Comment form that may be ignored in the output</summary>
        [DebuggerNonUserCode]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool IsComment
        {
            [DebuggerNonUserCode]
            get
            {
                return this._tag == 1;
            }
        }

        /// <summary>Embed a fixed line of code as a tree leaf node</summary>
        [CompilationMapping(SourceConstructFlags.UnionCase, 2)]
        public static BasicCSharpTree NewStatement(string item)
        {
            return new BasicCSharpTree.Statement(
                item
            );
        }

        /// <summary>Embed a fixed line of code as a tree leaf node</summary>
        [DebuggerNonUserCode]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool IsStatement
        {
            [DebuggerNonUserCode]
            get
            {
                return this._tag == 2;
            }
        }

        /// <summary>A form of if statement with no else</summary>
        [CompilationMapping(SourceConstructFlags.UnionCase, 3)]
        public static BasicCSharpTree NewIfStatement(string _condition, BasicCSharpTree _ifCode)
        {
            return new BasicCSharpTree.IfStatement(
                _condition,
                _ifCode
            );
        }

        /// <summary>A form of if statement with no else</summary>
        [DebuggerNonUserCode]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool IsIfStatement
        {
            [DebuggerNonUserCode]
            get
            {
                return this._tag == 3;
            }
        }

        /// <summary>A form of if, else if statement</summary>
        [CompilationMapping(SourceConstructFlags.UnionCase, 4)]
        public static BasicCSharpTree NewIfElseStatement(string _condition, BasicCSharpTree _ifCode, BasicCSharpTree _elseCode)
        {
            return new BasicCSharpTree.IfElseStatement(
                _condition,
                _ifCode,
                _elseCode
            );
        }

        /// <summary>A form of if, else if statement</summary>
        [DebuggerNonUserCode]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool IsIfElseStatement
        {
            [DebuggerNonUserCode]
            get
            {
                return this._tag == 4;
            }
        }

        /// <summary>A pair of listed trees that will appear linearly in the output</summary>
        [CompilationMapping(SourceConstructFlags.UnionCase, 5)]
        public static BasicCSharpTree NewTwoTreeJoint(BasicCSharpTree _left, BasicCSharpTree _right)
        {
            return new BasicCSharpTree.TwoTreeJoint(
                _left,
                _right
            );
        }

        /// <summary>A pair of listed trees that will appear linearly in the output</summary>
        [DebuggerNonUserCode]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool IsTwoTreeJoint
        {
            [DebuggerNonUserCode]
            get
            {
                return this._tag == 5;
            }
        }

        /// <summary>Output as a temporary compiler error</summary>
        [CompilationMapping(SourceConstructFlags.UnionCase, 6)]
        public static BasicCSharpTree NewCompileError(string _message)
        {
            return new BasicCSharpTree.CompileError(
                _message
            );
        }

        /// <summary>Output as a temporary compiler error</summary>
        [DebuggerNonUserCode]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool IsCompileError
        {
            [DebuggerNonUserCode]
            get
            {
                return this._tag == 6;
            }
        }

        /// <summary>A layout constructor that implements empty/unit layout</summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [DebuggerNonUserCode]
        public static BasicCSharpTree NoTree
        {
            [CompilationMapping(SourceConstructFlags.UnionCase, 7)]
            get
            {
                // NoTree has no subclass and is one shared instance, so every NoTree is the same
                // reference, and its tag 7 is the only data it holds.
                return BasicCSharpTree._unique_NoTree;
            }
        }

        /// <summary>
        /// JoinTrees tests this property to drop empty sides.
        /// </summary>
        [DebuggerNonUserCode][DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool IsNoTree
        {
            [DebuggerNonUserCode]
            get
            {
                return this._tag == 7;
            }
        }

        /// <summary>
        /// Exposes the raw case number. CompareTo subtracts tags, so cases sort in their numbered
        /// order; for example, any CodeScope sorts before any Comment.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [DebuggerNonUserCode]
        public int Tag
        {
            [DebuggerNonUserCode]
            get
            {
                return this._tag;
            }
        }

        [DebuggerNonUserCode][SpecialName]
        internal object __DebugDisplay()
        {
            // Supplies the text for the DebuggerDisplay attribute, using F# structured formatting
            // of this value.
            return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<BasicCSharpTree, string>>(
                new PrintfFormat<FSharpFunc<BasicCSharpTree, string>, Unit, string, string, string>(
                    "%+0.8A"
                )
            ).Invoke(this);
        }

        public override string ToString()
        {
            // Produces F#'s structured %A rendering, which shows case names and field values
            // rather than the C# text that WriteTreeLines would write.
            return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<BasicCSharpTree, string>>(
                new PrintfFormat<FSharpFunc<BasicCSharpTree, string>, Unit, string, string, BasicCSharpTree>(
                    "%+A"
                )
            ).Invoke(this);
        }

        /// <summary>
        /// Orders trees by tag first and then by fields through CompareTrees. For example, a
        /// Comment (tag 1) against a TwoTreeJoint (tag 5) returns 1 - 5 = -4 without looking at any
        /// fields. A null obj sorts below any tree and gives 1.
        /// </summary>
        public int CompareTo(BasicCSharpTree obj)
        {
            if (this != null)
            {
                if (obj != null)
                {
                    int thisTag = this._tag;
                    int otherTag = obj._tag;
                    return (thisTag != otherTag) ? (thisTag - otherTag) : BasicCSharpTreeModule.CompareTrees(
                        this,
                        obj,
                        null
                    );
                }

                return 1;
            }

            if (obj != null)
            {
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// Casts without a type check, so a non-tree argument throws InvalidCastException. A null
        /// argument casts to null and compares as 1 through the typed overload.
        /// </summary>
        public int CompareTo(object obj)
        {
            return this.CompareTo(
                (BasicCSharpTree)obj
            );
        }

        /// <summary>
        /// Seeds the hash with the tag, then folds in each field using a fixed constant plus shift
        /// mixing of the running value, taking the last field first. Child trees hash with the same
        /// comp. Strings use their own GetHashCode, with null counting as 0. For example, a Comment
        /// with null text starts at 1; 1 &lt;&lt; 6 = 64 and 1 &gt;&gt; 2 = 0, so its hash is
        /// -1640531527 + 0 + 64 = -1640531463. Sums wrap on overflow in the default unchecked
        /// context.
        /// </summary>
        public int GetHashCode(IEqualityComparer comp)
        {
            if (this != null)
            {
                int hash = 0;
                switch (this.Tag)
                {
                    case 0:
                        {
                            BasicCSharpTree.CodeScope codeScope = (BasicCSharpTree.CodeScope)this;
                            hash = 0;
                            // With hash = 0 the shift terms vanish, so a CodeScope's hash is the
                            // constant plus the inner tree's hash.
                            hash = -1640531527 + (codeScope.item.GetHashCode(
                                comp
                            ) + ((hash << 6) + (hash >> 2)));
                            break;
                        }
                    case 1:
                        {
                            BasicCSharpTree.Comment comment = (BasicCSharpTree.Comment)this;
                            hash = 1;
                            // string.GetHashCode is randomized per process on modern .NET, so tree
                            // hashes should not be stored or compared across runs.
                            hash = -1640531527 + (((comment.item != null) ? comment.item.GetHashCode() : 0) + ((hash << 6) + (hash >> 2)));
                            break;
                        }
                    case 2:
                        {
                            BasicCSharpTree.Statement statement = (BasicCSharpTree.Statement)this;
                            hash = 2;
                            hash = -1640531527 + (((statement.item != null) ? statement.item.GetHashCode() : 0) + ((hash << 6) + (hash >> 2)));
                            break;
                        }
                    case 3:
                        {
                            BasicCSharpTree.IfStatement ifStatement = (BasicCSharpTree.IfStatement)this;
                            hash = 3;
                            // The body is folded in before the condition, the reverse of
                            // declaration order. Each step shifts the previous value, so changing
                            // this order changes every IfStatement hash.
                            hash = -1640531527 + (ifStatement._ifCode.GetHashCode(
                                comp
                            ) + ((hash << 6) + (hash >> 2)));
                            hash = -1640531527 + (((ifStatement._condition != null) ? ifStatement._condition.GetHashCode() : 0) + ((hash << 6) + (hash >> 2)));
                            break;
                        }
                    case 4:
                        {
                            BasicCSharpTree.IfElseStatement ifElseStatement = (BasicCSharpTree.IfElseStatement)this;
                            hash = 4;
                            // IfElseStatement folds in the else branch, then the if body, then the
                            // condition.
                            hash = -1640531527 + (ifElseStatement._elseCode.GetHashCode(
                                comp
                            ) + ((hash << 6) + (hash >> 2)));
                            hash = -1640531527 + (ifElseStatement._ifCode.GetHashCode(
                                comp
                            ) + ((hash << 6) + (hash >> 2)));
                            hash = -1640531527 + (((ifElseStatement._condition != null) ? ifElseStatement._condition.GetHashCode() : 0) + ((hash << 6) + (hash >> 2)));
                            break;
                        }
                    case 5:
                        {
                            BasicCSharpTree.TwoTreeJoint twoTreeJoint = (BasicCSharpTree.TwoTreeJoint)this;
                            hash = 5;
                            // The right side goes in before the left. Because each step mixes in
                            // the previous value, TwoTreeJoint(a, b) and TwoTreeJoint(b, a)
                            // generally hash differently.
                            hash = -1640531527 + (twoTreeJoint._right.GetHashCode(
                                comp
                            ) + ((hash << 6) + (hash >> 2)));
                            hash = -1640531527 + (twoTreeJoint._left.GetHashCode(
                                comp
                            ) + ((hash << 6) + (hash >> 2)));
                            break;
                        }
                    case 6:
                        {
                            BasicCSharpTree.CompileError compileError = (BasicCSharpTree.CompileError)this;
                            hash = 6;
                            hash = -1640531527 + (((compileError._message != null) ? compileError._message.GetHashCode() : 0) + ((hash << 6) + (hash >> 2)));
                            break;
                        }
                    default:
                        {
                            // NoTree has no fields, so its hash is simply its tag, 7.
                            return this._tag;
                        }
                }

                return hash;
            }

            return 0;
        }

        /// <summary>
        /// Uses F#'s generic equality comparer, so the plain hash matches the structural one
        /// computed with that comparer.
        /// </summary>
        public sealed override int GetHashCode()
        {
            return this.GetHashCode(
                LanguagePrimitives.GenericEqualityComparer
            );
        }

        /// <summary>
        /// Null or a non-tree object gives false; a tree goes on to the typed Equals overload.
        /// </summary>
        public sealed override bool Equals(object obj)
        {
            BasicCSharpTree basicCSharpTree = obj as BasicCSharpTree;
            if (basicCSharpTree != null)
            {
                return this.Equals(
                    basicCSharpTree
                );
            }

            return false;
        }

        /// <summary>
        /// Block case: wraps one tree, written between braces and one indentation unit deeper.
        /// </summary>
        [Serializable]
        [SpecialName]
        [DebuggerTypeProxy(typeof(BasicCSharpTree.CodeScopeDebugView))]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        public class CodeScope : BasicCSharpTree
        {
            /// <summary>
            /// The wrapped tree, exposed read-only through Item. Comparison, hashing and writing
            /// all reach through this field.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly BasicCSharpTree item;

            [DynamicDependency(
                DynamicallyAccessedMemberTypes.PublicFields |
                DynamicallyAccessedMemberTypes.NonPublicFields |
                DynamicallyAccessedMemberTypes.PublicProperties |
                DynamicallyAccessedMemberTypes.NonPublicProperties,
                typeof(BasicCSharpTree))]
            [DebuggerNonUserCode]
            internal CodeScope(BasicCSharpTree item) : base(
                0
            )
            {
                this.item = item;
            }

            [CompilationMapping(SourceConstructFlags.Field, 0, 0)]
            [DebuggerNonUserCode]
            public BasicCSharpTree Item
            {
                [DebuggerNonUserCode]
                get
                {
                    return this.item;
                }
            }
        }

        /// <summary>
        /// Comment case: one line of text, written after "// " unless the style removes comments.
        /// </summary>
        [Serializable]
        [SpecialName]
        [DebuggerTypeProxy(typeof(BasicCSharpTree.CommentDebugView))]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        public class Comment : BasicCSharpTree
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly string item;

            [DynamicDependency(
                DynamicallyAccessedMemberTypes.PublicFields |
                DynamicallyAccessedMemberTypes.NonPublicFields |
                DynamicallyAccessedMemberTypes.PublicProperties |
                DynamicallyAccessedMemberTypes.NonPublicProperties,
                typeof(BasicCSharpTree))]
            [DebuggerNonUserCode]
            internal Comment(string item) : base(
                1
            )
            {
                this.item = item;
            }

            [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
            [DebuggerNonUserCode]
            public string Item
            {
                [DebuggerNonUserCode]
                get
                {
                    return this.item;
                }
            }
        }

        /// <summary>
        /// Statement case: a leaf holding one line of C# that is written verbatim.
        /// </summary>
        [Serializable]
        [SpecialName]
        [DebuggerTypeProxy(typeof(BasicCSharpTree.StatementDebugView))]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        public class Statement : BasicCSharpTree
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly string item;

            [DynamicDependency(
                DynamicallyAccessedMemberTypes.PublicFields |
                DynamicallyAccessedMemberTypes.NonPublicFields |
                DynamicallyAccessedMemberTypes.PublicProperties |
                DynamicallyAccessedMemberTypes.NonPublicProperties,
                typeof(BasicCSharpTree))]
            [DebuggerNonUserCode]
            internal Statement(string item) : base(
                2
            )
            {
                this.item = item;
            }

            [CompilationMapping(SourceConstructFlags.Field, 2, 0)]
            [DebuggerNonUserCode]
            public string Item
            {
                [DebuggerNonUserCode]
                get
                {
                    return this.item;
                }
            }
        }

        /// <summary>
        /// If without else. The condition text is placed between "if (" and ")" as given, and the
        /// body always gets braces.
        /// </summary>
        [Serializable]
        [SpecialName][DebuggerTypeProxy(typeof(BasicCSharpTree.IfStatementDebugView))]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        public class IfStatement : BasicCSharpTree
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly string _condition;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly BasicCSharpTree _ifCode;

            [DynamicDependency(
                DynamicallyAccessedMemberTypes.PublicFields |
                DynamicallyAccessedMemberTypes.NonPublicFields |
                DynamicallyAccessedMemberTypes.PublicProperties |
                DynamicallyAccessedMemberTypes.NonPublicProperties,
                typeof(BasicCSharpTree))]
            [DebuggerNonUserCode]
            internal IfStatement(string _condition, BasicCSharpTree _ifCode) : base(
                3
            )
            {
                this._condition = _condition;
                this._ifCode = _ifCode;
            }

            [CompilationMapping(SourceConstructFlags.Field, 3, 0)]
            [DebuggerNonUserCode]
            public string condition
            {
                [DebuggerNonUserCode]
                get
                {
                    return this._condition;
                }
            }

            [CompilationMapping(SourceConstructFlags.Field, 3, 1)]
            [DebuggerNonUserCode]
            public BasicCSharpTree ifCode
            {
                [DebuggerNonUserCode]
                get
                {
                    return this._ifCode;
                }
            }
        }

        /// <summary>
        /// If with an else branch. When that branch is itself an If or IfElse case, WriteTreeLines
        /// chains it as else if instead of nesting it.
        /// </summary>
        [Serializable]
        [SpecialName]
        [DebuggerTypeProxy(typeof(BasicCSharpTree.IfElseStatementDebugView))]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        public class IfElseStatement : BasicCSharpTree
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly string _condition;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly BasicCSharpTree _ifCode;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly BasicCSharpTree _elseCode;

            [DynamicDependency(
                DynamicallyAccessedMemberTypes.PublicFields |
                DynamicallyAccessedMemberTypes.NonPublicFields |
                DynamicallyAccessedMemberTypes.PublicProperties |
                DynamicallyAccessedMemberTypes.NonPublicProperties,
                typeof(BasicCSharpTree))]
            [DebuggerNonUserCode]
            internal IfElseStatement(string _condition, BasicCSharpTree _ifCode, BasicCSharpTree _elseCode) : base(
                4
            )
            {
                this._condition = _condition;
                this._ifCode = _ifCode;
                this._elseCode = _elseCode;
            }

            [CompilationMapping(SourceConstructFlags.Field, 4, 0)]
            [DebuggerNonUserCode]
            public string condition
            {
                [DebuggerNonUserCode]
                get
                {
                    return this._condition;
                }
            }

            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 4, 1)]
            public BasicCSharpTree ifCode
            {
                [DebuggerNonUserCode]
                get
                {
                    return this._ifCode;
                }
            }

            [DebuggerNonUserCode]
            [CompilationMapping(SourceConstructFlags.Field, 4, 2)]
            public BasicCSharpTree elseCode
            {
                [DebuggerNonUserCode]
                get
                {
                    return this._elseCode;
                }
            }
        }

        /// <summary>
        /// Sequence case: two trees written one after the other at the same indent, left first.
        /// JoinTrees and ListToTree build these.
        /// </summary>
        [Serializable]
        [SpecialName]
        [DebuggerTypeProxy(typeof(BasicCSharpTree.TwoTreeJointDebugView))]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        public class TwoTreeJoint : BasicCSharpTree
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly BasicCSharpTree _left;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly BasicCSharpTree _right;

            [DynamicDependency(
                DynamicallyAccessedMemberTypes.PublicFields |
                DynamicallyAccessedMemberTypes.NonPublicFields |
                DynamicallyAccessedMemberTypes.PublicProperties |
                DynamicallyAccessedMemberTypes.NonPublicProperties,
                typeof(BasicCSharpTree))]
            [DebuggerNonUserCode]
            internal TwoTreeJoint(BasicCSharpTree _left, BasicCSharpTree _right) : base(
                5
            )
            {
                this._left = _left;
                this._right = _right;
            }

            [CompilationMapping(SourceConstructFlags.Field, 5, 0)]
            [DebuggerNonUserCode]
            public BasicCSharpTree left
            {
                [DebuggerNonUserCode]
                get
                {
                    return this._left;
                }
            }

            [CompilationMapping(SourceConstructFlags.Field, 5, 1)]
            [DebuggerNonUserCode]
            public BasicCSharpTree right
            {
                [DebuggerNonUserCode]
                get
                {
                    return this._right;
                }
            }
        }

        /// <summary>
        /// Compile-error case: written out as a #error directive followed by the message.
        /// </summary>
        [Serializable]
        [SpecialName]
        [DebuggerTypeProxy(typeof(BasicCSharpTree.CompileErrorDebugView))]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        public class CompileError : BasicCSharpTree
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal readonly string _message;

            [DynamicDependency(
                DynamicallyAccessedMemberTypes.PublicFields |
                DynamicallyAccessedMemberTypes.NonPublicFields |
                DynamicallyAccessedMemberTypes.PublicProperties |
                DynamicallyAccessedMemberTypes.NonPublicProperties,
                typeof(BasicCSharpTree))]
            [DebuggerNonUserCode]
            internal CompileError(string _message) : base(
                6
            )
            {
                this._message = _message;
            }

            [CompilationMapping(SourceConstructFlags.Field, 6, 0)]
            [DebuggerNonUserCode]
            public string message
            {
                [DebuggerNonUserCode]
                get
                {
                    return this._message;
                }
            }
        }

        /// <summary>
        /// Debugger proxy for CodeScope, named in that class's DebuggerTypeProxy attribute, which
        /// shows the wrapped tree as Item in debugger windows. The other DebugView classes below do
        /// the same for their own case's fields.
        /// </summary>
        [SpecialName]
        internal class CodeScopeDebugView
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal BasicCSharpTree.CodeScope _obj;

            [DynamicDependency(
                DynamicallyAccessedMemberTypes.PublicFields |
                DynamicallyAccessedMemberTypes.NonPublicFields |
                DynamicallyAccessedMemberTypes.PublicProperties |
                DynamicallyAccessedMemberTypes.NonPublicProperties,
                typeof(BasicCSharpTree))]
            [DebuggerNonUserCode]
            public CodeScopeDebugView(BasicCSharpTree.CodeScope obj)
            {
                this._obj = obj;
            }

            [CompilationMapping(SourceConstructFlags.Field, 0, 0)]
            [DebuggerNonUserCode]
            public BasicCSharpTree Item
            {
                [DebuggerNonUserCode]
                get
                {
                    return this._obj.item;
                }
            }
        }

        /// <summary>
        /// Debugger proxy that shows a Comment's text.
        /// </summary>
        [SpecialName]
        internal class CommentDebugView
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal BasicCSharpTree.Comment _obj;

            [DynamicDependency(
                DynamicallyAccessedMemberTypes.PublicFields |
                DynamicallyAccessedMemberTypes.NonPublicFields |
                DynamicallyAccessedMemberTypes.PublicProperties |
                DynamicallyAccessedMemberTypes.NonPublicProperties,
                typeof(BasicCSharpTree))]
            [DebuggerNonUserCode]
            public CommentDebugView(BasicCSharpTree.Comment obj)
            {
                this._obj = obj;
            }

            [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
            [DebuggerNonUserCode]
            public string Item
            {
                [DebuggerNonUserCode]
                get
                {
                    return this._obj.item;
                }
            }
        }

        /// <summary>
        /// Debugger proxy that shows a Statement's line.
        /// </summary>
        [SpecialName]
        internal class StatementDebugView
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal BasicCSharpTree.Statement _obj;

            [DynamicDependency(
                DynamicallyAccessedMemberTypes.PublicFields |
                DynamicallyAccessedMemberTypes.NonPublicFields |
                DynamicallyAccessedMemberTypes.PublicProperties |
                DynamicallyAccessedMemberTypes.NonPublicProperties,
                typeof(BasicCSharpTree))]
            [DebuggerNonUserCode]
            public StatementDebugView(BasicCSharpTree.Statement obj)
            {
                this._obj = obj;
            }

            [CompilationMapping(SourceConstructFlags.Field, 2, 0)]
            [DebuggerNonUserCode]
            public string Item
            {
                [DebuggerNonUserCode]
                get
                {
                    return this._obj.item;
                }
            }
        }

        /// <summary>
        /// Debugger proxy that shows an IfStatement's condition and body.
        /// </summary>
        [SpecialName]
        internal class IfStatementDebugView
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal BasicCSharpTree.IfStatement _obj;

            [DynamicDependency(
                DynamicallyAccessedMemberTypes.PublicFields |
                DynamicallyAccessedMemberTypes.NonPublicFields |
                DynamicallyAccessedMemberTypes.PublicProperties |
                DynamicallyAccessedMemberTypes.NonPublicProperties,
                typeof(BasicCSharpTree))]
            [DebuggerNonUserCode]
            public IfStatementDebugView(BasicCSharpTree.IfStatement obj)
            {
                this._obj = obj;
            }

            [CompilationMapping(SourceConstructFlags.Field, 3, 0)]
            [DebuggerNonUserCode]
            public string condition
            {
                [DebuggerNonUserCode]
                get
                {
                    return this._obj._condition;
                }
            }

            [CompilationMapping(SourceConstructFlags.Field, 3, 1)]
            [DebuggerNonUserCode]
            public BasicCSharpTree ifCode
            {
                [DebuggerNonUserCode]
                get
                {
                    return this._obj._ifCode;
                }
            }
        }

        /// <summary>
        /// Debugger proxy that shows an IfElseStatement's condition and both branches.
        /// </summary>
        [SpecialName]
        internal class IfElseStatementDebugView
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal BasicCSharpTree.IfElseStatement _obj;

            [DynamicDependency(
                DynamicallyAccessedMemberTypes.PublicFields |
                DynamicallyAccessedMemberTypes.NonPublicFields |
                DynamicallyAccessedMemberTypes.PublicProperties |
                DynamicallyAccessedMemberTypes.NonPublicProperties,
                typeof(BasicCSharpTree))]
            [DebuggerNonUserCode]
            public IfElseStatementDebugView(BasicCSharpTree.IfElseStatement obj)
            {
                this._obj = obj;
            }

            [CompilationMapping(SourceConstructFlags.Field, 4, 0)]
            [DebuggerNonUserCode]
            public string condition
            {
                [DebuggerNonUserCode]
                get
                {
                    return this._obj._condition;
                }
            }

            [CompilationMapping(SourceConstructFlags.Field, 4, 1)]
            [DebuggerNonUserCode]
            public BasicCSharpTree ifCode
            {
                [DebuggerNonUserCode]
                get
                {
                    return this._obj._ifCode;
                }
            }

            [CompilationMapping(SourceConstructFlags.Field, 4, 2)]
            [DebuggerNonUserCode]
            public BasicCSharpTree elseCode
            {
                [DebuggerNonUserCode]
                get
                {
                    return this._obj._elseCode;
                }
            }
        }

        /// <summary>
        /// Debugger proxy that shows a TwoTreeJoint's two sides.
        /// </summary>
        [SpecialName]
        internal class TwoTreeJointDebugView
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal BasicCSharpTree.TwoTreeJoint _obj;

            [DynamicDependency(
                DynamicallyAccessedMemberTypes.PublicFields |
                DynamicallyAccessedMemberTypes.NonPublicFields |
                DynamicallyAccessedMemberTypes.PublicProperties |
                DynamicallyAccessedMemberTypes.NonPublicProperties,
                typeof(BasicCSharpTree))]
            [DebuggerNonUserCode]
            public TwoTreeJointDebugView(BasicCSharpTree.TwoTreeJoint obj)
            {
                this._obj = obj;
            }

            [CompilationMapping(SourceConstructFlags.Field, 5, 0)]
            [DebuggerNonUserCode]
            public BasicCSharpTree left
            {
                [DebuggerNonUserCode]
                get
                {
                    return this._obj._left;
                }
            }

            [CompilationMapping(SourceConstructFlags.Field, 5, 1)]
            [DebuggerNonUserCode]
            public BasicCSharpTree right
            {
                [DebuggerNonUserCode]
                get
                {
                    return this._obj._right;
                }
            }
        }

        /// <summary>
        /// Debugger proxy that shows a CompileError's message.
        /// </summary>
        [SpecialName]
        internal class CompileErrorDebugView
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal BasicCSharpTree.CompileError _obj;

            [DynamicDependency(
                DynamicallyAccessedMemberTypes.PublicFields |
                DynamicallyAccessedMemberTypes.NonPublicFields |
                DynamicallyAccessedMemberTypes.PublicProperties |
                DynamicallyAccessedMemberTypes.NonPublicProperties,
                typeof(BasicCSharpTree))]
            [DebuggerNonUserCode]
            public CompileErrorDebugView(BasicCSharpTree.CompileError obj)
            {
                this._obj = obj;
            }

            [CompilationMapping(SourceConstructFlags.Field, 6, 0)]
            [DebuggerNonUserCode]
            public string message
            {
                [DebuggerNonUserCode]
                get
                {
                    return this._obj._message;
                }
            }
        }
    }

    /// <summary>State used while writing the code</summary>
    [Serializable]
    [DebuggerDisplay("{__DebugDisplay(),nq}")]
    [CompilationMapping(
        SourceConstructFlags.SumType |
        SourceConstructFlags.NonPublicRepresentation)]
    internal sealed class CSharpTreeWriterOuterContextIndicator : IEquatable<CSharpTreeWriterOuterContextIndicator>, IStructuralEquatable, IComparable<CSharpTreeWriterOuterContextIndicator>, IComparable, IStructuralComparable
    {
        /// <summary>
        /// Tag 0 is NoSpecialContext and tag 1 is ParentIsElseClause. The two static singletons
        /// below are the instances this file hands out.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly int _tag;

        /// <summary>
        /// Each context value is one shared instance, returned by its static property.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly CSharpTreeWriterOuterContextIndicator _unique_NoSpecialContext = new CSharpTreeWriterOuterContextIndicator(
            0
        );

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly CSharpTreeWriterOuterContextIndicator _unique_ParentIsElseClause = new CSharpTreeWriterOuterContextIndicator(
            1
        );

        /// <summary>
        /// Internal constructor, used only to build the two singletons here. The attribute keeps
        /// members for the trimmer, as on BasicCSharpTree.
        /// </summary>
        [DynamicDependency(
            DynamicallyAccessedMemberTypes.PublicFields |
            DynamicallyAccessedMemberTypes.NonPublicFields |
            DynamicallyAccessedMemberTypes.PublicNestedTypes |
            DynamicallyAccessedMemberTypes.NonPublicNestedTypes |
            DynamicallyAccessedMemberTypes.PublicProperties |
            DynamicallyAccessedMemberTypes.NonPublicProperties,
            typeof(CSharpTreeWriterOuterContextIndicator))]
        [DebuggerNonUserCode]
        internal CSharpTreeWriterOuterContextIndicator(
                int _tag
        )
        {
            this._tag = _tag;
        }

        /// <summary>
        /// WriteTreeLines passes this value to both halves of a joint, so they start without
        /// else-if treatment.
        /// </summary>
        [DebuggerNonUserCode]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static CSharpTreeWriterOuterContextIndicator NoSpecialContext
        {
            [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
            get
            {
                return BasicCSharpTreeModule.CSharpTreeWriterOuterContextIndicator._unique_NoSpecialContext;
            }
        }

        [DebuggerNonUserCode]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal bool IsNoSpecialContext
        {
            [DebuggerNonUserCode]
            get
            {
                return this._tag == 0;
            }
        }

        /// <summary>
        /// WriteTreeLines sets this only when it continues into an if that is the else branch of an
        /// IfElse.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [DebuggerNonUserCode]
        internal static CSharpTreeWriterOuterContextIndicator ParentIsElseClause
        {
            [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
            get
            {
                return BasicCSharpTreeModule.CSharpTreeWriterOuterContextIndicator._unique_ParentIsElseClause;
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [DebuggerNonUserCode]
        internal bool IsParentIsElseClause
        {
            [DebuggerNonUserCode]
            get
            {
                return this._tag == 1;
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [DebuggerNonUserCode]
        internal int Tag
        {
            [DebuggerNonUserCode]
            get
            {
                return this._tag;
            }
        }

        [DebuggerNonUserCode]
        [SpecialName]
        internal object __DebugDisplay()
        {
            return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<CSharpTreeWriterOuterContextIndicator, string>>(
                new PrintfFormat<FSharpFunc<CSharpTreeWriterOuterContextIndicator, string>, Unit, string, string, string>(
                    "%+0.8A"
                )
            ).Invoke(this);
        }

        public override string ToString()
        {
            return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<CSharpTreeWriterOuterContextIndicator, string>>(
                new PrintfFormat<FSharpFunc<CSharpTreeWriterOuterContextIndicator, string>, Unit, string, string, CSharpTreeWriterOuterContextIndicator>(
                    "%+A"
                )
            ).Invoke(this);
        }

        /// <summary>
        /// Contexts order by tag alone, so NoSpecialContext sorts before ParentIsElseClause: 0 - 1
        /// = -1.
        /// </summary>
        public int CompareTo(CSharpTreeWriterOuterContextIndicator obj)
        {
            if (this != null)
            {
                if (obj != null)
                {
                    int thisTag = this._tag;
                    int otherTag = obj._tag;
                    return (thisTag != otherTag) ? (thisTag - otherTag) : 0;
                }

                return 1;
            }

            if (obj != null)
            {
                return -1;
            }

            return 0;
        }

        public int CompareTo(object obj)
        {
            return this.CompareTo(
                (CSharpTreeWriterOuterContextIndicator)obj
            );
        }

        /// <summary>
        /// Casts obj before the null test, so a non-indicator argument throws InvalidCastException.
        /// comp is not consulted, and the result depends only on the two tags.
        /// </summary>
        public int CompareTo(object obj, IComparer comp)
        {
            CSharpTreeWriterOuterContextIndicator csharpTreeWriterOuterContextIndicator = (CSharpTreeWriterOuterContextIndicator)obj;
            if (this != null)
            {
                if (obj != null)
                {
                    int thisTag = this._tag;
                    int otherTag = csharpTreeWriterOuterContextIndicator._tag;
                    return (thisTag != otherTag) ? (thisTag - otherTag) : 0;
                }

                return 1;
            }

            if (obj != null)
            {
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// The hash equals the tag, 0 or 1.
        /// </summary>
        public int GetHashCode(IEqualityComparer comp)
        {
            if (this != null)
            {
                return this._tag;
            }

            return 0;
        }

        public sealed override int GetHashCode()
        {
            return this.GetHashCode(
                LanguagePrimitives.GenericEqualityComparer
            );
        }

        /// <summary>
        /// Two contexts are equal when their tags match; a non-indicator obj compares unequal
        /// rather than throwing.
        /// </summary>
        public bool Equals(object obj, IEqualityComparer comp)
        {
            if (this != null)
            {
                CSharpTreeWriterOuterContextIndicator csharpTreeWriterOuterContextIndicator = obj as CSharpTreeWriterOuterContextIndicator;
                if (csharpTreeWriterOuterContextIndicator != null)
                {
                    int thisTag = this._tag;
                    int otherTag = csharpTreeWriterOuterContextIndicator._tag;
                    return thisTag == otherTag;
                }

                return false;
            }

            return obj == null;
        }

        public bool Equals(CSharpTreeWriterOuterContextIndicator obj)
        {
            if (this != null)
            {
                if (obj != null)
                {
                    int thisTag = this._tag;
                    int otherTag = obj._tag;
                    return thisTag == otherTag;
                }

                return false;
            }

            return obj == null;
        }

        /// <summary>
        /// Null or another type gives false; otherwise the typed overload compares tags.
        /// </summary>
        public sealed override bool Equals(object obj)
        {
            CSharpTreeWriterOuterContextIndicator csharpTreeWriterOuterContextIndicator = obj as CSharpTreeWriterOuterContextIndicator;
            if (csharpTreeWriterOuterContextIndicator != null)
            {
                return this.Equals(
                    csharpTreeWriterOuterContextIndicator
                );
            }

            return false;
        }

    }

    /// <summary>
    /// Public choice passed to WriteTreeLines: TreeIncludingComments (tag 0) writes Comment nodes,
    /// and WithCommentsRemovedFromTree (tag 1) omits them. Like the context type, it has one shared
    /// instance per value, and it compares, hashes and tests equality by tag alone.
    /// </summary>
    [Serializable]
    [DebuggerDisplay("{__DebugDisplay(),nq}")]
    [CompilationMapping(SourceConstructFlags.SumType)]
    public sealed class CSharpTreeWrittenStyle : IEquatable<CSharpTreeWrittenStyle>, IStructuralEquatable, IComparable<CSharpTreeWrittenStyle>, IComparable, IStructuralComparable
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal readonly int _tag;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly CSharpTreeWrittenStyle _unique_TreeIncludingComments = new CSharpTreeWrittenStyle(
            0
        );

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly CSharpTreeWrittenStyle _unique_WithCommentsRemovedFromTree = new CSharpTreeWrittenStyle(
            1
        );

        [DynamicDependency(
            DynamicallyAccessedMemberTypes.PublicFields |
            DynamicallyAccessedMemberTypes.NonPublicFields |
            DynamicallyAccessedMemberTypes.PublicNestedTypes |
            DynamicallyAccessedMemberTypes.NonPublicNestedTypes |
            DynamicallyAccessedMemberTypes.PublicProperties |
            DynamicallyAccessedMemberTypes.NonPublicProperties,
            typeof(CSharpTreeWrittenStyle))]
        [DebuggerNonUserCode]
        internal CSharpTreeWrittenStyle(
            int _tag
        )
        {
            this._tag = _tag;
        }

        /// <summary>
        /// Returns the shared instance. WriteTreeLines tests only IsWithCommentsRemovedFromTree, so
        /// with this value comments are written.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [DebuggerNonUserCode]
        public static CSharpTreeWrittenStyle TreeIncludingComments
        {
            [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
            get
            {
                return _unique_TreeIncludingComments;
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [DebuggerNonUserCode]
        public bool IsTreeIncludingComments
        {
            [DebuggerNonUserCode]
            get
            {
                return this._tag == 0;
            }
        }

        /// <summary>
        /// With this value, WriteTreeLines writes nothing for each Comment node while every other
        /// case is written as usual.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [DebuggerNonUserCode]
        public static CSharpTreeWrittenStyle WithCommentsRemovedFromTree
        {
            [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
            get
            {
                return _unique_WithCommentsRemovedFromTree;
            }
        }

        [DebuggerNonUserCode]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public bool IsWithCommentsRemovedFromTree
        {
            [DebuggerNonUserCode]
            get
            {
                return this._tag == 1;
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [DebuggerNonUserCode]
        public int Tag
        {
            [DebuggerNonUserCode]
            get
            {
                return this._tag;
            }
        }

        [DebuggerNonUserCode]
        [SpecialName]
        internal object __DebugDisplay()
        {
            return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<CSharpTreeWrittenStyle, string>>(
                new PrintfFormat<FSharpFunc<CSharpTreeWrittenStyle, string>, Unit, string, string, string>(
                    "%+0.8A"
                )
            ).Invoke(this);
        }

        public override string ToString()
        {
            return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<CSharpTreeWrittenStyle, string>>(
                new PrintfFormat<FSharpFunc<CSharpTreeWrittenStyle, string>, Unit, string, string, CSharpTreeWrittenStyle>(
                    "%+A"
                )
            ).Invoke(this);
        }

        /// <summary>
        /// Sorts TreeIncludingComments before WithCommentsRemovedFromTree by tag difference.
        /// </summary>
        public int CompareTo(CSharpTreeWrittenStyle obj)
        {
            if (this != null)
            {
                if (obj != null)
                {
                    int thisTag = this._tag;
                    int otherTag = obj._tag;
                    return (thisTag != otherTag) ? (thisTag - otherTag) : 0;
                }

                return 1;
            }

            if (obj != null)
            {
                return -1;
            }

            return 0;
        }

        public int CompareTo(object obj)
        {
            return this.CompareTo(
                (CSharpTreeWrittenStyle)obj
            );
        }

        /// <summary>
        /// Casts obj before checking it, so a value of another type throws InvalidCastException.
        /// comp is unused, and only the tags decide.
        /// </summary>
        public int CompareTo(object obj, IComparer comp)
        {
            CSharpTreeWrittenStyle csharpTreeWrittenStyle = (CSharpTreeWrittenStyle)obj;
            if (this != null)
            {
                if (obj != null)
                {
                    int thisTag = this._tag;
                    int otherTag = csharpTreeWrittenStyle._tag;
                    return (thisTag != otherTag) ? (thisTag - otherTag) : 0;
                }

                return 1;
            }

            if (obj != null)
            {
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// The hash is the tag, 0 or 1, matching tag-based equality.
        /// </summary>
        public int GetHashCode(IEqualityComparer comp)
        {
            if (this != null)
            {
                return this._tag;
            }

            return 0;
        }

        public sealed override int GetHashCode()
        {
            return this.GetHashCode(
                LanguagePrimitives.GenericEqualityComparer
            );
        }

        /// <summary>
        /// Equal exactly when the tags match. An obj of another type gives false.
        /// </summary>
        public bool Equals(object obj, IEqualityComparer comp)
        {
            if (this != null)
            {
                CSharpTreeWrittenStyle csharpTreeWrittenStyle = obj as CSharpTreeWrittenStyle;
                if (csharpTreeWrittenStyle != null)
                {
                    int thisTag = this._tag;
                    int otherTag = csharpTreeWrittenStyle._tag;
                    return thisTag == otherTag;
                }

                return false;
            }

            return obj == null;
        }

        public bool Equals(CSharpTreeWrittenStyle obj)
        {
            if (this != null)
            {
                if (obj != null)
                {
                    int thisTag = this._tag;
                    int otherTag = obj._tag;
                    return thisTag == otherTag;
                }

                return false;
            }

            return obj == null;
        }

        public sealed override bool Equals(object obj)
        {
            CSharpTreeWrittenStyle csharpTreeWrittenStyle = obj as CSharpTreeWrittenStyle;
            if (csharpTreeWrittenStyle != null)
            {
                return this.Equals(
                    csharpTreeWrittenStyle
                );
            }

            return false;
        }

    }
}
