namespace VALLALIO.CyleRa.Client.ViewModels;

/// <summary>Reachability of the API server's health endpoint.</summary>
public enum ConnectionState
{
    Connecting,
    Connected,
    Disconnected
}

/// <summary>The module whose settings overlay is open.</summary>
public enum ClientModuleSettingsSection
{
    None,
    BankingAccess
}

/// <summary>A permission check box of the user-permissions table; the XAML names it in CommandParameter.</summary>
public enum UserPermissionKind
{
    BankingAccess,
    Drawio,
    Vpn,
    Disabled,
    Read,
    Write,
    Administrator,
    Copy,
    QwsTreasury,
    QwsLegal
}
