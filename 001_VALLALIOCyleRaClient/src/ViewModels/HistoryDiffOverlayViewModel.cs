/*
 * Immutable records feed the history diff overlay: a selectable entry option, and a nested chain
 * where diff fields wrap a version, which wraps its entry's company and bank names.
 */
namespace VALLALIO.CyleRa.Client.ViewModels;

using System.Collections.Generic;
using System.ComponentModel;
using VALLALIO.CyleRa.Contracts;

public sealed record HistoryRecordOption(Guid EntryId, Guid CompanyId, Guid BankId, string DisplayName);

internal sealed record HistoricalEntryContext(Guid EntryId, string CompanyName, string BankName);

internal sealed record HistoricalVersionContext(HistoricalEntryContext Entry, HistoryVersionDto Version);

internal sealed record HistoricalDiffContext(
    HistoricalVersionContext Version,
    IReadOnlyList<HistoryDiffFieldDto> Fields);
