/*
 * Turns SVG shape elements into fill and stroke sub-shapes of a GMStyleGroup. AddToStyleGroup asks
 * the concrete shape for outline sub-paths through GenerateSubPaths, builds stroke outlines from
 * them, moves both into view space, resolves them by fill rule, clips them against each clip-path
 * on the context stack, and hands them to AddSubPathsToStyleGroup. That method copies closed
 * outlines as they are for a solid fill, or triangulates gradient-split sub-paths and gives each
 * vertex a sampled colour. SVGElement_clipPath builds and caches its clip outlines by walking its
 * children on a private context stack, following use references.
 */
using System;
using System.Buffers;
using System.Collections;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Resources;
using SolbeTec.Sequences;

namespace SolbeTec.Resources
{
	public partial class SVGFile
	{
		public abstract partial class SVGElement__shape_base__ : SVGElement__visual_base__
		{
			/// <summary>
			/// Adds one fill style's geometry to the group. The untrans_ bounds are the shape's
			/// local-space box from AddToStyleGroup, and _pathViewTransform is the local-to-view
			/// matrix. For a gradient fill, every closed sub-path becomes part of one
			/// pre-triangulated GMSubShape with a colour per point. For a solid fill, each closed
			/// sub-path becomes its own GMSubShape for later triangulation.
			/// </summary>
			private void AddSubPathsToStyleGroup(GMStyleGroup _styleGroup, List<SubPath> _subPaths, int _fillStyleIndex, Matrix4 _pathViewTransform, SVGContext _ctx, float untrans_minX, float untrans_minY, float untrans_maxX, float untrans_maxY, float _precision)
			{
				// Stays identity for solid fills. For gradients it becomes the map from view-space
				// points back into the gradient's coordinate space.
				Matrix4 matrix4_ = Matrix4.Identity;
				FillStyleData fillStyleData_ = _styleGroup.fillStyles[_fillStyleIndex];
				if(fillStyleData_ is GradientFillStyleData)
				{
					GradientFillStyleData gradientfillstyledata_ = (fillStyleData_ as GradientFillStyleData);
					// The sub-paths are already in view space, so the inverse view transform is
					// needed to bring them back to the shape's local coordinates.
					Matrix4 inverse_matrix = Matrix4.Invert(_pathViewTransform);

					if((fillStyleData_ as GradientFillStyleData).GradientUnits == eGradientUnits.objectBoundingBox)
					{
						//Bounding Box transformed
						float _unit_bbox_scale_x = 1.0f;
						float _unit_bbox_scale_y = 1.0f;

						// A zero-width or zero-height box leaves the scale at 1, so there is no
						// division by zero. Empty bounds still at float.MaxValue/MinValue give a
						// negative span and take this path as well.
						if((untrans_maxX - untrans_minX) > 0)
							_unit_bbox_scale_x = 1.0f / (untrans_maxX - untrans_minX);
						if((untrans_maxY - untrans_minY) > 0)
							_unit_bbox_scale_y = 1.0f / (untrans_maxY - untrans_minY);

						Matrix4 unit_bbox_matrix = Matrix4.Identity;

						// Row-vector layout, with translation in Row3. For example, minX 10 and
						// maxX 50 give scale 0.025 and offset -0.25, so x = 30 maps to
						// 30*0.025-0.25 = 0.5, the box's middle.
						unit_bbox_matrix.Row0.X = _unit_bbox_scale_x;
						unit_bbox_matrix.Row1.Y = _unit_bbox_scale_y;
						unit_bbox_matrix.Row3.X = -untrans_minX * _unit_bbox_scale_x;
						unit_bbox_matrix.Row3.Y = -untrans_minY * _unit_bbox_scale_y;

						// Mult(A, B) applies A first: the inverse view transform, then the
						// unit-box mapping.
						matrix4_ = Matrix4.Mult(inverse_matrix, unit_bbox_matrix);
					}
					else
					{
						matrix4_ = inverse_matrix;
					}
					List<SubPath> gradientSubPaths = new List<SubPath>();
					float centerX = 0;//These will be the transformed coordinates of radial gradient center.
					float centerY = 0;//Will not be set by the linear gradient pass.
					float radius = 0;
					float focusX = 0;
					float focusY = 0;
					float focusRadius = 0;
					// Set when the radial branch exchanges centre and focus circles. It is passed
					// on to both the sub-path generator and the colour sampler so they read the
					// circles the same way.
					bool swapped = false;

					Matrix4 gradientMatrix = ConstructMatrix4FromMatrix3d(((fillStyleData_ as GradientFillStyleData).GradientMatrix));
					Matrix4 fillMatrix = Matrix4.Identity;

					float viewport_x, viewport_y, viewport_w, viewport_h;

					if(fillStyleData_ is LinearGradientFillStyleData)
					{
						LinearGradientFillStyleData lgfsd = (fillStyleData_ as LinearGradientFillStyleData);
						float x1 = lgfsd.x1;
						float y1 = lgfsd.y1;

						float x2 = lgfsd.x2;
						float y2 = lgfsd.y2;

						// Percentage coordinates are scaled by SVG_default_fuse_epsilon here.
						// Under userSpaceOnUse, the result is then read as a fraction of the
						// viewport below.
						if(lgfsd.x1_ispercent)
							x1 *= SVG_default_fuse_epsilon;

						if(lgfsd.y1_ispercent)
							y1 *= SVG_default_fuse_epsilon;

						if(lgfsd.x2_ispercent)
							x2 *= SVG_default_fuse_epsilon;

						if(lgfsd.y2_ispercent)
							y2 *= SVG_default_fuse_epsilon;

						// In user space, percentages are measured across the context's view
						// rectangle. Under objectBoundingBox they stay as fractions of the unit
						// box set up above.
						if((fillStyleData_ as GradientFillStyleData).GradientUnits == eGradientUnits.userSpaceOnUse)
						{
							viewport_x = _ctx.viewX;
							viewport_y = _ctx.viewY;
							viewport_w = _ctx.viewWidth;
							viewport_h = _ctx.viewHeight;
							if(lgfsd.x1_ispercent)
								x1 = viewport_x + viewport_w * x1;//Compute the fraction of the distance from the start of x to the end.
							if(lgfsd.y1_ispercent)
								y1 = viewport_y + viewport_h * y1;
							if(lgfsd.x2_ispercent)
								x2 = viewport_x + viewport_w * x2;
							if(lgfsd.y2_ispercent)
								y2 = viewport_y + viewport_h * y2;
						}

						// The chain below builds a matrix that takes gradient space, where x from
						// 0 to 1 runs along the gradient, onto the line from (x1,y1) to (x2,y2).
						// It does this by scaling by the length, rotating onto the direction,
						// translating to the start point, and then applying the gradient's own
						// transform.
						Matrix4 translate_grad_space = Matrix4.CreateTranslation(x1, y1, 0.0f);
						Vector2 grad_vector = new Vector2(x2 - x1, y2 - y1);
						float lsq_grad_vector = grad_vector.LengthSquared;
						float grad_vector_len = 0;
						float grad_vector_inv_len = 0;
						// A zero-length gradient vector leaves both length and inverse length at
						// 0, so the square root and the division are skipped.
						if(lsq_grad_vector > 0.0f)
						{
							grad_vector_len = (float)System.Math.Sqrt(lsq_grad_vector);
							grad_vector_inv_len = 1.0f / grad_vector_len;
						}
						Vector2 norm_grad_vector = new Vector2(grad_vector.X * grad_vector_inv_len, grad_vector.Y * grad_vector_inv_len);
						Matrix4 rot_and_scale_grad_space = Matrix4.Identity;
						// Row0 is the unit direction, so gradient-space (1,0) lands on the
						// direction after rotation. Example: from (0,0) to (100,0) gives length
						// 100 and Row0 = (1,0), and view point (50,0) maps back to gradient x =
						// 0.5.
						rot_and_scale_grad_space.Row0.X = norm_grad_vector.X;
						rot_and_scale_grad_space.Row0.Y = norm_grad_vector.Y;
						rot_and_scale_grad_space.Row1.X = norm_grad_vector.Y;
						rot_and_scale_grad_space.Row1.Y = -norm_grad_vector.X;
						gradientMatrix = Matrix4.Mult(Matrix4.Mult(Matrix4.Mult(Matrix4.CreateScale(grad_vector_len, grad_vector_len, 1.0f), rot_and_scale_grad_space), translate_grad_space), gradientMatrix);
						Matrix4 invert_gradient_texcoord_transformer = Matrix4.Invert(gradientMatrix);
						// The view-space point goes first into local/unit space, then into
						// gradient space. Its X value is what the sampler reads as the position
						// along the gradient.
						fillMatrix = Matrix4.Mult(matrix4_, invert_gradient_texcoord_transformer);

						// The sub-paths are split here according to the gradient so that
						// per-vertex colours can follow it.
						gradientSubPaths = GenerateLinearGradientSubpaths(fillStyleData_, matrix4_, gradientMatrix, _subPaths);
					}
					else if(fillStyleData_ is RadialGradientFillStyleData)
					{
						RadialGradientFillStyleData rgfsd = (fillStyleData_ as RadialGradientFillStyleData);

						centerX = rgfsd.cx;
						centerY = rgfsd.cy;
						radius = rgfsd.r;
						focusX = rgfsd.fx;
						focusY = rgfsd.fy;
						focusRadius = rgfsd.fr;

						// Same percentage handling as the linear branch, applied to centre,
						// radius, focus and focal radius.
						if(rgfsd.cx_ispercent)
							centerX *= SVG_default_fuse_epsilon;

						if(rgfsd.cy_ispercent)
							centerY *= SVG_default_fuse_epsilon;

						if(rgfsd.r_ispercent)
							radius *= SVG_default_fuse_epsilon;

						if(rgfsd.fx_ispercent)
							focusX *= SVG_default_fuse_epsilon;

						if(rgfsd.fy_ispercent)
							focusY *= SVG_default_fuse_epsilon;

						if(rgfsd.fr_ispercent)
							focusRadius *= SVG_default_fuse_epsilon;

						if((fillStyleData_ as GradientFillStyleData).GradientUnits == eGradientUnits.userSpaceOnUse)
						{
							viewport_x = _ctx.viewX;
							viewport_y = _ctx.viewY;
							viewport_w = _ctx.viewWidth;
							viewport_h = _ctx.viewHeight;

							if(rgfsd.cx_ispercent)
								centerX = viewport_x + viewport_w * centerX;//Compute the fraction of the distance from the start of x to the end.
							if(rgfsd.cy_ispercent)
								centerY = viewport_y + viewport_h * centerY;
							// A percentage radius uses the mean of viewport width and height. For
							// example, width 200, height 100 and 50% give 150*0.5 = 75.
							if(rgfsd.r_ispercent)
								radius = ((viewport_w + viewport_h)*.5f) * radius;
							if(rgfsd.fx_ispercent)
								focusX = viewport_x + viewport_w * focusX;
							if(rgfsd.fy_ispercent)
								focusY = viewport_y + viewport_h * focusY;
							if(rgfsd.fr_ispercent)
								focusRadius = ((viewport_w + viewport_h) * .5f) * focusRadius;
						}

						// When the focal circle is larger than the outer circle, the two circles
						// exchange all three values, so the code below always sees the larger
						// circle as centre/radius.
						if(focusRadius > radius)
						{
							float c = centerX;
							centerX = focusX;
							focusX = c;

							c = centerY;
							centerY = focusY;
							focusY = c;

							c = radius;
							radius = focusRadius;
							focusRadius = c;

							swapped = true;
						}

						gradientSubPaths = GenerateRadialGradientSubpaths(fillStyleData_, matrix4_, gradientMatrix, centerX, centerY, radius, focusX, focusY, focusRadius, swapped, _subPaths, _precision);
						Matrix4 invert_gradient_texcoord_transformer = Matrix4.Invert(gradientMatrix);
						fillMatrix = Matrix4.Mult(matrix4_, invert_gradient_texcoord_transformer);
					}

					// All gradient sub-paths are collected into this single shape. fillStyle0 is
					// -1 and fillStyle1 holds the index, so only one side is filled, and there is
					// no line style.
					Triangulator t = new Triangulator();
					GMSubShape fill_shape = new GMSubShape();
					fill_shape.fillStyle0 = -1;
					fill_shape.fillStyle1 = _fillStyleIndex;
					fill_shape.lineStyle = -1;
					fill_shape.points = new List<Point>();
					fill_shape.pointColours = new List<uint>();
					fill_shape.tris = new List<int>();
					fill_shape.fillMatrix = matrix4_.AsList;
					// Triangles are produced right here, so the shape is flagged as already
					// triangulated.
					fill_shape.preTriangulated = true;

					int subPathCt = gradientSubPaths.Count;
					for(int j = 0; j < subPathCt; j++)
					{
						SubPath subPath = gradientSubPaths[j];
						// Open sub-paths enclose no area and are skipped.
						if(true == subPath.closed)
						{
							List<Point> path_points = new List<Point>();
							// Clockwise sub-paths are read in reverse, so the triangulator always
							// receives points in the opposite order to their clockwise flag.
							if(true == subPath.clockwise)
							{
								for(int k = subPath.points.Count - 1; k >= 0; k--)
								{
									path_points.Add(new Point(subPath.points[k].X + 0, subPath.points[k].Y + 0));
								}
							}
							else
							{
								for(int k = 0; k < subPath.points.Count; k++)
								{
									path_points.Add(new Point(subPath.points[k].X + 0, subPath.points[k].Y + 0));
								}
							}

							List<int> tris;

							t.Process(path_points, true, out tris);

							// Triangle indices are local to each sub-path, so they are shifted by
							// the points already stored. For example, after a 4-point sub-path,
							// the next sub-path's index 0 becomes 4.
							int path_index_offset = fill_shape.points.Count;
							for(int k = 0; k < path_points.Count; k++)
								fill_shape.points.Add(path_points[k]);

							for(int k = 0; k < tris.Count; k++)
								fill_shape.tris.Add(tris[k] + path_index_offset);
						}
					}
					// Colours are sampled from the point list as it stands after duplicate
					// removal.
					SVGFile.RemoveDuplicatePoints(fill_shape);

					//generate colors for each fill_shape point
					if(fillStyleData_ is LinearGradientFillStyleData)
						SVGFile.SampleLinearGradientPoints(fill_shape.points, fill_shape.pointColours, fillMatrix, gradientfillstyledata_);
					else if(fillStyleData_ is RadialGradientFillStyleData)
						SVGFile.SampleRadialGradientPoints(fill_shape.points, fill_shape.pointColours, fillMatrix, gradientfillstyledata_, centerX, centerY, radius, focusX, focusY, focusRadius, swapped);

					_styleGroup.shapes.Add(fill_shape);
				}
				else //Solid fill
				{
					// Solid fills keep the identity fillMatrix. Each closed sub-path becomes its
					// own untriangulated shape, using the same reversal rule for clockwise
					// outlines.
					int subPathCt = _subPaths.Count;
					for(int i = 0; i < subPathCt; i++)
					{
						SubPath subPath = _subPaths[i];
						if(true == subPath.closed)
						{
							GMSubShape fill_shape = new GMSubShape();
							fill_shape.fillStyle0 = -1;
							fill_shape.fillStyle1 = _fillStyleIndex;
							fill_shape.lineStyle = -1;
							fill_shape.points = new List<Point>();
							fill_shape.fillMatrix = matrix4_.AsList;
							if(true == subPath.clockwise)
							{
								for(int j = subPath.points.Count - 1; j >= 0; j--)
								{
									fill_shape.points.Add(new Point(subPath.points[j].X + 0, subPath.points[j].Y + 0));
								}
							}
							else
							{
								for(int j = 0; j < subPath.points.Count; j++)
								{
									fill_shape.points.Add(new Point(subPath.points[j].X + 0, subPath.points[j].Y + 0));
								}
							}
							// Hole point pairs are copied over as they are, so whatever later
							// fills the outline can account for the holes.
							for(int j = 0; j < subPath.holepointpairs.Count; j++)
							{
								fill_shape.holepointpairs.Add(new Point(subPath.holepointpairs[j].X + 0, subPath.holepointpairs[j].Y + 0));
							}
							_styleGroup.shapes.Add(fill_shape);
						}
					}
				}
			}
			/// <summary>
			/// Processes one shape element. It returns false only when the base visual handling
			/// rejects the element. Nothing being left to draw after resolving or clipping still
			/// counts as handled and returns true.
			/// </summary>
			public override bool AddToStyleGroup(GMStyleGroup _styleGroup, Stack<SVGContext> _contextStack, float _precision, Dictionary<string, SVGElement> _SVGElementsWithID)
			{
				if(false == base.AddToStyleGroup(_styleGroup, _contextStack, _precision, _SVGElementsWithID))
					return false;

				// The top context already holds the attributes this element inherits and declares,
				// including its transform and view transform.
				SVGContext ctx = _contextStack.Peek();
				SVGAttribute_id id = this.attribs.Get("id") as SVGAttribute_id;
				string IDString = null;
				if(null != id)
					IDString = id.id;
				SVGAttribute_fill fill_attrib = ctx.attribs.Get("fill") as SVGAttribute_fill;

				SVGAttribute_transform transform_attrib = ctx.attribs.Get("transform") as SVGAttribute_transform;
				SVGAttribute_fill_rule fill_rule_attrib = ctx.attribs.Get("fill-rule") as SVGAttribute_fill_rule;
				SVGAttribute_vector_effect vector_effect_attrib = ctx.attribs.Get("vector-effect") as SVGAttribute_vector_effect;

				if(null == transform_attrib)
					transform_attrib = new SVGAttribute_transform();

				// Local to view: the element transform is applied first, then the context's view
				// transform.
				Matrix4 vxform = Matrix4.Mult(transform_attrib.transform, ctx.viewTransform);

				// Tessellation tolerance is multiplied by this scale, so curve detail follows how
				// much the view transform enlarges or shrinks the shape.
				float vxform_precision_scale = CalculatePrecisionScale(vxform);

				bool do_fill = true;
				// nonzero is used when no fill-rule is given.
				SVGAttribute_fill_rule.FillRule fill_rule = fill_rule_attrib != null ? fill_rule_attrib.fillRule : SVGAttribute_fill_rule.FillRule.nonzero;
				List<SubPath> lineSubPaths = null;
				// Some shapes return a separate outline list for stroking. The circle and ellipse
				// below return null there.
				List<SubPath> subPaths = GenerateSubPaths(_precision * vxform_precision_scale, out lineSubPaths);

				//Compute the bounding box of all the paths of the shape
				float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
				// This box is taken before any TransformSubPaths call, so it is in local space. It
				// includes both fill and line outlines, and the gradient's objectBoundingBox
				// mapping relies on that.
				if(null != subPaths)
				{
					for(int i = 0; i < subPaths.Count; i++)
					{
						if(minX > subPaths[i].minX)
							minX = subPaths[i].minX;
						if(minY > subPaths[i].minY)
							minY = subPaths[i].minY;
						if(maxX < subPaths[i].maxX)
							maxX = subPaths[i].maxX;
						if(maxY < subPaths[i].maxY)
							maxY = subPaths[i].maxY;
					}
				}
				if(null != lineSubPaths)
				{
					for(int i = 0; i < lineSubPaths.Count; i++)
					{
						if(minX > lineSubPaths[i].minX)
							minX = lineSubPaths[i].minX;
						if(minY > lineSubPaths[i].minY)
							minY = lineSubPaths[i].minY;
						if(maxX < lineSubPaths[i].maxX)
							maxX = lineSubPaths[i].maxX;
						if(maxY < lineSubPaths[i].maxY)
							maxY = lineSubPaths[i].maxY;
					}
				}

				// When the shape has no separate stroke outlines, the fill outlines are stroked
				// too.
				if(null == lineSubPaths)
					lineSubPaths = subPaths;

				bool scale_stroke_width = false;
				// non-scaling-stroke moves the outlines into view space before the strokes are
				// built, so stroke width stays in view units. Without it, strokes are built in
				// local space and then transformed, so their width scales with the shape.
				if((null != vector_effect_attrib) && (vector_effect_attrib.vectorEffect == SVGAttribute_vector_effect.VectorEffect.non_scaling_stroke))
					scale_stroke_width = true;

				if(true == scale_stroke_width)
				{
					//Generate the initial subpath list in local space.
					TransformSubPaths(subPaths, vxform);
					// If lineSubPaths is the same list as subPaths, it has already been
					// transformed, and a second transform would apply vxform twice.
					if(!object.ReferenceEquals(lineSubPaths, subPaths))
						TransformSubPaths(lineSubPaths, vxform);
				}

				List<SubPath> strokeSubPaths = GenerateLineSubPaths(lineSubPaths, ctx);

				if(false == scale_stroke_width)
				{
					//When the width isn't invariant to scale, generate the initial subpath list in viewBoundsSpace.
					//Later, transform the outline to screen space, which will capture the thickness of the paths.
					TransformSubPaths(subPaths, vxform);
					// In this branch, stroke outlines are built from local-space lines, so they
					// still need moving into view space.
					TransformSubPaths(strokeSubPaths, vxform);
				}

				if(null != subPaths)
					ResolveSubPaths(subPaths, do_fill, fill_rule);
				// Stroke outlines always use nonzero, whatever fill-rule the element has.
				if(null != strokeSubPaths)
					ResolveSubPaths(strokeSubPaths, true, SVGAttribute_fill_rule.FillRule.nonzero);
				// Stops before clipping or adding styles when neither fills nor strokes produced
				// any geometry.
				if(((null == subPaths) || (0 >= subPaths.Count)) && ((null == strokeSubPaths) || (0 >= strokeSubPaths.Count)))
					return true;

				// clip_attrib_depth above zero means some context on the stack applied a
				// clip-path.
				if(ctx.clip_attrib_depth > 0)
				{
					// Stack.ToArray lists items in pop order, so the walk goes from the current
					// context outward. It acts only where the depth changes and stops on reaching
					// depth 0.
					SVGContext[] stackClone = _contextStack.ToArray();
					int i;
					int prev_clip_depth = 0;
					for(i = 0; i < stackClone.Length; i++)
					{
						SVGContext c = stackClone[i];
						if(c.clip_attrib_depth != prev_clip_depth)
						{
							if(0 == c.clip_attrib_depth)
								break;
							else
							{
								SVGAttribute_clip_path path = c.attribs.Get("clip-path") as SVGAttribute_clip_path;
								if(null != path)
								{
									if(null != path.url)
									{
										SVGElement clipElement;
										_SVGElementsWithID.TryGetValue(path.url, out clipElement);
										SVGElement_clipPath clipPath = clipElement as SVGElement_clipPath;
										if(null != clipPath)
										{
											// The clip geometry uses its own transform followed by
											// this element's view transform, so it lands in the
											// same view space as the shape outlines.
											Matrix4 cp_src_to_dst_xform = Matrix4.Mult(path.transform, ctx.viewTransform);
											List<SubPath> clipPaths = clipPath.GetClipPaths(cp_src_to_dst_xform, _precision, _SVGElementsWithID);
											if(null != clipPaths)
											{
												if(null != subPaths)
													ClipSubPaths(subPaths, clipPaths, false, 0, 0, 0, 0);
												if(null != strokeSubPaths)
													ClipSubPaths(strokeSubPaths, clipPaths, false, 0, 0, 0, 0);
											}
										}
									}
								}
							}
							prev_clip_depth = c.clip_attrib_depth;
						}
					}
				}
				// Clipping can remove everything, so emptiness is checked again before any style
				// is created.
				if(((null == subPaths) || (0 >= subPaths.Count)) && ((null == strokeSubPaths) || (0 >= strokeSubPaths.Count)))
					return true;
				//Grab a style from the fill and stroke attribs
				int fillStyleIndex = this.AddFillStyleToStyleGroup(_styleGroup, ctx, _SVGElementsWithID);
				int strokeStyleIndex = this.AddStrokeStyleToStyleGroup(_styleGroup, ctx, _SVGElementsWithID);

				// Fill and stroke both use the local-space box and the view transform for the
				// gradient mapping.
				if((fillStyleIndex >= 0) && (null != subPaths) && (subPaths.Count > 0))
					this.AddSubPathsToStyleGroup(_styleGroup, subPaths, fillStyleIndex, vxform, ctx, minX, minY, maxX, maxY, _precision);
				if((strokeStyleIndex >= 0) && (null != strokeSubPaths) && (strokeSubPaths.Count > 0))
					this.AddSubPathsToStyleGroup(_styleGroup, strokeSubPaths, strokeStyleIndex, vxform, ctx, minX, minY, maxX, maxY, _precision);
				return true;
			}
		}

