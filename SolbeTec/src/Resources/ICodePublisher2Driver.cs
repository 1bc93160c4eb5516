using System.Collections.Generic;
using System.Threading.Tasks;
using SolbeTec.Core.Utils;
using SolbeTec.GUI.Gadgets;
using SolbeTec.TextEditor;
using FendaRen;

namespace SolbeTec.Resources
{
	/// <summary>
	/// The two symbol queries return tasks and must be awaited; AppendToExistingScript answers
	/// synchronously with true or false, and GoToSymbol returns nothing.
	/// </summary>
	public interface ICodePublisher2Driver
	{
		/// <summary>
		/// Returns true if candidate is a symbol known to feather. For example, calling IsSymbolDefined("instance_create")
		/// would return true if instance_create were part of the API known to feather.
		/// </summary>
		/// <param name="symbolName">The symbol to check</param>
		Task<bool> IsSymbolDefined(string symbolName);

		/// <summary>
		/// Returns a list of all known symbols beginning with candidate - suitable for UI presentation as completion
		/// parameters.
		/// </summary>
		/// <param name="candidate"></param>
		Task<IReadOnlyList<CodeCompItem>> GetCodeCompletionList(string candidate);

		/// <summary>
		/// Appends _fileContents to the given script resource.
		/// Returns true on success, false if an error occurs.
		/// </summary>
		bool AppendToExistingScript(GMScript asset, string _fileContents);

		/// <summary>
		/// Opens the editor with the definition location of the apropriate type if known
		/// </summary>
		/// <param name="symbolName">The type to look for</param>
		void GoToSymbol(string symbolName);
		
		/// <summary>
		/// The parent object is passed by name as a plain string, alongside the object and event
		/// themselves.
		/// </summary>
		void HookCodeDescription(Label _labelDesc, GMObject _obj, GMEvent _ev, GUI.GUIBase _gadget, string _parentObjectName);
	}
}
