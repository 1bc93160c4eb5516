/*
 * Parses SVG attribute text into typed objects: stroke line cap and join keywords, a numeric miter
 * limit and opacity, lengths such as stroke-width, cx, cy, r, fr, fx, fy, rx, ry and pathLength,
 * clip references, inline style declarations and path data. Each attribute class sets its type
 * string and then records in parseSucceeded whether its text was understood. The length classes
 * hand the text to SVGLength.ParseFromString, keep their earlier value when that fails, and log
 * malformed text through the studio console. ParsePath splits the d text at command letters into a
 * list of PathCmd objects. GenerateSubPaths later walks that list in order, and each command
 * extends a shared current subpath and a shared pen position. ParsePath must have run on non-empty
 * text before GenerateSubPaths, because the command list exists only after that.
 */
using System.Collections.Generic;
using Logger = SolbeTec.Core.Utils.StudioConsole;
using Matrix4 = SolbeTec.Core.Utils.Matrix4;
using Vector2 = SolbeTec.Core.Utils.Vector2;

namespace SolbeTec.Resources
{
	public partial class SVGFile
	{
        public partial class SVGAttribute_stroke_linecap : SVGAttribute
        {
            /// <summary>
            /// Keyword values of stroke-linecap. unknown is 0, so it is the default value of the
            /// field and also the marker ParseStrokeLineCap stores for a keyword it does not
            /// recognise.
            /// </summary>
            public enum StrokeLineCap
            {
                unknown = 0,
                butt = 1,
                round = 2,
                square = 3,
            };

            /// <summary>
            /// Maps a keyword to strokeLineCap, ignoring case, and returns whether it was butt,
            /// round or square. For example "Round" stores round and returns true, while "arrow"
            /// stores unknown and returns false. Null and empty text return false before
            /// strokeLineCap is written, so the field keeps its earlier value in those two cases.
            /// </summary>
            private bool ParseStrokeLineCap(string _str)
            {
                if (_str == null)
                {
                    return false;
                }
                if (_str.Length == 0)
                {
                    return false;
                }

                // ToLower makes the match case-insensitive, but surrounding whitespace is not
                // trimmed, so " butt" falls to the default branch and is treated as unknown.
                switch (_str.ToLower())
                {
                    case "butt":
                        strokeLineCap = SVGAttribute_stroke_linecap.StrokeLineCap.butt;
                        break;
                    case "round":
                        strokeLineCap = SVGAttribute_stroke_linecap.StrokeLineCap.round;
                        break;
                    case "square":
                        strokeLineCap = SVGAttribute_stroke_linecap.StrokeLineCap.square;
                        break;
                    default:
                        strokeLineCap = SVGAttribute_stroke_linecap.StrokeLineCap.unknown;
                        break;
                }
                // Success is read back from the stored value rather than tracked separately, so
                // unknown must never be one of the accepted keywords.
                if (strokeLineCap == SVGAttribute_stroke_linecap.StrokeLineCap.unknown)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }

        public class SVGAttribute_stroke_linejoin : SVGAttribute
        {
            /// <summary>
            /// Keyword values of stroke-linejoin. miter_clip stands for the hyphenated keyword
            /// "miter-clip", since an enum name cannot contain a hyphen. unknown is 0 and marks an
            /// unrecognised keyword.
            /// </summary>
            public enum StrokeLineJoin
            {
                unknown = 0,
                arcs = 1,
                bevel = 2,
                miter = 3,
                miter_clip = 4,
                round = 5,
            };
            /// <summary>
            /// Current join style. It stays unknown when the string constructor receives null,
            /// because no parse runs and 0 is the enum default.
            /// </summary>
            public SVGAttribute_stroke_linejoin.StrokeLineJoin strokeLineJoin;

            /// <summary>
            /// Default attribute holding miter, which is the SVG initial value for stroke-linejoin.
            /// It is marked as successfully parsed so it can serve where no attribute was written.
            /// </summary>
            public SVGAttribute_stroke_linejoin()
            {
                type = "stroke-linejoin";

                strokeLineJoin = SVGAttribute_stroke_linejoin.StrokeLineJoin.miter;
                parseSucceeded = true;
            }

            /// <summary>
            /// Parses the given keyword. For null, parseSucceeded is not assigned by this
            /// constructor and strokeLineJoin stays unknown.
            /// </summary>
            public SVGAttribute_stroke_linejoin(string _value)
            {
                type = "stroke-linejoin";

                if (_value != null)
                {
                    parseSucceeded = ParseStrokeLineJoin(_value);
                }
            }

            /// <summary>
            /// Takes the join style and the parse result from another instance. A null source sets
            /// only the type string.
            /// </summary>
            public SVGAttribute_stroke_linejoin(SVGAttribute_stroke_linejoin _other)
            {
                type = "stroke-linejoin";

                if (_other != null)
                {
                    strokeLineJoin = _other.strokeLineJoin;
                    parseSucceeded = _other.parseSucceeded;
                }
            }

            /// <summary>
            /// Uses the same scheme as the line cap parser: null or empty text returns false
            /// without writing the field, and any other text is lowered and matched. Anything
            /// unmatched stores unknown and returns false. For example "MITER-CLIP" becomes
            /// "miter-clip" after ToLower and stores miter_clip.
            /// </summary>
            private bool ParseStrokeLineJoin(string _str)
            {
                if (_str == null)
                {
                    return false;
                }
                if (_str.Length == 0)
                {
                    return false;
                }

                switch (_str.ToLower())
                {
                    case "arcs":
                        strokeLineJoin = SVGAttribute_stroke_linejoin.StrokeLineJoin.arcs;
                        break;
                    case "bevel":
                        strokeLineJoin = SVGAttribute_stroke_linejoin.StrokeLineJoin.bevel;
                        break;
                    case "miter":
                        strokeLineJoin = SVGAttribute_stroke_linejoin.StrokeLineJoin.miter;
                        break;
                    case "miter-clip":
                        strokeLineJoin = SVGAttribute_stroke_linejoin.StrokeLineJoin.miter_clip;
                        break;
                    case "round":
                        strokeLineJoin = SVGAttribute_stroke_linejoin.StrokeLineJoin.round;
                        break;
                    default:
                        strokeLineJoin = SVGAttribute_stroke_linejoin.StrokeLineJoin.unknown;
                        break;
                }
                if (strokeLineJoin == SVGAttribute_stroke_linejoin.StrokeLineJoin.unknown)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }

