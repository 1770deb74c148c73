namespace VALLALIO.CyleRa.Contracts;

/// <summary>
/// One page of the banking-access matrix without field values: the values are read per entry.
/// </summary>
public sealed record BankingMatrixMetadataResponse(
    IReadOnlyList<CompanyDto> Companies,
    IReadOnlyList<BankDto> Banks,
    IReadOnlyList<FieldDefinitionDto> FieldDefinitions,
    IReadOnlyList<AccessEntryMetadataDto> Entries,
    long CurrentCursor);

public sealed record FieldDefinitionDto(
    Guid Id,
    Guid CompanyId,
    string Key,
    string DisplayNameRu,
    string DisplayNameEn,
    string DataType,
    int DisplayOrder,
    bool IsSensitive);

public sealed record AccessEntryMetadataDto(Guid Id, Guid CompanyId, Guid BankId, long Version);
