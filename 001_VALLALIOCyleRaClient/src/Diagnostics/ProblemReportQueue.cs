/*
 * Keeps problem reports on disk until they are uploaded. StoreAsync writes a payload and trims the
 * folder, and ReadAsync returns the reports still worth sending, dropping stale ones on the way.
 * RecordAttempt raises a per-report counter kept in a side file, so the count survives restarts,
 * and Acknowledge deletes both files of a report.
 */
using System.Globalization;
using System.IO;

namespace VALLALIO.CyleRa.Client.Diagnostics;

/// <summary>A pending report; the default value (no payload) stands for an empty queue.</summary>
public readonly record struct ProblemReportQueueEntry(Guid ReportId, string? Payload);

/// <summary>One user's folder of problem reports that wait for upload: "{id}.json" holds the payload, "{id}.attempts" the count of sends tried.</summary>
public sealed class ProblemReportQueue(string folder)
{
    /// <summary>
    /// StoreAsync keeps at most this many payload files, chosen by newest write time.
    /// </summary>
    private const int MaximumReports = 20;
    /// <summary>
    /// ReadAsync deletes a report once it reaches 50 tries or its payload file is older than 14
    /// days.
    /// </summary>
    private const int MaximumAttempts = 50;
    private static readonly TimeSpan MaximumAge = TimeSpan.FromDays(14);

    public async Task StoreAsync(Guid reportId, string payload, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(folder);
        var path = PayloadPath(reportId);
        // The payload is written under a .tmp name and then moved over the target, so a .json file
        // is never half written, and the *.json scans never match the temporary name.
        await File.WriteAllTextAsync(path + ".tmp", payload, cancellationToken);
        File.Move(path + ".tmp", path, overwrite: true);
        // With 23 payloads, the three with the oldest write times are deleted; the report just
        // stored is the newest, so it is kept.
        foreach (var stale in new DirectoryInfo(folder).GetFiles("*.json")
                     .OrderByDescending(file => file.LastWriteTimeUtc).Skip(MaximumReports))
        {
            DeleteReport(stale);
        }
    }

    /// <summary>The reports still to send, least tried first, then oldest first; expired or exhausted reports are dropped.</summary>
    public async Task<IReadOnlyList<ProblemReportQueueEntry>> ReadAsync(CancellationToken cancellationToken)
    {
        if (!Directory.Exists(folder))
        {
            return [];
        }

        var pending = new List<(FileInfo File, Guid ReportId, int Attempts)>();
        foreach (var file in new DirectoryInfo(folder).GetFiles("*.json"))
        {
            // Files whose name is not a Guid are left in place and never returned.
            if (!Guid.TryParse(Path.GetFileNameWithoutExtension(file.Name), out var reportId))
            {
                continue;
            }
            var attempts = Attempts(reportId);
            if (DateTime.UtcNow - file.LastWriteTimeUtc > MaximumAge || attempts >= MaximumAttempts)
            {
                Acknowledge(reportId);
                continue;
            }
            pending.Add((file, reportId, attempts));
        }

        var entries = new List<ProblemReportQueueEntry>();
        // Example: a report tried once sorts after one never tried, even if the untried one is
        // newer; ties fall back to the oldest write first.
        foreach (var item in pending.OrderBy(item => item.Attempts).ThenBy(item => item.File.LastWriteTimeUtc))
        {
            entries.Add(new ProblemReportQueueEntry(item.ReportId, await File.ReadAllTextAsync(item.File.FullName, cancellationToken)));
        }
        return entries;
    }

    public void RecordAttempt(Guid reportId)
    {
        if (File.Exists(PayloadPath(reportId)))
        {
            // The count is raised only while the payload exists, so an acknowledged report leaves
            // no orphan .attempts file; an unreadable count restarts at 1.
            File.WriteAllText(AttemptsPath(reportId), (Attempts(reportId) + 1).ToString(CultureInfo.InvariantCulture));
        }
    }

    public void Acknowledge(Guid reportId)
    {
        // File.Delete does not throw for a missing file, so a report without an attempts file, or
        // one acknowledged twice, passes through.
        File.Delete(PayloadPath(reportId));
        File.Delete(AttemptsPath(reportId));
    }

    private int Attempts(Guid reportId)
    {
        var path = AttemptsPath(reportId);
        // NumberStyles.None accepts only plain digits, so a missing, empty or signed value counts
        // as 0 attempts.
        return File.Exists(path) && int.TryParse(File.ReadAllText(path), NumberStyles.None, CultureInfo.InvariantCulture, out var attempts)
            ? attempts
            : 0;
    }

    private void DeleteReport(FileInfo file)
    {
        if (Guid.TryParse(Path.GetFileNameWithoutExtension(file.Name), out var reportId))
        {
            Acknowledge(reportId);
        }
    }

    private string PayloadPath(Guid reportId) => Path.Combine(folder, reportId.ToString("D") + ".json");

    private string AttemptsPath(Guid reportId) => Path.Combine(folder, reportId.ToString("D") + ".attempts");
}