        public class SVGAttribute_stroke_miterlimit : SVGAttribute
        {
            /// <summary>
            /// Ratio limit for miter joins. 4 is the SVG initial value, and the default constructor
            /// also stores it.
            /// </summary>
            public float stroke_miterlimit = 4;

            public SVGAttribute_stroke_miterlimit()
            {
                type = "stroke-miterlimit";
                stroke_miterlimit = 4;
                parseSucceeded = true;
            }

            /// <summary>
            /// Takes the limit and parse result from the source. A null source leaves the
            /// initializer value of 4.
            /// </summary>
            public SVGAttribute_stroke_miterlimit(SVGAttribute_stroke_miterlimit _other)
            {
                type = "stroke-miterlimit";

                if (_other != null)
                {
                    this.stroke_miterlimit = _other.stroke_miterlimit;
                    this.parseSucceeded = _other.parseSucceeded;
                }
            }

            /// <summary>
            /// Parses a number with the invariant culture, so the decimal separator is always a
            /// period. Values below 1 are raised to 1: "0.5" becomes 1 while "10" stays 10. For
            /// null nothing is assigned, so stroke_miterlimit keeps its initializer value of 4.
            /// </summary>
            public SVGAttribute_stroke_miterlimit(string _value)
            {
                type = "stroke-miterlimit";

                if (_value != null)
                {
                    // parseSucceeded is set to true before the parse, so the catch block is the
                    // only place that reports failure.
                    parseSucceeded = true;
                    try
                    {
                        // float.Parse here uses the invariant culture and throws on bad text. The
                        // catch turns that into a logged failure and parseSucceeded = false.
                        stroke_miterlimit = float.Parse(_value, System.Globalization.CultureInfo.InvariantCulture);
                        // A limit under 1 is clamped to 1 rather than rejected, and parseSucceeded
                        // stays true.
                        if (stroke_miterlimit < 1)
                        {
                            stroke_miterlimit = 1;
                        }
                    }
                    catch
                    {
                        Logger.WriteLine("Malformed SVG stroke-miterlimit attribute {0}", _value);
                        parseSucceeded = false;
                    }
                }
            }
        }

        public class SVGAttribute_stroke_opacity : SVGAttribute
        {
            /// <summary>
            /// Opacity in the range 0 to 1. Fully opaque 1 is both the initializer and the
            /// default-constructor value.
            /// </summary>
            public float stroke_opacity = 1;

            public SVGAttribute_stroke_opacity()
            {
                type = "stroke-opacity";
                stroke_opacity = 1;
                parseSucceeded = true;
            }

            public SVGAttribute_stroke_opacity(SVGAttribute_stroke_opacity _other)
            {
                type = "stroke-opacity";

                if (_other != null)
                {
                    this.stroke_opacity = _other.stroke_opacity;
                    this.parseSucceeded = _other.parseSucceeded;
                }
            }

