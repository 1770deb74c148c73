/*
 * Restore request carrying an operation Guid and two long version numbers, a source and an
 * expected one.
 */
namespace VALLALIO.CyleRa.Contracts;

public sealed record RestoreAccessEntryRequest(
    Guid OperationId,
    long SourceVersion,
    long ExpectedVersion);
