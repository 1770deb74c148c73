namespace VALLALIO.CyleRa.Client.Sync;

/// <summary>
/// Appends QWS launch stages to the local launch log that problem reports collect
/// (LocalApplicationData/VALLALIO.CyleRa/Logs/qws-launch.log). Stages and reasons only: never codes,
/// nonces or URIs.
/// </summary>
public static class QwsLaunchDiagnostics
{
    private static readonly object Gate = new();

    public static string LogPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "VALLALIO.CyleRa",
        "Logs",
        "qws-launch.log");

    public static void Write(string stage, string? reason = null, string? detail = null)
    {
        var line = $"{DateTimeOffset.UtcNow:O} {stage}" +
            (reason is null ? string.Empty : $" reason={reason}") +
            (detail is null ? string.Empty : $" detail={detail}");
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.AppendAllLines(LogPath, [line]);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The log is best effort; a launch never fails because it cannot be written.
        }
    }
}
