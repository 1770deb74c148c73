namespace VALLALIO.CyleRa.Contracts;

/// <summary>
/// 维护当前标签页的实时会话；<paramref name="ExpectedLeaseRevision"/> 是租约修订防重放游标，不影响幂等键。
/// </summary>
public sealed record HeartbeatDrawioRealtimeSessionRequest(Guid OperationId, long ExpectedLeaseRevision);

/// <summary>
/// 显式关闭当前标签页的实时会话；<paramref name="ExpectedLeaseRevision"/> 是租约修订防重放游标，不影响幂等键。
/// </summary>
public sealed record CloseDrawioRealtimeSessionRequest(Guid OperationId, long ExpectedLeaseRevision);

/// <summary>
/// 表示一次可恢复的实时会话操作（创建、心跳或关闭）的结果。
/// </summary>
public sealed record DrawioRealtimeSessionResponse(
    Guid DiagramId,
    Guid SessionId,
    long LeaseRevision,
    long PresenceRevision,
    DateTimeOffset ExpiresAtUtc,
    DrawioDiagramRole Role,
    bool IsReplay = false);

/// <summary>
/// 标识当前参与者的显示名、角色与最近活跃时间；不包含用户名、邮箱、令牌或其他凭据信息。
/// </summary>
public sealed record DrawioPresenceParticipantDto(
    Guid ParticipantId,
    string DisplayName,
    DrawioDiagramRole Role,
    DateTimeOffset LastSeenAtUtc);

/// <summary>
/// 返回当前文档的在线状态列表和轮询水位；轮询者发起拉取操作，且不得包含租约令牌或用户名、邮箱、凭据字段。
/// </summary>
public sealed record DrawioPresenceResponse(
    Guid DiagramId,
    long PresenceRevision,
    DateTimeOffset ServerTimeUtc,
    IReadOnlyList<DrawioPresenceParticipantDto> Participants);

/// <summary>
/// 通知前端在下一次轮询周期刷新在线状态。
/// </summary>
public sealed record DrawioPresenceChangedNotification(Guid DiagramId, long PresenceRevision);
