/*
 * Immutable request records for diagram commands; every one carries an OperationId, and all but
 * creation also carry an ExpectedVersion.
 */
namespace VALLALIO.CyleRa.Contracts;

/// <summary>
/// Kind defaults to New when the caller omits it, and Name may be null.
/// </summary>
public sealed record CreateDrawioDiagramRequest(
    Guid OperationId,
    string? Name,
    string Xml,
    DrawioCreationKind Kind = DrawioCreationKind.New);

public sealed record SaveDrawioDiagramRequest(
    Guid OperationId,
    long ExpectedVersion,
    string Xml);

public sealed record RenameDrawioDiagramRequest(
    Guid OperationId,
    long ExpectedVersion,
    string Name);

public sealed record ChangeDrawioArchiveStateRequest(
    Guid OperationId,
    long ExpectedVersion);
