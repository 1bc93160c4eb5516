using System;
using System.Linq;
using SolbeTec.MVCFormat;

namespace SolbeTec.MVC
{
	public static partial class ResourceHelper
	{
		/// <summary>
		/// True when no other live resource has the name (resource names become file and folder
		/// names, so letter case does not make two names differ).
		/// </summary>
		public static bool ValidateResourceNameIsUnique(string _name, ControllerBase _controller)
		{
			return !ModelManager.AllModelsOfAllManagers().OfType<GMResource_Model>().Any(_res => !_res.deleted && (_controller == null || _res.id != _controller.id) && string.Equals(_res.name, _name, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// True when no other live extension function has the name.
		/// </summary>
		public static bool ValidateFunctionNameIsUnique(string _name, ControllerBase _controller)
		{
			return !ModelManager.AllModelsOfAllManagers().OfType<GMExtensionFunction_Model>().Any(_fn => !_fn.deleted && (_controller == null || _fn.id != _controller.id) && _fn.name == _name);
		}

		/// <summary>
		/// True when no other live extension constant has the name.
		/// </summary>
		public static bool ValidateConstantNameIsUnique(string _name, ControllerBase _controller)
		{
			return !ModelManager.AllModelsOfAllManagers().OfType<GMExtensionConstant_Model>().Any(_c => !_c.deleted && (_controller == null || _c.id != _controller.id) && _c.constantName == _name);
		}
	}
}
