/*
 * Parses SVG attribute text into typed objects and groups them, with depth counters and view
 * settings, into a context object. Each SVGAttribute subclass takes its raw string in a
 * constructor, stores the parsed value, sets its own type key and reports the outcome in
 * parseSucceeded. Most subclasses also have a no-argument constructor with a default value and a
 * copy constructor. SVGAttributeCollection keys attributes by that type string, so a later
 * attribute of the same kind replaces an earlier one. Transform text is split into single
 * operations, each turned into a Matrix4 and multiplied into one product, and SVGLength turns a
 * number with a unit suffix into pixels through SVG_DPI.
 */
using System.Collections.Generic;
using SolbeTec.Core.Utils;
using System;
using System.Diagnostics.CodeAnalysis;

namespace SolbeTec.Resources
{
    public partial class SVGFile
    {
        private partial class PointRefComparer : EqualityComparer<PointRef>
        {
            /// <summary>
            /// Hashes only the integer parts of the two coordinates, so points whose coordinates
            /// truncate to the same integers, such as (2.3, 5.9) and (2.7, 5.1), always hash alike.
            /// Mirrored points stay apart: (1,0) gives 0x00010000 ^ 0 = 65536, while (0,1) gives 0
            /// ^ 1 = 1, where a plain x ^ y would give 1 for both.
            /// </summary>
            public override int GetHashCode([DisallowNull] PointRef _pr)
            {
                // Cantor pairing function is unsuitable for this purpose.
                // It does better to swap x/y coords, halves of the bits, and xor the results.
                // We intentionally use 'unsigned' to get sensible shifting.
                uint x = (uint)(int)_pr.posX;
                uint y = (uint)(int)_pr.posY;
                // Swap halves of x:
                x = (((x << 16) & 0xffff0000) | ((x >> 16) & 0x0000ffff));
                // The cast back to int keeps all 32 bits; it is unchecked by default, so a high
                // bit makes the hash negative instead of throwing.
                return (int)(x ^ y);
            }
        }
        /// <summary>
        /// Pairs one Classification value with an integer index; the constructor simply stores its
        /// two arguments.
        /// </summary>
        public class PointClassification
        {
            public enum Classification
            {
                unknown = -1,
                shared = 0,
                inside = 1,
                outside = 2
            }
            public Classification classification;
            public int indexInOtherSubPath;

            public PointClassification(Classification _classification, int _indexInOtherSubPath)
            {
                this.classification = _classification;
                this.indexInOtherSubPath = _indexInOtherSubPath;
            }
        }
        /// <summary>
        /// The default constructor starts with an empty attribute collection, all four counters at
        /// zero, an identity viewTransform and a zero-sized view rectangle.
        /// </summary>
        public class SVGContext
        {
            public SVGAttributeCollection attribs;

            // Increases each time a <def> tag is encountered... but we may not need this:
            public int defs_depth;
            // Increases each time a <clipPath> tag is encountered... but we may not need this:
            public int clip_depth;
            // Insresases each time a <clipPath> atribute is encountered. Clip geometry is parsed but not used.
            public int clip_attrib_depth;

            public int use_depth;

            public Matrix4 viewTransform;
            public float viewX = 0;
            public float viewY = 0;
            public float viewWidth = 0;
            public float viewHeight = 0;

