namespace VALLALIO.CyleRa.Client.Sync;

/// <summary>The matrix window's local layout; bank column widths are keyed by the bank id ("D").</summary>
public sealed record ClientLayoutSettings(
    double WindowWidth = 1440,
    double WindowHeight = 900,
    bool IsWindowMaximized = false,
    double FieldColumnWidth = 260,
    bool EditInCellEnabled = false,
    IReadOnlyDictionary<string, double>? BankColumnWidths = null)
{
    public const double MinimumColumnWidth = 80;
    public const double MaximumColumnWidth = 900;
    public const double DefaultColumnWidth = 190;

    public IReadOnlyDictionary<string, double> BankColumnWidths { get; init; } =
        BankColumnWidths ?? new Dictionary<string, double>();

    public static double NormalizeWidth(double width) =>
        double.IsFinite(width) ? Math.Clamp(width, MinimumColumnWidth, MaximumColumnWidth) : DefaultColumnWidth;

    /// <summary>Brings values read from disk back into range.</summary>
    public ClientLayoutSettings Normalize() => this with
    {
        WindowWidth = double.IsFinite(WindowWidth) ? Math.Clamp(WindowWidth, 640, 10000) : 1440,
        WindowHeight = double.IsFinite(WindowHeight) ? Math.Clamp(WindowHeight, 480, 10000) : 900,
        FieldColumnWidth = NormalizeWidth(FieldColumnWidth),
        BankColumnWidths = BankColumnWidths
            .Where(pair => Guid.TryParseExact(pair.Key, "D", out _))
            .ToDictionary(pair => pair.Key, pair => NormalizeWidth(pair.Value))
    };
}

/// <summary>Clipboard auto-clear: disabled means a copied secret stays until replaced.</summary>
public sealed record ClientSecuritySettings(bool IsClipboardAutoClearEnabled, int ClipboardClearSeconds)
{
    public const int MinimumClearSeconds = 5;
    public const int MaximumClearSeconds = 120;

    /// <summary>0 or less means never; other values are kept within 5–120 seconds.</summary>
    public static ClientSecuritySettings FromSeconds(int seconds) => seconds <= 0
        ? new(false, 0)
        : new(true, Math.Clamp(seconds, MinimumClearSeconds, MaximumClearSeconds));
}
