/*
 * Record holding a field id, a nullable string value and its last-changed version.
 */
using System;

namespace VALLALIO.CyleRa.Contracts;

public sealed record FieldValueDto(
    Guid FieldId,
    string? Value,
    long LastChangedVersion);
