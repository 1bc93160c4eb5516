/*
 * Draws a two-button toolbar that chooses how a multi-selection's origin is treated: one shared
 * group origin or each item's own origin. It also hit-tests the mouse against those buttons and
 * records the chosen mode. Render places the buttons side by side above the given area and stores
 * their positions. IsOverButton builds its hit areas from those stored positions, so Render must
 * run first. SelectMode sets CurrentOriginMode from a hit result and then calls the delegate given
 * at construction. Two small holder classes pair canvas items with keyframes, and tracks with
 * elements.
 */
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Styles;
using SolbeTec.GUI.Gadgets.Sequences.Canvas;

namespace SolbeTec.GUI.Gadgets.Sequences.Canvas
{
	public class MultiSelectOriginGizmo : GUIStyle, System.IDisposable
	{

		public delegate void UpdateCanvasViewportGizmo();

		public readonly MultiSelectOriginGizmoButton GroupOrigin;
		public readonly MultiSelectOriginGizmoButton IndividualOrigin;

		private UpdateCanvasViewportGizmo m_updateCanvasViewportGizmo;

		/// <summary>
		/// Builders are keyed by style name, created lazily in RenderTool and freed in Dispose; 4
		/// is only the starting capacity.
		/// </summary>
		private System.Collections.Generic.IDictionary<string, SolbeTec.Graphics.PrimitiveBuilder<SolbeTec.Graphics.VertexFormatXYCUV>> m_builder = new System.Collections.Generic.Dictionary<string, SolbeTec.Graphics.PrimitiveBuilder<SolbeTec.Graphics.VertexFormatXYCUV>>(4);

		private bool m_disposed = false;

		public MultiSelectOriginMode CurrentOriginMode { get; set; }

		public eViewportSpace CurrentSpace { get; set; }

		public bool Frozen { get; set; }

		public System.Func<LocalSpaceTransform> LocalSpaceFunc { get; set; }


		public MultiSelectOriginGizmo(string _stylename, UpdateCanvasViewportGizmo _canvasDelegate)
		{
			StyleName = _stylename;
			// The lambda runs after construction, so it reads the assigned GroupOrigin and returns
			// its On style only when the mode matches.
			GroupOrigin = new MultiSelectOriginGizmoButton("multiselect_origin_single_origin"
		 , (MultiSelectOriginMode mode) => mode == MultiSelectOriginMode.GroupOrigin ? GroupOrigin.On : GroupOrigin.Off);

			IndividualOrigin = new MultiSelectOriginGizmoButton("multiselect_origin_individual_origins"
		 , (MultiSelectOriginMode mode) => mode == MultiSelectOriginMode.IndividualOrigins ? IndividualOrigin.On : IndividualOrigin.Off);

			m_updateCanvasViewportGizmo = _canvasDelegate;

		}

		public bool Render(SolbeTec.Core.Utils.rect area, float _scale, float dpiPixelToScreenConversion)
		{
			bool result = true;
			if (GroupOrigin != null)
			{
				// Raised by the button height in screen pixels so the button sits above the area;
				// e.g. area (10,20), scale 2, height 16, dpi 1.5 gives (20, 16).
				GroupOrigin.position = new SolbeTec.Core.Utils.point(area.x * _scale, area.y * _scale - GroupOrigin.Height * dpiPixelToScreenConversion);
				SolbeTec.Graphics.Scene.PushMatrix(Matrix4.CreateTranslation(GroupOrigin.position.x, GroupOrigin.position.y, 0.0f));
				result = RenderTool(GroupOrigin, _scale, dpiPixelToScreenConversion);
				SolbeTec.Graphics.Scene.PopMatrix();
			}
			if (IndividualOrigin != null)
			{
				// Offset right by GroupOrigin's width so the two buttons sit side by side on the
				// same row.
				IndividualOrigin.position = new SolbeTec.Core.Utils.point(area.x * _scale + GroupOrigin.Width * dpiPixelToScreenConversion, area.y * _scale - IndividualOrigin.Height * dpiPixelToScreenConversion);
				SolbeTec.Graphics.Scene.PushMatrix(Matrix4.CreateTranslation(IndividualOrigin.position.x, IndividualOrigin.position.y, 0.0f));
				// Render returns false if either button's texture is not yet loaded, so the caller
				// can tell that drawing is incomplete.
				if (!RenderTool(IndividualOrigin, _scale, dpiPixelToScreenConversion))
				{
					result = false;
				}
				SolbeTec.Graphics.Scene.PopMatrix();
			}
			return result;
		}


		private bool RenderTool(MultiSelectOriginGizmoButton _tool, float _scale, float dpiPixelToScreenConversion)
		{
			GUIStyle style = _tool.GetCurrentStyle(CurrentOriginMode);
			string name = style.StyleName;

			SolbeTec.Graphics.PrimitiveBuilder<SolbeTec.Graphics.VertexFormatXYCUV> builder;
			if (!m_builder.TryGetValue(name, out builder))
			{
				builder = new SolbeTec.Graphics.PrimitiveBuilder<SolbeTec.Graphics.VertexFormatXYCUV>(SolbeTec.Graphics.ePrimType.TriList, 6, "MultiSelectOriginGizmo (" + name + ")");
				m_builder[name] = builder;
			}

			builder.SetTexture1(style.FrameTexture);

			var frame = style.Frame;
			// Because ?? binds looser than minus, a null Origin makes the whole coordinate 0
			// rather than the unshifted position. The size is the frame texture's size in screen
			// pixels.
			frame.RenderFrame(_tool.position.x - (float?)(_tool.Origin?.x) ?? 0, _tool.position.y - (float?)(_tool.Origin?.y) ?? 0,
			style.Frame.FrameTexture.width * dpiPixelToScreenConversion, style.Frame.FrameTexture.height * dpiPixelToScreenConversion, style.ContentColour, dpiPixelToScreenConversion, null, builder);

			// Reset empties the cached builder so the next frame starts fresh.
			builder.End(false);
			builder.Reset();

			return style.FrameTexture.IsLoaded;
		}