            public SVGContext()
            {
                attribs = new SVGAttributeCollection();
                defs_depth = 0;
                clip_depth = 0;
                clip_attrib_depth = 0;
                use_depth = 0;

                viewTransform = Matrix4.Identity;
                viewX = 0;
                viewY = 0;
                viewWidth = 0;
                viewHeight = 0;
            }
            /// <summary>
            /// The new collection is a fresh dictionary holding the same attribute objects. Adding
            /// or replacing an entry in the copy leaves _ctx untouched, but changing a field of a
            /// shared attribute object shows in both. _ctx must not be null.
            /// </summary>
            public SVGContext(SVGContext _ctx)
            {
                attribs = new SVGAttributeCollection(_ctx.attribs);
                defs_depth = _ctx.defs_depth;
                clip_depth = _ctx.clip_depth;
                clip_attrib_depth = _ctx.clip_attrib_depth;
                use_depth = _ctx.use_depth;
                viewTransform = new Matrix4(_ctx.viewTransform);
                viewX = _ctx.viewX;
                viewY = _ctx.viewY;
                viewWidth = _ctx.viewWidth;
                viewHeight = _ctx.viewHeight;
            }
        }
        /// <summary>
        /// The default length is 0 with unknown units, which GetAsPixels turns into 0.
        /// </summary>
        public class SVGLength
        {
            public float value;
            public SVGUnits units;
            public SVGLength()
            {
                value = 0;
                units = SVGUnits.unknown;
            }
            /// <summary>
            /// ParseFromString does not catch parse errors, so a number that float.Parse rejects
            /// makes this constructor throw; null leaves the defaults.
            /// </summary>
            public SVGLength(string _str)
            {
                ParseFromString(_str);
            }
            /// <summary>
            /// A null _other leaves both fields at their default values.
            /// </summary>
            public SVGLength(SVGLength _other)
            {
                if (_other != null)
                {
                    value = _other.value;
                    units = _other.units;
                }
            }
            /// <summary>
            /// Looks for each unit suffix in a fixed order and takes the first one found anywhere
            /// in the string; the text before it is the number. Example "12.5mm": no "px" or "cm",
            /// "mm" at index 4, so units = mm and value = float.Parse("12.5") = 12.5. A string with
            /// no known suffix, such as "10", is read whole as pixels. Returns false only for null;
            /// an unparsable number throws from float.Parse.
            /// </summary>
            public bool ParseFromString(string _str)
            {
                if (_str == null)
                    return false;
                int indexOfUnits = -1;
                if ((indexOfUnits = _str.IndexOf("px")) > -1)
                    units = SVGUnits.px;
                else if ((indexOfUnits = _str.IndexOf("cm")) > -1)
                    units = SVGUnits.cm;
                else if ((indexOfUnits = _str.IndexOf("mm")) > -1)
                    units = SVGUnits.mm;
                else if ((indexOfUnits = _str.IndexOf("Q")) > -1)
                    units = SVGUnits.q;
                else if ((indexOfUnits = _str.IndexOf("in")) > -1)
                    units = SVGUnits.@in;
                else if ((indexOfUnits = _str.IndexOf("pc")) > -1)
                    units = SVGUnits.pc;
                else if ((indexOfUnits = _str.IndexOf("pt")) > -1)
                    units = SVGUnits.pt;
                else if ((indexOfUnits = _str.IndexOf("%")) > -1)
                    units = SVGUnits.percent;
                else if ((indexOfUnits = _str.IndexOf("auto")) > -1)
                    units = SVGUnits.auto;
                else
                    units = SVGUnits.px;
                // set value:
                if (units == SVGUnits.auto)
                {
                    // auto carries no number, so any digits alongside it are ignored.
                    value = 0;
                }
                else if (indexOfUnits > 0)
                {
                    // Only the text before the suffix is parsed, using the current culture's
                    // number format.
                    value = float.Parse(_str.Substring(0, indexOfUnits));
                }
                else
                {
                    // Reached when no suffix was found, or when the suffix is at index 0; in that
                    // case the whole string, unit included, goes to float.Parse, which throws.
                    value = float.Parse(_str);
                }
                return true;
            }

            // to test if length is relative, check if _valueToScale is zero:
            public float GetAsPixels(float _valueToScale = 0)
            {
                // Absolute units are scaled from inches, so one inch in any unit gives SVG_DPI
                // pixels: 2.54cm, 25.4mm, 101.6Q, 6pc and 72pt all return SVG_DPI. percent and
                // auto depend on _valueToScale: with 200, 50% gives 100 and auto gives 200. With
                // the default 0 both give 0, and unknown units also give 0.
                switch (units)
                {
                    case SVGUnits.px:
                        return value;
                    case SVGUnits.cm:
                        return value * SVG_DPI / 2.54f;
                    case SVGUnits.mm:
                        return value * SVG_DPI / 25.4f;
                    case SVGUnits.q:
                        return value * SVG_DPI / (25.4f * 4);
                    case SVGUnits.@in:
                        return value * SVG_DPI;
                    case SVGUnits.pc:
                        return value * SVG_DPI / 6;
                    case SVGUnits.pt:
                        return value * SVG_DPI / 72;
                    case SVGUnits.percent:
                        return (value / 100.0f) * _valueToScale;
                    case SVGUnits.auto:
                        return _valueToScale;
                    default:
                        return 0;
                }
            }
        }

        /// <summary>
        /// Base for the attribute classes below. type is the key that SVGAttributeCollection files
        /// the attribute under, and parseSucceeded starts false, so an attribute built from null
        /// reports failure.
        /// </summary>
        public class SVGAttribute
        {
            public string type;
            public bool parseSucceeded = false;
        }
        /// <summary>
        /// Holds at most one attribute per type string.
        /// </summary>
        public class SVGAttributeCollection
        {
            public Dictionary<string, SVGAttribute> attribs;
            public SVGAttributeCollection()
            {
                attribs = new Dictionary<string, SVGAttribute>();
            }

            /// <summary>
            /// The new dictionary refers to the same attribute objects as _src; a null _src throws.
            /// </summary>
            public SVGAttributeCollection(SVGAttributeCollection _src)
            {
                attribs = new Dictionary<string, SVGAttribute>();
                foreach (KeyValuePair<string, SVGAttribute> kv in _src.attribs)
                {
                    attribs.Add(kv.Key, kv.Value);
                }
            }

            /// <summary>
            /// Removing first keeps Dictionary.Add from throwing on a duplicate key, so the
            /// attribute added last for a type wins. A null type makes the dictionary throw
            /// ArgumentNullException.
            /// </summary>
            public void Add(SVGAttribute _attrib)
            {
                if (attribs.ContainsKey(_attrib.type))
                {
                    attribs.Remove(_attrib.type);
                }
                attribs.Add(_attrib.type, _attrib);
            }
            /// <summary>
            /// Returns null when no attribute of that type is stored. Callers must check for null
            /// and cast to the subclass that matches the key.
            /// </summary>
            public SVGAttribute Get(string _type)
            {
                SVGAttribute attrib = null;
                if (attribs.TryGetValue(_type, out attrib))
                {
                    return (attrib);
                }
                return (null);
            }
        }
        /// <summary>
        /// Any non-null value succeeds, including an empty string; null leaves id null and
        /// parseSucceeded false.
        /// </summary>
        public class SVGAttribute_id : SVGAttribute
        {
            public string id;
            public SVGAttribute_id(string _value)
            {
                type = "id";
                if (_value != null)
                {
                    id = _value;
                    this.parseSucceeded = true;
                }
            }
        }

