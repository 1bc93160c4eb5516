using SolbeTec.MVC;

namespace SolbeTec
{
	public static partial class IDE
	{
		/// <summary>
		/// The registry of the IDE's MVC models (resources and their sub-models), by id.
		/// </summary>
		public static ModelManager ms_ModelManager = new ModelManager();

		/// <summary>
		/// The same manager under the name part of the code uses.
		/// </summary>
		public static ModelManager ModelManager { get { return ms_ModelManager; } }
	}
}
