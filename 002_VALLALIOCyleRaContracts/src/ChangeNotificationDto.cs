/*
 * Positional record pairing an entry id with a version and a cursor value.
 */
using System;

namespace VALLALIO.CyleRa.Contracts;

public sealed record ChangeNotificationDto(
    Guid EntryId,
    long Version,
    long Cursor);