        public class SVGAttribute_transform : SVGAttribute
        {
            /// <summary>
            /// Identity is the starting value, so an attribute built from null, empty or wholly
            /// unrecognised text acts as no transform.
            /// </summary>
            public Matrix4 transform = Matrix4.Identity;
            public SVGAttribute_transform()
            {
                type = "transform";
            }

            /// <summary>
            /// Only the matrix is copied. parseSucceeded stays false on the new object, and a null
            /// _src leaves identity.
            /// </summary>
            public SVGAttribute_transform(SVGAttribute_transform _src)
            {
                type = "transform";
                if (_src != null)
                {
                    transform = _src.transform;
                }
            }

            /// <summary>
            /// Combine puts this transform on the left (this × other) and CombinePre puts it on the
            /// right (other × this). A caller's choice decides which matrix comes first in the
            /// product; a null argument leaves the transform unchanged.
            /// </summary>
            public void Combine(SVGAttribute_transform _other)
            {
                if (_other != null)
                {
                    transform = Matrix4.Mult(this.transform, _other.transform);
                }
            }

            public void CombinePre(SVGAttribute_transform _other)
            {
                if (_other != null)
                {
                    transform = Matrix4.Mult(_other.transform, this.transform);
                }
            }

            /// <summary>
            /// ParseTransform returns false only for null, so parseSucceeded is true for every
            /// non-null string, even when parts of it were malformed and logged.
            /// </summary>
            public SVGAttribute_transform(string _value)
            {
                type = "transform";
                if (_value != null)
                {
                    parseSucceeded = ParseTransform(_value);
                }
            }
            /// <summary>
            /// Reads matrix(a b c d e f) as a→M11, b→M12, c→M21, d→M22, e→M41, f→M42, with the rest
            /// left at identity. Example: matrix(1,0,0,1,10,20) gives identity with 10 and 20 in
            /// M41 and M42, the translation slots. _mat is written only after all six numbers
            /// parse, so on any failure the caller's matrix stays as it was.
            /// </summary>
            private bool ParseMatrixTransform(ref Matrix4 _mat, string _str)
            {
                if (_str == null)
                    return false;
                char[] seperators = { ' ', ',' };
                string[] toks = _str.Split(seperators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                // Spaces and commas both separate numbers and empty tokens are dropped, so "1, 0
                // ,0,1,10,20" still gives six tokens; any other count is rejected.
                if (toks.Length != 6)
                {
                    StudioConsole.WriteLine("Malformed matrix transform {0}", _str);
                    return (false);
                }

                Matrix4 mat = Matrix4.Identity;
                try
                {
                    // OpenTK's Matrix4 is in ROW major order, which means each element
                    // displayed on a separate row, group of 4 are the vector components,
                    // so element [1,0] for example is 1st row, 2nd element
                    // but DX style is COLUMN major, which means each element displayed on a separate
                    // row, group of 4 are the bytes in the same vector component. So to construct
                    // the matrix we need to transpose.
                    // load with transposed elements here to compensate, loaded column by column in proper DX style:
                    mat.M11 = float.Parse(toks[0]); // note mix M11,M21 here
                    mat.M12 = float.Parse(toks[1]);
                    mat.M21 = float.Parse(toks[2]);
                    mat.M22 = float.Parse(toks[3]);
                    mat.M41 = float.Parse(toks[4]);
                    mat.M42 = float.Parse(toks[5]);
                }
                catch
                {
                    StudioConsole.WriteLine("Malformed matrix transform {0}", _str);
                    return (false);
                }
                _mat = mat;
                return (true);
            }
            /// <summary>
            /// A missing ty defaults to 0, so translate(5) equals translate(5,0); the z translation
            /// is always 0.
            /// </summary>
            private bool ParseTranslateTransform(ref Matrix4 _mat, string _str)
            {
                if (_str == null)
                    return false;
                char[] seperators = { ' ', ',' };
                string[] toks = _str.Split(seperators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (toks.Length != 1 && toks.Length != 2)
                {
                    StudioConsole.WriteLine("Malformed translate transform {0}", _str);
                    return (false);
                }
                float tx, ty;
                try
                {
                    tx = float.Parse(toks[0]);
                    if (toks.Length == 2)
                        ty = float.Parse(toks[1]);
                    else
                        ty = 0;
                }
                catch
                {
                    StudioConsole.WriteLine("Malformed translate transform {0}", _str);
                    return (false);
                }
                _mat = Matrix4.CreateTranslation(tx, ty, 0);
                return (true);
            }
            /// <summary>
            /// One number scales both axes evenly: scale(2) becomes CreateScale(2, 2, 1), and the z
            /// scale stays 1.
            /// </summary>
            private bool ParseScaleTransform(ref Matrix4 _mat, string _str)
            {
                if (_str == null)
                    return false;
                char[] seperators = { ' ', ',' };
                string[] toks = _str.Split(seperators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (toks.Length != 1 && toks.Length != 2)  // both [sx,sy] and [s] are valid
                {
                    StudioConsole.WriteLine("Malformed scale transform {0}", _str);
                    return (false);
                }
                float sx, sy;
                try
                {
                    sx = float.Parse(toks[0]);
                    if (toks.Length == 2)
                        sy = float.Parse(toks[1]); // [sx,sy]
                    else
                        sy = sx; // [s] case. Use sx for y
                }
                catch
                {
                    StudioConsole.WriteLine("Malformed scale transform {0}", _str);
                    return (false);
                }
                _mat = Matrix4.CreateScale(sx, sy, 1);
                return (true);
            }

            /// <summary>
            /// Converts the angle from degrees and rotates about z. With a centre, the result is
            /// the product translate(-cx,-cy) × rotate × translate(cx,cy), built left to right.
            /// With points multiplied as row vectors, as the M41/M42 translation layout implies,
            /// this moves the centre to the origin, rotates, and moves it back.
            /// </summary>
            private bool ParseRotateTransform(ref Matrix4 _mat, string _str)
            {
                if (_str == null)
                    return false;
                char[] seperators = { ' ', ',' };
                string[] toks = _str.Split(seperators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (toks.Length != 1 && toks.Length != 3) // [a] and [a,cx,cy] are valid
                {
                    StudioConsole.WriteLine("Malformed rotate transform {0}", _str);
                    return (false);
                }
                float rotAngle = 0;
                float cpX = 0;
                float cpY = 0;
                bool needsTranslate = false;
                try
                {
                    rotAngle = float.Parse(toks[0]);
                    if (toks.Length == 3)
                    {
                        cpX = float.Parse(toks[1]);
                        cpY = float.Parse(toks[2]);
                        needsTranslate = true;
                    }
                }
                catch
                {
                    StudioConsole.WriteLine("Malformed rotate transform {0}", _str);
                    return (false);
                }
                Matrix4 rotMat = Matrix4.CreateRotationZ(MathHelper.DegreesToRadians(rotAngle));
                if (needsTranslate)
                {
                    Matrix4 preMat = Matrix4.CreateTranslation(-cpX, -cpY, 0);
                    Matrix4 postMat = Matrix4.CreateTranslation(cpX, cpY, 0);
                    Matrix4 finalRotMat = Matrix4.Mult(preMat, rotMat);
                    finalRotMat = Matrix4.Mult(finalRotMat, postMat);
                    _mat = finalRotMat;
                }
                else
                {
                    _mat = rotMat;
                }
                return (true);
            }
            /// <summary>
            /// The whole argument is parsed as one number, with no token splitting. Angles at or
            /// beyond ±90 degrees are logged, and the method still returns true without writing
            /// _mat, so the caller's identity stands. Otherwise tan(angle) goes into Row1.X (M21);
            /// skewX(45) puts 1 there.
            /// </summary>
            private bool ParseSkewXTransform(ref Matrix4 _mat, string _str)
            {
                if (_str == null)
                    return false;
                float skewAngle = 0;
                try
                {
                    skewAngle = float.Parse(_str);
                }
                catch
                {
                    StudioConsole.WriteLine("Malformed skewX param {0}", _str);
                    return (false);
                }
                Matrix4 m = new Matrix4(Matrix4.Identity);
                if (skewAngle <= -90 || skewAngle >= 90)
                {
                    StudioConsole.WriteLine("SkewX param {0} out of range", _str);
                    return (true);
                }
                float t = (float)Math.Tan((skewAngle / 180.0) * Math.PI);
                // we specify TRANSPOSED form that OpenTK needs:
                m.Row1.X = t;
                _mat = m;
                return (true);
            }
            /// <summary>
            /// Works like ParseSkewXTransform, but the tangent goes into Row0.Y (M12); skewY(45)
            /// puts 1 there.
            /// </summary>
            private bool ParseSkewYTransform(ref Matrix4 _mat, string _str)
            {
                if (_str == null)
                    return false;
                float skewAngle = 0;
                try
                {
                    skewAngle = float.Parse(_str);
                }
                catch
                {
                    StudioConsole.WriteLine("Malformed skewY param {0}", _str);
                    return (false);
                }
                Matrix4 m = new Matrix4(Matrix4.Identity);
                if (skewAngle <= -90 || skewAngle >= 90)
                {
                    StudioConsole.WriteLine("SkewY param {0} out of range", _str);
                    return (true);
                }
                float t = (float)Math.Tan((skewAngle / 180.0) * Math.PI);
                // we specify TRANSPOSED form that OpenTK needs:
                m.Row0.Y = t;
                _mat = m;
                return (true);
            }
            /// <summary>
            /// Splits the text at each ')' and then each piece at '(' into a name and an argument.
            /// Example "translate(10,20) scale(2)": the pieces are "translate(10,20" and "scale(2",
            /// which split into ["translate","10,20"] and ["scale","2"]. Each piece's matrix is
            /// multiplied on the left of the running product, identity → T → S×T, so the last
            /// operation listed ends up leftmost.
            /// </summary>
            private bool ParseTransform(string _str)
            {
                if (_str == null)
                {
                    return false;
                }
                // An empty string skips all parsing, keeps the current transform and still returns
                // true.
                if (_str.Length > 0)
                {
                    Matrix4 combinedMatrix = Matrix4.Identity;
                    string[] tranformStrs = _str.Split(')', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    for (int i = 0; i < tranformStrs.Length; i++)
                    {
                        // m starts as identity and the sub-parsers' return values are ignored. An
                        // unknown name, a malformed argument or an out-of-range skew therefore
                        // each contributes identity instead of stopping the parse.
                        Matrix4 m = Matrix4.Identity;
                        string[] t = tranformStrs[i].Split('(', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                        // A piece that does not split into exactly two parts, such as "rotate("
                        // with nothing after it, is logged and skipped.
                        if (t.Length == 2)
                        {
                            // Matching is case-sensitive and exact. A comma between operations
                            // stays in the name, for example ",scale", and then matches no case.
                            switch (t[0])
                            {
                                case "matrix":
                                    ParseMatrixTransform(ref m, t[1]);
                                    break;
                                case "translate":
                                    ParseTranslateTransform(ref m, t[1]);
                                    break;
                                case "scale":
                                    ParseScaleTransform(ref m, t[1]);
                                    break;
                                case "rotate":
                                    ParseRotateTransform(ref m, t[1]);
                                    break;
                                case "skewX":
                                    ParseSkewXTransform(ref m, t[1]);
                                    break;
                                case "skewY":
                                    ParseSkewYTransform(ref m, t[1]);
                                    break;
                            }
                            // Combine upwards. THEORY: Each transform is applied to the top of the stack,
                            // E.g. matrix(0.931368, -0.275808, 0.275808, 0.931368, -40, -21.5)scale(0.199309)
                            // parses as [scale]*[matrix] => matrix applied first, then scale.
                            combinedMatrix = Matrix4.Mult(m, combinedMatrix);
                        }
                        else
                        {
                            StudioConsole.WriteLine("Malformed transform param {0} in {1}", tranformStrs[i], _str);
                        }
                    }
                    // Assigned once, after every piece is processed; it replaces any earlier value
                    // instead of combining with it.
                    this.transform = combinedMatrix;
                }
                return (true);
            }


        }
        /// <summary>
        /// Shared by fill and stroke. These base constructors set no type; each subclass assigns it
        /// after calling them. Depending on the text, fillStyle, href or both are set, and a url
        /// reference with nothing after it leaves fillStyle null.
        /// </summary>
        public class SVGAttribute_fillandstrokebase : SVGAttribute
        {
            public SVGFillStyle fillStyle;
            public string href;
            public SVGAttribute_fillandstrokebase(string _value)
            {
                if (_value != null)
                {
                    this.parseSucceeded = ParseFillStyle(_value);
                }
            }
            public SVGAttribute_fillandstrokebase(SVGAttribute_fillandstrokebase _other)
            {
                if (_other != null)
                {
                    if (_other.fillStyle != null)
                    {
                        // Copies through the style's runtime type and a constructor that takes
                        // that style, so each SVGFillStyle subclass in use needs such a
                        // constructor or Activator.CreateInstance throws MissingMethodException.
                        this.fillStyle = (SVGFillStyle)Activator.CreateInstance(_other.fillStyle.GetType(), _other.fillStyle);
                    }
                    this.href = _other.href;
                    this.parseSucceeded = _other.parseSucceeded;
                }
            }
            /// <summary>
            /// Checks in this order: "none" anywhere in the text, even inside a url, gives the none
            /// style; then url(#id) with an optional fallback after ')'; otherwise the whole string
            /// is a colour. Null and empty strings return false.
            /// </summary>
            private bool ParseFillStyle(string _str)
            {
                if (_str == null)
                    return false;
                if (_str.Length == 0)
                    return (false);
                if (_str.IndexOf("none") != -1)
                {
                    fillStyle = new SVGFillStyle_none();
                    return (true);
                }
                int first = -1;
                if ((first = _str.IndexOf("url(#")) != -1)
                {
                    // 5 skips the five characters of "url(#". Example "url(#grad1) red": first =
                    // 0, start = 5, end = 10, href = "grad1".
                    int start = first + 5;
                    int end = _str.IndexOf(")", start);
                    if (end >= 0)
                    {
                        href = _str.Substring(start, end - start);
                        parseSucceeded = true;
                        // Text after ')' is a fallback paint. In the example, end 10 < 14, so "
                        // red" goes to ParseColour. When ')' is the last character there is no
                        // fallback, and fillStyle stays null.
                        if (end < _str.Length - 1)
                        {
                            string fs = _str.Substring(end + 1);
                            if (fs.IndexOf("none") != -1)
                            {
                                fillStyle = new SVGFillStyle_none();
                            }
                            else
                            {
                                uint rgba = ParseColour(fs);
                                fillStyle = new SVGFillStyle_rgba();
                                (fillStyle as SVGFillStyle_rgba).rgba = rgba;
                            }
                        }
                    }
                    else
                    {
                        StudioConsole.WriteLine("Malformed fill attribute {0}", _str);
                        return false;
                    }
                    return true;
                }
                // With no "none" and no url, the whole string goes to ParseColour, and the method
                // reports success whatever that returns.
                uint rgba2 = ParseColour(_str);
                fillStyle = new SVGFillStyle_rgba();
                (fillStyle as SVGFillStyle_rgba).rgba = rgba2;
                return true;
            }
        }
        public class SVGAttribute_fill : SVGAttribute_fillandstrokebase
        {
            /// <summary>
            /// Sets the key to "fill" after the base constructor has already parsed the value.
            /// </summary>
            public SVGAttribute_fill(string _value) : base(_value)
            {
                type = "fill";
            }

            public SVGAttribute_fill(SVGAttribute_fill _other) : base(_other)
            {
                type = "fill";
            }
        }
        /// <summary>
        /// Text is matched case-insensitively. unknown is 0 and is also the enum default, so an
        /// attribute built from null reads unknown.
        /// </summary>
        public class SVGAttribute_fill_rule : SVGAttribute
        {
            public enum FillRule
            {
                unknown = 0,
                nonzero = 1,
                evenodd = 2,
            }

            public FillRule fillRule;

            public SVGAttribute_fill_rule(string _value)
            {
                type = "fill-rule";
                if (_value != null)
                {
                    parseSucceeded = ParseFillRule(_value);
                }
            }
            public SVGAttribute_fill_rule(SVGAttribute_fill_rule _other)
            {
                type = "fill-rule";
                if (_other != null)
                {
                    fillRule = _other.fillRule;
                    parseSucceeded = _other.parseSucceeded;
                }
            }
            private bool ParseFillRule(string _str)
            {
                if (_str == null)
                    return false;
                if (_str.Length == 0)
                    return (false);
                switch (_str.ToLower())
                {
                    case "nonzero":
                        fillRule = FillRule.nonzero;
                        break;
                    case "evenodd":
                        fillRule = FillRule.evenodd;
                        break;
                    default:
                        fillRule = FillRule.unknown;
                        break;
                }
                // Any other text, such as "even-odd", stores unknown and reports failure.
                if (fillRule == FillRule.unknown)
                    return false;
                return true;
            }

        }
        /// <summary>
        /// Parses the same two keywords as SVGAttribute_fill_rule into a separate enum kept under
        /// the "clip-rule" key.
        /// </summary>
        public class SVGAttribute_clip_rule : SVGAttribute
        {
            public enum ClipRule
            {
                unknown = 0,
                nonzero = 1,
                evenodd = 2,
            }

            public ClipRule clipRule;

            public SVGAttribute_clip_rule(string _value)
            {
                type = "clip-rule";
                if (_value != null)
                {
                    parseSucceeded = ParseClipRule(_value);
                }
            }
            public SVGAttribute_clip_rule(SVGAttribute_clip_rule _other)
            {
                type = "clip-rule";
                if (_other != null)
                {
                    clipRule = _other.clipRule;
                    parseSucceeded = _other.parseSucceeded;
                }
            }
            private bool ParseClipRule(string _str)
            {
                if (_str == null)
                    return false;
                if (_str.Length == 0)
                    return (false);
                switch (_str.ToLower())
                {
                    case "nonzero":
                        clipRule = ClipRule.nonzero;
                        break;
                    case "evenodd":
                        clipRule = ClipRule.evenodd;
                        break;
                    default:
                        clipRule = ClipRule.unknown;
                        break;
                }
                if (clipRule == ClipRule.unknown)
                    return false;
                return true;
            }
        }
        public class SVGAttribute_gradientUnits : SVGAttribute
        {
            public enum GradientUnits
            {
                unknown = 0,
                userSpaceOnUse = 1,
                objectBoundingBox = 2
            }

            public GradientUnits gradientUnits;

            /// <summary>
            /// Supplies a ready default of objectBoundingBox, marked as parsed.
            /// </summary>
            public SVGAttribute_gradientUnits()
            {
                type = "gradientUnits";
                gradientUnits = GradientUnits.objectBoundingBox;
                parseSucceeded = true;
            }

            public SVGAttribute_gradientUnits(string _value)
            {
                type = "gradientUnits";
                if (_value != null)
                {
                    parseSucceeded = ParseGradientUnits(_value);
                }
            }
            public SVGAttribute_gradientUnits(SVGAttribute_gradientUnits _other)
            {
                type = "gradientUnits";
                if (_other != null)
                {
                    gradientUnits = _other.gradientUnits;
                    parseSucceeded = _other.parseSucceeded;
                }
            }

            /// <summary>
            /// Lowercasing first lets "userSpaceOnUse" and "USERSPACEONUSE" both match.
            /// </summary>
            private bool ParseGradientUnits(string _str)
            {
                if (_str == null)
                    return false;
                if (_str.Length == 0)
                    return (false);
                switch (_str.ToLower())
                {
                    case "userspaceonuse":
                        gradientUnits = GradientUnits.userSpaceOnUse;
                        break;
                    case "objectboundingbox":
                        gradientUnits = GradientUnits.objectBoundingBox;
                        break;
                    default:
                        gradientUnits = GradientUnits.unknown;
                        break;
                }
                if (gradientUnits == GradientUnits.unknown)
                    return false;
                return true;
            }

        }
        /// <summary>
        /// Uses SVGAttribute_transform's parser, so the same operation syntax and the same
        /// left-multiplying order apply.
        /// </summary>
        public class SVGAttribute_gradientTransform : SVGAttribute
        {
            public Matrix4 gradientTransform = Matrix4.Identity;
            public SVGAttribute_gradientTransform()
            {
                type = "gradientTransform";
                this.parseSucceeded = true;
            }
            public SVGAttribute_gradientTransform(string _value)
            {
                type = "gradientTransform";
                if (_value != null)
                {
                    parseSucceeded = ParseGradientTransform(_value);
                }
            }
            public SVGAttribute_gradientTransform(SVGAttribute_gradientTransform _other)
            {
                type = "gradientTransform";
                if (_other != null)
                {
                    gradientTransform = _other.gradientTransform;
                    parseSucceeded = _other.parseSucceeded;
                }
            }

            private bool ParseGradientTransform(string _str)
            {
                if (_str == null)
                    return false;
                // An empty string fails here, whereas SVGAttribute_transform accepts it as
                // identity.
                if (_str.Length == 0)
                    return (false);
                SVGAttribute_transform t = new SVGAttribute_transform(_str);
                if (t.parseSucceeded)
                {
                    gradientTransform = t.transform;
                }
                // That parser fails only on null, so any non-empty string succeeds, and each
                // malformed piece just leaves identity in its place.
                return t.parseSucceeded;
            }
        }
        public class SVGAttribute_spreadMethod : SVGAttribute
        {
            public enum SpreadMethod
            {
                unknown = 0,
                pad = 1,
                reflect = 2,
                repeat = 3
            }

            public SpreadMethod spreadMethod;
            /// <summary>
            /// The default is pad, marked as parsed; text is matched case-insensitively, and
            /// anything other than the three keywords stores unknown and fails.
            /// </summary>
            public SVGAttribute_spreadMethod()
            {
                type = "spreadMethod";
                spreadMethod = SpreadMethod.pad;
                parseSucceeded = true;
            }
            public SVGAttribute_spreadMethod(string _value)
            {
                type = "spreadMethod";
                if (_value != null)
                {
                    parseSucceeded = ParseSpreadMethod(_value);
                }
            }
            public SVGAttribute_spreadMethod(SVGAttribute_spreadMethod _other)
            {
                type = "spreadMethod";
                if (_other != null)
                {
                    spreadMethod = _other.spreadMethod;
                    parseSucceeded = _other.parseSucceeded;
                }
            }
            private bool ParseSpreadMethod(string _str)
            {
                if (_str == null)
                    return false;
                if (_str.Length == 0)
                    return (false);
                switch (_str.ToLower())
                {
                    case "pad":
                        spreadMethod = SpreadMethod.pad;
                        break;
                    case "reflect":
                        spreadMethod = SpreadMethod.reflect;
                        break;
                    case "repeat":
                        spreadMethod = SpreadMethod.repeat;
                        break;
                    default:
                        spreadMethod = SpreadMethod.unknown;
                        break;
                }
                if (spreadMethod == SpreadMethod.unknown)
                    return false;
                return true;
            }
        }
        /// <summary>
        /// Stored as an SVGLength, so both "0.5" and "50%" parse; "50%" keeps 50 with percent
        /// units, and GetAsPixels(1) then gives 0.5. A null value leaves offset null and
        /// parseSucceeded false, and a number that float.Parse rejects throws out of the
        /// constructor.
        /// </summary>
        public class SVGAttribute_offset : SVGAttribute
        {
            public SVGLength offset;
            public SVGAttribute_offset()
            {
                type = "offset";
                Parse("0");
            }
            public SVGAttribute_offset(string _value)
            {
                type = "offset";
                Parse(_value);
            }
            public void Parse(string _value)
            {
                if (_value != null)
                {
                    // A new length is assigned only on success, so a failed parse keeps any
                    // earlier offset.
                    SVGLength len = new SVGLength();
                    parseSucceeded = len.ParseFromString(_value);
                    if (parseSucceeded)
                        offset = len;
                }
            }
        }
        public class SVGAttribute_stop_color : SVGAttribute
        {
            /// <summary>
            /// Holds a packed uint, the type ParseColour returns.
            /// </summary>
            public uint stop_color = 0xff;
            public SVGAttribute_stop_color()
            {
                type = "stop-color";
                stop_color = 0xff;
                parseSucceeded = true;
            }
            public SVGAttribute_stop_color(string _value)
            {
                type = "stop-color";
                if (_value != null)
                {
                    parseSucceeded = ParseStopColor(_value);
                }
            }
            public SVGAttribute_stop_color(SVGAttribute_stop_color _other)
            {
                type = "stop-color";
                if (_other != null)
                {
                    stop_color = _other.stop_color;
                    parseSucceeded = _other.parseSucceeded;
                }
            }
            /// <summary>
            /// Succeeds for any non-empty string; whatever ParseColour returns is stored as it is.
            /// </summary>
            private bool ParseStopColor(string _str)
            {
                if (_str == null)
                    return false;
                if (_str.Length == 0)
                    return (false);
                stop_color = ParseColour(_str);
                return true;
            }
        }
        public class SVGAttribute_stop_opacity : SVGAttribute
        {
            public float stop_opacity = 1.0f;
            public SVGAttribute_stop_opacity()
            {
                type = "stop-opacity";
                this.stop_opacity = 1.0f;
                this.parseSucceeded = true;
            }
            public SVGAttribute_stop_opacity(SVGAttribute_stop_opacity _other)
            {
                type = "stop-opacity";
                if (_other != null)
                {
                    this.stop_opacity = _other.stop_opacity;
                    this.parseSucceeded = _other.parseSucceeded;
                }
            }
            /// <summary>
            /// Accepts a plain number or a percentage and clamps the result to 0..1. Examples:
            /// "50%" → 50 / 100 = 0.5; "1.5" → 1.0; "-0.2" → 0. On a failed parse stop_opacity
            /// keeps its initial 1.0.
            /// </summary>
            public SVGAttribute_stop_opacity(string _value)
            {
                type = "stop-opacity";
                if (_value != null)
                {
                    this.parseSucceeded = true;
                    try
                    {
                        int indexOfPercent = _value.IndexOf("%");
                        // Digits must come before the '%': "%" alone has index 0, so float.Parse
                        // receives "%" and the catch reports failure.
                        if (indexOfPercent > 0)
                        {
                            this.stop_opacity = float.Parse(_value.Substring(0, indexOfPercent)) / 100.0f;
                        }
                        else
                        {
                            this.stop_opacity = float.Parse(_value);
                        }
                        if (stop_opacity < 0)
                            stop_opacity = 0;
                        if (stop_opacity > 1.0f)
                            stop_opacity = 1.0f;

                    }
                    catch
                    {
                        StudioConsole.WriteLine("Malformed SVG stop-opacity attribute {0}", _value);
                        this.parseSucceeded = false;
                    }
                }

            }
        }
        /// <summary>
        /// Keywords use hyphens in the text and underscores in the enum; the no-argument
        /// constructor gives none, marked as parsed.
        /// </summary>
        public class SVGAttribute_vector_effect : SVGAttribute
        {
            public enum VectorEffect
            {
                unknown = 0,
                none = 1,
                non_scaling_stroke = 2,
                non_scaling_size = 3,
                non_rotation = 4,
                fixed_position = 5
            }

            public VectorEffect vectorEffect;
            public SVGAttribute_vector_effect()
            {
                type = "vector-effect";
                vectorEffect = VectorEffect.none;
                parseSucceeded = true;
            }
            public SVGAttribute_vector_effect(string _value)
            {
                type = "vector-effect";
                if (_value != null)
                {
                    parseSucceeded = ParseVectorEffect(_value);
                }
            }
            public SVGAttribute_vector_effect(SVGAttribute_vector_effect _other)
            {
                type = "vector-effect";
                if (_other != null)
                {
                    vectorEffect = _other.vectorEffect;
                    parseSucceeded = _other.parseSucceeded;
                }
            }
            private bool ParseVectorEffect(string _str)
            {
                if (_str == null)
                    return false;
                if (_str.Length == 0)
                    return (false);
                // Lowercasing first makes the match case-insensitive; any text outside the five
                // keywords stores unknown and fails.
                switch (_str.ToLower())
                {
                    case "none":
                        vectorEffect = VectorEffect.none;
                        break;
                    case "non-scaling-stroke":
                        vectorEffect = VectorEffect.non_scaling_stroke;
                        break;
                    case "non-scaling-size":
                        vectorEffect = VectorEffect.non_scaling_size;
                        break;
                    case "non-rotation":
                        vectorEffect = VectorEffect.non_rotation;
                        break;
                    case "fixed-position":
                        vectorEffect = VectorEffect.fixed_position;
                        break;
                    default:
                        vectorEffect = VectorEffect.unknown;
                        break;
                }
                if (vectorEffect == VectorEffect.unknown)
                    return false;
                return true;
            }

        }
        public class SVGAttribute_stroke : SVGAttribute_fillandstrokebase
        {
            /// <summary>
            /// Sets the key to "stroke"; parsing is shared with fill through the base class.
            /// </summary>
            public SVGAttribute_stroke(string _value) : base(_value)
            {
                type = "stroke";
            }
            public SVGAttribute_stroke(SVGAttribute_stroke _other) : base(_other)
            {
                type = "stroke";
            }
        }
        public partial class SVGAttribute_stroke_linecap : SVGAttribute
        {
            public StrokeLineCap strokeLineCap;
            /// <summary>
            /// Supplies butt as the default cap, marked as parsed.
            /// </summary>
            public SVGAttribute_stroke_linecap()
            {
                type = "stroke-linecap";
                strokeLineCap = StrokeLineCap.butt;
                this.parseSucceeded = true;
            }
            /// <summary>
            /// A null value leaves strokeLineCap at its default value and parseSucceeded false.
            /// </summary>
            public SVGAttribute_stroke_linecap(string _value)
            {
                type = "stroke-linecap";
                if (_value != null)
                {
                    parseSucceeded = ParseStrokeLineCap(_value);
                }
            }
            public SVGAttribute_stroke_linecap(SVGAttribute_stroke_linecap _other)
            {
                type = "stroke-linecap";
                if (_other != null)
                {
                    strokeLineCap = _other.strokeLineCap;
                    parseSucceeded = _other.parseSucceeded;
                }
            }
        }
    }
}
