namespace VALLALIO.CyleRa.Contracts;

/// <summary>Shared internal Draw.io analysis contract constants.</summary>
public static class DrawioAnalysisContract
{
    /// <summary>Technical analysis type.</summary>
    public const string Technical = "technical";
    /// <summary>Quality analysis type.</summary>
    public const string Quality = "quality";
    /// <summary>Maximum structured metrics per analysis payload.</summary>
    public const int MaxMetrics = 50;
    /// <summary>Maximum structured findings per analysis payload.</summary>
    public const int MaxFindings = 500;
    /// <summary>Maximum element references per finding.</summary>
    public const int MaxElementReferencesPerFinding = 100;

    /// <summary>Returns true when the analysis type is supported.</summary>
    public static bool IsSupported(string? analysisType) =>
        analysisType == Technical || analysisType == Quality;
}
