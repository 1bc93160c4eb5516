/*
 * One-method contract that takes a build path; each implementation supplies the behaviour.
 */
using SolbeTec.Core;

namespace SolbeTec.Plugins.CorePlugins.Build;

public interface IBrowseFileStrategy
{
	void Browse(string buildPath);
}
