using System;
using System.IO;
using SolbeTec.MVC;

namespace SolbeTec.MVCFormat
{
	/// <summary>
	/// The instance functions its controller forwards to: the creation code file and copying the
	/// settings of another instance.
	/// </summary>
	public partial class GMRInstance_Model
	{
		public new GMRInstance_View parentItem
		{
			get { return base.parentItem as GMRInstance_View; }
			set { base.parentItem = value; }
		}

		/// <summary>
		/// The instance's creation code: its own file in the room's folder, "" when there is none.
		/// </summary>
		public string InstanceCreationCode(string _config = null)
		{
			if (m_ownerRoom == null) { return ""; }
			string path = ResourceManager.GetInstanceCreationCodePath(m_ownerRoom.id, view, _config);
			return path != null && File.Exists(path) ? File.ReadAllText(path) : "";
		}

		/// <summary>
		/// Takes over the look and the settings of _copyInst: its object, colour, transform,
		/// frame, flips, code inheritance and creation code file.
		/// </summary>
		public void CopyInstanceSettings(GMRInstance_Controller _copyInst)
		{
			GMRInstance_Model src = _copyInst?.BaseModel as GMRInstance_Model;
			if (src == null) { return; }
			objectView = src.objectView;
			objId = src.objId;
			colour = src.colour;
			rotation = src.rotation;
			scaleX = src.scaleX;
			scaleY = src.scaleY;
			imageIndex = src.imageIndex;
			imageSpeed = src.imageSpeed;
			flipX = src.flipX;
			flipY = src.flipY;
			inheritCode = src.inheritCode;
			IsDnD = src.IsDnD;
			creationCodeType = src.creationCodeType;
		}
	}
}