		public class SVGElement_circle : SVGElement__shape_base__
		{
			/// <summary>
			/// Approximates the circle with a closed polygon whose chord error stays near
			/// _scaledPrecision. It returns a single closed sub-path and sets _lineSubPaths to
			/// null.
			/// </summary>
			public override List<SubPath> GenerateSubPaths(float _scaledPrecision, out List<SubPath> _lineSubPaths)
			{
				SVGAttribute_cx cx_attrib = this.attribs.Get("cx") as SVGAttribute_cx ?? new SVGAttribute_cx(this);
				SVGAttribute_cy cy_attrib = this.attribs.Get("cy") as SVGAttribute_cy;
				if(null == cy_attrib)
					cy_attrib = new SVGAttribute_cy(this);

				SVGAttribute_r r_attrib = this.attribs.Get("r") as SVGAttribute_r;
				if(null == r_attrib)
					r_attrib = new SVGAttribute_r(this);

				SVGAttribute_id id = this.attribs.Get("id") as SVGAttribute_id;
				string IDString = null;
				if(null != id)
					IDString = id.id;

				float radius = r_attrib.r.GetAsPixels(0);

				int sideCt = 3;

				// Picks the half-angle whose sagitta equals the tolerance, r(1-cos a) = precision.
				// For example, r = 10 and precision 0.1 give acos(0.99) ≈ 0.1415, and 2π/0.283 ≈
				// 22.2 rounds up to 23 sides. A radius no bigger than the tolerance keeps 3 sides.
				if(radius > _scaledPrecision)
				{
					float fraction = _scaledPrecision / radius;
					float arccosParameter = (float)Math.Acos(1.0f - fraction);
					sideCt = (int)Math.Ceiling(MathHelper.Pi * 2.0f / (arccosParameter * 2));
				}

				SubPath circle = new SubPath();
				List<Vector2> points = circle.points;
				float delta_angle = (MathHelper.Pi * 2.0f) / sideCt;
				float cx = cx_attrib.cx.GetAsPixels(0);
				float cy = cy_attrib.cy.GetAsPixels(0);

				for(int i = 0; i < sideCt; i++)
				{
					// Angle 0 gives (cx, cy-r) and a quarter turn gives (cx+r, cy), so the points
					// start at the top and advance toward +x.
					float x = cx + (float)Math.Sin((i * delta_angle)) * radius;
					float y = cy + -(float)Math.Cos((i * delta_angle)) * radius;
					points.Add(new Vector2(x, y));
				}
				// Repeating the first point closes the outline, and CalcProperties is called only
				// after the list is complete.
				points.Add(new Vector2(points[0].X, points[0].Y));

				circle.CalcProperties();

				List<SubPath> subPaths = new List<SubPath>();
				subPaths.Add(circle);
				_lineSubPaths = null;
				return subPaths;
			}
		}

