/*
 * Records carrying an operation id and expected version for archive and restore requests.
 */
using System;

namespace VALLALIO.CyleRa.Contracts;

public sealed record ArchiveSchemaEntityRequest(Guid OperationId, long ExpectedVersion);

public sealed record RestoreSchemaEntityRequest(Guid OperationId, long ExpectedVersion, long SourceVersion);
