/*
 * Immutable record carrying an access entry's identifiers, version, cursor, and Created and
 * IsReplay flags.
 */
namespace VALLALIO.CyleRa.Contracts;

public sealed record CreateAccessEntryResponse(
    Guid EntryId,
    Guid CompanyId,
    Guid BankId,
    long Version,
    long Cursor,
    bool Created,
    bool IsReplay);
