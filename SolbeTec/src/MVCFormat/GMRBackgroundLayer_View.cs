/*
 * Gives read-only access to a background layer's model: every property returns the matching value
 * from the GMRBackgroundLayer_Model in m_pObject, and there are no setters, so edits go through
 * GMRBackgroundLayer_Controller.
 */
using System;
using SolbeTec.Core.Utils;
using SolbeTec.MVC;

namespace SolbeTec.MVCFormat
{
	public class GMRBackgroundLayer_View : GMRLayer_View
	{
		/// <summary>
		/// Cast with as, so a model of another type yields null and the getters below throw
		/// NullReferenceException.
		/// </summary>
		private GMRBackgroundLayer_Model	objectModel	{ get { return m_pObject as GMRBackgroundLayer_Model; } }
		internal override Type 				ModelType   { get { return typeof(GMRBackgroundLayer_Model); } }

		
		
		
		public Type					parentType		{ get { return typeof(GMRLayer_View); } }
		/// <summary>
		/// Returns this object typed as GMRLayer_View, not a separate parent.
		/// </summary>
		public GMRLayer_View		parent			{ get { return this; } }
		
		
		public	GMRBackgroundLayer_View		parentLayer	{ get { return objectModel.parentLayer;  } }

		
		public	GMSprite_View		spriteView	{ get { return objectModel.spriteView;  } }

		
		public	System.Guid		spriteId	{ get { return objectModel.spriteId;  } }

		
		public	SolbeTec.Core.Utils.Colour		colour	{ get { return objectModel.colour;  } }

		
		public	int		x	{ get { return objectModel.x;  } }

		
		public	int		y	{ get { return objectModel.y;  } }

		
		public	bool		htiled	{ get { return objectModel.htiled;  } }

		
		public	bool		vtiled	{ get { return objectModel.vtiled;  } }

		
		public	float		hspeed	{ get { return objectModel.hspeed;  } }

		
		public	float		vspeed	{ get { return objectModel.vspeed;  } }

		
		public	bool		stretch	{ get { return objectModel.stretch;  } }

		
		public	float		animationFPS	{ get { return objectModel.animationFPS;  } }

		
		public	eAnimSpeedType		animationSpeedType	{ get { return objectModel.animationSpeedType;  } }

		
		public	bool		userdefined_animFPS	{ get { return objectModel.userdefined_animFPS;  } }

		
		public GMRBackgroundLayer_View(GMRBackgroundLayer_Model _model) : base(_model)
		{
		}
			

		/// <summary>
		/// Typed wrapper over the base Clone; the cast throws if the base returns a different type.
		/// </summary>
		public new GMRBackgroundLayer_View Clone() {
			return (GMRBackgroundLayer_View)base.Clone();
		}
	}
}
