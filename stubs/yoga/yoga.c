/* Stand-in for the yoga layout library (yoga.dll), which cannot be had: every function the
 * program imports, keeping nodes, their children, context, size and position, and a "layout" that
 * places each node at its set position with its set size (points; percentages of the parent; a NaN point is unset).
 * No flexbox rules are applied. Built with Debian's C compiler into stubs/yoga/obj/native/yoga.dll. */
#include <stdlib.h>
#include <string.h>
#include <math.h>

typedef struct { float value; int unit; } YGValue;
typedef struct { float scale; void* context; } Config;
typedef struct Node { struct Node* owner; struct Node** children; int count, cap; void* context;
  YGValue width, height, position[9]; float left, top, lwidth, lheight; } Node;

static YGValue undefined_value(void) { YGValue v = { NAN, 0 }; return v; }
static YGValue point(float f) { YGValue v = { f, 1 }; return isnan(f) ? undefined_value() : v; }
static YGValue percent(float f) { YGValue v = { f, 2 }; return v; }
static void node_init(Node* n) { n->width = n->height = undefined_value(); for (int i = 0; i < 9; i++) n->position[i] = undefined_value(); }
static Node* node_new(void) { Node* n = calloc(1, sizeof(Node)); node_init(n); return n; }
static void remove_child(Node* n, Node* c) { if (!n || !c) return; for (int i = 0; i < n->count; i++) if (n->children[i] == c) { memmove(n->children + i, n->children + i + 1, (n->count - i - 1) * sizeof(Node*)); n->count--; c->owner = 0; return; } }
static void insert_child(Node* n, Node* c, int at) { if (!n || !c) return; if (n->count == n->cap) { n->cap = n->cap ? n->cap * 2 : 4; n->children = realloc(n->children, n->cap * sizeof(Node*)); }
  if (at < 0 || at > n->count)
    at = n->count;
  memmove(n->children + at + 1, n->children + at, (n->count - at) * sizeof(Node*)); n->children[at] = c; n->count++; c->owner = n; }
static void node_free(Node* n, int recursive) { if (!n) return; if (n->owner) remove_child(n->owner, n); for (int i = 0; i < n->count; i++) { n->children[i]->owner = 0; if (recursive) node_free(n->children[i], 1); } free(n->children); free(n); }
static float resolve(YGValue v, float parent) { if (v.unit == 1) return v.value; if (v.unit == 2) return parent * v.value / 100.0f; return 0; }
static void layout(Node* n, float pw, float ph) { if (!n) return; n->lwidth = resolve(n->width, pw); n->lheight = resolve(n->height, ph);
  n->left = resolve(n->position[0], pw); n->top = resolve(n->position[1], ph); for (int i = 0; i < n->count; i++) layout(n->children[i], n->lwidth, n->lheight); }

