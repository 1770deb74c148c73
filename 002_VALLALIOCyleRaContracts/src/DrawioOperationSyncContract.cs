/*
 * Limits for version 1 of Draw.io operation sync: patch and snapshot sizes, catch-up batch,
 * retention and pending client operations.
 */
namespace VALLALIO.CyleRa.Contracts;

public static class DrawioOperationSyncContract
{
    public const int ProtocolVersion = 1;
    /// <summary>
    /// 256 * 1024 = 262,144 bytes, which is 256 KiB.
    /// </summary>
    public const int MaxPatchBytes = 256 * 1024;
    /// <summary>
    /// Bound to DrawioContract.MaxXmlBytes, so snapshots share the 10 MiB diagram cap.
    /// </summary>
    public const int MaxSnapshotBytes = DrawioContract.MaxXmlBytes;
    public const int MaxCatchUpOperations = 200;
    public const int MaxRetainedOperations = 5000;
    public const int OperationRetentionHours = 24;
    public const int MaxPendingClientOperations = 100;
}
