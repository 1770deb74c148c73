/*
 * Immutable records carry matrix view choices: a sort value with its display name, a bootstrap
 * response paired with a client nonce, and the companies, banks and rows chosen for export.
 */
using System.Windows.Controls;
using VALLALIO.CyleRa.Client.Sync;
using VALLALIO.CyleRa.Contracts;

namespace VALLALIO.CyleRa.Client.ViewModels;

public sealed record MatrixSortOption(MatrixCompanySort Value, string Name);

public sealed record QwsBootstrapLaunch(
    CreateQwsBootstrapResponse Response,
    string ClientNonce);

public sealed record MatrixExportSelection(
    IReadOnlyList<AccessBlockViewModel> Companies,
    IReadOnlyList<BankColumnViewModel> Banks,
    IReadOnlyDictionary<Guid, AccessRowViewModel[]> RowsByCompany);
