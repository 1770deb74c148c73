/*
 * Holds the recent UI log as timestamped, sanitized single lines, bounded by the same line and
 * character limits as VpnLogPresentation.
 */
namespace VALLALIO.CyleRa.Client.Sync;

public sealed class VpnUiLogBuffer
{
    private readonly List<string> _lines = [];

    public string Text => string.Join(Environment.NewLine, _lines);

    public void Append(DateTimeOffset timestamp, string message)
    {
        var sanitized = VpnLogPresentation.SanitizeUserMessage(message);
        if (string.IsNullOrWhiteSpace(sanitized))
        {
            return;
        }

        var prefix = $"[{timestamp:HH:mm:ss}] ";
        // The prefix "[HH:mm:ss] " is 11 characters, so a message is cut to 32768 - 11 = 32757
        // characters and one line alone always fits.
        var available = VpnLogPresentation.MaximumCharacters - prefix.Length;
        if (sanitized.Length > available)
        {
            sanitized = sanitized[..available];
        }

        _lines.Add(prefix + sanitized);
        Trim();
    }

    public void Clear() => _lines.Clear();

    private void Trim()
    {
        if (_lines.Count > VpnLogPresentation.MaximumLines)
        {
            _lines.RemoveRange(0, _lines.Count - VpnLogPresentation.MaximumLines);
        }

        // Oldest lines go first. Text is rebuilt on each pass, and the newest line is never
        // removed.
        while (_lines.Count > 1 && Text.Length > VpnLogPresentation.MaximumCharacters)
        {
            _lines.RemoveAt(0);
        }
    }
}
