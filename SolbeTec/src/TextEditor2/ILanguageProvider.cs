/*
 * Describes a language server link: streams, config, root folder, running state, an Exited event,
 * and start, stop and async exit-wait calls.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace SolbeTec.TextEditor2;

public interface ILanguageProvider
{
	Stream ClientOut { get; }

	Stream ServerIn { get; }

	LspConfig Config { get; }

	string RootDir { get; }

	bool IsRunning { get; }

	event EventHandler Exited;

	void Initialize();

	void Shutdown();

	Task WaitForExitAsync();
}
