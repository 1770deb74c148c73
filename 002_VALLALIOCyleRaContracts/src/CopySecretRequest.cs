/*
 * Request record holding an operation id, a field id and the version the caller expects.
 */
using System;

namespace VALLALIO.CyleRa.Contracts;

public sealed record CopySecretRequest(
    Guid OperationId,
    Guid FieldId,
    long ExpectedVersion);
