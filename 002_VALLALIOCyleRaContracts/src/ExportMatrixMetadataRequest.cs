namespace VALLALIO.CyleRa.Contracts;

/// <summary>
/// Asks for the matrix metadata (companies, banks, field definitions) as a file; OperationId identifies the export in the audit.
/// The optional ids narrow the export to the banks, companies and field rows the user selected; null exports all of them.
/// </summary>
public sealed record ExportMatrixMetadataRequest(
    Guid OperationId,
    Guid[]? BankIds = null,
    Guid[]? CompanyIds = null,
    Guid[]? FieldIds = null);
