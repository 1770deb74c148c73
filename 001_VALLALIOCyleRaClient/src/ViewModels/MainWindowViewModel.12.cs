/*
 * Handles three actions started from the main window: requesting a QWS bootstrap, opening a matrix
 * cell's link in a browser, and finding the matrix cell that a banking notification points to.
 * Each checks configuration, permissions or the cell's state first. It then awaits the API or the
 * browser launcher and reports back through a thrown exception, a null result or the MatrixStatus
 * text.
 */
using System.Security.Cryptography;
using VALLALIO.CyleRa.Client.Security;
using VALLALIO.CyleRa.Client.Sync;
using VALLALIO.CyleRa.Contracts;

namespace VALLALIO.CyleRa.Client.ViewModels;

public sealed partial class MainWindowViewModel :
    ObservableObject, IDisposable
{
    public async Task<QwsBootstrapLaunch> CreateQwsBootstrapAsync(string entry)
    {
        if (!_configuration.Qws.Enabled || !QwsContract.TryResolveEntry(entry, out _, out _))
            throw new InvalidOperationException("QWS integration is disabled or the entry is invalid.");
        // Only "treasury" is checked against the treasury permission; every other accepted entry
        // is checked against the legal permission.
        if (entry == "treasury" ? !CanAccessQwsTreasury : !CanAccessQwsLegal)
            throw new UnauthorizedAccessException("QWS permission is not granted.");
        // A random nonce encoded as base64url without padding, sent with the request and returned
        // to the caller together with the response.
        var state = Convert.ToBase64String(RandomNumberGenerator.GetBytes(QwsContract.BootstrapNonceBytes))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var response = await _apiClient.CreateQwsBootstrapAsync(
            entry, new CreateQwsBootstrapRequest(QwsContract.ContractVersion, state), _shutdown.Token);
        if (!QwsContract.IsAcceptableBootstrap(response, entry))
        {
            // A rejected response that still names a session gets that session revoked before
            // throwing, so it is never added to the tracked set.
            if (response.NativeSessionId != Guid.Empty) await TryRevokeUntrackedQwsSessionAsync(response.NativeSessionId);
            throw new InvalidOperationException("CyleRa returned an invalid QWS bootstrap response.");
        }
        _qwsNativeSessions.Add(response.NativeSessionId);
        return new QwsBootstrapLaunch(response, state);
    }

    public async Task OpenCellInBrowserAsync(AccessCellViewModel cell, nint ownerWindow)
    {
        if (!cell.CanOpenInBrowser || string.IsNullOrWhiteSpace(cell.Value))
        {
            MatrixStatus = L("EditorInvalidHttps");
            return;
        }
        // The browser choice comes from the browser-field row of the block that holds this cell,
        // at the same target. If any step finds nothing, the browser is null.
        var browser = Blocks
            .SingleOrDefault(block => block.Rows.Any(row => row.Cells.Contains(cell)))
            ?.Rows.SingleOrDefault(item => item.FieldId == BankingDataIds.BrowserField)
            ?.Cells.SingleOrDefault(item => item.Target == cell.Target)
            ?.Value;
        try
        {
            var host = await SafeBrowserLauncher.OpenFromMatrixAsync(cell.Value, browser, ownerWindow);
            // A null host means the user cancelled the browser selection, while an
            // InvalidOperationException from the launcher means the link was refused.
            MatrixStatus = host is null
                ? L("EditorBrowserSelectionCancelled")
                : L("EditorOpenedHost", host);
        }
        catch (InvalidOperationException)
        {
            MatrixStatus = L("EditorLinkRejected");
        }
    }

    public async Task<AccessCellViewModel?> ResolveNotificationCellAsync(NotificationTarget target)
    {
        Guid entryId;
        Guid fieldId;
        if (!CanAccessBanking ||
            IsAuthenticationRequired ||
            target.Module != "banking-access" ||
            target.ObjectId is not { } resolvedEntryId ||
            resolvedEntryId == Guid.Empty ||
            target.FieldId is not { } resolvedFieldId ||
            resolvedFieldId == Guid.Empty)
            return null;
        entryId = resolvedEntryId;
        fieldId = resolvedFieldId;

        // Captured before the await so that a result is dropped if it arrives after the user
        // switched objects, lost banking access or must sign in again.
        var requestObjectId = CurrentObjectId;
        var completed = await _apiClient.GetAccessEntryAsync(entryId, _shutdown.Token);

        if (requestObjectId != CurrentObjectId ||
            !CanAccessBanking ||
            IsAuthenticationRequired ||
            completed.Id != entryId)
            return null;

        var block = Blocks.FirstOrDefault(item => item.CompanyId == completed.CompanyId);
        var cell = block?.Rows
            .Where(row => row.FieldId == fieldId)
            .SelectMany(row => row.Cells)
            .FirstOrDefault(item => item.BankId == completed.BankId);
        // The cell is left alone while an editor or inline edit is open, or when the fetched entry
        // lacks the notified field.
        if (block is null || cell is null || IsEditorOpen || cell.IsInlineEditing ||
            !completed.Fields.Any(field => field.FieldId == fieldId))
            return null;

        // Optimistic concurrency follows the freshly fetched row, not the
        // version embedded in the earlier notification.
        cell.Target.Version = completed.Version;
        ApplyMatrixValues(block, cell.Target, completed.Fields);
        ClearMatrixView();
        block.IsExpanded = true;
        return cell;
    }
}
