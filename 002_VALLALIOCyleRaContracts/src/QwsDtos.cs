/*
 * Immutable records pair a principal with a read-only list of per-module permission entries.
 */
using System;
using System.Collections.Generic;

namespace VALLALIO.CyleRa.Contracts;

public sealed record QwsPermissionStateDto(string Id, string Module, bool Allowed, Guid? GrantId, long? Version);

public sealed record QwsUserPermissionDto(PrincipalDto Principal, IReadOnlyList<QwsPermissionStateDto> Entries);
