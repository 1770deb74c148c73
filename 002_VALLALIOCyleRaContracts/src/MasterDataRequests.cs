/*
 * Immutable request and response shapes for master-data writes: upserting a bank or a field
 * definition, and reordering several field definitions in one request.
 */
namespace VALLALIO.CyleRa.Contracts;

public sealed record UpsertBankRequest(
    Guid OperationId,
    Guid EntityId,
    long ExpectedVersion,
    string Name,
    int DisplayOrder,
    string? DisplayNameRu = null,
    string? DisplayNameEn = null);

/// <summary>
/// Callers that omit CompanyIds and ApplyToAllCompanies get null and false.
/// </summary>
public sealed record UpsertFieldDefinitionRequest(
    Guid OperationId,
    Guid EntityId,
    long ExpectedVersion,
    Guid CompanyId,
    Guid? TemplateId,
    string Key,
    string DisplayNameRu,
    string DisplayNameEn,
    string DataType,
    int DisplayOrder,
    bool IsRequired,
    bool IsSensitive,
    IReadOnlyList<Guid>? CompanyIds = null,
    bool ApplyToAllCompanies = false);

/// <summary>
/// Each item carries its own expected version; the operation id is given once on the enclosing
/// request.
/// </summary>
public sealed record ReorderFieldDefinitionItem(
    Guid EntityId,
    long ExpectedVersion,
    int DisplayOrder);

public sealed record ReorderFieldDefinitionsRequest(
    Guid OperationId,
    IReadOnlyList<ReorderFieldDefinitionItem> Items);

public sealed record ReorderFieldDefinitionsResponse(
    int ChangedCount,
    bool IsReplay);
