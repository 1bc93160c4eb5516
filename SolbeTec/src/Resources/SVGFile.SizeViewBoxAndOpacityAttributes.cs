/*
 * Turns the text of SVG size, preserveAspectRatio, viewBox, href and opacity attributes into typed
 * attribute objects, and gives SVGElement its tree fields and the parsing that fills its attribute
 * collection from an XmlNode. Each attribute class sets parseSucceeded when parsing succeeds and
 * leaves its value untouched when parsing fails. The width, height and preserveAspectRatio
 * constructors that take an element choose a default from the element's runtime type. Gradient
 * fills are resolved by following href links through a dictionary of elements keyed by id.
 * Attributes and stops are merged from the deepest referenced gradient up to the referencing one,
 * and the result is stored in the fill attribute. That fill style, scaled by any opacity
 * attribute, is then added to a style group.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using SolbeTec.Core.Utils;

using System.Xml;

namespace SolbeTec.Resources
{
	public partial class SVGFile
	{
		/// <summary>width of an element</summary>
		public partial class SVGAttribute_width : SVGAttribute
		{
			/// <summary>
			/// Sets a default width according to the element's runtime type name. Filter primitives
			/// default to 100%, filter and mask to 120%, and pattern and unknown types to 0.
			/// GetType().Name returns the short type name, which is what the case labels hold.
			/// </summary>
			public SVGAttribute_width(SVGElement _el)
			{
				// Besides the defaults listed above, foreignObject, image, rect, svg and use start
				// from "auto". Every case goes through Parse, so a default string that SVGLength
				// cannot read leaves width unset and parseSucceeded false.
				type = "width";
				switch (_el.GetType().Name)
				{
					case "SVGElement_feBlend":
						Parse("100%");
						break;
					case "SVGElement_feColorMatrix":
						Parse("100%");
						break;
					case "SVGElement_feComponentTransfer":
						Parse("100%");
						break;
					case "SVGElement_feComposite":
						Parse("100%");
						break;
					case "SVGElement_feConvolveMatrix":
						Parse("100%");
						break;
					case "SVGElement_feDiffuseLighting":
						Parse("100%");
						break;
					case "SVGElement_feDisplacementMap":
						Parse("100%");
						break;
					case "SVGElement_feDropShadow":
						Parse("100%");
						break;
					case "SVGElement_feFlood":
						Parse("100%");
						break;
					case "SVGElement_feGaussianBlur":
						Parse("100%");
						break;
					case "SVGElement_feImage":
						Parse("100%");
						break;
					case "SVGElement_feMerge":
						Parse("100%");
						break;
					case "SVGElement_feMorphology":
						Parse("100%");
						break;
					case "SVGElement_feOffset":
						Parse("100%");
						break;
					case "SVGElement_feSpecularLighting":
						Parse("100%");
						break;
					case "SVGElement_feTile":
						Parse("100%");
						break;
					case "SVGElement_feTurbulence":
						Parse("100%");
						break;
					case "SVGElement_filter":
						Parse("120%");
						break;
					case "SVGElement_foreignObject":
						Parse("auto");
						break;
					case "SVGElement_image":
						Parse("auto");
						break;
					case "SVGElement_mask":
						Parse("120%");
						break;
					case "SVGElement_pattern":
						Parse("0");
						break;
					case "SVGElement_rect":
						Parse("auto");
						break;
					case "SVGElement_svg":
						Parse("auto");
						break;
					case "SVGElement_use":
						Parse("auto");
						break;
					default:
						Parse("0");
						break;
				}
			}
			/// <summary>
			/// Builds the attribute from document text; a null value skips parsing, leaving width
			/// unset and parseSucceeded at its initial value.
			/// </summary>
			public SVGAttribute_width(string _value)
			{
				type = "width";
				Parse(_value);
			}
			/// <summary>
			/// Parses into a fresh SVGLength and assigns it only on success, so a failed parse
			/// keeps any earlier width while parseSucceeded reports the failure; a null value
			/// changes neither.
			/// </summary>
			public void Parse(string _value)
			{
				if (_value != null)
				{
					SVGLength l = new SVGLength();
					parseSucceeded = l.ParseFromString(_value);
					if (parseSucceeded)
					{
						width = l;
					}
				}
			}
		}
		/// <summary>height of an element</summary>
		public class SVGAttribute_height : SVGAttribute
		{
			/// <summary>
			/// Set only by a successful Parse.
			/// </summary>
			public SVGLength height;
			/// <summary>
			/// Chooses the same per-type defaults as the width constructor: 100% for filter
			/// primitives, 120% for filter and mask, auto for foreignObject, image, rect, svg and
			/// use, and 0 for pattern and every other type.
			/// </summary>
			public SVGAttribute_height(SVGElement _el)
			{
				type = "height";
				switch (_el.GetType().Name)
				{
					case "SVGElement_feBlend":
						Parse("100%");
						break;
					case "SVGElement_feColorMatrix":
						Parse("100%");
						break;
					case "SVGElement_feComponentTransfer":
						Parse("100%");
						break;
					case "SVGElement_feComposite":
						Parse("100%");
						break;
					case "SVGElement_feConvolveMatrix":
						Parse("100%");
						break;
					case "SVGElement_feDiffuseLighting":
						Parse("100%");
						break;
					case "SVGElement_feDisplacementMap":
						Parse("100%");
						break;
					case "SVGElement_feDropShadow":
						Parse("100%");
						break;
					case "SVGElement_feFlood":
						Parse("100%");
						break;
					case "SVGElement_feGaussianBlur":
						Parse("100%");
						break;
					case "SVGElement_feImage":
						Parse("100%");
						break;
					case "SVGElement_feMerge":
						Parse("100%");
						break;
					case "SVGElement_feMorphology":
						Parse("100%");
						break;
					case "SVGElement_feOffset":
						Parse("100%");
						break;
					case "SVGElement_feSpecularLighting":
						Parse("100%");
						break;
					case "SVGElement_feTile":
						Parse("100%");
						break;
					case "SVGElement_feTurbulence":
						Parse("100%");
						break;
					case "SVGElement_filter":
						Parse("120%");
						break;
					case "SVGElement_foreignObject":
						Parse("auto");
						break;
					case "SVGElement_image":
						Parse("auto");
						break;
					case "SVGElement_mask":
						Parse("120%");
						break;
					case "SVGElement_pattern":
						Parse("0");
						break;
					case "SVGElement_rect":
						Parse("auto");
						break;
					case "SVGElement_svg":
						Parse("auto");
						break;
					case "SVGElement_use":
						Parse("auto");
						break;
					default:
						Parse("0");
						break;
				}
			}
			public SVGAttribute_height(string _value)
			{
				type = "height";
				Parse(_value);
			}
			/// <summary>
			/// Same rule as width: the field changes only when SVGLength accepts the text.
			/// </summary>
			public void Parse(string _value)
			{
				if (_value != null)
				{
					SVGLength l = new SVGLength();
					parseSucceeded = l.ParseFromString(_value);
					if (parseSucceeded)
					{
						height = l;
					}
				}
			}
		}
		/// <summary> scaling of svg contents </summary>
		public class SVGAttribute_preserveAspectRatio : SVGAttribute
		{
			/// <summary>
			/// Because none is -1, the nine alignments number 0 to 8 in row order with x varying
			/// fastest: xMinYMin is 0, xMaxYMin is 2, xMidYMid is 4 and xMaxYMax is 8.
			/// </summary>
			public enum viewBoxAlignment
			{
				none = -1,
				xMinYMin,
				xMidYMin,
				xMaxYMin,
				xMinYMid,
				xMidYMid,
				xMaxYMid,
				xMinYMax,
				xMidYMax,
				xMaxYMax
			};
			public viewBoxAlignment align;
			/// <summary>
			/// True for meet, false for slice.
			/// </summary>
			public bool meet;
			/// <summary>
			/// Every branch, default included, parses "xMidYMid meet", so each element starts with
			/// centred alignment and meet scaling whatever its type.
			/// </summary>
			public SVGAttribute_preserveAspectRatio(SVGElement _el)
			{
				type = "preserveAspectRatio";
				switch (_el.GetType().ToString())
				{
					case "SVGElement_feImage":
						Parse("xMidYMid meet");
						break;

					case "SVGElement_image":
						Parse("xMidYMid meet");
						break;

					case "SVGElement_marker":
						Parse("xMidYMid meet");
						break;

					case "SVGElement_pattern":
						Parse("xMidYMid meet");
						break;

					case "SVGElement_svg":
						Parse("xMidYMid meet");
						break;

					case "SVGElement_symbol":
						Parse("xMidYMid meet");
						break;

					case "SVGElement_view":
						Parse("xMidYMid meet");
						break;

					default:
						Parse("xMidYMid meet");
						break;
				}
			}
			/// <summary>
			/// A null value skips parsing, so align keeps its default enum value 0 (xMinYMin), meet
			/// stays false and parseSucceeded is unchanged.
			/// </summary>
			public SVGAttribute_preserveAspectRatio(string _value)
			{
				type = "preserveAspectRatio";
				if (_value != null)
				{
					Parse(_value);
				}
			}
			/// <summary>
			/// Reads the alignment keyword from the first space-separated token and the optional
			/// meet or slice keyword from the second, ignoring any further tokens. Example:
			/// "xMaxYMin slice" gives align xMaxYMin and meet false. With only one token, meet
			/// keeps its previous value. An unknown first token is logged, leaves align unchanged
			/// and stops the second token from being read.
			/// </summary>
			public void Parse(string _value)
			{
				if (_value != null)
				{
					string[] args = _value.Split(' ');
					if (args.Length == 0)
					{
						parseSucceeded = false;
						return;
					}
					// Set before the switch so that only the default branches have to clear it.
					parseSucceeded = true;
					switch (args[0])
					{
						case "none":
							align = viewBoxAlignment.none;
							break;
						case "xMinYMin":
							align = viewBoxAlignment.xMinYMin;
							break;
						case "xMidYMin":
							align = viewBoxAlignment.xMidYMin;
							break;
						case "xMaxYMin":
							align = viewBoxAlignment.xMaxYMin;
							break;
						case "xMinYMid":
							align = viewBoxAlignment.xMinYMid;
							break;
						case "xMidYMid":
							align = viewBoxAlignment.xMidYMid;
							break;
						case "xMaxYMid":
							align = viewBoxAlignment.xMaxYMid;
							break;
						case "xMinYMax":
							align = viewBoxAlignment.xMinYMax;
							break;
						case "xMidYMax":
							align = viewBoxAlignment.xMidYMax;
							break;
						case "xMaxYMax":
							align = viewBoxAlignment.xMaxYMax;
							break;
						default:
							StudioConsole.WriteLine("Malformed SVG preserveAspectRatio attribute {0}", _value);
							parseSucceeded = false;
							break;
					}
					if (parseSucceeded)
					{
						if (args.Length > 1)
						{
							switch (args[1])
							{
								case "meet":
									meet = true;
									break;
								case "slice":
									meet = false;
									break;
								default:
									StudioConsole.WriteLine("Malformed SVG preserveAspectRatio attribute {0}", _value);
									parseSucceeded = false;
									break;
							}
						}
					}
				}
			}
		}
		/// <summary>The viewBox (x, y, width, height) attribute (which determines scaling and positioning of child objects)</summary>
		public class SVGAttribute_viewBox : SVGAttribute
		{
			/// <summary>
			/// Holds the numbers in the order they appear in the text; it stays unset, and
			/// parseSucceeded untouched, when ParseArrayOfFloats returns null.
			/// </summary>
			public float[] viewBox;
			public SVGAttribute_viewBox(string _value)
			{
				type = "viewBox";
				if (_value != null)
				{
					float[] _viewBox = ParseArrayOfFloats(_value);
					if (_viewBox != null)
					{
						viewBox = _viewBox;
						parseSucceeded = true;
					}
				}
			}
		}
		/// <summary>href (reference to another element, if this attrib is encountered then pass to all (parent) children for local href resolution)</summary>
		public class SVGAttribute_href : SVGAttribute
		{
			public string href;
			public bool isAnchorRef;
			public SVGAttribute_href(string _value)
			{
				type = "href";
				Parse(_value);
			}
			/// <summary>
			/// Only fragment references are accepted. Surrounding whitespace is trimmed and the
			/// leading # dropped, so " #grad1 " stores "grad1", the form used as a key in the id
			/// dictionary by the gradient code below. Any other text leaves href null and
			/// parseSucceeded unchanged.
			/// </summary>
			public void Parse(string _value)
			{
				if (_value != null)
				{
					string _href = _value.Trim();
					if (_href.Length > 0)
					{
						if (_href.StartsWith("#"))
						{
							href = _href.Substring(1);
							isAnchorRef = true;
							parseSucceeded = true;
						}
					}
				}
			}
		}
		/// <summary>Opacity (alpha) attribute</summary>
		public class SVGAttribute_opacity : SVGAttribute
		{
			/// <summary>
			/// Starts at 1, fully opaque, and keeps that value when the text cannot be parsed,
			/// because the assignment inside the try block never completes.
			/// </summary>
			public float opacity = 1;

			/// <summary>
			/// Used where no opacity is given: full opacity, counted as a successful parse.
			/// </summary>
			public SVGAttribute_opacity()
			{
				type = "opacity";
				opacity = 1;
				parseSucceeded = true;
			}
			public SVGAttribute_opacity(string _value)
			{
				type = "opacity";
				if (_value != null)
				{
					parseSucceeded = true;
					try
					{
						// Single.Parse uses the invariant culture, and the result is clamped to the
						// range 0 to 1. A value such as 1.5 becomes 1.
						opacity = Single.Parse(_value, System.Globalization.CultureInfo.InvariantCulture);
						if (opacity < 0.0f) opacity = 0.0f;
						if (opacity > 1.0f) opacity = 1.0f;
					}
					catch
					{
						// Any exception from Single.Parse ends here; the value is logged and
						// parseSucceeded cleared.
						StudioConsole.WriteLine("Malformed SVG opacity attribute {0}", _value);
						parseSucceeded = false;
					}
				}
			}
		}
		/// <summary>each SVG element is interpreted into a SVGElement instance since these mostly look the same in the current point of view.</summary>
		public partial class SVGElement
		{
			public SVGElement parent;//pointer to the parent svg, if this is null then the current svg is a sibling or the root element
			public SVGElement prevSibling;//pointer to the previous svg at the same level in the tree, if this is null then the current svg is an only child or has no sibling or is the root element
			public SVGElement nextSibling;//pointer to the next svg at the same level in the tree, if this is null then the current svg is an only child or has no sibling or is the root element
			public List<SVGElement> children;//empty list if no children. Children list.
			public SVGAttributeCollection attribs;//attributes list.
			public string type;//type of tag (same as xml internal type)

			/// <summary>
			/// Every element starts detached, with an empty child list and attribute collection;
			/// type stays null until Parse reads a node.
			/// </summary>
			public SVGElement()
			{
				parent = null;
				prevSibling = null;
				nextSibling = null;
				children = new List<SVGElement>();
				attribs = new SVGAttributeCollection();
				type = null;
			}
			/// <summary>
			/// Delegates to SVGFile.ParseAttribute with the attribute's local name, so a prefixed
			/// name such as xlink:href is looked up as href. Attributes for which it returns null
			/// are dropped.
			/// </summary>
			public virtual bool ParseAttribute(XmlAttribute _attr)
			{
				SVGAttribute pattr = SVGFile.ParseAttribute(_attr.LocalName, _attr.Value);
				if (pattr != null)
				{
					attribs.Add(pattr);
					return (true);		//at least 1 attribute has been parsed
				}
				return (false);		//no attribute could be parsed
			}
			/// <summary>
			/// Records the node's local name and offers each XML attribute to ParseAttribute, which
			/// derived element types may override. A failure on one attribute does not stop the
			/// rest, and any non-null node yields true even if no attribute was kept.
			/// </summary>
			public virtual bool Parse(XmlNode _node)
			{
				if (_node == null) return (false);
				type = _node.LocalName;//this is the name of the node as opposed to the complete namespace path name containing prefixes etc
				XmlAttributeCollection xacol = _node.Attributes;
				if (xacol != null)
				{
					for (int i = 0; i < xacol.Count; ++i)
					{
						ParseAttribute(xacol[i]);
					}
				}
				return (true);
			}
			/// <summary>
			/// Only appends to children; parent and sibling links are not set here.
			/// </summary>
			public void AddChild(SVGElement _el)
			{
				children.Add(_el);
			}
			/// <summary>
			/// Builds a linear gradient by following the href chain from _gradel through
			/// _SVGElementsWithID. A cycle, a missing id or an element without href ends the walk.
			/// Because the chain is pushed onto a stack, elements are replayed from the deepest
			/// reference back to _gradel, so the nearest element's attributes overwrite inherited
			/// ones. Example: A references B and B references C; the pop order is C, B, A, so an x1
			/// on A beats one on B.
			/// </summary>
			public SVGFillStyle_linearGradient ConstructLinearGradientFillStyle(SVGElement_linearGradient _gradel, SVGContext _ctx, Dictionary<string, SVGElement> _SVGElementsWithID)
			{
				if (_gradel == null) return (null);
				if (_ctx == null) return (null);
				if (_SVGElementsWithID == null) return (null);
				Stack<SVGElement> stackOfGradElements = new Stack<SVGElement>();
				HashSet<SVGElement> visitedGradElements = new HashSet<SVGElement>();
				stackOfGradElements.Push(_gradel);
				visitedGradElements.Add(_gradel);
				SVGAttribute_href hrefatt = _gradel.attribs.Get("href") as SVGAttribute_href;
				if (hrefatt != null)
				{
					SVGElement elm = null;
					try
					{
						// The dictionary indexer throws KeyNotFoundException for an unknown id; it
						// is turned into null, which ends the chain.
						elm = _SVGElementsWithID[hrefatt.href];
					}
					catch (System.Collections.Generic.KeyNotFoundException)
					{
						elm = null;
					}
					// HashSet.Add returns false for an element already seen, so a loop from A to B
					// and back to A stops after pushing B.
					while ((elm != null) && visitedGradElements.Add(elm))
					{
						stackOfGradElements.Push(elm);
						hrefatt = elm.attribs.Get("href") as SVGAttribute_href;
						if (hrefatt == null) break;
						try
						{
							elm = _SVGElementsWithID[hrefatt.href];
						}
						catch (System.Collections.Generic.KeyNotFoundException)
						{
							elm = null;
						}
					}
				}
				SVGFillStyle_linearGradient gradient = new SVGFillStyle_linearGradient();
				while (stackOfGradElements.Count > 0)
				{//this should now buble all attributes from the referenced elements into the last gradient
					// Each attribute found on the popped element replaces the value set so far;
					// attributes it lacks keep values from deeper elements or the gradient's
					// defaults.
					SVGElement el = stackOfGradElements.Pop();
					SVGAttribute_gradientUnits gatt = el.attribs.Get("gradientUnits") as SVGAttribute_gradientUnits;
					SVGAttribute_gradientTransform gtatt = el.attribs.Get("gradientTransform") as SVGAttribute_gradientTransform;
					SVGAttribute_spreadMethod smatt = el.attribs.Get("spreadMethod") as SVGAttribute_spreadMethod;
					SVGAttribute_x1 x1att = el.attribs.Get("x1") as SVGAttribute_x1;
					SVGAttribute_y1 y1att = el.attribs.Get("y1") as SVGAttribute_y1;
					SVGAttribute_x2 x2att = el.attribs.Get("x2") as SVGAttribute_x2;
					SVGAttribute_y2 y2att = el.attribs.Get("y2") as SVGAttribute_y2;
					if (gatt != null) gradient.gradientUnits = gatt.gradientUnits;
					if (gtatt != null) gradient.gradientTransform = new Matrix4(gtatt.gradientTransform);
					if (smatt != null) gradient.spreadMethod = smatt.spreadMethod;
					if (x1att != null) gradient.x1 = new SVGLength(x1att.x1);
					if (y1att != null) gradient.y1 = new SVGLength(y1att.y1);
					if (x2att != null) gradient.x2 = new SVGLength(x2att.x2);
					if (y2att != null) gradient.y2 = new SVGLength(y2att.y2);
					// Stops are appended from every element in the chain, deepest first, so when A
					// references B and both have stops, B's stops come before A's.
					for (int i = 0; i < el.children.Count; ++i)
					{
						SVGElement chld = el.children[i];
						if (chld is SVGElement_stop)
						{
							SVGElement_stop stop = chld as SVGElement_stop;
							SVGAttributeCollection attribcol = stop.attribs;
							SVGAttribute_style styleattrib = stop.attribs.Get("style") as SVGAttribute_style;
							// When the stop has a style attribute, a merged collection is built
							// with the style's entries first and the stop's own attributes after
							// them, skipping style itself. SVGAttributeCollection.Add decides
							// which entry is kept when both define the same name.
							if (styleattrib != null)
							{
								attribcol = new SVGAttributeCollection();
								foreach (KeyValuePair<string, SVGAttribute> kv in styleattrib.attribs.attribs)
								{//copy srcstop style attribs
									attribcol.Add(kv.Value);
								}
								foreach (KeyValuePair<string, SVGAttribute> kv in stop.attribs.attribs)
								{//added src stop attribs except the style attrib which has already been added previously
									if (kv.Key != "style") attribcol.Add(kv.Value);
								}
							}
							SVGAttribute_offset offset = attribcol.Get("offset") as SVGAttribute_offset;
							SVGAttribute_stop_color color = attribcol.Get("stop-color") as SVGAttribute_stop_color;
							SVGAttribute_stop_opacity opacity = attribcol.Get("stop-opacity") as SVGAttribute_stop_opacity;
							// A stop lacking offset, stop-color or stop-opacity uses a
							// default-constructed attribute of that kind instead of being skipped.
							if (offset == null) offset = new SVGAttribute_offset();
							if (color == null) color = new SVGAttribute_stop_color();
							if (opacity == null) opacity = new SVGAttribute_stop_opacity();
							gradient.AddStop(offset.offset.GetAsPixels(1.0f), color.stop_color, opacity.stop_opacity);
						}
					}
				}
				return (gradient);
			}
			/// <summary>
			/// Works like ConstructLinearGradientFillStyle, with the same href chain walk, override
			/// order and stop merging, but collects cx, cy, r, fx, fy and fr.
			/// </summary>
			public SVGFillStyle_radialGradient ConstructRadialGradientFillStyle(SVGElement_radialGradient _gradel, SVGContext _ctx, Dictionary<string, SVGElement> _SVGElementsWithID)
			{
				if (_gradel == null) return (null);
				if (_ctx == null) return (null);
				if (_SVGElementsWithID == null) return (null);
				Stack<SVGElement> stackOfGradElements = new Stack<SVGElement>();
				HashSet<SVGElement> visitedGradElements = new HashSet<SVGElement>();
				stackOfGradElements.Push(_gradel);
				visitedGradElements.Add(_gradel);
				SVGAttribute_href hrefatt = _gradel.attribs.Get("href") as SVGAttribute_href;
				if (hrefatt != null)
				{
					SVGElement elm = null;
					try
					{
						elm = _SVGElementsWithID[hrefatt.href];
					}
					catch (System.Collections.Generic.KeyNotFoundException)
					{
						elm = null;
					}
					while ((elm != null) && visitedGradElements.Add(elm))
					{
						stackOfGradElements.Push(elm);
						hrefatt = elm.attribs.Get("href") as SVGAttribute_href;
						if (hrefatt == null) break;
						try
						{
							elm = _SVGElementsWithID[hrefatt.href];
						}
						catch (System.Collections.Generic.KeyNotFoundException)
						{
							elm = null;
						}
					}
				}
				SVGFillStyle_radialGradient gradient = new SVGFillStyle_radialGradient();
				// Track whether any element in the chain set fx or fy, since an absent focal point
				// falls back to the centre once all elements are merged.
				bool fxpresent = false;
				bool fypresent = false;
				while (stackOfGradElements.Count > 0)
				{//this should now buble all attributes from the referenced elements into the last gradient
					SVGElement el = stackOfGradElements.Pop();
					SVGAttribute_gradientUnits gatt = el.attribs.Get("gradientUnits") as SVGAttribute_gradientUnits;
					SVGAttribute_gradientTransform gtatt = el.attribs.Get("gradientTransform") as SVGAttribute_gradientTransform;
					SVGAttribute_spreadMethod smatt = el.attribs.Get("spreadMethod") as SVGAttribute_spreadMethod;
					SVGAttribute_cx cxatt = el.attribs.Get("cx") as SVGAttribute_cx;
					SVGAttribute_cy cyatt = el.attribs.Get("cy") as SVGAttribute_cy;
					SVGAttribute_r ratt = el.attribs.Get("r") as SVGAttribute_r;
					SVGAttribute_fx fxatt = el.attribs.Get("fx") as SVGAttribute_fx;
					SVGAttribute_fy fyatt = el.attribs.Get("fy") as SVGAttribute_fy;
					SVGAttribute_fr fratt = el.attribs.Get("fr") as SVGAttribute_fr;

					if (gatt != null) gradient.gradientUnits = gatt.gradientUnits;
					if (gtatt != null) gradient.gradientTransform = new Matrix4(gtatt.gradientTransform);
					if (smatt != null) gradient.spreadMethod = smatt.spreadMethod;
					if (cxatt != null) gradient.cx = new SVGLength(cxatt.cx);
					if (cyatt != null) gradient.cy = new SVGLength(cyatt.cy);
					if (ratt != null) gradient.r = new SVGLength(ratt.r);
					if (fxatt != null)
					{
						gradient.fx = new SVGLength(fxatt.fx);
						fxpresent = true;
					}
					if (fyatt != null)
					{
						gradient.fy = new SVGLength(fyatt.fy);
						fypresent = true;
					}
					if (fratt != null) gradient.fr = new SVGLength(fratt.fr);
					for (int i = 0; i < el.children.Count; ++i)
					{
						SVGElement chld = el.children[i];
						if (chld is SVGElement_stop)
						{
							SVGElement_stop stop = chld as SVGElement_stop;
							SVGAttributeCollection attribcol = stop.attribs;
							SVGAttribute_style styleattrib = stop.attribs.Get("style") as SVGAttribute_style;
							if (styleattrib != null)
							{
								attribcol = new SVGAttributeCollection();
								foreach (KeyValuePair<string, SVGAttribute> kv in styleattrib.attribs.attribs)
								{//copy srcstop style attribs
									attribcol.Add(kv.Value);
								}
								foreach (KeyValuePair<string, SVGAttribute> kv in stop.attribs.attribs)
								{//added src stop attribs except the style attrib which has already been added previously
									if (kv.Key != "style") attribcol.Add(kv.Value);
								}
							}
							SVGAttribute_offset offset = attribcol.Get("offset") as SVGAttribute_offset;
							SVGAttribute_stop_color color = attribcol.Get("stop-color") as SVGAttribute_stop_color;
							SVGAttribute_stop_opacity opacity = attribcol.Get("stop-opacity") as SVGAttribute_stop_opacity;
							if (offset == null) offset = new SVGAttribute_offset();
							if (color == null) color = new SVGAttribute_stop_color();
							if (opacity == null) opacity = new SVGAttribute_stop_opacity();
							gradient.AddStop(offset.offset.GetAsPixels(1.0f), color.stop_color, opacity.stop_opacity);
						}
					}
				}
				// Done after the loop so the fallback uses the merged centre. If B gives cx 0.3, A
				// references B and gives cx 0.7, and neither gives fx, then fx becomes 0.7. fr has
				// no such fallback.
				if (!fxpresent) gradient.fx = new SVGLength(gradient.cx);
				if (!fypresent) gradient.fy = new SVGLength(gradient.cy);
				return (gradient);
			}
			/// <summary>
			/// Replaces the fill or stroke attribute's fillStyle with a gradient built from the
			/// element its href names, returning true only when that replacement happened. It
			/// returns false without changes when the attribute already holds a
			/// SVGFillStyle_gradient or has no href. The same holds when the id is unknown, when
			/// the element is neither a linear nor a radial gradient, or when construction yields
			/// null.
			/// </summary>
			public bool ResolveFillReference(SVGAttribute_fillandstrokebase _fillOrStrokeAttrib, SVGContext _ctx, Dictionary<string, SVGElement> _SVGElementsWithID)
			{
				if (_fillOrStrokeAttrib == null) return (false);//no such element containing this fill style
				if (_fillOrStrokeAttrib.fillStyle is SVGFillStyle_gradient) return (false);//no need to parse actual gradient ref since it has been defined in this attribute.
				if (_ctx == null) return (false);
				if (_SVGElementsWithID == null) return (false);
				if (_fillOrStrokeAttrib.href == null) return (false);//the attrib actually refers to it's content rather than referencing a deeper storage.
				//fetch referenced element which should be a defs element
				SVGElement el = null;
				try
				{
					el = _SVGElementsWithID[_fillOrStrokeAttrib.href];
				}
				catch (System.Collections.Generic.KeyNotFoundException)
				{
					return (false);
				}
				if ((!((el is SVGElement_linearGradient) || (el is SVGElement_radialGradient))))
				{
					return (false);
				}
				if (el is SVGElement_linearGradient)
				{
					SVGFillStyle_linearGradient linearGradient = ConstructLinearGradientFillStyle(el as SVGElement_linearGradient, _ctx, _SVGElementsWithID);
					if (linearGradient == null) return (false);
					_fillOrStrokeAttrib.fillStyle = linearGradient;
				}
				else if (el is SVGElement_radialGradient)
				{
					SVGFillStyle_radialGradient radialGradient = ConstructRadialGradientFillStyle(el as SVGElement_radialGradient, _ctx, _SVGElementsWithID);
					if (radialGradient == null) return (false);
					_fillOrStrokeAttrib.fillStyle = radialGradient;
				}
				return (true);
			}
			/// <summary>
			/// Returns -1 when the style group, context, context attributes, fill attribute or fill
			/// style is missing; otherwise it returns whatever the two-argument overload returns
			/// for the chosen style. A fill reference is resolved first and its result ignored, so
			/// an unresolved reference still proceeds with whatever fillStyle the attribute already
			/// has.
			/// </summary>
			public int AddFillStyleToStyleGroup(GMStyleGroup _styleGroup, SVGContext _ctx, Dictionary<string, SVGElement> _SVGElementsWithID)
			{
				if (_styleGroup == null) return (-1);
				if (_ctx == null) return (-1);
				if (_ctx.attribs == null) return (-1);
				SVGAttribute_fill fill = _ctx.attribs.Get("fill") as SVGAttribute_fill;
				if ((fill != null) && (fill.href != null))
				{
					ResolveFillReference(fill, _ctx, _SVGElementsWithID);
				}
				if ((fill != null) && (fill.fillStyle != null))
				{

					//get the opacity and mix it with the end fillstyle alpha
					SVGAttribute_opacity opacity = _ctx.attribs.Get("opacity") as SVGAttribute_opacity;
					SVGAttribute_fill usefill = null;
					// With an opacity attribute, the fill is cloned and the clone's style opacity
					// is multiplied by it: a style opacity of 0.8 and an opacity of 0.5 give 0.4.
					// Without one, the context's fill attribute is used as is.
					if (opacity != null)
					{
						usefill = new SVGAttribute_fill(fill);//clone constructor
						usefill.fillStyle.opacity *= opacity.opacity;
					}
					else
					{
						usefill = fill;
					}
					return (AddFillStyleToStyleGroup(_styleGroup, usefill.fillStyle));
				}
				return (-1);
			}
		}
	}
}
