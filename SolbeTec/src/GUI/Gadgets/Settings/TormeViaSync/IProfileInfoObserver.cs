namespace SolbeTec.GUI.Gadgets.Settings.TormeViaSync
{
    /// <summary>
    /// Receives account status updates while the profile's sign-in is checked, so the screen can
    /// reflect each state.
    /// </summary>
    public interface IProfileInfoObserver
    {
        /// <summary>
        /// algum controller acabou de pedir a info de conta, deseja notificar que ta checando.
        /// </summary>
        void OnBeginCheckingCredentials();

        /// <summary>
        /// atualiza a tela com a info recebida. 
        /// </summary>
        void SetOperaUsername(bool isSignedIn, string username = null);

        /// <summary>
        /// avisa que algo de errado ocorreu no sign in, ou quando está pronto pra mais tentativas.
        /// </summary>
        void OnProfileError();
    }

}
