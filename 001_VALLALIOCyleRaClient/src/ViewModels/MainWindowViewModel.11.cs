/*
 * Applies server sync deltas to the access matrix and the open editor, and copies matrix cells to
 * the clipboard. Schema deltas refresh the matrix at once, or are deferred with a pending flag and
 * cursor while any editing is under way. Entry deltas are version-checked on the UI thread, the
 * old cell values are captured, and the entry is fetched, rechecked, applied and diffed into
 * notifications. Tracked entries are then resubscribed, and an editor open on the same target
 * merges the remote entry.
 */
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using VALLALIO.CyleRa.Client.Sync;
using VALLALIO.CyleRa.Contracts;

namespace VALLALIO.CyleRa.Client.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
    private async Task ApplySyncChangeAsync(SyncDeltaDto change)
    {
        // Kinds are matched by ordinal prefix, and every "schema_" delta returns here without
        // touching entries.
        if (change.Kind.StartsWith("schema_", StringComparison.Ordinal))
        {
            // An open editor, an inline cell being edited, or an inline save in progress each
            // counts as editing.
            var editing = await Application.Current.Dispatcher.InvokeAsync(
                () => IsEditorOpen || _inlineEditingCell is not null || _isInlineEditSaving);
            if (editing)
            {
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    _schemaRefreshPending = true;
                    // Math.Max keeps the highest deferred cursor, so deltas at cursors 7 then 5
                    // leave 7 pending.
                    _schemaRefreshPendingCursor = Math.Max(_schemaRefreshPendingCursor, change.Cursor);
                    MatrixStatus = L("MatrixSchemaRefreshDeferred");
                    AddSchemaNotification(change.Cursor);
                });
            }
            else
            {
                await RefreshMatrixForSchemaChangeAsync(change.Cursor);
            }

            return;
        }

        // Entry deltas missing any of the three ids are dropped silently.
        if (change.EntryId is null || change.CompanyId is null || change.BankId is null)
        {
            return;
        }

        // The matrix collections belong to the UI thread; the delta arrives on the sync thread.
        var (block, target, previousValues) = await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            var block = Blocks.SingleOrDefault(item => item.CompanyId == change.CompanyId.Value);
            var target = block?.Targets.SingleOrDefault(item => item.BankId == change.BankId.Value);
            // Deltas older than the target's version are skipped, and a null snapshot signals that
            // skip. Equal versions still proceed.
            if (block is null || target is null || change.Version < target.Version)
            {
                return (block, target, null);
            }

            // Snapshots each row's value for this target, keyed by field id, for the diff later.
            // Single throws if a row lacks exactly one cell for the target.
            return (block, target, block.Rows.ToDictionary(
                row => row.FieldId,
                row => row.Cells.Single(cell => cell.Target == target).Value));
        });
        if (previousValues is null)
        {
            return;
        }

        // The fetch runs off the UI thread, so blocks and targets may change meanwhile, which is
        // why the lookup repeats below.
        var entry = await _apiClient.GetAccessEntryAsync(change.EntryId.Value, _shutdown.Token);
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            var currentBlock = Blocks.SingleOrDefault(item => item.CompanyId == change.CompanyId.Value);
            var currentTarget = currentBlock?.Targets.SingleOrDefault(item => item.BankId == change.BankId.Value);
            if (currentBlock is null || currentTarget is null || entry.Version < currentTarget.Version)
            {
                return;
            }

            block = currentBlock;
            target = currentTarget;
            target.EntryId = entry.Id;
            target.Version = entry.Version;
            ApplyMatrixValues(block, target, entry.Fields);
            AddEntryDiffNotifications(
                change.Cursor,
                change.Version,
                block,
                target,
                previousValues,
                entry.Fields.Select(field => new FieldChangeDto(field.FieldId, field.Value)));
        });

        // This runs for every delta that passed the first check, even when the second check
        // skipped applying it.
        await SubscribeTrackedEntriesAsync(_shutdown.Token);
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // Merges only into an editor showing this same block and target, and never during a
            // save.
            if (!IsEditorOpen || SelectedBlock != block || _selectedTarget != target || _editSession is null || IsEditorSaving)
            {
                return;
            }

            var result = _editSession.ApplyRemote(entry);
            if (result == RemoteApplyResult.NoChange)
            {
                return;
            }

            ApplySessionToEditorRows(entry);
            EditorStatus = result == RemoteApplyResult.Conflict
                ? L("EditorDeltaConflict", entry.Version)
                : L("EditorDeltaApplied", entry.Version);
        });
    }

    public async Task CopyMatrixCellAsync(AccessCellViewModel cell)
    {
        // Sensitive values are fetched from the server and copied through _clipboard, while plain
        // values go straight to the WPF Clipboard.
        if (!CanCopyMatrix)
        {
            return;
        }

        var block = Blocks.SingleOrDefault(item => item.CompanyId == cell.CompanyId);
        var row = block?.Rows.SingleOrDefault(item => item.FieldId == cell.FieldId);
        // A target with no entry id has no stored entry, so there is nothing to copy.
        if (block is null || row is null || cell.Target.EntryId is not Guid entryId)
        {
            MatrixStatus = L("MatrixCellEmpty");
            return;
        }

        try
        {
            if (row.IsSensitive)
            {
                // Each request carries a new Guid and the version the matrix holds, and a 409
                // response is reported as a stale copy.
                var response = await _apiClient.CopySecretAsync(
                    entryId,
                    new CopySecretRequest(Guid.NewGuid(), row.FieldId, cell.Target.Version),
                    _shutdown.Token);
                _clipboard.Copy(response.Value);
                MatrixStatus = ClipboardCopyStatus("MatrixSecretCopied", "MatrixSecretCopiedNever");
            }
            else if (string.IsNullOrEmpty(cell.Value))
            {
                MatrixStatus = L("MatrixCellEmpty");
            }
            else
            {
                Clipboard.SetText(cell.Value);
                MatrixStatus = L("MatrixCellCopied");
            }
        }
        catch (ExternalException)
        {
            MatrixStatus = L("EditorClipboardBusy");
        }
        catch (HttpRequestException exception) when (exception.StatusCode == HttpStatusCode.Forbidden)
        {
            MatrixStatus = L("EditorCopyForbidden");
        }
        catch (HttpRequestException exception) when (exception.StatusCode == HttpStatusCode.Conflict)
        {
            MatrixStatus = L("EditorCopyStale");
        }
        catch (HttpRequestException)
        {
            MatrixStatus = L("EditorCopyFailed");
        }
    }
}
