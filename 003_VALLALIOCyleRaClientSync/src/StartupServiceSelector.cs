namespace VALLALIO.CyleRa.Client.Sync;

public enum StartupService
{
    None,
    Vpn,
    Banking,
    QwsTreasury,
    QwsLegal,
    Drawio
}

/// <summary>Picks the module opened after sign-in: the first one the user may use.</summary>
public static class StartupServiceSelector
{
    public static StartupService Select(bool banking, bool treasury, bool legal, bool drawio, bool vpn) =>
        banking ? StartupService.Banking
        : treasury ? StartupService.QwsTreasury
        : legal ? StartupService.QwsLegal
        : drawio ? StartupService.Drawio
        : vpn ? StartupService.Vpn
        : StartupService.None;
}
