/*
 * A shared holder for the option accessor, window, options saver and cancellation source used by
 * the mediator's collaborators.
 */
using System.Threading;
using SolbeTec.Resources;

namespace SolbeTec.GUI.Gadgets.Settings.TormeViaSync
{
    public sealed class TormeViaSettingsContext : ITormeViaSettingsContext
    {
        public IGXOptionAccessor Adapter { get; set; }
        public Window Window { get; set; }
        public CancellationTokenSource CancelToken { get; private set; }
        public IOptionsSaver OptionsSaver { get; set; }
        public void GenerateNewCancelToken()
        {
            // The previous source is replaced without being cancelled or disposed here.
            CancelToken = new CancellationTokenSource();
        }
    }
}