		/// <summary>
		/// Holds the context captured for the clipPath element. It produces the clip outlines that
		/// shapes and nested clips are cut against, caching the last result.
		/// </summary>
		public class SVGElement_clipPath : SVGElement
		{
			public SVGContext svgContext;

			/// <summary>
			/// -1 makes the first call rebuild, unless a caller passes a precision of -1.
			/// </summary>
			private float cachedPrecision = -1;
			private Matrix4 cachedTransform = Matrix4.Identity;
			private List<SubPath> cachedPaths = new List<SubPath>();
			/// <summary>
			/// Holds the use targets being expanded on the current recursion path, so a use chain
			/// that loops back on itself stops instead of recursing without end.
			/// </summary>
			private HashSet<SVGElement> activeUseRefs = new HashSet<SVGElement>();
			/// <summary>
			/// Returns the same list instance while precision and transform are unchanged.
			/// Otherwise it rebuilds from the children with _transform combined into the captured
			/// context's transform, then resolves the outlines with the element's clip-rule.
			/// </summary>
			public List<SubPath> GetClipPaths(Matrix4 _transform, float _precision, Dictionary<string, SVGElement> _SVGElementsWithID)
			{
				if(cachedPrecision == _precision && cachedTransform == _transform)
					return cachedPaths;
				cachedPaths = new List<SubPath>();
				cachedPrecision = _precision;
				// A copy of the matrix is kept for later comparisons.
				cachedTransform = new Matrix4(_transform);

				Stack<SVGContext> contextStack = new Stack<SVGContext>();
				SVGContext ctx = new SVGContext(svgContext);
				Matrix4 identity_matrix = Matrix4.Identity;

				{
					SVGAttribute_transform transform_attrib = new SVGAttribute_transform();
					transform_attrib.transform = _transform;

					// The new transform is combined with any transform already on the captured
					// context, and the result replaces it when added.
					SVGAttribute_transform prev_frame_transform_attrib = ctx.attribs.Get("transform") as SVGAttribute_transform;
					if(null != prev_frame_transform_attrib)
						transform_attrib.Combine(prev_frame_transform_attrib);
					ctx.attribs.Add(transform_attrib);
				}
				contextStack.Push(ctx);

				// clip-rule is read from the captured context and defaults to nonzero.
				SVGAttribute_clip_rule clip_rule_attrib = svgContext.attribs.Get("clip-rule") as SVGAttribute_clip_rule;
				SVGAttribute_clip_rule.ClipRule clip_rule = clip_rule_attrib != null ? clip_rule_attrib.clipRule : SVGAttribute_clip_rule.ClipRule.nonzero;

				for(int i = 0; i < children.Count; i++)
				{
					SVGElement element = children[i];
					// Only shapes at exactly the captured defs and clip depths contribute, so
					// geometry inside a nested defs or clipPath is left out.
					List<SubPath> elementClipPaths = GetElementClipPaths(contextStack, svgContext.defs_depth, svgContext.clip_depth, element, _precision, _SVGElementsWithID);
					for(int j = 0; j < elementClipPaths.Count; j++)
						cachedPaths.Add(elementClipPaths[j]);
				}

				ResolveSubPaths(cachedPaths, true, clip_rule);

				return cachedPaths;
			}

