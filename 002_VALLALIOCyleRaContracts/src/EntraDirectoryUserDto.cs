/*
 * Directory user record pairing tenant and object Guids with a display name and an email.
 */
namespace VALLALIO.CyleRa.Contracts;

public sealed record EntraDirectoryUserDto(
    Guid TenantId,
    Guid ObjectId,
    string DisplayName,
    string Email);
