namespace VALLALIO.CyleRa.Contracts;

/// <summary>Asks for the matrix metadata (companies, banks, field definitions) as a file; OperationId identifies the export in the audit.</summary>
public sealed record ExportMatrixMetadataRequest(Guid OperationId);

/// <summary>Asks for the values of the selected banks, companies and field rows as an XLSX workbook.</summary>
public sealed record ExportMatrixRequest(Guid[] BankIds, Guid[] CompanyIds, Guid[] RowIds);

public sealed record ExportMatrixResponse(string FileName, byte[] Content);
