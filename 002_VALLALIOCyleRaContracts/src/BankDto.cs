/*
 * Immutable record pairing a bank's Guid and name with an integer display order.
 */
namespace VALLALIO.CyleRa.Contracts;

public sealed record BankDto(Guid Id, string Name, int DisplayOrder);
