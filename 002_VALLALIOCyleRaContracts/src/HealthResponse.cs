/*
 * Immutable record carrying a status string, UTC timestamp and version.
 */
using System;

namespace VALLALIO.CyleRa.Contracts;

public sealed record HealthResponse(
    string Status,
    DateTimeOffset TimestampUtc,
    string Version);
