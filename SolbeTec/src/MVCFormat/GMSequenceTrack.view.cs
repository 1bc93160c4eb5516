/*
 * Gives read-only access to a sequence track model: both properties read straight from the model
 * cast out of m_pObject, and nothing here writes back.
 */
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using SolbeTec.MVC;

namespace SolbeTec.MVCFormat
{
	using Sequences = SolbeTec.MVC.Sequences;
	public class GMSequenceTrack_View : GMResourceTrack_View
	{
		public GMSequenceTrack_View(GMSequenceTrack_Model _model)
			: base(_model)
		{
		}
		private GMSequenceTrack_Model objectModel
		{
			get
			{
				return this.m_pObject as GMSequenceTrack_Model;
			}
		}
		internal override Type ModelType
		{
			get
			{
				return typeof(GMSequenceTrack_Model);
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
		public Sequences.KeyframeStore<Sequences.GuidKeyframe> keyframes
		{
			get { return objectModel.keyframes; }
		}
		public GMSequenceTrack_View Clone()
		{
				return (GMSequenceTrack_View) base.Clone();
		}
	}
}
