/*
 * Plain data holders: DebugTag pairs a tag-name kind with its name, and VarContext records a
 * variable's scope plus an optional list of parent variables with their view types.
 */
using System.Collections.Generic;

namespace SolbeTec.GMDebug.Debugger
{
	public class DebugTag
	{
		public readonly eTagNameType Type;
		public readonly string TagName;

		public DebugTag(eTagNameType _type, string _tagName)
		{
			Type = _type;
			TagName = _tagName;
		}
	}

	public class VarContext
	{
		public enum eType
		{
			Local,
			Global,
			Instance,
			SelectedInstance,
			AllInstances,
			Watch,
		}

		public class ParentInfo
		{
			public VarModel Var;
			public VarModel.eViewType ViewType;
			public ParentInfo(VarModel _model, VarModel.eViewType _viewType)
			{
				Var = _model;
				ViewType = _viewType;
			}
		}

		public eType Type;
		/// <summary>
		/// Stays null unless set later, because the constructor sets only Type.
		/// </summary>
		public List<ParentInfo>? ParentObjects;

		public VarContext(eType _type)
		{
			Type = _type;
		}
	}

}
