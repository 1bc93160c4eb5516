/*
 * Provides a zoom pin whose Key is a fraction of Length, kept between Min and Max. Whenever Key,
 * Length, Min or Max changes, the pin recomputes its Left position. Drags convert pixel movement
 * into that fraction and clamp it to the limits.
 */
using System;
using SolbeTec.GUI.Styles;
using SolbeTec.GUI;
using SolbeTec.Storage;
using SolbeTec.Graphics.Utils;
using SolbeTec.Graphics;
using SolbeTec.Sequences;
using SolbeTec.Core.Utils.Undo;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Undo.Undos;

namespace SolbeTec.GUI.Gadgets.Sequences.Dope_Sheet.Pins
{
	public class DopesheetZoomPin : DopeSheetPin
	{
		private eZoomPinType m_pinType;

		#region Min Max
		protected float m_limitMin;
		protected float m_limitMax;
		#endregion

		public eZoomPinType PinType
		{
			get { return m_pinType; }
			private set { m_pinType = value; }
		}

		public float Min
		{
			get { return m_limitMin; }
			set
			{
				if (m_limitMin == value) return;
				m_limitMin = value;
				// Either limit re-clamps the key at once; since both start at 0, Key stays 0 until
				// Max is raised.
				Key = MathHelper.Clamp(Key, Min, Max);
				OnPropertyChanged("Min");
			}
		}

		public float Max
		{
			get { return m_limitMax; }
			set
			{
				if (m_limitMax == value) return;
				m_limitMax = value;
				Key = MathHelper.Clamp(Key, Min, Max);
				OnPropertyChanged("Max");
			}
		}

		public DopesheetZoomPin(eZoomPinType _pinType)
		{
			m_limitMin = 0;
			m_limitMax = 0;

			OnUserEndDrag.DoEveryTime(PinEndDrag);
			PropertyChanged.DoEveryTime(PinPropertyChanged);
			OnRender.DoEveryTime(PinRender);
			PinType = _pinType;
		}

		private void PinRender(TimeSpan _deltatime, rect _contentarea)
		{
			RenderContent(_deltatime, _contentarea);
		}

		private void PinPropertyChanged(object _sender, System.ComponentModel.PropertyChangedEventArgs _e)
		{
			if (
				_e.PropertyName != "Key" &&
				_e.PropertyName != "Length" &&
				_e.PropertyName != "Min" &&
				_e.PropertyName != "Max")
			{
				return;
			}

			float len = Length;
			// Key times Length gives the pixel position: Key 0.25 with Length 400 is 100, plus any
			// OffsetX.
			float key = Key * len;

			float offset = 0;
			if (OffsetX != null)
			{
				offset = (int)GUILayout.CalculateValue(DPIPixelToScreenConversion, OffsetX, 0.0f, this.RelativeContentRect.w, 1.0f);
			}
			if (LeftAlign)
			{
				Left = new GUIMeasurement(offset + key, eGUIMeasurementMode.PIXEL);
			}
			else
			{
				// A right-aligned pin subtracts its own width, so its right edge sits on the key:
				// a 12-pixel pin at 100 gets Left 88.
				Left = new GUIMeasurement(offset + key - RelativeContentRect.w, eGUIMeasurementMode.PIXEL);
			}
			RequireRender = true;

			if (parent != null)
			{
				parent.EarlyUpdateChildGadget(this, true, true);
			}
		}


		void PinEndDrag()
		{
		}

		protected override void OnMouseDragged(float _prevX, float _newX)
		{
			//parent space
			float scroll = Length;
			// Dividing by Length keeps the drag in Key's units: 20 pixels with Length 200 adds
			// 0.1.
			float ret = Key + (_newX - _prevX) / scroll;

			ret = MathHelper.Clamp(ret, m_limitMin, m_limitMax);

			Key = ret;
		}

	}
}
