/*
 * Records for VPN diagnostics: timed phase samples with tunnel, probe, adapter and service state,
 * an upload receipt, and a result that exposes its wrapped report.
 */
using System;
using System.Collections.Generic;
using VALLALIO.CyleRa.Client.Sync;

namespace VALLALIO.CyleRa.Client.Vpn
{
    /// <summary>
    /// 单个状态采样。
    /// </summary>
    public sealed record VpnDiagnosticPhase(
        string Name,
        DateTimeOffset CapturedAtUtc,       // UTC 采样时间
        bool Success,
        string TunnelState,
        string? FailureCode,
        VpnConnectionCheckResult LocalCheck,
        VpnConnectivityProbe ControlPlane,
        IReadOnlyList<VpnDiagnosticAdapter> Adapters,
        VpnServiceStatus Service);

    /// <summary>单次上报响应。</summary>
    public sealed record VpnDiagnosticsUploadResult(
        Guid ReportId,
        DateTimeOffset ReceivedAtUtc);

    /// <summary>
    /// VPN 诊断计算结果。
    /// </summary>
    public sealed record VpnDiagnosticsResult(
        VpnDiagnosticReport Report)
    {
        /// <summary>
        /// Reads straight from the report, so it cannot disagree with it.
        /// </summary>
        public bool Success => Report.Success;

        /// <summary>
        /// False when Phases is null or has no entries; the property pattern checks both without
        /// throwing.
        /// </summary>
        public bool IsDiagnosticAttempt => Report.Phases is { Count: > 0 };
    }
}
