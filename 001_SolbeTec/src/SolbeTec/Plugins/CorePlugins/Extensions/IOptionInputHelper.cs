using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI;
using SolbeTec.Resources;

namespace SolbeTec.Plugins.CorePlugins.Extensions;

/// <summary>
/// Helper that handles option inputs for extensions
/// </summary>
public interface IOptionInputHelper
{
	/// <summary>
	/// fromOptionWindow defaults to true, so callers outside the option window have to pass false
	/// explicitly.
	/// </summary>
	public void Setup( IWindowInterface _interface, GUIBase _root, GMExtensionOption _option, bool fromOptionWindow = true );
	public void Destroy();
	public void Override();
	public void Revoke();
}
