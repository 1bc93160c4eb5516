/*
 * Exposes the native Yoga flexbox layout engine to .NET through P/Invoke. Each extern calls the
 * native function of the same name with the cdecl convention, and the nested enums, structs and
 * delegates mirror the C types so that values cross the boundary unchanged. A typical run creates
 * a config, creates nodes bound to it, links them into a tree with the child functions, and sets
 * style values. It then calls YGNodeCalculateLayout on the root and reads the results through the
 * YGNodeLayoutGet functions. Nodes and configs are raw IntPtr handles to native memory, so the
 * caller frees them explicitly and must not use a handle after freeing it.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace SolbeTec.Core.Utils
{
    /// <summary>
    /// The Yoga C# Bindings, not official, for version 3 of the library.
    /// Drawing code is not included.
    /// </summary>
    public static class Yoga
    {
        // The Yoga library's DLL name
        private const string nativeLibName = "yoga.dll";




        /// <summary>
        /// Returns a new native config handle that the caller owns until it is passed to
        /// YGConfigFree. Nodes made from it with YGNodeNewWithConfig keep a pointer to it.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGConfigNew", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr YGConfigNew();

        /// <summary>
        /// Releases a config made by YGConfigNew. Nodes bound to it still point at it, so free
        /// those nodes first, or move them with YGNodeSetConfig, before freeing the config.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGConfigFree", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGConfigFree(IntPtr config);

        /// <summary>
        /// Returns the shared config that YGNodeNew attaches to the nodes it creates. The caller
        /// did not create it, so it is not the caller's to pass to YGConfigFree.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGConfigGetDefault", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr YGConfigGetDefault();

        /// <summary>
        /// Enabling this makes nodes created afterwards with this config start from CSS-like style
        /// defaults, such as a row flex direction, instead of Yoga's own defaults.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGConfigSetUseWebDefaults", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGConfigSetUseWebDefaults(IntPtr config, bool enabled);

        /// <summary>
        /// The native getter returns a one-byte C bool, while .NET marshals bool as a four-byte
        /// value by default. MarshalAs I1 makes the runtime read only that byte. The same attribute
        /// appears on every bool-returning import below.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGConfigGetUseWebDefaults", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool YGConfigGetUseWebDefaults(IntPtr config);

        /// <summary>
        /// Sets how many physical pixels make up one layout point, and layout results are rounded
        /// to multiples of 1 / factor. With factor 2, a computed edge at 10.3 snaps to 10.5; with
        /// factor 1 it snaps to 10. Yoga treats 0 as turning this rounding off.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGConfigSetPointScaleFactor", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGConfigSetPointScaleFactor(IntPtr config, float pixelsInPoint);

        [DllImport(nativeLibName, EntryPoint = "YGConfigGetPointScaleFactor", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern float YGConfigGetPointScaleFactor(IntPtr config);

        /// <summary>
        /// Chooses which legacy layout behaviours the config reproduces. The value is a bit set
        /// drawn from YGErrata, so several errata can be combined with bitwise OR.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGConfigSetErrata", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGConfigSetErrata(IntPtr config, YGErrata errata);

        [DllImport(nativeLibName, EntryPoint = "YGConfigGetErrata", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern YGErrata YGConfigGetErrata(IntPtr config);

        /// <summary>
        /// The delegate is converted to a native function pointer that Yoga keeps and calls
        /// whenever it logs. The garbage collector does not see that native copy, so the caller
        /// must keep the delegate referenced for as long as the config can log.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGConfigSetLogger", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGConfigSetLogger(IntPtr config, [MarshalAs(UnmanagedType.FunctionPtr)] YGLogger logger);

        /// <summary>
        /// Stores an opaque pointer on the config for the caller's own use; Yoga neither reads nor
        /// frees what it points at. A managed object can be attached by storing the IntPtr of a
        /// GCHandle, which the caller must free itself.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGConfigSetContext", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGConfigSetContext(IntPtr config, IntPtr context);

        /// <summary>
        /// Returns the pointer last stored with YGConfigSetContext.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGConfigGetContext", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr YGConfigGetContext(IntPtr constConfig);

        /// <summary>
        /// Turns an optional Yoga behaviour on or off for every node using this config.
        /// YGExperimentalFeature lists only WebFlexBasis.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGConfigSetExperimentalFeatureEnabled",
            ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGConfigSetExperimentalFeatureEnabled(IntPtr config, YGExperimentalFeature feature, bool enabled);

        [DllImport(nativeLibName, EntryPoint = "YGConfigIsExperimentalFeatureEnabled",
            ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool YGConfigIsExperimentalFeatureEnabled(IntPtr config, YGExperimentalFeature feature);

        /// <summary>
        /// Registers the callback that Yoga invokes during layout when it must clone a child owned
        /// by a different tree. The IntPtr the callback returns is used as the new child. Keep the
        /// delegate referenced while the config is in use.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGConfigSetCloneNodeFunc", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGConfigSetCloneNodeFunc(IntPtr config, YGCloneNodeFunc callback);

        /// <summary>
        /// Creates a node bound to the default config from YGConfigGetDefault. The caller owns the
        /// handle and frees it with one of the free functions below.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGNodeNew", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr YGNodeNew();

        /// <summary>
        /// Creates a node bound to the given config, which must stay allocated for as long as the
        /// node exists.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGNodeNewWithConfig", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr YGNodeNewWithConfig(IntPtr config);

        /// <summary>
        /// Returns a new node handle copied from the given node. It is a separate allocation that
        /// needs its own free call.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGNodeClone", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr YGNodeClone(IntPtr node);

        /// <summary>
        /// Frees only this node. Yoga detaches it from its owner and clears the owner of each
        /// child, so the children stay allocated and must be freed separately.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGNodeFree", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeFree(IntPtr node);

        /// <summary>
        /// Frees the node together with the children it owns, descending through the whole subtree
        /// in one call.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGNodeFreeRecursive", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeFreeRecursive(IntPtr node);

        /// <summary>
        /// Frees the node without unlinking it from its owner or children. Those nodes must never
        /// touch it again, so this suits tearing down a tree whose nodes are all being released.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGNodeFinalize", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeFinalize(IntPtr node);

        /// <summary>
        /// Returns the node's state to that of a freshly created node while keeping the handle
        /// valid, so the node can be reused rather than freed and recreated.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGNodeReset", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeReset(IntPtr node);

        /// <summary>
        /// Computes layout for the node and its whole subtree. availableWidth and availableHeight
        /// bound the root, and passing float.NaN leaves an axis unconstrained so it sizes to its
        /// content. ownerDirection resolves YGDirectionInherit on the root. The YGNodeLayoutGet
        /// functions only reflect style and tree changes made before the most recent call.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGNodeCalculateLayout", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeCalculateLayout(IntPtr node, float availableWidth, float availableHeight, YGDirection ownerDirection);

        /// <summary>
        /// Becomes true when a layout pass updates this node. The caller clears it with
        /// YGNodeSetHasNewLayout(node, false) after reading the results, so that the next update
        /// can be detected.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGNodeGetHasNewLayout", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool YGNodeGetHasNewLayout(IntPtr node);

        [DllImport(nativeLibName, EntryPoint = "YGNodeSetHasNewLayout", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeSetHasNewLayout(IntPtr node, bool hasNewLayout);

        /// <summary>
        /// True when the node's style, children or measurement have changed since its last layout,
        /// which means the next YGNodeCalculateLayout will recompute it.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGNodeIsDirty", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool YGNodeIsDirty(IntPtr node);

        /// <summary>
        /// Forces a relayout of a node whose size comes from a measure function. Use it when the
        /// measured content changes in a way that no style setter reports to Yoga.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGNodeMarkDirty", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeMarkDirty(IntPtr node);

        /// <summary>
        /// The callback fires each time this node becomes dirty. The delegate must stay referenced
        /// while it is set.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGNodeSetDirtiedFunc", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeSetDirtiedFunc(IntPtr node, YGDirtiedFunc dirtiedFunc);

        [DllImport(nativeLibName, EntryPoint = "YGNodeGetDirtiedFunc", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern YGDirtiedFunc YGNodeGetDirtiedFunc(IntPtr node);

        /// <summary>
        /// Inserts child among the node's children at index and shifts the later children one place
        /// right; for example, inserting C at 1 into [A, B] gives [A, C, B]. Yoga expects the child
        /// to have no owner yet, so remove it from any previous parent first.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGNodeInsertChild", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeInsertChild(IntPtr node, IntPtr child, int index);

        /// <summary>
        /// Replaces the child at index with child without shifting the others; for example,
        /// swapping D in at 1 turns [A, B, C] into [A, D, C].
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGNodeSwapChild", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeSwapChild(IntPtr node, IntPtr child, int index);

        /// <summary>
        /// Detaches child from node. The child's handle stays allocated and can be reattached
        /// elsewhere or freed.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGNodeRemoveChild", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeRemoveChild(IntPtr node, IntPtr child);

        /// <summary>
        /// Detaches every child at once. The children remain allocated and must be freed or
        /// reattached by the caller.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGNodeRemoveAllChildren", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeRemoveAllChildren(IntPtr node);

        /// <summary>
        /// Replaces the whole child list with the first count entries of the children array, which
        /// is marshalled as a pointer to its first element. Keep count no larger than
        /// children.Length; for example, {A, B} with count 2 yields children [A, B].
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGNodeSetChildren", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeSetChildren(IntPtr owner, IntPtr[] children, int count);

        /// <summary>
        /// Valid indexes run from 0 to YGNodeGetChildCount(node) - 1; Yoga returns IntPtr.Zero for
        /// an index past the end.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGNodeGetChild", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr YGNodeGetChild(IntPtr node, int index);

        [DllImport(nativeLibName, EntryPoint = "YGNodeGetChildCount", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern int YGNodeGetChildCount(IntPtr node);

        /// <summary>
        /// Returns the node that owns this one in the tree, or IntPtr.Zero for a root or a detached
        /// node.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGNodeGetOwner", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr YGNodeGetOwner(IntPtr node);

        /// <summary>
        /// Returns the same node that YGNodeGetOwner returns.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGNodeGetParent", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr YGNodeGetParent(IntPtr node);

        /// <summary>
        /// Rebinds the node to another config, which from then on must outlive the node.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGNodeSetConfig", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeSetConfig(IntPtr node, IntPtr config);

        [DllImport(nativeLibName, EntryPoint = "YGNodeGetConfig", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr YGNodeGetConfig(IntPtr node);

        /// <summary>
        /// Stores an opaque per-node pointer. Callbacks receive only the node handle, so this is
        /// how they can find the caller's own data for that node, for example through a GCHandle.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGNodeSetContext", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeSetContext(IntPtr node, IntPtr context);

        [DllImport(nativeLibName, EntryPoint = "YGNodeGetContext", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr YGNodeGetContext(IntPtr node);

        /// <summary>
        /// Makes the node a measured leaf. During layout Yoga calls the delegate with the offered
        /// width and height and their modes, then uses the YGSize it returns as the content size. A
        /// node with a measure function must not have children, and the delegate must stay
        /// referenced while set.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGNodeSetMeasureFunc", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeSetMeasureFunc(IntPtr node, YGMeasureFunc measureFunc);

        [DllImport(nativeLibName, EntryPoint = "YGNodeHasMeasureFunc", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool YGNodeHasMeasureFunc(IntPtr node);

        /// <summary>
        /// The delegate returns the distance from the node's top to its baseline for the given
        /// size; Yoga uses it when a parent aligns children by baseline.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGNodeSetBaselineFunc", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeSetBaselineFunc(IntPtr node, YGBaselineFunc baselineFunc);

        [DllImport(nativeLibName, EntryPoint = "YGNodeHasBaselineFunc", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool YGNodeHasBaselineFunc(IntPtr node);

        /// <summary>
        /// Marks this child as the one whose baseline its parent uses when aligning its children by
        /// baseline.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGNodeSetIsReferenceBaseline", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeSetIsReferenceBaseline(IntPtr node, bool isReferenceBaseline);

        [DllImport(nativeLibName, EntryPoint = "YGNodeIsReferenceBaseline", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool YGNodeIsReferenceBaseline(IntPtr node);

        /// <summary>
        /// Tags the node as default or text. Yoga takes the type into account when rounding layout
        /// results to the pixel grid.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGNodeSetNodeType", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeSetNodeType(IntPtr node, YGNodeType nodeType);

        [DllImport(nativeLibName, EntryPoint = "YGNodeGetNodeType", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern YGNodeType YGNodeGetNodeType(IntPtr node);

        /// <summary>
        /// When true, the node serves as the containing block for absolutely positioned descendants
        /// even if its own position type would not make it one.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGNodeSetAlwaysFormsContainingBlock", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeSetAlwaysFormsContainingBlock(IntPtr node, bool alwaysFormsContainingBlock);

        [DllImport(nativeLibName, EntryPoint = "YGNodeGetAlwaysFormsContainingBlock", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool YGNodeGetAlwaysFormsContainingBlock(IntPtr node);

        /// <summary>
        /// Left and Top are the node's offsets from its parent's top-left corner after the last
        /// layout pass.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGNodeLayoutGetLeft", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern float YGNodeLayoutGetLeft(IntPtr node);

        [DllImport(nativeLibName, EntryPoint = "YGNodeLayoutGetTop", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern float YGNodeLayoutGetTop(IntPtr node);

        [DllImport(nativeLibName, EntryPoint = "YGNodeLayoutGetRight", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern float YGNodeLayoutGetRight(IntPtr node);

        [DllImport(nativeLibName, EntryPoint = "YGNodeLayoutGetBottom", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern float YGNodeLayoutGetBottom(IntPtr node);

        /// <summary>
        /// Width and Height are the final computed size, which includes the node's padding and
        /// border.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGNodeLayoutGetWidth", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern float YGNodeLayoutGetWidth(IntPtr node);

        [DllImport(nativeLibName, EntryPoint = "YGNodeLayoutGetHeight", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern float YGNodeLayoutGetHeight(IntPtr node);

        /// <summary>
        /// Returns the direction resolved during layout, after YGDirectionInherit has been replaced
        /// by the direction inherited from the node's owner.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGNodeLayoutGetDirection", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern YGDirection YGNodeLayoutGetDirection(IntPtr node);

        /// <summary>
        /// True if the node's children did not fit inside it during the last layout pass.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGNodeLayoutGetHadOverflow", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool YGNodeLayoutGetHadOverflow(IntPtr node);

        /// <summary>
        /// Returns the computed margin for one edge in points, after percent and auto values have
        /// been resolved.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGNodeLayoutGetMargin", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern float YGNodeLayoutGetMargin(IntPtr node, YGEdge edge);

        [DllImport(nativeLibName, EntryPoint = "YGNodeLayoutGetBorder", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern float YGNodeLayoutGetBorder(IntPtr node, YGEdge edge);

        [DllImport(nativeLibName, EntryPoint = "YGNodeLayoutGetPadding", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern float YGNodeLayoutGetPadding(IntPtr node, YGEdge edge);

        /// <summary>
        /// Copies every style value from srcNode into dstNode. Neither children nor layout results
        /// are copied.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGNodeCopyStyle", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeCopyStyle(IntPtr dstNode, IntPtr srcNode);

        /// <summary>
        /// A node's direction decides whether the Start and End edges map to left and right or the
        /// reverse.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleSetDirection", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeStyleSetDirection(IntPtr node, YGDirection direction);

        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleGetDirection", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern YGDirection YGNodeStyleGetDirection(IntPtr node);

        /// <summary>
        /// Sets the main axis along which the node lays out its children.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleSetFlexDirection", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeStyleSetFlexDirection(IntPtr node, YGFlexDirection flexDirection);

        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleGetFlexDirection", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern YGFlexDirection YGNodeStyleGetFlexDirection(IntPtr node);

        /// <summary>
        /// Distributes children and free space along the main axis.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleSetJustifyContent", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeStyleSetJustifyContent(IntPtr node, YGJustify justifyContent);

        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleGetJustifyContent", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern YGJustify YGNodeStyleGetJustifyContent(IntPtr node);

        /// <summary>
        /// Aligns the lines of children along the cross axis; it only has an effect when wrapping
        /// produces lines.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleSetAlignContent", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeStyleSetAlignContent(IntPtr node, YGAlign alignContent);

        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleGetAlignContent", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern YGAlign YGNodeStyleGetAlignContent(IntPtr node);

        /// <summary>
        /// Sets the default cross-axis alignment for all children of this node.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleSetAlignItems", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeStyleSetAlignItems(IntPtr node, YGAlign alignItems);

        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleGetAlignItems", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern YGAlign YGNodeStyleGetAlignItems(IntPtr node);

        /// <summary>
        /// Overrides the parent's alignItems for this node alone; YGAlignAuto defers to the
        /// parent's setting.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleSetAlignSelf", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeStyleSetAlignSelf(IntPtr node, YGAlign alignSelf);

        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleGetAlignSelf", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern YGAlign YGNodeStyleGetAlignSelf(IntPtr node);

        /// <summary>
        /// Chooses how the Position edges are applied: as offsets from the node's normal place, or
        /// as insets from its containing block when the type is absolute.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleSetPositionType", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeStyleSetPositionType(IntPtr node, YGPositionType positionType);

        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleGetPositionType", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern YGPositionType YGNodeStyleGetPositionType(IntPtr node);

        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleSetFlexWrap", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeStyleSetFlexWrap(IntPtr node, YGWrap flexWrap);

        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleGetFlexWrap", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern YGWrap YGNodeStyleGetFlexWrap(IntPtr node);

        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleSetOverflow", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeStyleSetOverflow(IntPtr node, YGOverflow overflow);

        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleGetOverflow", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern YGOverflow YGNodeStyleGetOverflow(IntPtr node);

        /// <summary>
        /// YGDisplayNone removes the node and its subtree from layout.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleSetDisplay", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeStyleSetDisplay(IntPtr node, YGDisplay display);

        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleGetDisplay", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern YGDisplay YGNodeStyleGetDisplay(IntPtr node);

        /// <summary>
        /// Flex is a shorthand that Yoga applies in place of flexGrow and flexShrink when those are
        /// not set.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleSetFlex", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeStyleSetFlex(IntPtr node, float flex);

        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleGetFlex", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern float YGNodeStyleGetFlex(IntPtr node);

        /// <summary>
        /// The grow factor sets this node's share of positive free space. For example, siblings
        /// with grow 1 and 3 split 200 spare points into 50 and 150.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleSetFlexGrow", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeStyleSetFlexGrow(IntPtr node, float flexGrow);

        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleGetFlexGrow", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern float YGNodeStyleGetFlexGrow(IntPtr node);

        /// <summary>
        /// The shrink factor sets how much this node gives up when its siblings overflow the main
        /// axis.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleSetFlexShrink", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeStyleSetFlexShrink(IntPtr node, float flexShrink);

        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleGetFlexShrink", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern float YGNodeStyleGetFlexShrink(IntPtr node);

        /// <summary>
        /// Point, percent and auto setters all write the same flex-basis value.
        /// YGNodeStyleGetFlexBasis returns whichever was set last, and its unit tells which kind it
        /// was.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleSetFlexBasis", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeStyleSetFlexBasis(IntPtr node, float flexBasis);

        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleSetFlexBasisPercent", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeStyleSetFlexBasisPercent(IntPtr node, float flexBasis);

        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleSetFlexBasisAuto", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeStyleSetFlexBasisAuto(IntPtr node);

        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleGetFlexBasis", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern YGValue YGNodeStyleGetFlexBasis(IntPtr node);

        /// <summary>
        /// Sets the offset for one edge; how it is applied depends on the position type.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleSetPosition", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeStyleSetPosition(IntPtr node, YGEdge edge, float position);

        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleSetPositionPercent", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeStyleSetPositionPercent(IntPtr node, YGEdge edge, float position);

        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleGetPosition", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern YGValue YGNodeStyleGetPosition(IntPtr node, YGEdge edge);

        /// <summary>
        /// Setting YGEdgeAll applies the margin to all sides, and a specific edge such as
        /// YGEdgeLeft takes precedence over it.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleSetMargin", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeStyleSetMargin(IntPtr node, YGEdge edge, float margin);

        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleSetMarginPercent", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeStyleSetMarginPercent(IntPtr node, YGEdge edge, float margin);

        /// <summary>
        /// An auto margin absorbs free space on its side, so auto on both horizontal sides centres
        /// the node.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleSetMarginAuto", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeStyleSetMarginAuto(IntPtr node, YGEdge edge);

        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleGetMargin", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern YGValue YGNodeStyleGetMargin(IntPtr node, YGEdge edge);

        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleSetPadding", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeStyleSetPadding(IntPtr node, YGEdge edge, float padding);

        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleSetPaddingPercent", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeStyleSetPaddingPercent(IntPtr node, YGEdge edge, float padding);

        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleGetPadding", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern YGValue YGNodeStyleGetPadding(IntPtr node, YGEdge edge);

        /// <summary>
        /// Border accepts only point values, so its getter returns a plain float rather than a
        /// YGValue.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleSetBorder", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeStyleSetBorder(IntPtr node, YGEdge edge, float border);

        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleGetBorder", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern float YGNodeStyleGetBorder(IntPtr node, YGEdge edge);

        /// <summary>
        /// Sets the spacing placed between adjacent children, not around the outer edges.
        /// YGGutterColumn, YGGutterRow and YGGutterAll choose the direction.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleSetGap", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeStyleSetGap(IntPtr node, YGGutter gutter, float gapLength);

        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleGetGap", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern float YGNodeStyleGetGap(IntPtr node, YGGutter gutter);

        /// <summary>
        /// The point, percent and auto setters share one value. For example,
        /// YGNodeStyleSetWidthPercent(node, 50) makes YGNodeStyleGetWidth return {50,
        /// YGUnitPercent}, which resolves to 150 inside a parent 300 wide.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleSetWidth", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeStyleSetWidth(IntPtr node, float width);

        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleSetWidthPercent", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeStyleSetWidthPercent(IntPtr node, float width);

        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleSetWidthAuto", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeStyleSetWidthAuto(IntPtr node);

        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleGetWidth", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern YGValue YGNodeStyleGetWidth(IntPtr node);

        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleSetHeight", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeStyleSetHeight(IntPtr node, float height);

        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleSetHeightPercent", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeStyleSetHeightPercent(IntPtr node, float height);

        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleSetHeightAuto", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeStyleSetHeightAuto(IntPtr node);

        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleGetHeight", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern YGValue YGNodeStyleGetHeight(IntPtr node);

        /// <summary>
        /// Min and max limits clamp the computed size after flexing. For example, with a min width
        /// of 80, a node that would flex down to 60 stays 80 wide.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleSetMinWidth", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeStyleSetMinWidth(IntPtr node, float minWidth);

        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleSetMinWidthPercent", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeStyleSetMinWidthPercent(IntPtr node, float minWidth);

        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleGetMinWidth", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern YGValue YGNodeStyleGetMinWidth(IntPtr node);

        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleSetMinHeight", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeStyleSetMinHeight(IntPtr node, float minHeight);

        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleSetMinHeightPercent", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeStyleSetMinHeightPercent(IntPtr node, float minHeight);

        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleGetMinHeight", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern YGValue YGNodeStyleGetMinHeight(IntPtr node);

        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleSetMaxWidth", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeStyleSetMaxWidth(IntPtr node, float maxWidth);

        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleSetMaxWidthPercent", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeStyleSetMaxWidthPercent(IntPtr node, float maxWidth);

        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleGetMaxWidth", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern YGValue YGNodeStyleGetMaxWidth(IntPtr node);

        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleSetMaxHeight", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeStyleSetMaxHeight(IntPtr node, float maxHeight);

        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleSetMaxHeightPercent", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeStyleSetMaxHeightPercent(IntPtr node, float maxHeight);

        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleGetMaxHeight", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern YGValue YGNodeStyleGetMaxHeight(IntPtr node);

        /// <summary>
        /// The ratio is width divided by height. A ratio of 2 with a width of 100 gives a height of
        /// 50.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleSetAspectRatio", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void YGNodeStyleSetAspectRatio(IntPtr node, float aspectRatio);

        [DllImport(nativeLibName, EntryPoint = "YGNodeStyleGetAspectRatio", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern float YGNodeStyleGetAspectRatio(IntPtr node);

        /// <summary>
        /// Rounds value to the grid set by pointScaleFactor. Example: 10.3 at scale 2 becomes 20.6
        /// pixels, which rounds to 21 pixels, so the result is 10.5. forceFloor gives 20 pixels
        /// instead, so the result is 10.0.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGRoundValueToPixelGrid", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern float YGRoundValueToPixelGrid(double value, double pointScaleFactor, bool forceCeil, bool forceFloor);

        /// <summary>
        /// Yoga uses NaN for undefined, and NaN never equals itself, so test with this function
        /// rather than ==.
        /// </summary>
        [DllImport(nativeLibName, EntryPoint = "YGFloatIsUndefined", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool YGFloatIsUndefined(float value);

        /// <summary>
        /// Every enum here is marshalled as its int value, so each member's number must match the
        /// native library's numbering.
        /// </summary>
        public enum YGAlign
        {
            YGAlignAuto = 0,
            YGAlignFlexStart = 1,
            YGAlignCenter = 2,
            YGAlignFlexEnd = 3,
            YGAlignStretch = 4,
            YGAlignBaseline = 5,
            /// <summary>
            /// The space-distributing values apply to align-content, which spreads lines across the
            /// cross axis.
            /// </summary>
            YGAlignSpaceBetween = 6,
            YGAlignSpaceAround = 7,
            YGAlignSpaceEvenly = 8,
        }

        /// <summary>
        /// Receives the node handle and its computed width and height, and returns the baseline
        /// offset from the node's top.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate float YGBaselineFunc(IntPtr node, float width, float height);

        /// <summary>
        /// Receives the node to clone, its new owner and its index in that owner, and returns the
        /// handle of the clone to use there.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public  delegate IntPtr YGCloneNodeFunc(IntPtr oldNode, IntPtr owner, int childIndex);

        /// <summary>
        /// Names the two axes of a size.
        /// </summary>
        public enum YGDimension
        {
            YGDimensionWidth = 0,
            YGDimensionHeight = 1,
        }
        /// <summary>
        /// YGDirectionInherit takes the owner's direction; on a root it uses the direction given to
        /// YGNodeCalculateLayout.
        /// </summary>
        public enum YGDirection
        {
            YGDirectionInherit = 0,
            YGDirectionLTR = 1,
            YGDirectionRTL = 2,
        }
        /// <summary>
        /// Receives the handle of the node that just became dirty.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void YGDirtiedFunc(IntPtr node);

        public enum YGDisplay
        {
            YGDisplayFlex = 0,
            YGDisplayNone = 1,
        }
        /// <summary>
        /// Start and End map to Left or Right depending on the resolved direction. Horizontal,
        /// Vertical and All set several edges in one call.
        /// </summary>
        public enum YGEdge
        {
            YGEdgeLeft = 0,
            YGEdgeTop = 1,
            YGEdgeRight = 2,
            YGEdgeBottom = 3,
            YGEdgeStart = 4,
            YGEdgeEnd = 5,
            YGEdgeHorizontal = 6,
            YGEdgeVertical = 7,
            YGEdgeAll = 8,
        }
        /// <summary>
        /// Each named erratum occupies its own bit, so combinations are sums; for example,
        /// StretchFlexBasis | AbsolutePercentAgainstInnerSize is 1 | 4 = 5. The enum has no [Flags]
        /// attribute, so such combinations print as plain numbers.
        /// </summary>
        public enum YGErrata
        {
            YGErrataNone = 0,
            YGErrataStretchFlexBasis = 1,
            YGErrataAbsolutePositioningIncorrect = 2,
            YGErrataAbsolutePercentAgainstInnerSize = 4,
            /// <summary>
            /// int.MaxValue sets every bit except the sign bit, which covers all errata, including
            /// any future ones.
            /// </summary>
            YGErrataAll = int.MaxValue,
            /// <summary>
            /// Clears bit 1 from int.MaxValue, giving 2147483646: every erratum except
            /// StretchFlexBasis.
            /// </summary>
            YGErrataClassic = int.MaxValue & ~YGErrataStretchFlexBasis,
        }

        /// <summary>
        /// The numeric value passed to YGConfigSetExperimentalFeatureEnabled to pick a feature.
        /// </summary>
        public enum YGExperimentalFeature
        {
            YGExperimentalFeatureWebFlexBasis = 0,
        }        
        /// <summary>
        /// The Reverse values keep the same axis but lay children out from its far end.
        /// </summary>
        public enum YGFlexDirection
        {
            YGFlexDirectionColumn = 0,
            YGFlexDirectionColumnReverse = 1,
            YGFlexDirectionRow = 2,
            YGFlexDirectionRowReverse = 3,
        }

        public enum YGGutter
        {
            YGGutterColumn = 0,
            YGGutterRow = 1,
            YGGutterAll = 2,
        }
        /// <summary>
        /// Controls how free space along the main axis is placed around and between children.
        /// </summary>
        public enum YGJustify
        {
            YGJustifyFlexStart = 0,
            YGJustifyCenter = 1,
            YGJustifyFlexEnd = 2,
            YGJustifySpaceBetween = 3,
            YGJustifySpaceAround = 4,
            YGJustifySpaceEvenly = 5,
        }

        /// <summary>
        /// The numbers do not rank severity: Fatal is 5, after Verbose, so comparing levels
        /// numerically does not order them by importance.
        /// </summary>
        public enum YGLogLevel
        {
            YGLogLevelError = 0,
            YGLogLevelWarn = 1,
            YGLogLevelInfo = 2,
            YGLogLevelDebug = 3,
            YGLogLevelVerbose = 4,
            YGLogLevelFatal = 5,
        }

        /// <summary>
        /// Yoga passes the message as a native char pointer, and LPStr makes the runtime copy it
        /// into a managed string before the delegate runs.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int YGLogger(IntPtr config, IntPtr node, YGLogLevel level, [MarshalAs(UnmanagedType.LPStr)] string message);

        /// <summary>
        /// width and height are the space on offer, qualified by their modes. The returned YGSize
        /// is read by value, field for field, as the node's content size.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate YGSize YGMeasureFunc(IntPtr node, float width, YGMeasureMode widthMode, float height, YGMeasureMode heightMode);

        /// <summary>
        /// Undefined means the matching size argument carries no limit, Exactly means the node must
        /// take that size, and AtMost means it may use up to that size.
        /// </summary>
        public  enum YGMeasureMode
        {
            YGMeasureModeUndefined = 0,
            YGMeasureModeExactly = 1,
            YGMeasureModeAtMost = 2,
        }
        /// <summary>
        /// Text nodes are treated differently from default nodes when layout is rounded to pixels.
        /// </summary>
        public enum YGNodeType
        {
            YGNodeTypeDefault = 0,
            YGNodeTypeText = 1 ,
        }
        /// <summary>
        /// Hidden and Scroll let children extend past this node without affecting its own size.
        /// </summary>
        public enum YGOverflow
        {
            YGOverflowVisible = 0,
            YGOverflowHidden = 1,
            YGOverflowScroll = 2,
        }
        /// <summary>
        /// Static ignores the Position edges, Relative shifts the node from its normal place, and
        /// Absolute removes it from the flow so it is placed against its containing block.
        /// </summary>
        public enum YGPositionType
        {
            YGPositionTypeStatic = 0,
            YGPositionTypeRelative = 1,
            YGPositionTypeAbsolute = 2,
        }

        /// <summary>
        /// C# structs use sequential layout by default, so the two floats sit in the same order and
        /// at the same offsets as the native struct.
        /// </summary>
        public struct YGSize
        {
            public float width;
            public float height;
        };

        /// <summary>
        /// Undefined means no value, Point means an absolute length, Percent means relative to the
        /// parent, and Auto lets Yoga decide.
        /// </summary>
        public enum YGUnit
        {
            YGUnitUndefined = 0,
            YGUnitPoint = 1,
            YGUnitPercent = 2,
            YGUnitAuto = 3,
        }

        /// <summary>
        /// Sequential layout matches the native struct: a float followed by the unit as a four-byte
        /// int, eight bytes in all. Read value only together with unit.
        /// </summary>
        public struct YGValue
        {
            public float value;
            public YGUnit unit;
        };

        // Some helper values (taken from yoga.h)
        public static readonly YGValue YGValueAuto = new YGValue { value = 0, unit = YGUnit.YGUnitAuto };
        /// <summary>
        /// value is NaN, so comparing it with == is always false. Check unit, or call
        /// YGFloatIsUndefined, instead.
        /// </summary>
        public static readonly YGValue YGValueUndefined = new YGValue { value = float.NaN, unit = YGUnit.YGUnitUndefined };
        /// <summary>
        /// Both this and YGValueAuto have a value of 0, so only unit tells an explicit zero in
        /// points apart from auto.
        /// </summary>
        public static readonly YGValue YGValueZero = new YGValue { value = 0, unit = YGUnit.YGUnitPoint };

        /// <summary>
        /// WrapReverse wraps children onto new lines but stacks those lines in the opposite
        /// cross-axis order.
        /// </summary>
        public enum YGWrap
        {
            YGWrapNoWrap = 0,
            YGWrapWrap = 1,
            YGWrapWrapReverse = 2,
        }  
    }
}
