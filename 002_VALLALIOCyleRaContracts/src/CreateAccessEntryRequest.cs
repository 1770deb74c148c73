/*
 * Request record holding an operation id, company and bank ids, and a read-only list of field
 * changes.
 */
using System;
using System.Collections.Generic;

namespace VALLALIO.CyleRa.Contracts;

public sealed record CreateAccessEntryRequest(
    Guid OperationId,
    Guid CompanyId,
    Guid BankId,
    IReadOnlyList<FieldChangeDto> Changes);
