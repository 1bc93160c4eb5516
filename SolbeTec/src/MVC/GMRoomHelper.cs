using System.Collections.Generic;
using SolbeTec.MVCFormat;

namespace SolbeTec.MVC
{
	/// <summary>
	/// Helpers over a room's layer tree (MVC models).
	/// </summary>
	public static partial class GMRoomHelper
	{
		/// <summary>
		/// _layers and every layer below them, parents before their sub layers.
		/// </summary>
		public static List<GMRLayer_Controller> RetrieveAllSubLayers(List<GMRLayer_Controller> _layers)
		{
			List<GMRLayer_Controller> all = new List<GMRLayer_Controller>();
			if (_layers == null) { return all; }
			foreach (GMRLayer_Controller layer in _layers)
			{
				if (layer == null) { continue; }
				all.Add(layer);
				all.AddRange(RetrieveAllSubLayers(layer.layers));
			}
			return all;
		}

		/// <summary>
		/// True when no layer of _room other than _layer is named _name.
		/// </summary>
		public static bool ValidateLayerNameIsUnique(string _name, GMRLayer_Controller _layer, GMRoom_Controller _room)
		{
			if (_room == null) { return true; }
			foreach (GMRLayer_Controller layer in RetrieveAllSubLayers(_room.layers))
			{
				if (layer != _layer && layer.name == _name) { return false; }
			}
			return true;
		}
	}
}
