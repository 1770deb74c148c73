/*
 * Request record holding only the email string that a user lookup uses.
 */
namespace VALLALIO.CyleRa.Contracts;

public sealed record EntraUserLookupRequest(string Email);
