/*
 * Record returning a field's string value with its entry id, version and replay flag.
 */
using System;

namespace VALLALIO.CyleRa.Contracts;

public sealed record CopySecretResponse(
    Guid EntryId,
    Guid FieldId,
    long Version,
    string Value,
    bool IsReplay);
