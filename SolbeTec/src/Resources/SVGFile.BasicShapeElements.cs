using System;
using System.Xml;
using System.Collections.Generic;
using SolbeTec.Core.Utils;

namespace SolbeTec.Resources
{
    public partial class SVGFile
    {
        public enum SVGUnits
        {
            unknown,
            px,
            cm,
            mm,
            q,
            @in,
            pc,
            pt,
            percent,
            auto,
        }

        /// <summary>
        /// This pairs an XML node with the element built from it.
        /// </summary>
        public class SVGElementContainer
        {
            public XmlNode node;
            public SVGElement el;
        }

        public class SVGElement_rect : SVGElement__shape_base__
        {
		
		    public override List<SubPath> GenerateSubPaths(float _scaledPrecision, out List<SubPath> _lineSubPaths)
		    {
			    //Get the start position from 'x' and 'y'
			    SVGAttribute_x xatt = attribs.Get("x") as SVGAttribute_x;
			    SVGAttribute_y yatt = attribs.Get("y") as SVGAttribute_y;
			    SVGAttribute_width wid = attribs.Get("width") as SVGAttribute_width;
			    SVGAttribute_height hei = attribs.Get("height") as SVGAttribute_height;
			    SVGAttribute_rx radx = attribs.Get("rx") as SVGAttribute_rx;
			    SVGAttribute_ry rady = attribs.Get("ry") as SVGAttribute_ry;
			    // Missing position or size attributes are replaced by default attribute objects,
			    // so the reads below never see null. The radii stay null because null is what
			    // means "not curved".
			    if (xatt == null) xatt = new SVGAttribute_x(this);
			    if (yatt == null) yatt = new SVGAttribute_y(this);
			    if (wid == null) wid = new SVGAttribute_width(this);
                if (hei == null) hei = new SVGAttribute_height(this);
			
			    SubPath subpath = new SubPath();
                float sx = xatt.x.GetAsPixels(0);
                float sy = yatt.y.GetAsPixels(0);
                float width = wid.width.GetAsPixels(0);
                float height = hei.height.GetAsPixels(0);
			
			    //Do we need to curve the outline?
			    bool curved = false;
			    float rx = 0, ry = 0;
			    // && binds tighter than ||, so the corners curve when either radius is present and
			    // positive. If only one radius is given, the other copies it below.
			    if ((radx != null) && (radx.rx.GetAsPixels(0) > 0) || (rady != null) && (rady.ry.GetAsPixels(0) > 0))
			    {
				    //We are curving! Set these two values first
				    curved = true;
				    if (radx != null)
				    {
					    rx = radx.rx.GetAsPixels(0);
					    if (rady == null) ry = rx;
				    }
				    if (rady != null)
				    {
					    ry = rady.ry.GetAsPixels(0);
					    if (radx == null) rx = ry;
				    }
			    }
			
			    if (curved)
			    {
				    //We also need to curve the radii to ensure they are within reach (effectively become the minimum of width/height)
				    if (rx > width * 0.5f) rx = width * 0.5f;
				    if (ry > height * 0.5f) ry = height * 0.5f;
				
				    //Now determine the actual radius and use that to determine the path precision for the curve
				    float mrad = (rx > ry) ? rx : ry;
				    int curveprecision = 1;
				    // When the larger radius is not above the precision, each corner keeps a
				    // single step. This also keeps cosa within [0, 1), so Acos never receives a
				    // value below zero.
				    if (mrad > _scaledPrecision)
				    {
					    //Compute the proper precision.
					    //Step 1 of the algorithm:
					    //cos = 1 - precision / f
					    float cosa = 1.0f - _scaledPrecision / mrad;
					    //Step 2 of the algorithm:
					    //a = acos(cos)
					    float ang = (float)Math.Acos(cosa);
					    //Step 3 of the algorithm:
					    //stepnum = (pi / 2) / (2 * a)
					    curveprecision = (int)Math.Ceiling((double)((float)(Math.PI * 0.5) / (ang * 2.0f)));
				    }
				
				    //Generic variables
				    float coff;
				    float cstep;
				    float cx;
				    float cy;
				
				    //Directly Generate the first segment
				    coff = 0.0f;
				    // Each corner is a quarter turn split into curveprecision equal steps. The
				    // loops run from step 0 to curveprecision - 1, so the arc's end point is added
				    // explicitly after each loop.
				    cstep = (float)(Math.PI * 0.5 / curveprecision);
				    // This start point equals the first arc point at angle 0. AddPointIfDifferent
				    // drops the duplicate, so the outline begins at the top edge, one radius in
				    // from the left.
				    subpath.AddPointIfDifferent(new Vector2(sx + rx, sy));
				    float cenx = sx + width - rx;
				    float ceny = sy + ry;
				    for (int i = 0; i < curveprecision; i++)
				    {
					    // At angle 0 the point sits straight above the corner centre, and growing
					    // angles move clockwise in a y-down space. Adding coff in quarter turns
					    // moves to the next corner in the same direction.
					    cx = cenx + (float)(Math.Sin((i * cstep) + coff) * rx);
					    cy = ceny + (-((float)Math.Cos((i * cstep) + coff)) * ry);
					    subpath.AddPointIfDifferent(new Vector2(cx, cy));
				    }
				    subpath.AddPointIfDifferent(new Vector2(sx + width, sy + ry));

				    //Add the next 3 segments (directly connected)
				    coff = (float)(Math.PI * 0.5);
				    ceny = sy + height - ry;
				    for (int i = 0; i < curveprecision; i++)
				    {
					    cx = cenx + (float)(Math.Sin((i * cstep) + coff) * rx);
					    cy = ceny + (-((float)Math.Cos((i * cstep) + coff)) * ry);
					    subpath.AddPointIfDifferent(new Vector2(cx, cy));
				    }
				    subpath.AddPointIfDifferent(new Vector2(sx + width - rx, sy + height));
				    // cenx is kept from the previous corner for the bottom-right arc, and only
				    // ceny changes here. For the bottom-left corner cenx moves and ceny stays. The
				    // order of these assignments matters.
				    coff = (float)(Math.PI);
				    cenx = sx + rx;
				    for (int i = 0; i < curveprecision; i++)
				    {
					    cx = cenx + (float)(Math.Sin((i * cstep) + coff) * rx);
					    cy = ceny + (-((float)Math.Cos((i * cstep) + coff)) * ry);
					    subpath.AddPointIfDifferent(new Vector2(cx, cy));
				    }
				    subpath.AddPointIfDifferent(new Vector2(sx, sy + height - ry));
				    coff = (float)(Math.PI * 1.5);
				    ceny = sy + ry;
				    for (int i = 0; i < curveprecision; i++)
				    {
					    cx = cenx + (float)(Math.Sin((i * cstep) + coff) * rx);
					    cy = ceny + (-((float)Math.Cos((i * cstep) + coff)) * ry);
					    subpath.AddPointIfDifferent(new Vector2(cx, cy));
				    }
				    //Last one is same as first one
				    subpath.AddPointIfDifferent(new Vector2(subpath.points[0].X, subpath.points[0].Y));
			    }
			    else
			    {
				    //Straight segments only
				    subpath.AddPointIfDifferent(new Vector2(sx, sy));
				    subpath.AddPointIfDifferent(new Vector2(sx + width, sy));
				    subpath.AddPointIfDifferent(new Vector2(sx + width, sy + height));
				    subpath.AddPointIfDifferent(new Vector2(sx, sy + height));
				    subpath.AddPointIfDifferent(new Vector2(sx, sy));
			    }
			
			    //Call base measurement routine
			    subpath.CalcProperties();
			
			    //Finalize (single subpath)
			    List<SubPath> fillpaths = new List<SubPath>();
			    fillpaths.Add(subpath);
			    // A rectangle is a filled shape only and provides no separate open line paths.
			    _lineSubPaths = null;
			    return fillpaths;
            }
        }

