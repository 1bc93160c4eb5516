/*
 * Gives read-only access to an audio track model: both properties read straight from the model
 * cast out of m_pObject, and nothing here writes back.
 */
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using SolbeTec.MVC;

namespace SolbeTec.MVCFormat
{
	using Sequences = SolbeTec.MVC.Sequences;
	public class GMAudioTrack_View : GMResourceTrack_View
	{
		public GMAudioTrack_View(GMAudioTrack_Model _model)
			: base(_model)
		{
		}
		private GMAudioTrack_Model objectModel
		{
			get
			{
				return this.m_pObject as GMAudioTrack_Model;
			}
		}
		internal override Type ModelType
		{
			get
			{
				return typeof(GMAudioTrack_Model);
			}
		}
		public Type parentType { get { return typeof(GMResourceTrack_View); } }
		/// <summary>
		/// Same instance typed as the base view, for callers that expect the base type.
		/// </summary>
		public GMResourceTrack_View parent { get { return this; } }
		public bool hasCanvasElement
		{
			// Always true, because the model's getter ignores its stored field.
			get { return objectModel.hasCanvasElement; }
		}
		public Sequences.KeyframeStore<Sequences.AudioKeyframe> keyframes
		{
			get { return objectModel.keyframes; }
		}
		public GMAudioTrack_View Clone()
		{
				return (GMAudioTrack_View) base.Clone();
		}
	}
}
