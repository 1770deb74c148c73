/*
 * Immutable record for one field definition: keys, two display names, data type, order, flags and
 * version.
 */
namespace VALLALIO.CyleRa.Contracts;

public sealed record SchemaFieldDefinitionDto(
    Guid Id,
    Guid CompanyId,
    Guid? TemplateId,
    string Key,
    string DisplayNameRu,
    string DisplayNameEn,
    string DataType,
    int DisplayOrder,
    bool IsRequired,
    bool IsSensitive,
    long Version,
    bool IsActive,
    bool IsArchived,
    IReadOnlyList<Guid>? CompanyIds = null,
    bool AppliesToAllCompanies = false);