        public class SVGElement_use : SVGElement //USE is special
        {

            public override bool UpdateSVGContext(Stack<SVGContext> _contextStack)
            {
                //Call base stuff first
                if (!base.UpdateSVGContext(_contextStack)) return false;

                //NOTE: USE occurs in different circumstances and places. When processed in general, it is processed there.
                //      If it is processed by this function, that means we need special handling to directly add its
                //      x,y parameters as a transform at the top of the context stack.
                SVGContext cur = _contextStack.Peek();
                SVGAttribute_x xatt = attribs.Get("x") as SVGAttribute_x;
                SVGAttribute_y yatt = attribs.Get("y") as SVGAttribute_y;
                // The translate transform is only built when at least one of x or y is given. A
                // missing one is filled with a default attribute.
                if ((xatt != null) || (yatt != null))
                {
                    if (xatt == null) xatt = new SVGAttribute_x(this);
                    if (yatt == null) yatt = new SVGAttribute_y(this);
                    //Create a new transform attribute out of these
                    SVGAttribute_transform trans = new SVGAttribute_transform(
                        "translate(" +
                        xatt.x.GetAsPixels(0).ToString(System.Globalization.CultureInfo.InvariantCulture) + "," +
                        yatt.y.GetAsPixels(0).ToString(System.Globalization.CultureInfo.InvariantCulture) + ")");
                    //Just like other attributes, this needs to be combined with any existing transform attributes here already!
                    SVGAttribute_transform existing = null;
                    existing = cur.attribs.Get("transform") as SVGAttribute_transform;
                    if (existing != null)
                    {
                        // The new translate is combined with the transform already on the context
                        // so earlier transforms are kept rather than lost.
                        trans.Combine(existing);
                    }
                    //Now to push the attribute to the current context, replacing any existing transform that was there
                    cur.attribs.Add(trans);
                }

                //Done
                return true;
            }
        }

        public class SVGElement_polygon : SVGElement__shape_base__
        {
		