            /// <summary>
            /// Accepts a plain number or a percentage and clamps the result into 0..1. For null
            /// nothing is assigned and the opacity stays 1.
            /// </summary>
            public SVGAttribute_stroke_opacity(string _value)
            {
                type = "stroke-opacity";

                if (_value != null)
                {
                    parseSucceeded = true;
                    try
                    {
                        // A percent sign at index 1 or later selects percentage mode. For "50%"
                        // perc is 2, Substring(0, 2) is "50" and the result is 0.5, and any text
                        // after the sign is ignored. A leading "%" gives perc 0, so the whole text
                        // goes to the plain parse, which throws and is logged as malformed.
                        int perc = _value.IndexOf("%");
                        if (perc > 0)
                        {
                            stroke_opacity = float.Parse(_value.Substring(0, perc), System.Globalization.CultureInfo.InvariantCulture) / 100f;
                        }
                        else
                        {
                            stroke_opacity = float.Parse(_value, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        // Out-of-range values are clamped without failing: "1.5" becomes 1 and
                        // "-0.2" becomes 0. Likewise "150%" first gives 1.5 and then 1.
                        if (stroke_opacity < 0)
                        {
                            stroke_opacity = 0;
                        }
                        if (stroke_opacity > 1)
                        {
                            stroke_opacity = 1;
                        }
                    }
                    catch
                    {
                        Logger.WriteLine("Malformed SVG stroke-opacity attribute {0}", _value);
                        parseSucceeded = false;
                    }
                }
            }
        }

        public class SVGAttribute_stroke_width : SVGAttribute
        {
            /// <summary>
            /// Parsed width. It is replaced only when a parse succeeds, so a failed parse leaves
            /// the previous length in place.
            /// </summary>
            public SVGLength stroke_width;

            /// <summary>
            /// The default attribute is built by parsing "1", so the default width goes through the
            /// same SVGLength path as written values.
            /// </summary>
            public SVGAttribute_stroke_width()
            {
                type = "stroke-width";
                Parse("1");
            }

            /// <summary>
            /// Takes stroke_width and parseSucceeded from the source. A null source sets nothing
            /// beyond the type string.
            /// </summary>
            public SVGAttribute_stroke_width(SVGAttribute_stroke_width _other)
            {
                type = "stroke-width";

                if (_other != null)
                {
                    this.stroke_width = _other.stroke_width;
                    this.parseSucceeded = _other.parseSucceeded;
                }
            }

            /// <summary>
            /// Any exception from Parse is swallowed here, and parseSucceeded alone decides whether
            /// a malformed-value line is logged. For null input Parse does nothing, so the outcome
            /// depends on the value parseSucceeded already holds.
            /// </summary>
            public SVGAttribute_stroke_width(string _value)
            {
                type = "stroke-width";

                try
                {
                    Parse(_value);
                }
                catch { }
                if (!this.parseSucceeded)
                {
                    Logger.WriteLine("Malformed SVG stroke-width attribute {0}", _value);
                }
            }

            /// <summary>
            /// Parses into a fresh SVGLength and stores it only on success. parseSucceeded is
            /// overwritten by every non-null call, so a later failed call marks the attribute
            /// failed even though the old width is kept.
            /// </summary>
            public void Parse(string _value)
            {
                if (_value != null)
                {
                    SVGLength sl = new SVGLength();
                    parseSucceeded = sl.ParseFromString(_value);

                    if (parseSucceeded)
                    {
                        this.stroke_width = sl;
                    }
                }
            }
        }

        public class SVGAttribute_style : SVGAttribute
        {
            /// <summary>
            /// Declarations found in the style text, each parsed as if it had been written as a
            /// separate attribute.
            /// </summary>
            public SVGAttributeCollection attribs = new SVGAttributeCollection();

            /// <summary>
            /// Parses the style text. For null, parseSucceeded is not assigned here and attribs
            /// stays empty.
            /// </summary>
            public SVGAttribute_style(string _value)
            {
                type = "style";

                if (_value != null)
                {
                    parseSucceeded = ParseStyle(_value);
                }
            }

            /// <summary>
            /// Splits CSS-like style text into declarations and passes each name/value pair to
            /// SVGFile.ParseAttribute. It returns false only for null. Empty text returns true, and
            /// so does text whose declarations are all malformed; each bad declaration is logged
            /// and skipped.
            /// </summary>
            private bool ParseStyle(string _str)
            {
                if (_str == null)
                {
                    return false;
                }
                bool retVal = true;

                if (_str.Length > 0)
                {
                    // Splitting on ';' with trimming and removal of empty entries lets trailing or
                    // doubled semicolons and surrounding spaces through. For example "fill: red; ;
                    // stroke:blue;" gives "fill: red" and "stroke:blue".
                    string[] styles = _str.Split(';', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);

                    for (int i = 0; i < styles.Length; i++)
                    {
                        // A declaration must split on ':' into exactly two non-empty parts, so
                        // "fill: red" gives ["fill", "red"]. A value that itself contains a colon
                        // gives three parts and "fill:" gives one; both are logged instead of
                        // parsed.
                        string[] parse2 = styles[i].Split(':', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
                        if (parse2.Length == 2)
                        {
                            // A null result from ParseAttribute is skipped without logging. Only
                            // non-null attributes are added, in declaration order.
                            SVGAttribute att = SVGFile.ParseAttribute(parse2[0], parse2[1]);
                            if (att != null)
                            {
                                attribs.Add(att);
                            }
                        }
                        else
                        {
                            Logger.WriteLine("Malformed style param {0} in {1}", styles[i], _str);
                        }
                    }
                }

                return retVal;
            }
        }

        public class SVGAttribute_cx : SVGAttribute
        {
            /// <summary>
            /// Horizontal centre coordinate, replaced only when a parse succeeds.
            /// </summary>
            public SVGLength cx;

            /// <summary>
            /// Builds the default for the owning element, chosen by the element's runtime class
            /// name. Circles and ellipses start at "0" and radial gradients at "50%", the middle of
            /// the gradient's box; every other element also gets "0". _el must not be null because
            /// its type is read.
            /// </summary>
            public SVGAttribute_cx(SVGElement _el)
            {
                type = "cx";

                switch (_el.GetType().Name)
                {
                    case "SVGElement_circle":
                        Parse("0");
                        break;
                    case "SVGElement_ellipse":
                        Parse("0");
                        break;
                    case "SVGElement_radialGradient":
                        Parse("50%");
                        break;
                    default:
                        Parse("0");
                        break;
                }
            }
            /// <summary>
            /// Parses written text. Exceptions from Parse are swallowed, and parseSucceeded alone
            /// decides whether a malformed-value line is logged.
            /// </summary>
            public SVGAttribute_cx(string _value)
            {
                type = "cx";

                try
                {
                    Parse(_value);
                }
                catch { }
                if (!this.parseSucceeded)
                {
                    Logger.WriteLine("Malformed SVG cx attribute {0}", _value);
                }
            }

            /// <summary>
            /// Stores the parsed length only when SVGLength accepts the text. A failed parse keeps
            /// the earlier cx but sets parseSucceeded to false.
            /// </summary>
            public void Parse(string _value)
            {
                if (_value != null)
                {
                    SVGLength sl = new SVGLength();
                    parseSucceeded = sl.ParseFromString(_value);

                    if (parseSucceeded)
                    {
                        this.cx = sl;
                    }
                }
            }
        }

        public class SVGAttribute_cy : SVGAttribute
        {
            /// <summary>
            /// Vertical centre coordinate, kept unchanged when a later parse fails.
            /// </summary>
            public SVGLength cy;

            /// <summary>
            /// Uses the same defaults as cx: "50%" for a radial gradient and "0" for circles,
            /// ellipses and anything else. This keeps the two centre coordinates of a default
            /// gradient matched.
            /// </summary>
            public SVGAttribute_cy(SVGElement _el)
            {
                type = "cy";

                switch (_el.GetType().Name)
                {
                    case "SVGElement_circle":
                        Parse("0");
                        break;
                    case "SVGElement_ellipse":
                        Parse("0");
                        break;
                    case "SVGElement_radialGradient":
                        Parse("50%");
                        break;
                    default:
                        Parse("0");
                        break;
                }
            }
            public SVGAttribute_cy(string _value)
            {
                type = "cy";

                try
                {
                    Parse(_value);
                }
                catch { }
                if (!this.parseSucceeded)
                {
                    Logger.WriteLine("Malformed SVG cy attribute {0}", _value);
                }
            }

            /// <summary>
            /// Null text leaves both cy and parseSucceeded unchanged. Other text replaces cy only
            /// when SVGLength accepts it.
            /// </summary>
            public void Parse(string _value)
            {
                if (_value != null)
                {
                    SVGLength sl = new SVGLength();
                    parseSucceeded = sl.ParseFromString(_value);


                    if (parseSucceeded)
                    {
                        this.cy = sl;
                    }
                }
            }
        }

        public class SVGAttribute_r : SVGAttribute
        {
            /// <summary>
            /// Radius length, replaced only on a successful parse.
            /// </summary>
            public SVGLength r;

            /// <summary>
            /// Radius defaults are "0" for a circle and "50%" for a radial gradient. Ellipses have
            /// no case here and fall through the default branch to "0".
            /// </summary>
            public SVGAttribute_r(SVGElement _el)
            {
                type = "r";

                switch (_el.GetType().Name)
                {
                    case "SVGElement_circle":
                        Parse("0");
                        break;
                    case "SVGElement_radialGradient":
                        Parse("50%");
                        break;
                    default:
                        Parse("0");
                        break;
                }
            }
            /// <summary>
            /// Exceptions from Parse are swallowed, and parseSucceeded decides whether a malformed
            /// line is logged.
            /// </summary>
            public SVGAttribute_r(string _value)
            {
                type = "r";

                try
                {
                    Parse(_value);
                }
                catch { }
                if (!this.parseSucceeded)
                {
                    Logger.WriteLine("Malformed SVG r attribute {0}", _value);
                }
            }

            public void Parse(string _value)
            {
                if (_value != null)
                {
                    SVGLength sl = new SVGLength();
                    parseSucceeded = sl.ParseFromString(_value);

                    if (parseSucceeded)
                    {
                        this.r = sl;
                    }
                }
            }
        }

        public class SVGAttribute_fr : SVGAttribute
        {
            /// <summary>
            /// Focal radius length.
            /// </summary>
            public SVGLength fr;

            /// <summary>
            /// Every branch parses "0", so the result does not depend on the element passed in. _el
            /// is still dereferenced and must not be null.
            /// </summary>
            public SVGAttribute_fr(SVGElement _el)
            {
                type = "fr";

                switch (_el.GetType().ToString())
                {
                    case "SVGElement_radialGradient":
                        Parse("0");
                        break;
                    default:
                        Parse("0");
                        break;
                }
            }

            /// <summary>
            /// The string form parses written text and logs when parseSucceeded ends up false,
            /// after swallowing any exception from Parse.
            /// </summary>
            public SVGAttribute_fr(string _value)
            {
                type = "fr";

                try
                {
                    Parse(_value);
                }
                catch { }
                if (!this.parseSucceeded)
                {
                    Logger.WriteLine("Malformed SVG fr attribute {0}", _value);
                }
            }

            /// <summary>
            /// Keeps the earlier fr when SVGLength rejects the text, and skips both fields for
            /// null.
            /// </summary>
            public void Parse(string _value)
            {
                if (_value != null)
                {
                    SVGLength sl = new SVGLength();
                    parseSucceeded = sl.ParseFromString(_value);

                    if (parseSucceeded)
                    {
                        this.fr = sl;
                    }
                }
            }
        }

        public class SVGAttribute_fx : SVGAttribute
        {
            /// <summary>
            /// Focal point x coordinate.
            /// </summary>
            public SVGLength fx;

            /// <summary>
            /// Built only from written text; unlike cx there is no constructor here that supplies
            /// an element-based default.
            /// </summary>
            public SVGAttribute_fx(string _value)
            {
                type = "fx";

                try
                {
                    Parse(_value);
                }
                catch { }
                if (!this.parseSucceeded)
                {
                    Logger.WriteLine("Malformed SVG fx attribute {0}", _value);
                }
            }

            /// <summary>
            /// Follows the same store-on-success rule as the other lengths.
            /// </summary>
            public void Parse(string _value)
            {
                if (_value != null)
                {
                    SVGLength sl = new SVGLength();
                    parseSucceeded = sl.ParseFromString(_value);

                    if (parseSucceeded)
                    {
                        this.fx = sl;
                    }
                }
            }
        }

        public class SVGAttribute_fy : SVGAttribute
        {
            /// <summary>
            /// Focal point y coordinate.
            /// </summary>
            public SVGLength fy;

            /// <summary>
            /// Also built only from written text, and it logs when the parse does not succeed.
            /// </summary>
            public SVGAttribute_fy(string _value)
            {
                type = "fy";

                try
                {
                    Parse(_value);
                }
                catch { }
                if (!this.parseSucceeded)
                {
                    Logger.WriteLine("Malformed SVG fy attribute {0}", _value);
                }
            }

            public void Parse(string _value)
            {
                if (_value != null)
                {
                    SVGLength sl = new SVGLength();
                    parseSucceeded = sl.ParseFromString(_value);

                    if (parseSucceeded)
                    {
                        this.fy = sl;
                    }
                }
            }
        }

        public class SVGAttribute_pathLength : SVGAttribute
        {
            /// <summary>
            /// Author-given total path length as an SVGLength.
            /// </summary>
            public SVGLength pathLength;

            /// <summary>
            /// Does the null check, the SVGLength parse and the store-on-success step inline rather
            /// than through a Parse method. Exceptions are swallowed, and the parse result decides
            /// whether the malformed line is logged.
            /// </summary>
            public SVGAttribute_pathLength(string _value)
            {
                type = "pathLength";

                try
                {
                    if (_value != null)
                    {
                        SVGLength sl = new SVGLength();
                        parseSucceeded = sl.ParseFromString(_value);

                        if (parseSucceeded)
                        {
                            this.pathLength = sl;
                        }
                    }
                }
                catch { }
                if (!this.parseSucceeded)
                {
                    Logger.WriteLine("Malformed SVG pathLength attribute {0}", _value);
                }
            }
        }

        public class SVGAttribute_clipPathUnits : SVGAttribute
        {
            /// <summary>
            /// Raw keyword, stored as written without validation.
            /// </summary>
            public string clipPathUnits;

            /// <summary>
            /// Every branch stores "userSpaceOnUse", the SVG initial value, whatever the element.
            /// parseSucceeded is not assigned by this constructor.
            /// </summary>
            public SVGAttribute_clipPathUnits(SVGElement _el)
            {
                type = "clipPathUnits";

                switch (_el.GetType().ToString())
                {
                    case "SVGElement_clipPath":
                        clipPathUnits = "userSpaceOnUse";
                        break;
                    default:
                        clipPathUnits = "userSpaceOnUse";
                        break;
                }
            }
            /// <summary>
            /// Any non-null text is accepted verbatim and counts as a successful parse, including
            /// misspelt keywords. Null leaves clipPathUnits null.
            /// </summary>
            public SVGAttribute_clipPathUnits(string _value)
            {
                type = "clipPathUnits";

                if (_value != null)
                {
                    clipPathUnits = _value;
                    parseSucceeded = true;
                }
            }
        }

        public class SVGAttribute_clip_path : SVGAttribute
        {
            /// <summary>
            /// Fragment id of the referenced clip path, without the "url(#" prefix or the closing
            /// parenthesis.
            /// </summary>
            public string url;
            /// <summary>
            /// Starts as the identity matrix. The string constructor never changes it, and the copy
            /// constructor takes it from the source.
            /// </summary>
            public Matrix4 transform = Matrix4.Identity;

            /// <summary>
            /// Parses a reference such as "url(#clip1)". parseSucceeded is set only on success, so
            /// other forms such as "none" leave it at its existing value.
            /// </summary>
            public SVGAttribute_clip_path(string _value)
            {
                type = "clip-path";

                Parse(_value);
            }

            /// <summary>
            /// Takes url and transform from the source. A null source leaves url null and transform
            /// at identity.
            /// </summary>
            public SVGAttribute_clip_path(SVGAttribute_clip_path _src)
            {
                type = "clip-path";

                if (_src != null)
                {
                    url = new string(_src.url);
                    transform = _src.transform;
                }
            }

            /// <summary>
            /// Trims the text, requires the exact case-sensitive prefix "url(#", and cuts up to the
            /// first ')'. For "  url(#clip1) " trimming gives "url(#clip1)", the ')' is at index
            /// 10, and Substring(5, 10 - 5) yields "clip1". A missing ')' leaves url and
            /// parseSucceeded untouched.
            /// </summary>
            public void Parse(string _value)
            {
                if (_value != null)
                {
                    string str = _value.Trim();
                    if (str.Length > 0)
                    {
                        if (str.StartsWith("url(#"))
                        {
                            int index = str.IndexOf(")");
                            if (index >= 0)
                            {
                                url = str.Substring(5, index - 5);
                                parseSucceeded = true;
                            }
                        }
                    }
                }
            }
        }

        public class SVGAttribute_rx : SVGAttribute
        {
            /// <summary>
            /// Horizontal corner or ellipse radius.
            /// </summary>
            public SVGLength rx;

            /// <summary>
            /// Every branch parses "auto", so the element type does not change the default. Whether
            /// "auto" counts as a valid length is decided by SVGLength.ParseFromString.
            /// </summary>
            public SVGAttribute_rx(SVGElement _el)
            {
                type = "rx";

                switch (_el.GetType().ToString())
                {
                    case "SVGElement_ellipse":
                        Parse("auto");
                        break;
                    case "SVGElement_rect":
                        Parse("auto");
                        break;
                    default:
                        Parse("auto");
                        break;
                }
            }
            /// <summary>
            /// Exceptions from Parse are swallowed, and parseSucceeded decides whether a malformed
            /// line is logged.
            /// </summary>
            public SVGAttribute_rx(string _value)
            {
                type = "rx";

                try
                {
                    Parse(_value);
                }
                catch { }
                if (!this.parseSucceeded)
                {
                    Logger.WriteLine("Malformed SVG rx attribute {0}", _value);
                }
            }

            /// <summary>
            /// Stores the new length only when SVGLength accepts it, so an earlier rx survives a
            /// failed parse.
            /// </summary>
            public void Parse(string _value)
            {
                if (_value != null)
                {
                    SVGLength sl = new SVGLength();
                    parseSucceeded = sl.ParseFromString(_value);

                    if (parseSucceeded)
                    {
                        this.rx = sl;
                    }
                }
            }
        }

        public class SVGAttribute_ry : SVGAttribute
        {
            /// <summary>
            /// Vertical corner or ellipse radius.
            /// </summary>
            public SVGLength ry;

            /// <summary>
            /// Mirrors the rx default: each branch parses "auto".
            /// </summary>
            public SVGAttribute_ry(SVGElement _el)
            {
                type = "ry";

                switch (_el.GetType().ToString())
                {
                    case "SVGElement_ellipse":
                        Parse("auto");
                        break;
                    case "SVGElement_rect":
                        Parse("auto");
                        break;
                    default:
                        Parse("auto");
                        break;
                }
            }
            public SVGAttribute_ry(string _value)
            {
                type = "ry";

                try
                {
                    Parse(_value);
                }
                catch { }
                if (!this.parseSucceeded)
                {
                    Logger.WriteLine("Malformed SVG ry attribute {0}", _value);
                }
            }

            /// <summary>
            /// Null text changes nothing. Otherwise parseSucceeded follows SVGLength, and ry is
            /// replaced only on success.
            /// </summary>
            public void Parse(string _value)
            {
                if (_value != null)
                {
                    SVGLength sl = new SVGLength();
                    parseSucceeded = sl.ParseFromString(_value);

                    if (parseSucceeded)
                    {
                        this.ry = sl;
                    }
                }
            }
        }

        public partial class SVGAttribute_d : SVGAttribute
        {
            /// <summary>
            /// Commands in source order, one object per drawing step. The list stays null until
            /// ParsePath receives non-empty text.
            /// </summary>
            public List<PathCmd> path;

            /// <summary>
            /// Parses the path data immediately. Number-parsing exceptions are not caught here, so
            /// malformed numbers propagate to whoever constructs the attribute.
            /// </summary>
            public SVGAttribute_d(string _value)
            {
                type = "d";

                if (_value != null)
                {
                    parseSucceeded = ParsePath(_value);
                }
            }

            /// <summary>
            /// Turns SVG path data into PathCmd objects. It returns false for null or empty text,
            /// or when no command letter occurs. Otherwise it returns true, even if some segments
            /// were logged as malformed and skipped. Each call with non-empty text replaces path
            /// with a new list.
            /// </summary>
            public bool ParsePath(string _path)
            {
                if (_path == null)
                {
                    return false;
                }
                if (_path.Length == 0)
                {
                    return false;
                }

                path = new List<PathCmd>();

                // The twenty path command letters. 'e' and 'E' are not in the set, so exponents
                // such as "1e-3" stay inside a number's text.
                char[] key = new char[] { 'M', 'm', 'L', 'l', 'H', 'h', 'V', 'v', 'C', 'c', 'S', 's', 'Q', 'q', 'T', 't', 'A', 'a', 'Z', 'z' };

                // Text before the first command letter is ignored. With no letter at all the
                // method returns false, leaving path as an empty list.
                int i = _path.IndexOfAny(key);
                if (i >= 0)
                {
                    // Each pass handles one segment: the command letter at i plus all text up to
                    // the next command letter. Tracing "M10 20 30 40Z": first i is 0, next is 11
                    // and nums is "10 20 30 40". Then i is 11, next is -1 and nums is empty. Then
                    // i becomes the length and the loop ends.
                    while ((_path.Length - i) > 0)
                    {
                        char cmd = _path[i];

                        string nums = null;
                        int next = _path.IndexOfAny(key, i + 1);
                        if (next >= 0)
                        {
                            nums = _path.Substring(i + 1, next - (i + 1));
                        }
                        else
                        {
                            nums = _path.Substring(i + 1);
                        }

                        // ParseValueList splits the segment into number strings. A null result
                        // skips the whole segment unless the command is Z or z, which take no
                        // numbers and are handled anyway.
                        string[] args = SVGFile.ParseValueList(nums);
                        if ((args == null) && ((cmd != 'Z') && (cmd != 'z')))
                        {
                            if (next >= 0)
                            {
                                i = next;
                            }
                            else
                            {
                                i = _path.Length;
                            }
                            continue;
                        }

                        switch (cmd)
                        {
                            case 'M':
                            case 'm':
                                // MoveTo needs a non-empty, even count of numbers. Otherwise the
                                // segment is logged and produces no commands, and parsing moves on
                                // to the next letter.
                                if (((args.Length == 0) || ((args.Length % 2) != 0)))
                                {
                                    Logger.WriteLine("Path MoveTo {0} malformed", nums);
                                }
                                else
                                {
                                    PathCmd_MoveTo pc_moveto = new PathCmd_MoveTo();

                                    // Numbers are read with NumberStyles.Float and the
                                    // invariant culture. A value that fails to
                                    // parse throws out of ParsePath.
                                    pc_moveto.x = float.Parse(args[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
                                    pc_moveto.y = float.Parse(args[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);

                                    // Only the lowercase letter marks the command as relative to
                                    // the current position.
                                    if (cmd == 'm')
                                    {
                                        pc_moveto.relative = true;
                                    }

                                    path.Add(pc_moveto);

                                    // In SVG, extra coordinate pairs after a moveto are implicit
                                    // linetos, and here they inherit the moveto's relative flag.
                                    // For "M10 20 30 40" args has 4 entries and num_pairs is 2, so
                                    // the loop adds one LineTo at k = 2 that reads 30 and 40.
                                    int num_pairs = args.Length / 2;
                                    if (num_pairs > 1)
                                    {
                                        for (int j = 1; j < num_pairs; j++)
                                        {
                                            int k = j * 2;

                                            PathCmd_LineTo pc_lineto = new PathCmd_LineTo();

                                            pc_lineto.x = float.Parse(args[k], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
                                            pc_lineto.y = float.Parse(args[k + 1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);

                                            if (cmd == 'm')
                                            {
                                                pc_lineto.relative = true;
                                            }

                                            path.Add(pc_lineto);
                                        }
                                    }
                                }
                                break;
                            case 'L':
                            case 'l':
                                // Every pair becomes its own LineTo, so "L1 2 3 4" adds two. An
                                // odd count such as "L1 2 3" drops the whole segment, not just the
                                // unpaired number.
                                if (((args.Length == 0) || ((args.Length % 2) != 0)))
                                {
                                    Logger.WriteLine("Path LineTo {0} malformed", nums);
                                }
                                else
                                {
                                    int num_pairs = args.Length / 2;
                                    for (int j = 0; j < num_pairs; j++)
                                    {
                                        int k = j * 2;

                                        PathCmd_LineTo pc_lineto = new PathCmd_LineTo();

                                        pc_lineto.x = float.Parse(args[k], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
                                        pc_lineto.y = float.Parse(args[k + 1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);

                                        if (cmd == 'l')
                                        {
                                            pc_lineto.relative = true;
                                        }

                                        path.Add(pc_lineto);
                                    }
                                }
                                break;
                            case 'H':
                            case 'h':
                                // H takes one number per step, so any non-zero count is valid; "h5
                                // 5" adds two relative horizontal steps of 5.
                                if (args.Length == 0)
                                {
                                    Logger.WriteLine("Path Horizontal LineTo {0} malformed", nums);
                                }
                                else
                                {
                                    int num_pairs = args.Length;
                                    for (int j = 0; j < num_pairs; j++)
                                    {
                                        PathCmd_LineHorizontal pc_lineh = new PathCmd_LineHorizontal();

                                        pc_lineh.x = float.Parse(args[j], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);

                                        if (cmd == 'h')
                                        {
                                            pc_lineh.relative = true;
                                        }

                                        path.Add(pc_lineh);
                                    }
                                }
                                break;
                            case 'V':
                            case 'v':
                                // Mirrors the H case, with y in place of x and one vertical step
                                // per number.
                                if (args.Length == 0)
                                {
                                    Logger.WriteLine("Path Vertical LineTo {0} malformed", nums);
                                }
                                else
                                {
                                    int num_pairs = args.Length;
                                    for (int j = 0; j < num_pairs; j++)
                                    {
                                        PathCmd_LineVertical pc_linev = new PathCmd_LineVertical();

                                        pc_linev.y = float.Parse(args[j], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);

                                        if (cmd == 'v')
                                        {
                                            pc_linev.relative = true;
                                        }

                                        path.Add(pc_linev);
                                    }
                                }
                                break;
                            case 'C':
                            case 'c':
                                // A cubic segment takes six numbers per curve, two control points
                                // and the end point, stored in x[0..2] and y[0..2]. Twelve numbers
                                // give two curves, while seven are rejected as a whole.
                                if (((args.Length == 0) || ((args.Length % 6) != 0)))
                                {
                                    Logger.WriteLine("Path CubicBezierCurve {0} malformed", nums);
                                }
                                else
                                {
                                    int num_pairs = args.Length / 6;
                                    for (int j = 0; j < num_pairs; j++)
                                    {
                                        int k = j * 6;

                                        PathCmd_CubicBezier pc_cube = new PathCmd_CubicBezier();

                                        // The x and y arrays are indexed directly, so
                                        // PathCmd_CubicBezier must provide at least three slots in
                                        // each.
                                        pc_cube.x[0] = float.Parse(args[k], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
                                        pc_cube.y[0] = float.Parse(args[k + 1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
                                        pc_cube.x[1] = float.Parse(args[k + 2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
                                        pc_cube.y[1] = float.Parse(args[k + 3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
                                        pc_cube.x[2] = float.Parse(args[k + 4], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
                                        pc_cube.y[2] = float.Parse(args[k + 5], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);

                                        if (cmd == 'c')
                                        {
                                            pc_cube.relative = true;
                                        }

                                        path.Add(pc_cube);
                                    }
                                }
                                break;
                            case 'S':
                            case 's':
                                // S carries four numbers per curve, as SVG defines for the smooth
                                // form: the second control point and the end point, stored in
                                // slots 0 and 1. smooth marks that the first control point is not
                                // among the stored values.
                                if (((args.Length == 0) || ((args.Length % 4) != 0)))
                                {
                                    Logger.WriteLine("Path smooth CubicBezierCurve {0} malformed", nums);
                                }
                                else
                                {
                                    int num_pairs = args.Length / 4;
                                    for (int j = 0; j < num_pairs; j++)
                                    {
                                        int k = j * 4;

                                        PathCmd_CubicBezier pc_cube = new PathCmd_CubicBezier();
                                        pc_cube.smooth = true;

                                        pc_cube.x[0] = float.Parse(args[k], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
                                        pc_cube.y[0] = float.Parse(args[k + 1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
                                        pc_cube.x[1] = float.Parse(args[k + 2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
                                        pc_cube.y[1] = float.Parse(args[k + 3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);

                                        if (cmd == 's')
                                        {
                                            pc_cube.relative = true;
                                        }

                                        path.Add(pc_cube);
                                    }
                                }
                                break;
                            case 'Q':
                            case 'q':
                                // A quadratic curve has its control point in slot 0 and its end
                                // point in slot 1, four numbers per curve.
                                if (((args.Length == 0) || ((args.Length % 4) != 0)))
                                {
                                    Logger.WriteLine("Path QuadraticBezierCurve {0} malformed", nums);
                                }
                                else
                                {
                                    int num_pairs = args.Length / 4;
                                    for (int j = 0; j < num_pairs; j++)
                                    {
                                        int k = j * 4;

                                        PathCmd_QuadraticBezier pc_qube = new PathCmd_QuadraticBezier();

                                        pc_qube.x[0] = float.Parse(args[k], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
                                        pc_qube.y[0] = float.Parse(args[k + 1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
                                        pc_qube.x[1] = float.Parse(args[k + 2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
                                        pc_qube.y[1] = float.Parse(args[k + 3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);

                                        if (cmd == 'q')
                                        {
                                            pc_qube.relative = true;
                                        }

                                        path.Add(pc_qube);
                                    }
                                }
                                break;
                            case 'T':
                            case 't':
                                // T gives only an end point per curve, stored in slot 0 of a
                                // smooth PathCmd_QuadraticBezier, so it takes two numbers per
                                // curve.
                                if (((args.Length == 0) || ((args.Length % 2) != 0)))
                                {
                                    Logger.WriteLine("Path smooth QuadraticBezierCurve {0} malformed", nums);
                                }
                                else
                                {
                                    int num_pairs = args.Length / 2;
                                    for (int j = 0; j < num_pairs; j++)
                                    {
                                        int k = j * 2;

                                        PathCmd_QuadraticBezier pc_cube = new PathCmd_QuadraticBezier();
                                        pc_cube.smooth = true;

                                        pc_cube.x[0] = float.Parse(args[k], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
                                        pc_cube.y[0] = float.Parse(args[k + 1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);

                                        if (cmd == 't')
                                        {
                                            pc_cube.relative = true;
                                        }

                                        path.Add(pc_cube);
                                    }
                                }
                                break;
                            case 'A':
                            case 'a':
                                // An arc takes seven numbers: the two radii, the x-axis rotation,
                                // the two flags and the end point. For example "A5 5 0 1 0 10 10"
                                // yields one arc with large_arc_flag 1 and sweep_flag 0.
                                if (((args.Length == 0) || ((args.Length % 7) != 0)))
                                {
                                    Logger.WriteLine("Path EllipticalArcCurve {0} malformed", nums);
                                }
                                else
                                {
                                    int num_pairs = args.Length / 7;
                                    for (int j = 0; j < num_pairs; j++)
                                    {
                                        int k = j * 7;

                                        PathCmd_EllipticalArcCurve pc_ellip = new PathCmd_EllipticalArcCurve();

                                        pc_ellip.rx = float.Parse(args[k], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
                                        pc_ellip.ry = float.Parse(args[k + 1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
                                        pc_ellip.angle = float.Parse(args[k + 2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
                                        // The flags are parsed as integers with
                                        // NumberStyles.Integer, so a value written like "1.0"
                                        // throws instead of being read as a flag.
                                        pc_ellip.large_arc_flag = int.Parse(args[k + 3], System.Globalization.NumberStyles.Integer);
                                        pc_ellip.sweep_flag = int.Parse(args[k + 4], System.Globalization.NumberStyles.Integer);
                                        pc_ellip.x = float.Parse(args[k + 5], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
                                        pc_ellip.y = float.Parse(args[k + 6], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);

                                        if (cmd == 'a')
                                        {
                                            pc_ellip.relative = true;
                                        }

                                        path.Add(pc_ellip);
                                    }
                                }
                                break;
                            case 'Z':
                            case 'z':
                                {
                                    // Z takes no numbers. Any text after it up to the next letter
                                    // is ignored.
                                    PathCmd_ClosePath pc_close = new PathCmd_ClosePath();
                                    path.Add(pc_close);
                                }
                                break;
                        }

                        // Advances to the next command letter, or past the end when this was the
                        // last segment; this is the only step that moves i for a handled segment.
                        if (next >= 0)
                        {
                            i = next;
                        }
                        else
                        {
                            i = _path.Length;
                        }
                    }
                }
                else
                {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Flattens the command list into subpaths. Commands run in order and share, by
            /// reference, the subpath being built and the pen position, which starts at (0, 0);
            /// each command also receives the command before it. After all commands have run,
            /// CalcProperties runs once per subpath. _lineSubPaths is always returned as null. path
            /// must not be null, so ParsePath must have run on non-empty text first.
            /// </summary>
            public List<SubPath> GenerateSubPaths(float _scaledPrecision, out List<SubPath> _lineSubPaths)
            {
                float currPosX = 0;
                float currPosY = 0;

                List<SubPath> resultPaths = new List<SubPath>();
                SubPath currPath = null;
                PathCmd prevCmd = null;

                for (int i = 0; i < path.Count; i++)
                {
                    // The bool returned by AddToSubPath is not checked. A command that declines,
                    // such as a LineTo with no open subpath, adds nothing and the loop continues.
                    path[i].AddToSubPath(
                        resultPaths,
                        ref currPath,
                        ref currPosX,
                        ref currPosY,
                        prevCmd,
                        _scaledPrecision
                        );

                    // prevCmd is updated even for commands that added nothing, so each command
                    // sees its immediate predecessor in the list.
                    prevCmd = path[i];
                }

                // Runs only after the whole list has been processed, so every subpath is complete
                // when its properties are computed.
                for (int i = 0; i < resultPaths.Count; i++)
                {
                    resultPaths[i].CalcProperties();
                }

                _lineSubPaths = null;
                return resultPaths;
            }

            /// <summary>
            /// Base type of one path step. relative chooses between offsets from the current
            /// position (lowercase letters) and absolute coordinates (uppercase).
            /// </summary>
            public class PathCmd
            {
                public bool relative;

                public PathCmd()
                {
                    relative = false;
                }

                /// <summary>
                /// Hook each command overrides to append its geometry. The current subpath and the
                /// position are passed by ref, so a command can start a new subpath or move the pen
                /// for the commands after it. The base version changes nothing and reports success.
                /// </summary>
                public virtual bool AddToSubPath(
                    List<SubPath> _subPaths,
                    ref SubPath _currPath,
                    ref float _currPosX,
                    ref float _currPosY,
                    PathCmd _prevCmd,
                    float _precision
                    )
                {
                    return true;
                }
            }

            public class PathCmd_MoveTo : PathCmd
            {
                public float x;
                public float y;

                public PathCmd_MoveTo()
                {
                    x = 0;
                    y = 0;
                }

                /// <summary>
                /// Opens a fresh subpath and adds it to the list before moving the pen, without
                /// adding a point; the first LineTo adds the start point later. So "M0 0 M5 5 L6 6"
                /// yields two subpaths: the first stays empty and the second holds (5, 5) and (6,
                /// 6).
                /// </summary>
                public override bool AddToSubPath(
                    List<SubPath> _subPaths,
                    ref SubPath _currPath,
                    ref float _currPosX,
                    ref float _currPosY,
                    PathCmd _prevCmd,
                    float _precision
                    )
                {
                    _currPath = new SubPath();
                    _subPaths.Add(_currPath);

                    if (relative)
                    {
                        // A relative move offsets from the current position. For the first command
                        // of a path that position is the (0, 0) start, so "m3 4" lands at (3, 4).
                        _currPosX += x;
                        _currPosY += y;
                    }
                    else
                    {
                        _currPosX = x;
                        _currPosY = y;
                    }

                    return true;
                }
            }

            public class PathCmd_LineTo : PathCmd
            {
                public float x;
                public float y;

                public PathCmd_LineTo()
                {
                    x = 0;
                    y = 0;
                }

                public override bool AddToSubPath(
                    List<SubPath> _subPaths,
                    ref SubPath _currPath,
                    ref float _currPosX,
                    ref float _currPosY,
                    PathCmd _prevCmd,
                    float _precision
                    )
                {
                    // Without an open subpath, meaning no MoveTo came before, the line is refused
                    // and the pen position stays unchanged.
                    if (_currPath == null)
                    {
                        return false;
                    }

                    // The start point of the subpath is added here, from the pen position the
                    // MoveTo left behind. For "M10 10 l5 0" this adds (10, 10); the relative step
                    // then moves the pen to (15, 10) and adds that point.
                    if (_currPath.points.Count == 0)
                    {
                        _currPath.AddPointIfDifferent(new Vector2(_currPosX, _currPosY));
                    }

                    if (relative)
                    {
                        _currPosX += x;
                        _currPosY += y;
                    }
                    else
                    {
                        _currPosX = x;
                        _currPosY = y;
                    }

                    // The new pen position becomes the next point of the current subpath, through
                    // AddPointIfDifferent.
                    _currPath.AddPointIfDifferent(new Vector2(_currPosX, _currPosY));

                    return true;
                }
            }
        }
    }
}
