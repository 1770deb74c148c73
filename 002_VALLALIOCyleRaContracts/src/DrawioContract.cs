/*
 * Constants that name the Draw.io module and cap diagram name length and XML size.
 */
namespace VALLALIO.CyleRa.Contracts;

public static class DrawioContract
{
    public const string Module = "drawio";
    public const string DisplayName = "Draw.io";
    public const string Version = "31.1.5";
    public const int MaxNameLength = 200;
    /// <summary>
    /// 10 * 1024 * 1024 = 10,485,760 bytes, which is 10 MiB.
    /// </summary>
    public const int MaxXmlBytes = 10 * 1024 * 1024;
}
