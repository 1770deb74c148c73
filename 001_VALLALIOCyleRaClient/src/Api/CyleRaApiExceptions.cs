/*
 * Typed 409 Conflict errors for the CyleRa API. Each one extends HttpRequestException with
 * StatusCode set to Conflict, so a catch that filters on status still sees it as a 409, while a
 * typed catch can read the server's current revision numbers. The draw.io window catches the save
 * conflict to resolve a stale save, the lease conflict to drop its realtime state, and the
 * operation conflict to trim and rebase its pending operations.
 */
using System.Net;
using System.Net.Http;
using VALLALIO.CyleRa.Contracts;

namespace VALLALIO.CyleRa.Client.Api;

/// <summary>A 409 on an access entry: Conflict holds the server's current version and fields, or null when the body was empty.</summary>
public sealed class AccessEntryConflictException(AccessEntryConflictResponse? conflict)
    : HttpRequestException("The access entry changed on the server.", null, HttpStatusCode.Conflict)
{
    public AccessEntryConflictResponse? Conflict { get; } = conflict;
}

/// <summary>
/// Carries no values: only its type tells the caller that the principal is archived.
/// </summary>
public sealed class EntraPrincipalArchivedException()
    : HttpRequestException("The Microsoft Entra principal is archived.", null, HttpStatusCode.Conflict);

public sealed class DrawioConflictException(long? currentVersion)
    : HttpRequestException("The draw.io diagram changed on the server.", null, HttpStatusCode.Conflict)
{
    public long? CurrentVersion { get; } = currentVersion;
}

public sealed class DrawioCorporateCatalogConflictException(long? currentCatalogRevision)
    : HttpRequestException("The draw.io corporate catalog changed on the server.", null, HttpStatusCode.Conflict)
{
    public long? CurrentCatalogRevision { get; } = currentCatalogRevision;
}

public sealed class DrawioSharingConflictException(long? currentAccessRevision)
    : HttpRequestException("The draw.io sharing changed on the server.", null, HttpStatusCode.Conflict)
{
    public long? CurrentAccessRevision { get; } = currentAccessRevision;
}

public sealed class DrawioRealtimeLeaseConflictException(long? currentLeaseRevision)
    : HttpRequestException("The draw.io realtime lease changed on the server.", null, HttpStatusCode.Conflict)
{
    public long? CurrentLeaseRevision { get; } = currentLeaseRevision;
}

/// <summary>
/// The editor passes CurrentClientSequence to RemoveAcknowledgedPendingOperations before catching
/// up, so operations the server already took are not sent again.
/// </summary>
public sealed class DrawioOperationConflictException(long? currentOperationRevision, long? retentionFloorRevision, long? currentClientSequence)
    : HttpRequestException("The draw.io operation log changed on the server.", null, HttpStatusCode.Conflict)
{
    public long? CurrentOperationRevision { get; } = currentOperationRevision;

    public long? RetentionFloorRevision { get; } = retentionFloorRevision;

    public long? CurrentClientSequence { get; } = currentClientSequence;
}
