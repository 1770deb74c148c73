/*
 * Positional record carrying an operation Guid and an email for adding a principal.
 */
namespace VALLALIO.CyleRa.Contracts;

public sealed record AddEntraPrincipalRequest(
    Guid OperationId,
    string Email);
