/*
 * Immutable record pairing a row number and column name with a code.
 */
namespace VALLALIO.CyleRa.Contracts;

public sealed record MetadataImportPreviewIssue(
    int RowNumber,
    string Column,
    string Code);