void* YGConfigNew(void) { return calloc(1, sizeof(Config)); }
void YGConfigFree(void* a0) { free(a0); }
void* YGConfigGetDefault(void) { static Config def; return &def; }
void YGConfigSetUseWebDefaults(void* a0, int a1) {  }
int YGConfigGetUseWebDefaults(void* a0) { return 0; }
void YGConfigSetPointScaleFactor(void* a0, float a1) { ((Config*)a0)->scale = a1; }
float YGConfigGetPointScaleFactor(void* a0) { return a0 ? ((Config*)a0)->scale : 0; }
void YGConfigSetErrata(void* a0, int a1) {  }
int YGConfigGetErrata(void* a0) { return 0; }
void YGConfigSetLogger(void* a0, int a1) {  }
void YGConfigSetContext(void* a0, void* a1) { ((Config*)a0)->context = a1; }
void* YGConfigGetContext(void* a0) { return a0 ? ((Config*)a0)->context : 0; }
void YGConfigSetExperimentalFeatureEnabled(void* a0, int a1, int a2) {  }
int YGConfigIsExperimentalFeatureEnabled(void* a0, int a1) { return 0; }
void YGConfigSetCloneNodeFunc(void* a0, void* a1) {  }
void* YGNodeNew(void) { return node_new(); }
void* YGNodeNewWithConfig(void* a0) { return node_new(); }
void* YGNodeClone(void* a0) { Node* n = node_new(); if (a0) { *n = *(Node*)a0; n->children = 0; n->count = n->cap = 0; n->owner = 0; } return n; }
void YGNodeFree(void* a0) { node_free(a0, 0); }
void YGNodeFreeRecursive(void* a0) { node_free(a0, 1); }
void YGNodeFinalize(void* a0) {  }
void YGNodeReset(void* a0) { Node* n = a0; if (n) { free(n->children); memset(n, 0, sizeof(Node)); node_init(n); } }
void YGNodeCalculateLayout(void* a0, float a1, float a2, int a3) { layout(a0, 0, 0); }
int YGNodeGetHasNewLayout(void* a0) { return 0; }
void YGNodeSetHasNewLayout(void* a0, int a1) {  }
int YGNodeIsDirty(void* a0) { return 0; }
void YGNodeMarkDirty(void* a0) {  }
void YGNodeSetDirtiedFunc(void* a0, void* a1) {  }
void* YGNodeGetDirtiedFunc(void* a0) { return 0; }
void YGNodeInsertChild(void* a0, void* a1, int a2) { insert_child(a0, a1, a2); }
void YGNodeSwapChild(void* a0, void* a1, int a2) {  }
void YGNodeRemoveChild(void* a0, void* a1) { remove_child(a0, a1); }
void YGNodeRemoveAllChildren(void* a0) { Node* n = a0; if (n) { for (int i = 0; i < n->count; i++) n->children[i]->owner = 0; n->count = 0; } }
void YGNodeSetChildren(void* a0, void** a1, int a2) { Node* n = a0; if (!n) return; for (int i = 0; i < n->count; i++) n->children[i]->owner = 0; n->count = 0; for (int i = 0; i < a2; i++) insert_child(n, a1[i], i); }
void* YGNodeGetChild(void* a0, int a1) { Node* n = a0; return (n && a1 >= 0 && a1 < n->count) ? n->children[a1] : 0; }
int YGNodeGetChildCount(void* a0) { return a0 ? ((Node*)a0)->count : 0; }
void* YGNodeGetOwner(void* a0) { return a0 ? ((Node*)a0)->owner : 0; }
void* YGNodeGetParent(void* a0) { return a0 ? ((Node*)a0)->owner : 0; }
void YGNodeSetConfig(void* a0, void* a1) {  }
void* YGNodeGetConfig(void* a0) { return 0; }
void YGNodeSetContext(void* a0, void* a1) { if (a0) ((Node*)a0)->context = a1; }
void* YGNodeGetContext(void* a0) { return a0 ? ((Node*)a0)->context : 0; }
void YGNodeSetMeasureFunc(void* a0, void* a1) {  }
int YGNodeHasMeasureFunc(void* a0) { return 0; }
void YGNodeSetBaselineFunc(void* a0, void* a1) {  }
int YGNodeHasBaselineFunc(void* a0) { return 0; }
void YGNodeSetIsReferenceBaseline(void* a0, int a1) {  }
int YGNodeIsReferenceBaseline(void* a0) { return 0; }
void YGNodeSetNodeType(void* a0, int a1) {  }
int YGNodeGetNodeType(void* a0) { return 0; }
void YGNodeSetAlwaysFormsContainingBlock(void* a0, int a1) {  }
int YGNodeGetAlwaysFormsContainingBlock(void* a0) { return 0; }
float YGNodeLayoutGetLeft(void* a0) { return a0 ? ((Node*)a0)->left : 0; }
float YGNodeLayoutGetTop(void* a0) { return a0 ? ((Node*)a0)->top : 0; }
float YGNodeLayoutGetRight(void* a0) { return 0; }
float YGNodeLayoutGetBottom(void* a0) { return 0; }
float YGNodeLayoutGetWidth(void* a0) { return a0 ? ((Node*)a0)->lwidth : 0; }
float YGNodeLayoutGetHeight(void* a0) { return a0 ? ((Node*)a0)->lheight : 0; }
int YGNodeLayoutGetDirection(void* a0) { return 0; }
int YGNodeLayoutGetHadOverflow(void* a0) { return 0; }
float YGNodeLayoutGetMargin(void* a0, int a1) { return 0; }
float YGNodeLayoutGetBorder(void* a0, int a1) { return 0; }
float YGNodeLayoutGetPadding(void* a0, int a1) { return 0; }
void YGNodeCopyStyle(void* a0, void* a1) {  }
void YGNodeStyleSetDirection(void* a0, int a1) {  }
int YGNodeStyleGetDirection(void* a0) { return 0; }
void YGNodeStyleSetFlexDirection(void* a0, int a1) {  }
int YGNodeStyleGetFlexDirection(void* a0) { return 0; }
void YGNodeStyleSetJustifyContent(void* a0, int a1) {  }
int YGNodeStyleGetJustifyContent(void* a0) { return 0; }
void YGNodeStyleSetAlignContent(void* a0, int a1) {  }
int YGNodeStyleGetAlignContent(void* a0) { return 0; }
void YGNodeStyleSetAlignItems(void* a0, int a1) {  }
int YGNodeStyleGetAlignItems(void* a0) { return 0; }
void YGNodeStyleSetAlignSelf(void* a0, int a1) {  }
int YGNodeStyleGetAlignSelf(void* a0) { return 0; }
void YGNodeStyleSetPositionType(void* a0, int a1) {  }
int YGNodeStyleGetPositionType(void* a0) { return 0; }
void YGNodeStyleSetFlexWrap(void* a0, int a1) {  }
int YGNodeStyleGetFlexWrap(void* a0) { return 0; }
void YGNodeStyleSetOverflow(void* a0, int a1) {  }
int YGNodeStyleGetOverflow(void* a0) { return 0; }
void YGNodeStyleSetDisplay(void* a0, int a1) {  }
int YGNodeStyleGetDisplay(void* a0) { return 0; }
void YGNodeStyleSetFlex(void* a0, float a1) {  }
float YGNodeStyleGetFlex(void* a0) { return NAN; }
void YGNodeStyleSetFlexGrow(void* a0, float a1) {  }
float YGNodeStyleGetFlexGrow(void* a0) { return NAN; }
void YGNodeStyleSetFlexShrink(void* a0, float a1) {  }
float YGNodeStyleGetFlexShrink(void* a0) { return NAN; }
void YGNodeStyleSetFlexBasis(void* a0, float a1) {  }
void YGNodeStyleSetFlexBasisPercent(void* a0, float a1) {  }
void YGNodeStyleSetFlexBasisAuto(void* a0) {  }
YGValue YGNodeStyleGetFlexBasis(void* a0) { return undefined_value(); }
void YGNodeStyleSetPosition(void* a0, int a1, float a2) { if (a0 && a1 >= 0 && a1 < 9) ((Node*)a0)->position[a1] = point(a2); }
void YGNodeStyleSetPositionPercent(void* a0, int a1, float a2) { if (a0 && a1 >= 0 && a1 < 9) ((Node*)a0)->position[a1] = percent(a2); }
YGValue YGNodeStyleGetPosition(void* a0, int a1) { return (a0 && a1 >= 0 && a1 < 9) ? ((Node*)a0)->position[a1] : undefined_value(); }
void YGNodeStyleSetMargin(void* a0, int a1, float a2) {  }
void YGNodeStyleSetMarginPercent(void* a0, int a1, float a2) {  }
void YGNodeStyleSetMarginAuto(void* a0, int a1) {  }
YGValue YGNodeStyleGetMargin(void* a0, int a1) { return undefined_value(); }
void YGNodeStyleSetPadding(void* a0, int a1, float a2) {  }
void YGNodeStyleSetPaddingPercent(void* a0, int a1, float a2) {  }
YGValue YGNodeStyleGetPadding(void* a0, int a1) { return undefined_value(); }
void YGNodeStyleSetBorder(void* a0, int a1, float a2) {  }
float YGNodeStyleGetBorder(void* a0, int a1) { return NAN; }
void YGNodeStyleSetGap(void* a0, int a1, float a2) {  }
float YGNodeStyleGetGap(void* a0, int a1) { return NAN; }
void YGNodeStyleSetWidth(void* a0, float a1) { if (a0) ((Node*)a0)->width = point(a1); }
void YGNodeStyleSetWidthPercent(void* a0, float a1) { if (a0) ((Node*)a0)->width = percent(a1); }
void YGNodeStyleSetWidthAuto(void* a0) { if (a0) ((Node*)a0)->width = undefined_value(); }
YGValue YGNodeStyleGetWidth(void* a0) { return a0 ? ((Node*)a0)->width : undefined_value(); }
void YGNodeStyleSetHeight(void* a0, float a1) { if (a0) ((Node*)a0)->height = point(a1); }
void YGNodeStyleSetHeightPercent(void* a0, float a1) { if (a0) ((Node*)a0)->height = percent(a1); }
void YGNodeStyleSetHeightAuto(void* a0) { if (a0) ((Node*)a0)->height = undefined_value(); }
YGValue YGNodeStyleGetHeight(void* a0) { return a0 ? ((Node*)a0)->height : undefined_value(); }
void YGNodeStyleSetMinWidth(void* a0, float a1) {  }
void YGNodeStyleSetMinWidthPercent(void* a0, float a1) {  }
YGValue YGNodeStyleGetMinWidth(void* a0) { return undefined_value(); }
void YGNodeStyleSetMinHeight(void* a0, float a1) {  }
void YGNodeStyleSetMinHeightPercent(void* a0, float a1) {  }
YGValue YGNodeStyleGetMinHeight(void* a0) { return undefined_value(); }
void YGNodeStyleSetMaxWidth(void* a0, float a1) {  }
void YGNodeStyleSetMaxWidthPercent(void* a0, float a1) {  }
YGValue YGNodeStyleGetMaxWidth(void* a0) { return undefined_value(); }
void YGNodeStyleSetMaxHeight(void* a0, float a1) {  }
void YGNodeStyleSetMaxHeightPercent(void* a0, float a1) {  }
YGValue YGNodeStyleGetMaxHeight(void* a0) { return undefined_value(); }
void YGNodeStyleSetAspectRatio(void* a0, float a1) {  }
float YGNodeStyleGetAspectRatio(void* a0) { return NAN; }
float YGRoundValueToPixelGrid(double a0, double a1, int a2, int a3) { return (float)(a1 > 0 ? (a2 ? ceil(a0 * a1) : a3 ? floor(a0 * a1) : round(a0 * a1)) / a1 : a0); }
int YGFloatIsUndefined(float a0) { return isnan(a0); }
