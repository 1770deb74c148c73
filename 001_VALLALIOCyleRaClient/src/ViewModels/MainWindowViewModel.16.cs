namespace VALLALIO.CyleRa.Client.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>Random bytes of the QWS client nonce; also the shortest bootstrap code accepted.</summary>
    private const int BootstrapNonceBytes = 32;
}
