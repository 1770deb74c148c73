/*
 * Immutable records that carry one matrix search value, and the company, bank and field ids that a
 * matrix view shows.
 */
namespace VALLALIO.CyleRa.Client.Sync;

public sealed record MatrixSearchValue(Guid CompanyId, Guid BankId, Guid FieldId, string Value);

/// <summary>
/// Record equality calls each list's own Equals, so two results with equal contents in separate
/// list instances may compare unequal.
/// </summary>
public sealed record MatrixViewResult(
    IReadOnlyList<Guid> OrderedCompanyIds,
    IReadOnlyList<Guid> VisibleCompanyIds,
    IReadOnlyList<Guid> VisibleBankIds,
    IReadOnlyList<Guid> VisibleFieldIds);
