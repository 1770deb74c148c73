/*
 * Immutable record pairing a company's Guid and name with an integer display order.
 */
namespace VALLALIO.CyleRa.Contracts;

public sealed record CompanyDto(Guid Id, string Name, int DisplayOrder);
