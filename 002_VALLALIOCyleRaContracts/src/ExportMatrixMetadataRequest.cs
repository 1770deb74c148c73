namespace VALLALIO.CyleRa.Contracts;

/// <summary>Asks for the matrix metadata (companies, banks, field definitions) as a file; OperationId identifies the export in the audit.</summary>
public sealed record ExportMatrixMetadataRequest(Guid OperationId);
