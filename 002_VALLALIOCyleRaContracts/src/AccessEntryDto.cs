/*
 * Positional record carrying an entry's ids, version number and read-only list of field values.
 */
using System;
using System.Collections.Generic;

namespace VALLALIO.CyleRa.Contracts;

public sealed record AccessEntryDto(
    Guid Id,
    Guid CompanyId,
    Guid BankId,
    long Version,
    IReadOnlyList<FieldValueDto> Fields);
