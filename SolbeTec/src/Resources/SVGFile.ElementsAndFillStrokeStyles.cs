/*
 * Converts parsed SVG fill and stroke paint into style-group entries and builds the per-element
 * attribute context used while walking the element tree. UpdateSVGContext merges an element's
 * inline style and attributes into the context on top of the stack, stacking its transform onto
 * the one already there. AddStrokeStyleToStyleGroup reads stroke and opacity attributes from that
 * context and passes the scaled paint to AddFillStyleToStyleGroup. AddFillStyleToStyleGroup turns
 * solid colours and gradients into FillStyleData, trims gradient stops, and returns the index of
 * the entry in the group. The fill, gradient and stroke style classes carry the paint data, and
 * each has a copy constructor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using SolbeTec.Core.Utils;

namespace SolbeTec.Resources
{
	public partial class SVGFile
	{
		public partial class SVGElement
		{
			/// <summary>
			/// Returns the index in _styleGroup.fillStyles of an entry matching _fillStyle,
			/// appending one when needed, or -1 for null arguments, unhandled gradient kinds, or
			/// fill kinds with no conversion such as SVGFillStyle_none.
			/// </summary>
			public int AddFillStyleToStyleGroup(GMStyleGroup _styleGroup, SVGFillStyle _fillStyle)
			{
				if (_styleGroup == null)
				{
					return -1;
				}
				if (_fillStyle == null)
				{
					return -1;
				}
				// Stays null for fill kinds matched by neither branch below, which makes the
				// method return -1 without touching the group.
				FillStyleData _fillStyleData = null;
				if (_fillStyle is SVGFillStyle_rgba)
				{
					SolidFillStyleData _solidFillStyleData = new SolidFillStyleData();
					// Opacity is clamped to 0..1 so scaling the low byte can neither go negative
					// nor pass 255.
					float _opacity = _fillStyle.opacity;
					if (_opacity < 0.0f)
					{
						_opacity = 0.0f;
					}
					if (_opacity > 1.0f)
					{
						_opacity = 1.0f;
					}
					// The colour keeps its alpha in the low byte; only that byte is scaled.
					// Example: rgba 0xff000080 at opacity 0.5 gives 128 * 0.5 = 64, so the result
					// is 0xff000040; casting to uint truncates, so 255 * 0.5 becomes 127.
					uint _opacityByte = (uint)((float)((_fillStyle as SVGFillStyle_rgba).rgba & 0xff) * _opacity);
					_solidFillStyleData.rgba = ((_fillStyle as SVGFillStyle_rgba).rgba & 0xffffff00) | _opacityByte;
					_fillStyleData = _solidFillStyleData;
				}
				else if (_fillStyle is SVGFillStyle_gradient)
				{
					// Shared gradient data is filled in here; the concrete data type is picked
					// from the linear or radial subclass, and any other gradient subclass returns
					// -1.
					SVGFillStyle_gradient _gradient = (_fillStyle as SVGFillStyle_gradient);
					GradientFillStyleData _gradientFillStyleData = null;
					if (_fillStyle is SVGFillStyle_linearGradient)
					{
						_gradientFillStyleData = new LinearGradientFillStyleData();
					}
					else if (_fillStyle is SVGFillStyle_radialGradient)
					{
						_gradientFillStyleData = new RadialGradientFillStyleData();
					}
					if (_gradientFillStyleData == null)
					{
						return -1;
					}
					// Values of either enum that match no case leave the data object's own
					// defaults in place.
					switch (_gradient.gradientUnits)
					{
						case SVGAttribute_gradientUnits.GradientUnits.userSpaceOnUse:
							_gradientFillStyleData.GradientUnits = eGradientUnits.userSpaceOnUse;
							break;
						case SVGAttribute_gradientUnits.GradientUnits.objectBoundingBox:
							_gradientFillStyleData.GradientUnits = eGradientUnits.objectBoundingBox;
							break;
					}
					switch (_gradient.spreadMethod)
					{
						case SVGAttribute_spreadMethod.SpreadMethod.pad:
							_gradientFillStyleData.GradientSpreadMethod = eGradientSpreadMethod.Pad;
							break;
						case SVGAttribute_spreadMethod.SpreadMethod.reflect:
							_gradientFillStyleData.GradientSpreadMethod = eGradientSpreadMethod.Reflect;
							break;
						case SVGAttribute_spreadMethod.SpreadMethod.repeat:
							_gradientFillStyleData.GradientSpreadMethod = eGradientSpreadMethod.Repeat;
							break;
					}
					// The 3x3 matrix is built from rows 0, 1 and 3 of the 4x4 transform, taking
					// the X, Y and Z components of each.
					Matrix3d _gradientMatrix = new Matrix3d();
					_gradientMatrix.Row0 = new Vector3d(_gradient.gradientTransform.Row0.X, _gradient.gradientTransform.Row0.Y, _gradient.gradientTransform.Row0.Z);
					_gradientMatrix.Row1 = new Vector3d(_gradient.gradientTransform.Row1.X, _gradient.gradientTransform.Row1.Y, _gradient.gradientTransform.Row1.Z);
					_gradientMatrix.Row2 = new Vector3d(_gradient.gradientTransform.Row3.X, _gradient.gradientTransform.Row3.Y, _gradient.gradientTransform.Row3.Z);
					_gradientFillStyleData.GradientMatrix = _gradientMatrix;
					// The inverse is computed on the full 4x4 and then cut down to 3x3 in the same
					// row pattern, so both matrices stay consistent.
					SolbeTec.Core.Utils.Matrix4 _inverseGradient = SolbeTec.Core.Utils.Matrix4.Invert(_gradient.gradientTransform);
					Matrix3d _inverseGradientMatrix = new Matrix3d();
					_inverseGradientMatrix.Row0 = new Vector3d(_inverseGradient.Row0.X, _inverseGradient.Row0.Y, _inverseGradient.Row0.Z);
					_inverseGradientMatrix.Row1 = new Vector3d(_inverseGradient.Row1.X, _inverseGradient.Row1.Y, _inverseGradient.Row1.Z);
					_inverseGradientMatrix.Row2 = new Vector3d(_inverseGradient.Row3.X, _inverseGradient.Row3.Y, _inverseGradient.Row3.Z);
					_gradientFillStyleData.InvGradientMatrix = _inverseGradientMatrix;
					// The same clamped opacity scales the alpha byte of every stop that is emitted
					// below.
					float _opacity = _fillStyle.opacity;
					if (_opacity < 0.0f)
					{
						_opacity = 0.0f;
					}
					if (_opacity > 1.0f)
					{
						_opacity = 1.0f;
					}
					// With no stops nothing is added. The first stop is always kept, and with two
					// or more stops the last is always kept; with more than two, only the stops in
					// between that are needed to reproduce the colours within 2 per byte are kept.
					if (_gradient.gradientStops.Count > 0)
					{
						SVGFillStyle_gradient.GradientStop _firstGradientStop = _gradient.gradientStops[0];
						uint _opacityByte = (uint)((float)(_firstGradientStop.rgba & 0xff) * _opacity);
						uint _colour = (_firstGradientStop.rgba & 0xffffff00) | _opacityByte;
						GradientStop _gs = new GradientStop(_firstGradientStop.offset, _colour);
						_gradientFillStyleData.GradientStops.Add(_gs);
						if (_gradient.gradientStops.Count > 1)
						{
							if (_gradient.gradientStops.Count > 2)
							{
								// Each stop's opacity-scaled colour is split into its four bytes
								// once, so the fitting loop below can compare them byte by byte.
								uint[] _colours = new uint[_gradient.gradientStops.Count];
								int[] _redBytes = new int[_gradient.gradientStops.Count];
								int[] _greenBytes = new int[_gradient.gradientStops.Count];
								int[] _blueBytes = new int[_gradient.gradientStops.Count];
								int[] _alphaBytes = new int[_gradient.gradientStops.Count];
								for (int i = 0; i < _gradient.gradientStops.Count; ++i)
								{
									SVGFillStyle_gradient.GradientStop _thisGradientStop = _gradient.gradientStops[i];
									_opacityByte = (uint)((float)(_thisGradientStop.rgba & 0xff) * _opacity);
									_colour = (_thisGradientStop.rgba & 0xffffff00) | _opacityByte;
									_colours[i] = _colour;
									_alphaBytes[i] = (int)((_colour & 0xff000000) >> 24);
									_redBytes[i] = (int)((_colour & 0x00ff0000) >> 16);
									_greenBytes[i] = (int)((_colour & 0x0000ff00) >> 8);
									_blueBytes[i] = (int)((_colour & 0x000000ff));
								}

								// l indexes the last stop already emitted, and _prevOffsetPercent
								// is its offset. Each j is a candidate end point for a straight
								// interpolation that starts at l.
								int l = 0;
								float _prevOffsetPercent = _gradient.gradientStops[0].offset;
								// j starts at 2 because stop 1 can only be skipped if stop 2
								// reproduces it. When the run from l to j fails, stop j-1 is
								// emitted and becomes the new start.
								for (int j = 2; j < _gradient.gradientStops.Count; j++)
								{
									float _currOffsetPercent = _gradient.gradientStops[j].offset;
									// Offset span in 1/256 units. Example: offsets 0 and 0.5 give
									// 128.
									int _diffOffset = (int)((_currOffsetPercent - _prevOffsetPercent) * 256.0f);
									// A span under 1/256 truncates to 0; skipping it avoids
									// dividing by zero in the fraction below and moves on to a
									// wider span.
									if (_diffOffset == 0)
									{
										continue;
									}
									int _currAlphaByte = _alphaBytes[j];
									int _currRedByte = _redBytes[j];
									int _currGreenByte = _greenBytes[j];
									int _currBlueByte = _blueBytes[j];
									int k;
									// Checks each stop strictly between l and j against the colour
									// interpolated from l to j at that stop's offset. k equals j
									// afterwards only if all of them matched.
									for (k = l + 1; k < j; k++)
									{
										// Fixed-point fraction of the way from l to j, scaled so
										// 256 means all the way. Example: l at 0, j at 0.5, k at
										// 0.25 gives (64 << 8) / 128 = 128, i.e. halfway.
										int _test = ((int)((_gradient.gradientStops[k].offset - _prevOffsetPercent) * 256.0f) << 8) / _diffOffset;
										int _testInvert = 256 - _test;
										// Blends each byte by weight, for example halfway between
										// 200 and 100 gives (200*128 >> 8) + (100*128 >> 8) = 150.
										// Shifting each term separately can lose a unit to
										// rounding, which the tolerance of 2 absorbs.
										int _estAlphaByte = ((_currAlphaByte * _test) >> 8) + (_alphaBytes[l] * _testInvert >> 8);
										int _estRedByte = ((_currRedByte * _test) >> 8) + (_redBytes[l] * _testInvert >> 8);
										int _estGreenByte = ((_currGreenByte * _test) >> 8) + (_greenBytes[l] * _testInvert >> 8);
										int _estBlueByte = ((_currBlueByte * _test) >> 8) + (_blueBytes[l] * _testInvert >> 8);
										int _alphaDiff = _alphaBytes[k] - _estAlphaByte;
										int _redDiff = _redBytes[k] - _estRedByte;
										int _greenDiff = _greenBytes[k] - _estGreenByte;
										int _blueDiff = _blueBytes[k] - _estBlueByte;
										if (_alphaDiff < 0) _alphaDiff = -_alphaDiff;
										if (_redDiff < 0) _redDiff = -_redDiff;
										if (_greenDiff < 0) _greenDiff = -_greenDiff;
										if (_blueDiff < 0) _blueDiff = -_blueDiff;
										// A difference above 2 in any byte means stop k can't be
										// dropped; breaking leaves k < j.
										if (_alphaDiff > 2 || _redDiff > 2 || _greenDiff > 2 || _blueDiff > 2)
										{
											break;
										}
									}
									// The run to j failed, so stop j-1, the last end point that
									// still fit, is emitted with its precomputed colour. The next
									// run starts from it.
									if (k < j)
									{
										int _useGradientStopIndex = j - 1;
										_gs = new GradientStop(_gradient.gradientStops[_useGradientStopIndex].offset, _colours[_useGradientStopIndex]);
										_gradientFillStyleData.GradientStops.Add(_gs);
										l = j - 1;
										_prevOffsetPercent = _gradient.gradientStops[l].offset;
									}
								}
							}
							// Reached for two or more stops, so a single-stop gradient keeps only
							// the stop added above.
							SVGFillStyle_gradient.GradientStop _lastGradientStop = _gradient.gradientStops[_gradient.gradientStops.Count - 1];
							_opacityByte = (uint)((float)(_lastGradientStop.rgba & 0xff) * _opacity);
							_colour = (_lastGradientStop.rgba & 0xffffff00) | _opacityByte;
							_gs = new GradientStop(_lastGradientStop.offset, _colour);
							_gradientFillStyleData.GradientStops.Add(_gs);
						}
					}
					// Geometry is read with GetAsPixels(100.0f), and the *_ispercent flags record
					// which values were given as percentages.
					if (_gradient is SVGFillStyle_linearGradient)
					{
						SVGFillStyle_linearGradient _linear = (_gradient as SVGFillStyle_linearGradient);
						(_gradientFillStyleData as LinearGradientFillStyleData).x1 = _linear.x1.GetAsPixels(100.0f);
						(_gradientFillStyleData as LinearGradientFillStyleData).y1 = _linear.y1.GetAsPixels(100.0f);
						(_gradientFillStyleData as LinearGradientFillStyleData).x2 = _linear.x2.GetAsPixels(100.0f);
						(_gradientFillStyleData as LinearGradientFillStyleData).y2 = _linear.y2.GetAsPixels(100.0f);
						(_gradientFillStyleData as LinearGradientFillStyleData).x1_ispercent = (_linear.x1.units == SVGUnits.percent);
						(_gradientFillStyleData as LinearGradientFillStyleData).y1_ispercent = (_linear.y1.units == SVGUnits.percent);
						(_gradientFillStyleData as LinearGradientFillStyleData).x2_ispercent = (_linear.x2.units == SVGUnits.percent);
						(_gradientFillStyleData as LinearGradientFillStyleData).y2_ispercent = (_linear.y2.units == SVGUnits.percent);
					}
					else if (_gradient is SVGFillStyle_radialGradient)
					{
						// The radial gradient has the same percentage handling for the centre,
						// radius, focal point and focal radius.
						SVGFillStyle_radialGradient _radial = (_gradient as SVGFillStyle_radialGradient);
						(_gradientFillStyleData as RadialGradientFillStyleData).cx = _radial.cx.GetAsPixels(100.0f);
						(_gradientFillStyleData as RadialGradientFillStyleData).cy = _radial.cy.GetAsPixels(100.0f);
						(_gradientFillStyleData as RadialGradientFillStyleData).r = _radial.r.GetAsPixels(100.0f);
						(_gradientFillStyleData as RadialGradientFillStyleData).fx = _radial.fx.GetAsPixels(100.0f);
						(_gradientFillStyleData as RadialGradientFillStyleData).fy = _radial.fy.GetAsPixels(100.0f);
						(_gradientFillStyleData as RadialGradientFillStyleData).fr = _radial.fr.GetAsPixels(100.0f);
						(_gradientFillStyleData as RadialGradientFillStyleData).cx_ispercent = (_radial.cx.units == SVGUnits.percent);
						(_gradientFillStyleData as RadialGradientFillStyleData).cy_ispercent = (_radial.cy.units == SVGUnits.percent);
						(_gradientFillStyleData as RadialGradientFillStyleData).r_ispercent = (_radial.r.units == SVGUnits.percent);
						(_gradientFillStyleData as RadialGradientFillStyleData).fx_ispercent = (_radial.fx.units == SVGUnits.percent);
						(_gradientFillStyleData as RadialGradientFillStyleData).fy_ispercent = (_radial.fy.units == SVGUnits.percent);
						(_gradientFillStyleData as RadialGradientFillStyleData).fr_ispercent = (_radial.fr.units == SVGUnits.percent);
					}
					_fillStyleData = _gradientFillStyleData;
				}
				// Removing duplicates only compares against the last two entries, not the whole
				// list. Example: with 5 entries, indices 4 then 3 are checked; an equal entry
				// further back is still appended again.
				int _fillStyleIndex = -1;
				if (_fillStyleData != null)
				{
					int _startPosition = _styleGroup.fillStyles.Count - 2;
					if (_startPosition < 0)
					{
						_startPosition = 0;
					}
					// Equality here relies on the FillStyleData Equals override, so two separately
					// built but equal styles share one index.
					for (int i = (_styleGroup.fillStyles.Count - 1); i >= _startPosition; --i)
					{
						if (_styleGroup.fillStyles[i].Equals(_fillStyleData))
						{
							_fillStyleIndex = i;
							break;
						}
					}
					// When nothing matched, the new entry's index is the count before the Add,
					// which is the position it lands at.
					if (_fillStyleIndex == -1)
					{
						_fillStyleIndex = _styleGroup.fillStyles.Count;
						_styleGroup.fillStyles.Add(_fillStyleData);
					}
				}
				return _fillStyleIndex;
			}

			/// <summary>
			/// Returns the fill-style index for the element's stroke paint, or -1 when there is no
			/// group, context, attributes, stroke attribute or stroke paint.
			/// </summary>
			public int AddStrokeStyleToStyleGroup(GMStyleGroup _styleGroup, SVGContext _ctx, Dictionary<string, SVGElement> _SVGElementsWithID)
			{
				if (_styleGroup == null)
				{
					return -1;
				}
				if (_ctx == null)
				{
					return -1;
				}
				if (_ctx.attribs == null)
				{
					return -1;
				}
				// Stroke values referenced by href, such as gradients defined elsewhere, are
				// resolved through _SVGElementsWithID before the paint is read.
				SVGAttribute_stroke _stroke = _ctx.attribs.Get("stroke") as SVGAttribute_stroke;
				if ((_stroke != null) && (_stroke.href != null))
				{
					ResolveFillReference(_stroke, _ctx, _SVGElementsWithID);
				}
				if (_stroke != null && _stroke.fillStyle != null)
				{
					SVGAttribute_stroke _strokeCopy = null;
					// Missing opacity attributes are replaced by default-constructed ones so the
					// opacity product below can always be formed.
					SVGAttribute_opacity _opacity = _ctx.attribs.Get("opacity") as SVGAttribute_opacity;
					if (_opacity == null)
					{
						_opacity = new SVGAttribute_opacity();
					}
					SVGAttribute_stroke_opacity _strokeOpacity = _ctx.attribs.Get("stroke-opacity") as SVGAttribute_stroke_opacity;
					if (_strokeOpacity == null)
					{
						_strokeOpacity = new SVGAttribute_stroke_opacity();
					}
					// Opacity is multiplied into the copy's fill style rather than into the stroke
					// attribute held by the context.
					_strokeCopy = new SVGAttribute_stroke(_stroke);
					// Example: paint opacity 1, element opacity 0.5 and stroke-opacity 0.5 give
					// 0.25, which AddFillStyleToStyleGroup then clamps and applies to the alpha
					// byte.
					_strokeCopy.fillStyle.opacity *= (_opacity.opacity * _strokeOpacity.stroke_opacity);
					int _fillStyleIndex = AddFillStyleToStyleGroup(_styleGroup, _strokeCopy.fillStyle);
					LineStyleData _lineStyle = new LineStyleData();
					_lineStyle.FillStyle = _fillStyleIndex;
					return _lineStyle.FillStyle;
				}
				return -1;
			}

			/// <summary>
			/// Pushes this element's attributes into the context at the top of the stack; the
			/// caller must already have pushed the context meant for this element, since Peek is
			/// used and nothing is pushed here.
			/// </summary>
			public virtual bool UpdateSVGContext(Stack<SVGFile.SVGContext> _contextStack)
			{
				SVGContext _curContext = _contextStack.Peek();
				SVGAttributeCollection _attribs = this.attribs;
				// When a style attribute exists, a merged collection is built that holds its
				// declarations followed by the element's other attributes; the style attribute
				// itself is left out.
				SVGAttribute_style _styleAttrib = this.attribs.Get("style") as SVGAttribute_style;
				if (_styleAttrib != null)
				{
					_attribs = new SVGAttributeCollection();
					foreach (KeyValuePair<string, SVGAttribute> _iter in _styleAttrib.attribs.attribs)
					{
						_attribs.Add(_iter.Value);
					}
					foreach (KeyValuePair<string, SVGAttribute> _iter in this.attribs.attribs)
					{
						if (_iter.Key != "style")
						{
							_attribs.Add(_iter.Value);
						}
					}
				}
				// The element's transform is copied and combined with the transform already in the
				// context, so the context ends up holding the accumulated transform rather than
				// the element's own.
				SVGAttribute_transform _transformAttrib = null;
				_transformAttrib = _attribs.Get("transform") as SVGAttribute_transform;
				if (_transformAttrib != null)
				{
					SVGAttribute_transform _newTransformAttrib = new SVGAttribute_transform(_transformAttrib);
					SVGAttribute_transform _contextTransformAttrib = null;
					_contextTransformAttrib = _curContext.attribs.Get("transform") as SVGAttribute_transform;
					if (_contextTransformAttrib != null)
					{
						_newTransformAttrib.Combine(_contextTransformAttrib);
					}
					_curContext.attribs.Add(_newTransformAttrib);
				}
				SVGAttribute_clip_path _clipPathAttrib = null;
				_clipPathAttrib = _attribs.Get("clip-path") as SVGAttribute_clip_path;
				// The clip-path is copied and given the context's transform, read after the
				// transform step above so it includes this element's own transform.
				if (_clipPathAttrib != null)
				{
					// clip_attrib_depth counts how many elements in this context have set a
					// clip-path.
					++(_curContext.clip_attrib_depth);
					SVGAttribute_clip_path _newClipPathAttrib = new SVGAttribute_clip_path(_clipPathAttrib);
					_transformAttrib = _curContext.attribs.Get("transform") as SVGAttribute_transform;
					if (_transformAttrib != null)
					{
						_newClipPathAttrib.transform = _transformAttrib.transform;
					}
					_curContext.attribs.Add(_newClipPathAttrib);
				}

				// Transform and clip-path are skipped because their combined versions were already
				// stored above.
				foreach (KeyValuePair<string, SVGAttribute> _iter in _attribs.attribs)
				{
					if ((_iter.Key == "transform") || (_iter.Key == "clip-path"))
					{
						continue;
					}
					_curContext.attribs.Add(_iter.Value);
				}
				return true;
			}

			/// <summary>
			/// The base version only checks its arguments and returns false for a null group or
			/// stack. It adds nothing to the group.
			/// </summary>
			public virtual bool AddToStyleGroup(GMStyleGroup _styleGroup, Stack<SVGFile.SVGContext> _contextStack, float _precision, Dictionary<string, SVGElement> _SVGElementsWithID)
			{
				if (_styleGroup == null)
				{
					return false;
				}
				if (_contextStack == null)
				{
					return false;
				}
				return true;
			}
		}

		public class SVGElement_unsupported : SVGElement
		{
			/// <summary>
			/// Max sizes the localized string table and is not a real category.
			/// </summary>
			public enum ElementCategory
			{
				Unknown,
				Animation,
				Filters,
				Hatching,
				Text,
				ForeignObjects,
				Images,
				Markers,
				Masks,
				Patterns,
				Scripts,
				StyleElements,
				SwitchElements,
				Views,
				Other,
				Max
			};
			public ElementCategory category;
			/// <summary>
			/// Localized display names indexed by (int)ElementCategory, built once on first use and
			/// shared by all instances.
			/// </summary>
			public static string[] ElementCategoryStrings = null;
			private static object ElementCategoryStringsMutex = new object();
			/// <summary>
			/// Checks once without the lock and again inside it, so concurrent first callers build
			/// the table only once. The array is published only after every slot is filled.
			/// </summary>
			private static void SetupElementCategoryStrings()
			{
				if (ElementCategoryStrings != null)
				{
					return;
				}
				lock (ElementCategoryStringsMutex)
				{
					if (ElementCategoryStrings != null)
					{
						return;
					}
					string[] _elementCategoryStrings = new string[(int)ElementCategory.Max];
					for (int i = 0; i < (int)ElementCategory.Max; ++i)
					{
						// Each lookup key is "SVGElementCategory_" plus the enum member name, e.g.
						// "SVGElementCategory_Masks".
						string _elementCategoryString = SolbeTec.Core.Utils.Language.GetString("SVGElementCategory_" + ((ElementCategory)i).ToString());
						_elementCategoryStrings[i] = _elementCategoryString;
					}
					ElementCategoryStrings = _elementCategoryStrings;
				}
			}
			/// <summary>
			/// Element standing for an SVG element that is recognised but not drawn, tagged with a
			/// category.
			/// </summary>
			public SVGElement_unsupported(ElementCategory _category)
			{
				if (ElementCategoryStrings == null)
				{
					SetupElementCategoryStrings();
				}
				this.category = _category;
			}
		}

		public class SVGElement_a : SVGElement
		{
			public SVGElement_a()
			{
			}
		}

		public class SVGElement_animate : SVGElement
		{
			public SVGElement_animate()
			{
			}
		}

		public class SVGElement_animateMotion : SVGElement
		{
			public SVGElement_animateMotion()
			{
			}
		}
	
		public class SVGElement_animateTransform : SVGElement
		{
			public SVGElement_animateTransform()
			{
			}
		}

		/// <summary>
		/// Base of the fill kinds; opacity is a multiplier that AddFillStyleToStyleGroup later
		/// clamps to 0..1 and applies to the colour's alpha byte.
		/// </summary>
		public class SVGFillStyle
		{
			public float opacity = 1.0f;
			public SVGFillStyle()
			{
			}
			public SVGFillStyle(SVGFillStyle _other)
			{
				if (_other != null)
				{
					this.opacity = _other.opacity;
				}
				else
				{
					this.opacity = 1.0f;
				}
			}
		}

		public class SVGFillStyle_none : SVGFillStyle
		{
			public SVGFillStyle_none()
			{
			}
			public SVGFillStyle_none(SVGFillStyle_none _other)
				: base(_other)
			{
			}
		}

		/// <summary>
		/// Solid colour packed with alpha in the low byte; the default is opaque white.
		/// </summary>
		public class SVGFillStyle_rgba : SVGFillStyle
		{
			public uint rgba = 0xffffffff;
			public SVGFillStyle_rgba()
			{
			}
			public SVGFillStyle_rgba(SVGFillStyle_rgba _other)
				: base(_other)
			{
				if (_other != null)
				{
					this.rgba = _other.rgba;
				}
				else
				{
					this.rgba = 0xffffffff;
				}
			}
		}

		public class SVGFillStyle_gradient : SVGFillStyle
		{
			/// <summary>
			/// A stop's offset with a packed colour; the default rgba 0xff is black with full
			/// alpha.
			/// </summary>
			public class GradientStop
			{
				public float offset = 0.0f;
				public uint rgba = 0xff;
				public GradientStop()
				{
				}
				public GradientStop(GradientStop _other)
				{
					this.offset = _other.offset;
					this.rgba = _other.rgba;
				}

			}
			public SVGAttribute_gradientUnits.GradientUnits gradientUnits = SVGAttribute_gradientUnits.GradientUnits.objectBoundingBox;
			public SolbeTec.Core.Utils.Matrix4 gradientTransform = SolbeTec.Core.Utils.Matrix4.Identity;
			public SVGAttribute_spreadMethod.SpreadMethod spreadMethod = SVGAttribute_spreadMethod.SpreadMethod.pad;
			/// <summary>
			/// Kept sorted by ascending offset with at most one stop per offset, as AddStop
			/// maintains; AddFillStyleToStyleGroup reads index 0 and the last index as the ends.
			/// </summary>
			public List<GradientStop> gradientStops = new List<GradientStop>();

			public SVGFillStyle_gradient()
			{
			}
			/// <summary>
			/// Copies each stop into a new GradientStop, so the copy's list can be changed without
			/// affecting the source.
			/// </summary>
			public SVGFillStyle_gradient(SVGFillStyle_gradient _other)
				: base(_other)
			{
				if (_other != null)
				{
					this.gradientUnits = _other.gradientUnits;
					this.gradientTransform = new SolbeTec.Core.Utils.Matrix4(_other.gradientTransform);
					this.spreadMethod = _other.spreadMethod;
					this.gradientStops = new List<GradientStop>();
					for (int i = 0; i < _other.gradientStops.Count; ++i)
					{
						this.gradientStops.Add(new GradientStop(_other.gradientStops[i]));
					}
				}
				else
				{
					// With no source, units become userSpaceOnUse, unlike the objectBoundingBox
					// field default used by the parameterless constructor.
					this.gradientUnits = SVGAttribute_gradientUnits.GradientUnits.userSpaceOnUse;
					this.gradientTransform = SolbeTec.Core.Utils.Matrix4.Identity;
					this.spreadMethod = SVGAttribute_spreadMethod.SpreadMethod.pad;
					this.gradientStops = new List<GradientStop>();
				}
			}
			/// <summary>
			/// Inserts a stop at the first position whose offset is not less than _offset, keeping
			/// the list sorted; a stop already at exactly that offset is replaced.
			/// </summary>
			public void AddStop(float _offset, uint _rgba, float _opacity)
			{
				int _insertIndex = 0;
				for (_insertIndex = 0; _insertIndex < gradientStops.Count; ++_insertIndex)
				{
					if (gradientStops[_insertIndex].offset >= _offset)
					{
						if (gradientStops[_insertIndex].offset == _offset)
						{
							gradientStops.RemoveAt(_insertIndex);
						}
						break;
					}
				}
				GradientStop _gradientStop = new GradientStop();
				_gradientStop.offset = _offset;
				// The alpha byte comes from the opacity and overwrites the colour's low byte.
				// Example: opacity 0.5 gives (uint)127.5 = 127 = 0x7f.
				_gradientStop.rgba = (_rgba & 0xffffff00) | (((uint)(_opacity * 255.0f)) & 0xff);
				gradientStops.Insert(_insertIndex, _gradientStop);
			}
		}

		/// <summary>
		/// Gradient line endpoints; the defaults run horizontally from 0% to 100% across the box.
		/// </summary>
		public class SVGFillStyle_linearGradient : SVGFillStyle_gradient
		{
			public SVGLength x1 = new SVGLength("0%");
			public SVGLength y1 = new SVGLength("0%");
			public SVGLength x2 = new SVGLength("100%");
			public SVGLength y2 = new SVGLength("0%");
			public SVGFillStyle_linearGradient()
			{
			}
			public SVGFillStyle_linearGradient(SVGFillStyle_linearGradient _other)
				: base(_other)
			{
				if (_other != null)
				{
					this.x1 = new SVGLength(_other.x1);
					this.y1 = new SVGLength(_other.y1);
					this.x2 = new SVGLength(_other.x2);
					this.y2 = new SVGLength(_other.y2);
				}
				else
				{
					this.x1 = new SVGLength("0%");
					this.y1 = new SVGLength("0%");
					this.x2 = new SVGLength("100%");
					this.y2 = new SVGLength("0%");
				}
			}
		}
		public class SVGFillStyle_radialGradient : SVGFillStyle_gradient
		{
			public SVGLength cx = new SVGLength("50%");
			public SVGLength cy = new SVGLength("50%");
			public SVGLength r = new SVGLength("50%");
			/// <summary>
			/// The focal point has no field initialiser; both constructors set it to copies of cx
			/// and cy.
			/// </summary>
			public SVGLength fx;
			public SVGLength fy;
			public SVGLength fr = new SVGLength("0%");

			/// <summary>
			/// cx and cy are already set by their initialisers here, so the focal point starts at
			/// 50%, 50%.
			/// </summary>
			public SVGFillStyle_radialGradient()
			{
				this.fx = new SVGLength(cx);
				this.fy = new SVGLength(cy);
			}
			public SVGFillStyle_radialGradient(SVGFillStyle_radialGradient _other)
				: base(_other)
			{
				if (_other != null)
				{
					this.cx = new SVGLength(_other.cx);
					this.cy = new SVGLength(_other.cy);
					this.r = new SVGLength(_other.r);
					this.fx = new SVGLength(_other.fx);
					this.fy = new SVGLength(_other.fy);
					this.fr = new SVGLength(_other.fr);
				}
				else
				{
					this.cx = new SVGLength("50%");
					this.cy = new SVGLength("50%");
					this.r = new SVGLength("50%");
					this.fx = new SVGLength(cx);
					this.fy = new SVGLength(cy);
					this.fr = new SVGLength("0%");
				}
			}
		}

		/// <summary>
		/// Stroke counterparts of the fill style classes; AddStrokeStyleToStyleGroup reads stroke
		/// paint through SVGFillStyle instead.
		/// </summary>
		public class SVGStrokeStyle
		{
			public float opacity = 1.0f;
			public SVGStrokeStyle()
			{
			}
			public SVGStrokeStyle(SVGStrokeStyle _other)
			{
				this.opacity = _other.opacity;
			}
		}

		public class SVGStrokeStyle_none : SVGStrokeStyle
		{
			public SVGStrokeStyle_none()
			{
			}
			public SVGStrokeStyle_none(SVGStrokeStyle_none _other)
				: base(_other)
			{
			}
		}

		public class SVGStrokeStyle_rgba : SVGStrokeStyle
		{
			public uint rgba = 0xffffffff;
			public SVGStrokeStyle_rgba()
			{
			}
			public SVGStrokeStyle_rgba(SVGStrokeStyle_rgba _other)
				: base(_other)
			{
				if (_other != null)
				{
					this.rgba = _other.rgba;
				}
				else
				{
					this.rgba = 0xffffffff;
				}
			}
		}

		///
		/// VISUAL BASE
		///

		public class SVGElement__visual_base__ : SVGFile.SVGElement
		{
			public SVGElement__visual_base__()
			{
			}
			/// <summary>
			/// Adds nothing beyond the base context update; a false result from it is passed on.
			/// </summary>
			public override bool UpdateSVGContext(Stack<SVGContext> _contextStack)
			{
				if (!base.UpdateSVGContext(_contextStack))
				{
					return false;
				}
				return true;
			}
		}

		///
		/// SHAPE BASE
		///

		public abstract partial class SVGElement__shape_base__ : SVGElement__visual_base__
		{
			/// <summary>
			/// Converts the shape into sub-paths at the given scaled precision; line sub-paths are
			/// returned separately through the out list.
			/// </summary>
			public abstract List<SubPath> GenerateSubPaths(float _scaledPrecision, out List<SubPath> _lineSubPaths);
		}
	}
}
