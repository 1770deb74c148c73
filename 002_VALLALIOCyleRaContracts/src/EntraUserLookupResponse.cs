/*
 * Lookup result pairing a found flag with a nullable EntraDirectoryUserDto for the matched user.
 */
namespace VALLALIO.CyleRa.Contracts;

public sealed record EntraUserLookupResponse(
    bool Found,
    EntraDirectoryUserDto? User);
