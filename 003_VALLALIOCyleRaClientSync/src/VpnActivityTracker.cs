/*
 * Turns the cumulative upload and download byte counters from successive VPN service status
 * readings into per-second rates, and keeps a rolling history of those rates. Observe compares
 * each reading with the last one remembered. A stopped service, the first reading, a timestamp
 * that does not move forward or a counter that goes backwards restarts the baseline and reports
 * zero rates. Each update carries an array copy of the history, so callers never hold the live
 * list.
 */
namespace VALLALIO.CyleRa.Client.Sync;

public sealed record VpnActivitySample(
    DateTimeOffset Timestamp,
    double UploadBytesPerSecond,
    double DownloadBytesPerSecond);

public sealed record VpnActivityUpdate(
    double UploadBytesPerSecond,
    double DownloadBytesPerSecond,
    IReadOnlyList<VpnActivitySample> Samples);

public sealed class VpnActivityTracker
{
    public static readonly TimeSpan MaximumWindow = TimeSpan.FromMinutes(30);

    private readonly List<VpnActivitySample> _samples = [];
    private DateTimeOffset? _lastObservedAt;
    private long? _lastUploadedBytes;
    private long? _lastDownloadedBytes;

    public VpnActivityUpdate Observe(VpnServiceStatus status, DateTimeOffset observedAt)
    {
        ArgumentNullException.ThrowIfNull(status);
        // A stopped service drops both the history and the baseline, so the next running reading
        // only sets a new baseline.
        if (!status.Running)
        {
            Reset();
            return Snapshot(0, 0);
        }

        // Negative counters are clamped to zero before they are compared or subtracted.
        long uploaded = Math.Max(0, status.UploadedBytes);
        long downloaded = Math.Max(0, status.DownloadedBytes);
        // When there is no usable previous reading, no rate can be computed. A counter drop, such
        // as after a service restart, would otherwise give a negative rate.
        if (_lastObservedAt is null || _lastUploadedBytes is null || _lastDownloadedBytes is null
            || observedAt <= _lastObservedAt.Value
            || uploaded < _lastUploadedBytes.Value
            || downloaded < _lastDownloadedBytes.Value)
        {
            _samples.Clear();
            Remember(observedAt, uploaded, downloaded);
            return Snapshot(0, 0);
        }

        // The 1 ms floor bounds the rate when two readings are almost simultaneous. For example,
        // 3000 bytes over 1.5 s gives 2000 B/s.
        double seconds = Math.Max((observedAt - _lastObservedAt.Value).TotalSeconds, 0.001);
        double upload = (uploaded - _lastUploadedBytes.Value) / seconds;
        double download = (downloaded - _lastDownloadedBytes.Value) / seconds;
        _samples.Add(new VpnActivitySample(observedAt, upload, download));
        // Samples are pruned against the newest observation time, not the wall clock.
        _samples.RemoveAll(sample => observedAt - sample.Timestamp > MaximumWindow);
        Remember(observedAt, uploaded, downloaded);
        return Snapshot(upload, download);
    }

    public void Reset()
    {
        _samples.Clear();
        _lastObservedAt = null;
        _lastUploadedBytes = null;
        _lastDownloadedBytes = null;
    }

    private void Remember(DateTimeOffset observedAt, long uploaded, long downloaded)
    {
        _lastObservedAt = observedAt;
        _lastUploadedBytes = uploaded;
        _lastDownloadedBytes = downloaded;
    }

    private VpnActivityUpdate Snapshot(double uploadRate, double downloadRate) =>
        new(uploadRate, downloadRate, _samples.ToArray());
}
