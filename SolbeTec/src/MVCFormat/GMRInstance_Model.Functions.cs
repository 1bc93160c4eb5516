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
		/// Writes _contents as this instance's creation code file in the room's folder (through
		/// _action, so source control sees the new file) and returns the file's name. _dndLayout is
		/// not written here.
		/// </summary>
		public string AddInstanceCreationCode(SolbeTec.FileAPI.SourceControlAction _action, string _contents, string _dndLayout)
		{
			if (m_ownerRoom == null) { return null; }
			string path = ResourceManager.GetInstanceCreationCodePath(m_ownerRoom.id, view);
			if (path == null) { return null; }
			_action?.AddNewTextFile(path, _contents ?? "");
			creationCodeFile = Path.GetFileName(path);
			return creationCodeFile;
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
