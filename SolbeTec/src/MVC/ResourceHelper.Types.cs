using System;
using SolbeTec.Resources;

namespace SolbeTec.MVC
{
	public static partial class ResourceHelper
	{
		/// <summary>
		/// The kind of a model name: "GMSprite" gives Sprite; a name of no single kind gives None.
		/// </summary>
		public static eResource GetTypeFromModelName(string _modelName)
		{
			eResource kind;
			if (_modelName != null && _modelName.StartsWith("GM") && Enum.TryParse(_modelName.Substring(2), true, out kind) && kind != eResource.Mixed)
			{
				return kind;
			}
			return eResource.None;
		}

		/// <summary>
		/// The model name of a kind: Sprite gives "GMSprite".
		/// </summary>
		public static string GetModelName(eResource _kind)
		{
			return "GM" + _kind;
		}
	}
}