			/// <summary>
			/// Recursive walk. Each element pushes a copy of the parent context and bumps the depth
			/// counters for its type. It collects shape outlines at the desired depths, substitutes
			/// the target of an anchor-referencing use element, appends the children's outlines,
			/// and pops its context before returning.
			/// </summary>
			public List<SubPath> GetElementClipPaths(Stack<SVGContext> _contextStack, int _desiredDefsDepth, int _desiredClipDepth, SVGElement _element, float _precision, Dictionary<string, SVGElement> _SVGElementsWithID)
			{
				if(null == _contextStack)
					return new List<SubPath>();
				if(null == _element)
					return new List<SubPath>();

				{
					// The push here is matched by the pop at the end, which keeps the shared stack
					// balanced across the recursion.
					SVGContext newContext = new SVGContext(_contextStack.Peek());
					_contextStack.Push(newContext);

					if(_element is SVGElement_defs)
						newContext.defs_depth++;
					else if(_element is SVGElement_clipPath)
						newContext.clip_depth++;
					if(_element is SVGElement_use)
						newContext.use_depth++;
				}

				// Applies the element's own attributes, such as transform and clip-rule, to the
				// freshly pushed context.
				_element.UpdateSVGContext(_contextStack);

				List<SubPath> subPaths = new List<SubPath>();

				SVGContext ctx = _contextStack.Peek();

				if(ctx.defs_depth == _desiredDefsDepth &&
						 ctx.clip_depth == _desiredClipDepth &&
						 _element is SVGElement__shape_base__)
				{
					SVGAttribute_transform transform_attrib = ctx.attribs.Get("transform") as SVGAttribute_transform;
					SVGAttribute_fill fill_attrib = ctx.attribs.Get("fill") as SVGAttribute_fill;
					SVGAttribute_clip_rule clip_rule_attrib = ctx.attribs.Get("clip-rule") as SVGAttribute_clip_rule;

					if(null == transform_attrib)
						transform_attrib = new SVGAttribute_transform();

					bool do_fill = true;

					SVGAttribute_clip_rule.ClipRule clip_rule = clip_rule_attrib != null ? clip_rule_attrib.clipRule : SVGAttribute_clip_rule.ClipRule.nonzero;
					// As in AddToStyleGroup, tolerance is scaled by how much the accumulated
					// transform resizes the shape.
					float vxform_precision_scale = CalculatePrecisionScale(transform_attrib.transform);
					List<SubPath> lineSubPaths = null;
					subPaths = (_element as SVGElement__shape_base__).GenerateSubPaths(_precision * vxform_precision_scale, out lineSubPaths);
					TransformSubPaths(subPaths, transform_attrib.transform);
					ResolveSubPaths(subPaths, do_fill, clip_rule);

					List<SubPath> clippingPaths = null;

					// A clip-path on a clipping shape is applied with the clip-path's own
					// transform only, and it cuts this shape's outlines before they are returned.
					SVGAttribute_clip_path path = ctx.attribs.Get("clip-path") as SVGAttribute_clip_path;
					if(null != path)
					{
						if(null != path.url)
						{
							SVGElement clipElement;
							_SVGElementsWithID.TryGetValue(path.url, out clipElement);
							SVGElement_clipPath clipPath = clipElement as SVGElement_clipPath;
							if(null != clipPath)
							{
								clippingPaths = clipPath.GetClipPaths(path.transform, _precision, _SVGElementsWithID);
								ClipSubPaths(subPaths, clippingPaths, false, 0, 0, 0, 0);
							}
						}
					}
				}

				// For a use element, any outlines gathered above are replaced by the referenced
				// element's outlines, expanded under the use element's context.
				if(_element is SVGElement_use)
				{
					SVGAttribute_href href = _element.attribs.Get("href") as SVGAttribute_href;
					if(null != href)
					{
						if(true == href.isAnchorRef)
						{
							SVGElement refElement;
							_SVGElementsWithID.TryGetValue(href.href, out refElement);
							// HashSet.Add returns false for a target already being expanded, which
							// skips the cycle. The finally block frees the entry even if the
							// expansion throws.
							if(null != refElement && activeUseRefs.Add(refElement))
							{
								try
								{
									subPaths = GetElementClipPaths(_contextStack, _desiredDefsDepth, _desiredClipDepth, refElement, _precision, _SVGElementsWithID);
								}
								finally
								{
									activeUseRefs.Remove(refElement);
								}
							}
						}
					}
				}

				// Child outlines are appended after the element's own outlines.
				for(int i = 0; i < _element.children.Count; i++)
				{
					SVGElement child = _element.children[i];
					List<SubPath> child_subPaths = GetElementClipPaths(_contextStack, _desiredDefsDepth, _desiredClipDepth, child, _precision, _SVGElementsWithID);
					for(int j = 0; j < child_subPaths.Count; j++)
						subPaths.Add(child_subPaths[j]);
				}

				_contextStack.Pop();

				return subPaths;
			}
		}