		    public override List<SubPath> GenerateSubPaths(float _scaledPrecision, out List<SubPath> _lineSubPaths)
		    {
			    //Get the 'points' attribute
			    SVGAttribute_points pointatt = attribs.Get("points") as SVGAttribute_points;
			    _lineSubPaths = null;
			    // A missing or empty point list yields an empty fill list, never null, while the
			    // line paths stay null.
			    if (pointatt == null) return new List<SubPath>();
			    if ((pointatt.points == null) || (pointatt.points.Count == 0)) return new List<SubPath>();
			
			    //Process it
			    SubPath subpath = new SubPath();
			    for (int i = 0; i < pointatt.points.Count; i++)
			    {
				    subpath.AddPointIfDifferent(pointatt.points[i]);
			    }
			    // Repeating the first point closes the polygon. AddPointIfDifferent skips it when
			    // the last listed point already equals the first.
			    subpath.AddPointIfDifferent(pointatt.points[0]);
			
			    //Call base measurement routine
			    subpath.CalcProperties();
			
			    //Finalize (single subpath)
			    List<SubPath> fillpaths = new List<SubPath>();
			    fillpaths.Add(subpath);
			    return fillpaths;
            }
        }

        public class SVGElement_polyline : SVGElement__shape_base__
        {
		
		    public override List<SubPath> GenerateSubPaths(float _scaledPrecision, out List<SubPath> _lineSubPaths)
		    {
			    //Get the 'points' attribute
			    SVGAttribute_points pointatt = attribs.Get("points") as SVGAttribute_points;
			    _lineSubPaths = null;
			    if (pointatt == null) return new List<SubPath>();
			    if ((pointatt.points == null) || (pointatt.points.Count == 0)) return new List<SubPath>();
			
			    //Process it
			    SubPath subpath = new SubPath(); //for fill
			    SubPath subl = new SubPath(); //for line
			    for (int i = 0; i < pointatt.points.Count; i++)
			    {
				    subpath.AddPointIfDifferent(pointatt.points[i]);
				    subl.AddPointIfDifferent(pointatt.points[i]);
			    }
			    // Only the fill copy is closed back to its first point. The line copy keeps the
			    // open point sequence exactly as listed.
			    subpath.AddPointIfDifferent(pointatt.points[0]);
			
			    //Call base measurement routine
			    subpath.CalcProperties();
			    subl.CalcProperties();
			    // This is set after CalcProperties so the line path is reported as open no matter
			    // what the measurement step left in this flag.
			    subl.closed = false; //NOT closed
			
			    //Finalize
			    List<SubPath> fillpaths = new List<SubPath>();
			    fillpaths.Add(subpath);
			    _lineSubPaths = new List<SubPath>();
			    _lineSubPaths.Add(subl);
			    return fillpaths;
            }
        }

        public class SVGElement_line : SVGElement__shape_base__
        {
		
		    public override List<SubPath> GenerateSubPaths(float _scaledPrecision, out List<SubPath> _lineSubPaths)
		    {
			    //THIS ONE IS DIRECTLY A LINE, WITH NO AREA AT ALL!
			
			    //Get the start and end positions from 'x1', 'y1', 'x2' and 'y2'
			    SVGAttribute_x1 xatt1 = attribs.Get("x1") as SVGAttribute_x1;
			    if (xatt1 == null) xatt1 = new SVGAttribute_x1(this);
			    SVGAttribute_y1 yatt1 = attribs.Get("y1") as SVGAttribute_y1;
			    if (yatt1 == null) yatt1 = new SVGAttribute_y1(this);
			    SVGAttribute_x2 xatt2 = attribs.Get("x2") as SVGAttribute_x2;
			    if (xatt2 == null) xatt2 = new SVGAttribute_x2(this);
			    SVGAttribute_y2 yatt2 = attribs.Get("y2") as SVGAttribute_y2;
			    if (yatt2 == null) yatt2 = new SVGAttribute_y2(this);
			
			    //Process it
			    SubPath subpath = new SubPath();
			    // If both end points are equal, AddPointIfDifferent keeps only one point.
			    subpath.AddPointIfDifferent(new Vector2(xatt1.x1.GetAsPixels(0), yatt1.y1.GetAsPixels(0)));
			    subpath.AddPointIfDifferent(new Vector2(xatt2.x2.GetAsPixels(0), yatt2.y2.GetAsPixels(0)));
			
			    //Finalize (single subpath)
			    subpath.CalcProperties();
			    List<SubPath> fillpaths = new List<SubPath>();
			    _lineSubPaths = new List<SubPath>();
			    _lineSubPaths.Add(subpath);
			    // A line has no area, so the fill list is returned empty but not null, and the
			    // single segment is only returned as a line path.
			    return fillpaths;
            }
        }

        public class SVGElement_linearGradient : SVGElement
        {

        }

        public class SVGElement_radialGradient : SVGElement
        {

        }

        public class SVGElement_stop : SVGElement
        {

        }

        public class SVGElement_svg : SVGElement
        {

        }
    }
}