		public OriginSelectButton IsOverButton(float _mousex, float _mousey, float _scale, float dpiPixelToScreenConversion)
		{
			OriginSelectButton result = OriginSelectButton.None;

			// Flags are combined with |=, so a point inside both buttons reports both.
			result = IsOverTool(GroupOrigin, _mousex, _mousey, _scale, dpiPixelToScreenConversion) ? OriginSelectButton.GroupOrigin : OriginSelectButton.None;

			if (IsOverTool(IndividualOrigin, _mousex, _mousey, _scale, dpiPixelToScreenConversion))
				result |= OriginSelectButton.IndividualOrigins;

			return result;
		}

		private bool IsOverTool(MultiSelectOriginGizmoButton _tool, float _mousex, float _mousey, float _scale, float dpiPixelToScreenConversion)
		{
			float mousex = _mousex;
			float mousey = _mousey;
			// Adding 0.5 before truncating rounds non-negative coordinates to the nearest pixel.
			return GetArea(_tool, _scale, dpiPixelToScreenConversion).Contains((int)(mousex + 0.5f), (int)(mousey + 0.5f));
		}

		private SolbeTec.Core.Utils.ipoint GetPosition(MultiSelectOriginGizmoButton _tool, float _scale)
		{
			return new SolbeTec.Core.Utils.ipoint(_tool.position.x * _scale, _tool.position.y * _scale);
		}

		private SolbeTec.Core.Utils.irect GetArea(MultiSelectOriginGizmoButton _tool, float _scale, float dpiPixelToScreenConversion)
		{
			// A null Origin gives 0.5, which truncates to a zero offset. For example, position 40,
			// scale 2 and origin 8 give 20 - 4 = 16.
			SolbeTec.Core.Utils.ipoint position = new SolbeTec.Core.Utils.ipoint(_tool.position.x / _scale - (int)((int?)(_tool.Origin?.x) / _scale ?? 0.5f), _tool.position.y / _scale - (int)((int?)(_tool.Origin?.y) / _scale ?? 0.5f));
			SolbeTec.Core.Utils.ipoint size = GetSize(_tool);
			// Width 32, scale 2 and dpi 1.5 give (16 + 0.5) * 1.5 = 24.75, which truncates to 24.
			return new SolbeTec.Core.Utils.irect(position.x, position.y, (int)((size.x / _scale + 0.5f) * dpiPixelToScreenConversion), (int)((size.y / _scale + 0.5f) * dpiPixelToScreenConversion), true);
		}

		private static SolbeTec.Core.Utils.ipoint GetSize(MultiSelectOriginGizmoButton _tool)
		{
			return new SolbeTec.Core.Utils.ipoint(_tool.Width, _tool.Height);
		}

		public void SelectMode(OriginSelectButton _button)
		{
			// Any other value, such as None or both flags, leaves the mode unchanged, but the
			// delegate still fires.
			if (_button == OriginSelectButton.GroupOrigin)
				CurrentOriginMode = MultiSelectOriginMode.GroupOrigin;
			else if (_button == OriginSelectButton.IndividualOrigins)
				CurrentOriginMode = MultiSelectOriginMode.IndividualOrigins;

			m_updateCanvasViewportGizmo?.Invoke();
		}

		#region IDisposable Support

		private void Dispose(bool _managed)
		{
			if (m_disposed)
			{
				return;
			}

			if (_managed)
			{
				Dispose();
			}

			m_disposed = true;
		}

		~MultiSelectOriginGizmo()
		{
			System.GC.SuppressFinalize(this);

			Dispose(false);
		}

		/// <summary>
		/// Hides the base Dispose. It calls Destroy, frees each cached builder, then nulls the
		/// dictionary so a repeat call skips the loop.
		/// </summary>
		public new void Dispose()
		{
			Destroy();

			if (m_builder != null)
			{
				foreach (var pair in m_builder)
				{
					pair.Value?.Free();
				}
				m_builder = null;
			}
		}
		#endregion
	}

	/// <summary>
	/// Pairs a canvas item with its keyframe; parent starts null and is left for callers to set.
	/// </summary>
	class CanvasItemInfo
	{
		public CanvasItem item;
		public SolbeTec.Resources.IKeyframe keyframe;

		public ICanvasElement parent;

		public CanvasItemInfo(CanvasItem _item, SolbeTec.Resources.IKeyframe _keyframe)
		{
			parent = null;
			item = _item;
			keyframe = _keyframe;
		}
	}

	/// <summary>
	/// Links a track to its canvas element with a render order that starts at 0.
	/// </summary>
	class Depth
	{
		public ICanvasElement element;
		public SolbeTec.Resources.GMBaseTrack track;
		public int renderOrder;

		public Depth(SolbeTec.Resources.GMBaseTrack _track, ICanvasElement _element)
		{
			renderOrder = 0;
			track = _track;
			element = _element;
		}
	}
}
