/*
 * Immutable record bundling read-only lists of companies, banks and field definitions.
 */
namespace VALLALIO.CyleRa.Contracts;

public sealed record SchemaSnapshotResponse(
    IReadOnlyList<SchemaCompanyDto> Companies,
    IReadOnlyList<SchemaBankDto> Banks,
    IReadOnlyList<SchemaFieldDefinitionDto> FieldDefinitions);