		/// <summary>
		/// Has no members here. GetElementClipPaths checks for this type and raises defs_depth when
		/// it meets one.
		/// </summary>
		public class SVGElement_defs : SVGElement
		{
		}

		public class SVGElement_desc : SVGElement
		{
		}

		public class SVGElement_ellipse : SVGElement__shape_base__
		{
			/// <summary>
			/// Works like the circle, except each axis has its own radius. The longer radius sets
			/// the side count, so the flatter parts still meet the tolerance.
			/// </summary>
			public override List<SubPath> GenerateSubPaths(float _scaledPrecision, out List<SubPath> _lineSubPaths)
			{
				SVGAttribute_cx cx_attrib = this.attribs.Get("cx") as SVGAttribute_cx ?? new SVGAttribute_cx(this);
				SVGAttribute_cy cy_attrib = this.attribs.Get("cy") as SVGAttribute_cy;
				if(null == cy_attrib)
					cy_attrib = new SVGAttribute_cy(this);
				SVGAttribute_rx rx_attrib = this.attribs.Get("rx") as SVGAttribute_rx ?? new SVGAttribute_rx(this);
				SVGAttribute_ry ry_attrib = this.attribs.Get("ry") as SVGAttribute_ry;
				if(null == ry_attrib)
					ry_attrib = new SVGAttribute_ry(this);

				SVGAttribute_id id = this.attribs.Get("id") as SVGAttribute_id;
				string IDString = null;
				if(null != id)
					IDString = id.id;

				float rx = rx_attrib.rx.GetAsPixels(0);
				float ry = ry_attrib.ry.GetAsPixels(0);

				float maxRadius = rx > ry ? rx : ry;

				int sideCt = 3;

				if(maxRadius > _scaledPrecision)
				{
					float fraction = _scaledPrecision / maxRadius;
					float arccosParameter = (float)Math.Acos(1.0f - fraction);
					sideCt = (int)Math.Ceiling(MathHelper.Pi * 2.0f / (arccosParameter * 2));
				}

				SubPath circle = new SubPath();
				List<Vector2> points = circle.points;
				float delta_angle = (MathHelper.Pi * 2.0f) / sideCt;
				float cx = cx_attrib.cx.GetAsPixels(0);
				float cy = cy_attrib.cy.GetAsPixels(0);

				for(int i = 0; i < sideCt; i++)
				{
					// rx scales x and ry scales y, so the start point is (cx, cy-ry).
					float x = cx + (float)Math.Sin((i * delta_angle)) * rx;
					float y = cy + -(float)Math.Cos((i * delta_angle)) * ry;
					points.Add(new Vector2(x, y));
				}
				points.Add(new Vector2(points[0].X, points[0].Y));

				circle.CalcProperties();

				List<SubPath> subPaths = new List<SubPath>();
				subPaths.Add(circle);
				_lineSubPaths = null;
				return subPaths;
			}
		}

		public class SVGElement_g : SVGElement__visual_base__
		{
		}

		public class SVGElement_path : SVGElement__shape_base__
		{
			/// <summary>
			/// Delegates outline generation to the d attribute.
			/// </summary>
			public override List<SubPath> GenerateSubPaths(float _scaledPrecision, out List<SubPath> _lineSubPaths)
			{
				SVGAttribute_d d_attrib = this.attribs.Get("d") as SVGAttribute_d;
				if(null == d_attrib)
				{
					string IDString = null;
					SVGAttribute_id id = this.attribs.Get("id") as SVGAttribute_id;
					if(null != id)
						IDString = id.id;

					// With no d attribute, the path is reported with its id (or an empty string)
					// and contributes an empty fill list and null stroke outlines.
					StudioConsole.WriteLine("SVG path {0} malformed", IDString == null ? "" : IDString);
					_lineSubPaths = null;
					return new List<SubPath>();
				}

				return d_attrib.GenerateSubPaths(_scaledPrecision, out _lineSubPaths);
			}
		}
	}
}
