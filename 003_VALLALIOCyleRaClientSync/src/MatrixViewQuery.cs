/*
 * Bundles search text, optional company and bank filters, sort order, and search values.
 */
using VALLALIO.CyleRa.Contracts;

namespace VALLALIO.CyleRa.Client.Sync;

public sealed record MatrixViewQuery(
    string SearchText,
    Guid? CompanyId,
    Guid? BankId,
    MatrixCompanySort CompanySort,
    IReadOnlyList<MatrixSearchValue>? Values = null);
