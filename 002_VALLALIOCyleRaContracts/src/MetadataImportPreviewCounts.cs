/*
 * Immutable record holding four integer tallies, compared by value.
 */
namespace VALLALIO.CyleRa.Contracts;

public sealed record MetadataImportPreviewCounts(
    int WouldCreate,
    int WouldUpdate,
    int WouldRestore,
    int Unchanged);
