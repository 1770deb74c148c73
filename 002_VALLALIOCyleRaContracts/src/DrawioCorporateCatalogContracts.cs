/*
 * Immutable records for a diagram's corporate drawio catalog: palettes holding block profiles, the
 * catalog response, and requests to create or update palettes and upsert profiles.
 */
namespace VALLALIO.CyleRa.Contracts;

public sealed record DrawioCorporatePaletteDto(
    Guid Id,
    string NameRu,
    string NameEn,
    long Version,
    bool Archived,
    DateTimeOffset UpdatedAtUtc,
    IReadOnlyList<DrawioBlockProfileDto> Profiles);

/// <summary>
/// IsReplay defaults to false, so code that omits it builds an ordinary response.
/// </summary>
public sealed record DrawioCorporateCatalogResponse(
    Guid DiagramId,
    long CatalogRevision,
    IReadOnlyList<DrawioCorporatePaletteDto> Palettes,
    bool IsReplay = false);

public sealed record CreateDrawioCorporatePaletteRequest(
    Guid OperationId,
    long ExpectedCatalogRevision,
    Guid PaletteId,
    string NameRu,
    string NameEn);

public sealed record UpdateDrawioCorporatePaletteRequest(
    Guid OperationId,
    long ExpectedCatalogRevision,
    long ExpectedPaletteVersion,
    string NameRu,
    string NameEn);

/// <summary>
/// ExpectedProfileVersion is nullable, unlike ExpectedPaletteVersion in the update request, so an
/// upsert may leave it out.
/// </summary>
public sealed record UpsertDrawioBlockProfileRequest(
    Guid OperationId,
    long ExpectedCatalogRevision,
    Guid ProfileId,
    long? ExpectedProfileVersion,
    string Key,
    string NameRu,
    string NameEn,
    string Style);
