/*
 * Holds a single immutable company request record.
 */
namespace VALLALIO.CyleRa.Contracts;

/// <summary>
/// Both display names default to null when omitted.
/// </summary>
public sealed record UpsertCompanyRequest(
    Guid OperationId,
    Guid EntityId,
    long ExpectedVersion,
    string Name,
    int DisplayOrder,
    string? DisplayNameRu = null,
    string? DisplayNameEn = null);
