/*
 * Handles the draw.io part of the main window: saving exports and save-as requests posted by the
 * embedded editor, reading import files and libraries under a size cap, writing exports through a
 * temporary file, catalog actions (rename, duplicate, archive or restore, open), and the realtime
 * collaboration session. Export saves share _drawioExportGate and give up while
 * _pendingDrawioExport is set. The realtime path runs open lease → connect and subscribe →
 * bootstrap operation sync from a snapshot → presence refresh, and heartbeats renew the lease,
 * catch up and flush queued operations. Bootstrap, catch-up and flush all serialize on
 * _drawioOperationGate, and ClearDrawioRealtimeClientState returns every session, queue and
 * revision field to its idle value together.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using VALLALIO.CyleRa.Client.Api;
using VALLALIO.CyleRa.Client.Sync;
using VALLALIO.CyleRa.Client.ViewModels;
using VALLALIO.CyleRa.Contracts;

namespace VALLALIO.CyleRa.Client;

public partial class MainWindow : Window
{
    /// <summary>
    /// Saves an export posted by the editor menu: reads the format, data, xml and filename string
    /// properties from the message, decodes them through DrawioTransferPolicy, asks the user for a
    /// path and writes the bytes there.
    /// </summary>
    private async Task SaveEmbeddedDrawioMenuExportAsync(
        System.Text.Json.JsonElement message)
    {
        var diagram = _openDrawioDiagram;
        // The message is dropped without any status when no diagram is open, another export is
        // pending, or format is missing or not a string.
        if (diagram is null || _pendingDrawioExport is not null
            || !message.TryGetProperty("format", out var formatElement)
            || formatElement.ValueKind != System.Text.Json.JsonValueKind.String)
        {
            return;
        }

        var format = formatElement.GetString();
        // Only these four formats continue; for example "pdf" returns with no status change.
        if (format is not ("xml" or "png" or "xmlpng" or "svg")) { return; }
        // An absent or non-string property becomes null instead of throwing, and the decoder
        // receives both data and xml, either of which may be null.
        var data = message.TryGetProperty("data", out var dataValue)
            && dataValue.ValueKind == System.Text.Json.JsonValueKind.String
            ? dataValue.GetString() : null;
        var xml = message.TryGetProperty("xml", out var xmlValue)
            && xmlValue.ValueKind == System.Text.Json.JsonValueKind.String
            ? xmlValue.GetString() : null;
        var suggestedFileName = message.TryGetProperty("filename", out var nameValue)
            && nameValue.ValueKind == System.Text.Json.JsonValueKind.String
            ? nameValue.GetString() : null;

        // The gate keeps two export messages from opening two dialogs or writing at once; the
        // pending check is repeated inside because it may have changed while waiting.
        await _drawioExportGate.WaitAsync();
        try
        {
            if (_pendingDrawioExport is not null) { return; }
            var payload = DrawioTransferPolicy.DecodeEmbeddedMenuExport(
                format, data, xml);
            var path = PromptForDrawioExportPath(diagram.Name,
                payload.Extension, suggestedFileName);
            // A cancelled dialog returns with no status change, and the finally block still
            // releases the gate.
            if (path is null) { return; }
            // The pending status is set before the write and the exported status with the bare
            // file name only after it completes; a failed write goes to HandleDrawioOperationError
            // with the failed key instead.
            _viewModel.SetDrawioCatalogStatus("DrawioExportPending");
            await WriteDrawioExportAsync(path, payload.Content);
            _viewModel.SetDrawioCatalogStatus("DrawioExported",
                Path.GetFileName(path));
        }
        catch (OperationCanceledException)
        {
            // Cancellation ends quietly, without the failure status.
            return;
        }
        catch (Exception exception)
        {
            HandleDrawioOperationError(exception, "DrawioExportFailed");
        }
        finally
        {
            // Releasing in finally means an early return or exception inside the try never leaves
            // the gate held.
            _drawioExportGate.Release();
        }
    }

    /// <summary>
    /// Follows the same flow as the menu export for the editor's save-as: only the xml property is
    /// required, it is always decoded as the "xml" format, and the dialog offers the drawio
    /// extension.
    /// </summary>
    private async Task SaveEmbeddedDrawioFileAsAsync(
        System.Text.Json.JsonElement message)
    {
        var diagram = _openDrawioDiagram;
        if (diagram is null || _pendingDrawioExport is not null
            || !message.TryGetProperty("xml", out var xmlElement)
            || xmlElement.ValueKind != System.Text.Json.JsonValueKind.String)
        {
            return;
        }

        var suggestedFileName = message.TryGetProperty("filename",
            out var nameElement)
            && nameElement.ValueKind == System.Text.Json.JsonValueKind.String
            ? nameElement.GetString() : null;
        await _drawioExportGate.WaitAsync();
        try
        {
            if (_pendingDrawioExport is not null) { return; }
            var payload = DrawioTransferPolicy.DecodeEmbeddedMenuExport("xml",
                null, xmlElement.GetString());
            // "drawio" selects the XML filter in PromptForDrawioExportPath; the decoded payload's
            // own extension is not used here.
            var path = PromptForDrawioExportPath(diagram.Name, "drawio",
                suggestedFileName);
            if (path is null) { return; }
            _viewModel.SetDrawioCatalogStatus("DrawioExportPending");
            await WriteDrawioExportAsync(path, payload.Content);
            _viewModel.SetDrawioCatalogStatus("DrawioExported",
                Path.GetFileName(path));
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception exception)
        {
            HandleDrawioOperationError(exception, "DrawioExportFailed");
        }
        finally
        {
            _drawioExportGate.Release();
        }
    }

    /// <summary>
    /// Reads an import file fully into memory, refusing anything over 10485760 bytes both by
    /// reported length and by the total actually read.
    /// </summary>
    private static async Task<byte[]> ReadDrawioImportAsync(string path)
    {
        // Opens read-only while letting other readers share the file, with an 81920-byte buffer
        // and sequential asynchronous reads.
        await using var input = new FileStream(path, FileMode.Open,
            FileAccess.Read, FileShare.Read, 81920,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        if (input.Length > 10485760L)
        {
            // 巨大ファイルを完全読込前に拒否する。
            throw new ArgumentException(
                "The draw.io import exceeds the safe size limit.", nameof(path));
        }
        // Preallocates to the reported length; the int cast cannot overflow because the check
        // above keeps Length at most 10485760.
        using var output = new MemoryStream((int)input.Length);
        var buffer = new byte[81920];
        while (true)
        {
            var read = await input.ReadAsync(buffer);
            // A read of zero bytes marks end of file.
            if (read == 0) { break; }
            // Lengthは実行中に変化し得るため、読込み総量も独立して検証する。
            if (output.Length + read > 10485760L)
            {
                throw new ArgumentException(
                    "The draw.io import exceeds the safe size limit.", nameof(path));
            }
            await output.WriteAsync(buffer.AsMemory(0, read));
        }
        // ToArray copies only the bytes written, so a file that shrank while being read yields a
        // shorter array.
        return output.ToArray();
    }

    /// <summary>
    /// Loads a library file as UTF-8 text, parses it once only to validate its shape, and returns
    /// the original text rather than the parsed document.
    /// </summary>
    private static async Task<string> ReadDrawioLibraryAsync(string path)
    {
        var bytes = await ReadDrawioImportAsync(path);
        var xml = Encoding.UTF8.GetString(bytes);
        using var stringReader = new StringReader(xml);
        // DTDs are prohibited and no resolver is set, so no DTD or external entity is processed;
        // the character count is capped at the same 10485760 limit as the byte read.
        using var reader = XmlReader.Create(stringReader,
            new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 10485760L
            });
        var document = System.Xml.Linq.XDocument.Load(
            reader, System.Xml.Linq.LoadOptions.None);
        // Accepts only a root named mxlibrary with no namespace and no child elements; text
        // content is allowed, so <mxlibrary>text</mxlibrary> passes while
        // <mxlibrary><a/></mxlibrary> or another root name throws.
        if (document.Root?.Name != "mxlibrary"
            || document.Root.Elements().Any())
        {
            throw new InvalidDataException("The selected XML is not a draw.io library.");
        }
        return xml;
    }

    /// <summary>
    /// Maps the extension to a localized filter key, builds the default file name from the
    /// suggested name or the diagram name, and returns the chosen path, or null when the dialog is
    /// not confirmed.
    /// </summary>
    private string? PromptForDrawioExportPath(string diagramName,
        string extension, string? suggestedFileName = null)
    {
        // Any extension outside drawio, xml, png and svg throws, so callers must pass one of these
        // four.
        var filter = extension switch
        {
            "drawio" => "DrawioXmlFilter",
            "xml" => "DrawioXmlFilter",
            "png" => "DrawioPngFilter",
            "svg" => "DrawioSvgFilter",
            _ => throw new ArgumentException("The draw.io export format is not allowed.",
                nameof(extension))
        };
        // A suggested name loses only its last extension, e.g. "Plan.v2.png" becomes "Plan.v2",
        // and is then sanitized and given the target extension.
        var safeName = string.IsNullOrWhiteSpace(suggestedFileName)
            ? diagramName
            : Path.GetFileNameWithoutExtension(suggestedFileName);
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            AddExtension = true,
            DefaultExt = "." + extension,
            Filter = App.LocalizationService.Localization.Get(filter),
            FileName = SanitizeDrawioFileName(safeName) + "." + extension,
            OverwritePrompt = true
        };
        // ShowDialog returns a nullable bool; only an explicit true counts, so closing the dialog
        // yields null.
        return dialog.ShowDialog(this) == true ? dialog.FileName : null;
    }

    /// <summary>
    /// Replaces each invalid file-name character with an underscore, trims whitespace and trailing
    /// dots and spaces, falls back to "diagram" when nothing remains, and caps the length at 120;
    /// for example "a/b. " becomes "a_b".
    /// </summary>
    private static string SanitizeDrawioFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(name.Select(
            character => invalid.Contains(character) ? '_' : character).ToArray()).Trim()
            .TrimEnd('.', ' ');
        if (safe.Length == 0) { safe = "diagram"; }
        // Trailing dots and spaces are trimmed again after the cut because truncation can leave
        // one at the end.
        return safe.Length > 120 ? safe[..120].TrimEnd('.', ' ') : safe;
    }

    /// <summary>
    /// Writes to a dot-prefixed temporary file with a random GUID in the target's own directory,
    /// then moves it over the target, so the target is replaced only by a fully written and flushed
    /// file.
    /// </summary>
    private static async Task WriteDrawioExportAsync(string path, byte[] content)
    {
        var directory = Path.GetDirectoryName(path)
            ?? throw new ArgumentException("The export path has no directory.", nameof(path));
        var temporaryPath = Path.Combine(directory,
            $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            // CreateNew fails if the name already exists rather than overwriting it; WriteThrough
            // asks the OS to write through its cache.
            await using (var output = new FileStream(temporaryPath, FileMode.CreateNew,
                FileAccess.Write, FileShare.None, 81920,
                FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await output.WriteAsync(content);
                await output.FlushAsync();
            }
            // The stream is closed before the move because its using block has ended; overwrite
            // replaces an existing target chosen in the dialog.
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists; on any failure the
            // partial file is deleted.
            if (File.Exists(temporaryPath)) { File.Delete(temporaryPath); }
        }
    }

    /// <summary>
    /// Prompts for a new name and renames only when it differs ordinally from the current one, so a
    /// case-only change such as "Plan" to "plan" still goes through; a conflict notifies the user
    /// and reloads the catalog.
    /// </summary>
    private async void OnRenameDrawioDiagram(object sender, RoutedEventArgs e)
    {
        var diagram = _viewModel.SelectedDrawioDiagram;
        if (diagram is null || !_viewModel.CanEditSelectedDrawioDiagram) { return; }
        var name = PromptForDrawioName("DrawioRenameTitle", diagram.Name);
        if (name is null || string.Equals(name, diagram.Name, StringComparison.Ordinal))
        {
            return;
        }
        try { await _viewModel.RenameSelectedDrawioDiagramAsync(name); }
        catch (DrawioConflictException)
        {
            await NotifyCatalogConflictAndReloadAsync();
        }
        catch (Exception exception) { HandleDrawioOperationError(exception, "DrawioOperationFailed"); }
    }

    private async void OnDuplicateDrawioDiagram(object sender, RoutedEventArgs e)
    {
        var diagram = _viewModel.SelectedDrawioDiagram;
        if (diagram is null || !_viewModel.CanEditSelectedDrawioDiagram) { return; }
        // The default name comes from a localized template that takes the current name as its
        // argument.
        var initial = App.LocalizationService.Localization.Get("DrawioCopyName",
            diagram.Name);
        var name = PromptForDrawioName("DrawioDuplicateTitle", initial);
        if (name is null) { return; }
        // Any exception here, conflicts included, goes to the generic error handler.
        try { await _viewModel.DuplicateSelectedDrawioDiagramAsync(name); }
        catch (Exception exception) { HandleDrawioOperationError(exception, "DrawioOperationFailed"); }
    }

    /// <summary>
    /// The row comes from the checkbox Tag and is made the selection first, because the permission
    /// checks and the archive and restore calls act on the selected diagram.
    /// </summary>
    private async void OnToggleDrawioArchived(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox { Tag: DrawioDiagramRowViewModel row }) { return; }
        _viewModel.SelectedDrawioDiagram = row;
        var willArchive = !row.IsArchived;
        // && binds tighter than ||, so this reads as archiving without archive permission or
        // restoring without restore permission; either way the checkbox is reset to the row's
        // state and the event is marked handled.
        if (willArchive && !_viewModel.CanArchiveSelectedDrawioDiagram
            || !willArchive && !_viewModel.CanRestoreSelectedDrawioDiagram)
        {
            ((System.Windows.Controls.Primitives.ToggleButton)sender).IsChecked = row.IsArchived;
            e.Handled = true;
            return;
        }
        // Only archiving asks for confirmation, with No as the default; restoring proceeds
        // directly.
        if (willArchive && MessageBox.Show(this,
                App.LocalizationService.Localization.Get("DrawioArchiveConfirmation", row.Name),
                App.LocalizationService.Localization.Get("DrawioArchiveConfirmationTitle"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning,
                MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            ((System.Windows.Controls.Primitives.ToggleButton)sender).IsChecked = row.IsArchived;
            e.Handled = true;
            return;
        }
        // The finally block resyncs the checkbox with row.IsArchived, so the box shows the actual
        // outcome whether the call succeeded, conflicted or failed.
        try
        {
            if (willArchive) { await _viewModel.ArchiveSelectedDrawioDiagramAsync(); }
            else { await _viewModel.RestoreSelectedDrawioDiagramAsync(); }
        }
        catch (DrawioConflictException)
        {
            await NotifyCatalogConflictAndReloadAsync();
        }
        catch (Exception exception) { HandleDrawioOperationError(exception, "DrawioOperationFailed"); }
        finally
        {
            ((System.Windows.Controls.Primitives.ToggleButton)sender).IsChecked = row.IsArchived;
            e.Handled = true;
        }
    }

    /// <summary>
    /// Fetches the full diagram by id before opening the editor; errors are reported with
    /// revokeOnForbidden set, unlike the other catalog actions.
    /// </summary>
    private async void OnOpenSelectedDrawioDiagram(object sender, RoutedEventArgs e)
    {
        var diagram = _viewModel.SelectedDrawioDiagram;
        if (diagram is null || !_viewModel.CanOpenSelectedDrawioDiagram) { return; }
        try
        {
            var detail = await _viewModel.GetDrawioDiagramAsync(diagram.Id);
            await OpenDrawioEditorAsync(detail);
        }
        catch (Exception exception)
        {
            HandleDrawioOperationError(exception, "DrawioOperationFailed",
                revokeOnForbidden: true);
        }
    }

    private async Task OpenDrawioEditorAsync(DrawioDiagramDto diagram)
    {
        // The grant ids are captured before anything else and handed to MarkOpenedDrawioSeenAsync
        // at the end, so the ids marked seen are the ones present at open time.
        var inboxSnapshot = _viewModel.CaptureDrawioGrantIds(diagram.Id);
        _openDrawioDiagram = diagram;
        StartDrawioAccessValidation();
        _drawioXml = diagram.Xml;
        // Dirty state and any running autosave are reset so nothing from a previously open diagram
        // carries over.
        _drawioDirty = false;
        UpdateDrawioEditorHeader();
        CancelDrawioAutosave();
        DrawioEditorDiagramName.Text = diagram.Name;
        // The Viewer role shows the read-only overlay and hides Save; every other role gets the
        // reverse.
        var viewerOnly = diagram.AccessRole == DrawioDiagramRole.Viewer;
        DrawioReadOnlyOverlay.Visibility = viewerOnly ? Visibility.Visible : Visibility.Collapsed;
        DrawioSaveButton.Visibility = viewerOnly ? Visibility.Collapsed : Visibility.Visible;
        DrawioApplyCorporateProfileButton.IsEnabled = DrawioClientPolicy
            .CanApplyCorporateProfile(diagram.AccessRole, diagram.Archived,
                _viewModel.CanEditDrawioModule);
        _viewModel.SetDrawioCatalogStatus(viewerOnly
            ? "DrawioViewerOpened" : "DrawioEditorOpened", diagram.CurrentVersion);
        DrawioCatalogPanel.Visibility = Visibility.Collapsed;
        DrawioEditorPanel.Visibility = Visibility.Visible;
        // The loading panel stays shown and the WebView hidden until the document has been loaded
        // into the host page.
        DrawioLoadingPanel.Visibility = Visibility.Visible;
        DrawioWebView.Visibility = Visibility.Collapsed;
        await LoadDrawioCorporateCatalogAsync(diagram.Id);
        await EnsureDrawioWebViewAsync();
        var webView = DrawioWebView.CoreWebView2
            ?? throw new InvalidOperationException("WebView2 initialization did not complete.");
        const string hostUri = "https://drawio.cylera.local/host.html";
        // When the WebView already shows the host page, the document is loaded and shown at once;
        // otherwise this only starts navigation and leaves the loading panel visible.
        if (IsDrawioHostUri(webView.Source))
        {
            await LoadOpenDrawioDocumentAsync(webView);
            DrawioWebView.Visibility = Visibility.Visible;
            DrawioLoadingPanel.Visibility = Visibility.Collapsed;
        }
        else
        {
            webView.Navigate(hostUri);
        }
        // Realtime starts only after the editor path is chosen, and awaiting it delays marking
        // grants seen until the session attempt finishes.
        await StartDrawioRealtimeSessionAsync();
        await _viewModel.MarkOpenedDrawioSeenAsync(inboxSnapshot);
    }

    /// <summary>
    /// Opens a realtime lease, connects and subscribes, bootstraps operation sync, then refreshes
    /// presence; archived diagrams get no session.
    /// </summary>
    private async Task StartDrawioRealtimeSessionAsync()
    {
        var diagram = _openDrawioDiagram;
        if (diagram is null || diagram.Archived) { return; }
        // ??= keeps the same session and operation ids across failed attempts, so a retried open
        // reuses them; both are cleared only once a session is obtained.
        _drawioRealtimePendingSessionId ??= Guid.NewGuid();
        _drawioRealtimeOpenOperationId ??= Guid.NewGuid();
        _viewModel.SetDrawioRealtimeState(DrawioRealtimeConnectionState.Connecting);
        DrawioRealtimeSessionResponse session;
        try
        {
            session = await _viewModel.OpenDrawioRealtimeSessionAsync(diagram.Id,
                _drawioRealtimePendingSessionId.Value,
                _drawioRealtimeOpenOperationId.Value);
        }
        catch (HttpRequestException exception)
            when (exception.StatusCode is null or >= HttpStatusCode.InternalServerError)
        {
            // Network failures with no status code, or 5xx responses, go Offline and return; any
            // other HTTP status error propagates to the caller.
            _viewModel.SetDrawioRealtimeState(DrawioRealtimeConnectionState.Offline);
            return;
        }
        _drawioRealtimeSession = session;
        _drawioRealtimePendingSessionId = null;
        _drawioRealtimeOpenOperationId = null;
        // Presence revision starts from the session's value so that older presence responses are
        // dropped afterwards.
        _drawioPresenceRevision = session.PresenceRevision;
        try
        {
            await _drawioRealtimeClient.ConnectAndSubscribeAsync(
                diagram.Id, session.SessionId, session.LeaseRevision);
            await BootstrapDrawioOperationSyncAsync();
        }
        catch (DrawioOperationBootstrapException exception)
        {
            // A bootstrap failure reports its own status key without going Offline; any other
            // connect or bootstrap error goes Offline; presence is not refreshed in either case.
            _viewModel.SetDrawioOperationStatus(exception.StatusKey);
            return;
        }
        catch
        {
            _viewModel.SetDrawioRealtimeState(DrawioRealtimeConnectionState.Offline);
            return;
        }
        await RefreshDrawioPresenceAsync();
    }

    /// <summary>
    /// Starts a session when none exists; otherwise heartbeats and, with the returned lease,
    /// resubscribes, catches up, renews pending operation ids when the lease revision changed, and
    /// flushes queued operations.
    /// </summary>
    private async Task MaintainDrawioRealtimeSessionAsync()
    {
        if (_openDrawioDiagram is null) { return; }
        if (_drawioRealtimeSession is null)
        {
            await StartDrawioRealtimeSessionAsync();
            return;
        }
        // The heartbeat operation id is reused until a heartbeat succeeds, then cleared.
        _drawioRealtimeHeartbeatOperationId ??= Guid.NewGuid();
        var current = _drawioRealtimeSession;
        try
        {
            var response = await _viewModel.HeartbeatDrawioRealtimeSessionAsync(
                current.DiagramId, current.SessionId, current.LeaseRevision,
                _drawioRealtimeHeartbeatOperationId.Value);
            _drawioRealtimeSession = response;
            _drawioRealtimeHeartbeatOperationId = null;
            try
            {
                // The revision before the heartbeat is kept for comparison; e.g. lease 4 → 5 with
                // two queued operations triggers renewal, while an unchanged lease leaves their
                // ids alone.
                var previousLeaseRevision = current.LeaseRevision;
                await _drawioRealtimeClient.UpdateLeaseAndResubscribeAsync(response.LeaseRevision);
                await CatchUpDrawioOperationsAsync();
                if (response.LeaseRevision != previousLeaseRevision
                    && _drawioPendingOperations.Count > 0)
                {
                    await RenewPendingDrawioOperationIdsAsync();
                }
                await FlushDrawioOperationsAsync();
            }
            catch
            {
                // A failure after a successful heartbeat goes Offline but keeps the new session,
                // so the next call heartbeats again instead of reopening.
                _viewModel.SetDrawioRealtimeState(DrawioRealtimeConnectionState.Offline);
                return;
            }
            await RefreshDrawioPresenceAsync();
        }
        catch (HttpRequestException exception)
            when (exception.StatusCode is null or >= HttpStatusCode.InternalServerError)
        {
            // Only no-status and 5xx errors are absorbed here; other HTTP errors and exceptions
            // reach the caller.
            _viewModel.SetDrawioRealtimeState(DrawioRealtimeConnectionState.Offline);
        }
    }

    /// <summary>
    /// Flushes host and queued operations, stops host sync, disconnects, and closes the server
    /// session only while its lease has not yet expired; every error is swallowed and local state
    /// is cleared regardless.
    /// </summary>
    private async Task StopDrawioRealtimeSessionAsync()
    {
        var current = _drawioRealtimeSession;
        try
        {
            await FlushDrawioHostOperationAsync();
            await FlushDrawioOperationsAsync();
            await StopDrawioHostOperationSyncAsync();
            await _drawioRealtimeClient.DisconnectAsync();
            if (current is not null && current.ExpiresAtUtc > DateTimeOffset.UtcNow)
            {
                await _viewModel.CloseDrawioRealtimeSessionAsync(current.DiagramId,
                    current.SessionId, current.LeaseRevision, Guid.NewGuid());
            }
        }
        catch { }
        finally { ClearDrawioRealtimeClientState(); }
    }

    /// <summary>
    /// Stop and disconnect are started without being awaited, while local state is cleared at once.
    /// </summary>
    private void ResetDrawioRealtimeClientState()
    {
        _ = StopDrawioHostOperationSyncAsync();
        ClearDrawioRealtimeClientState();
        _ = DisconnectDrawioRealtimeSafelyAsync();
    }

    /// <summary>
    /// Disconnect errors are swallowed so the discarded task started in
    /// ResetDrawioRealtimeClientState does not end faulted.
    /// </summary>
    private async Task DisconnectDrawioRealtimeSafelyAsync()
    {
        try { await _drawioRealtimeClient.DisconnectAsync(); }
        catch { }
    }

    /// <summary>
    /// Resets every realtime field to its idle value; clearing the queue drops any local operations
    /// not yet sent.
    /// </summary>
    private void ClearDrawioRealtimeClientState()
    {
        _drawioRealtimeSession = null;
        _drawioRealtimePendingSessionId = null;
        _drawioRealtimeOpenOperationId = null;
        _drawioRealtimeHeartbeatOperationId = null;
        _drawioPresenceRevision = 0;
        _drawioPendingOperations.Clear();
        _drawioOperationRevision = 0;
        _drawioClientOperationSequence = 0;
        _drawioOperationSyncStarted = false;
        _drawioCatchUpTargetRevision = 0;
        _viewModel.SetDrawioRealtimeState(DrawioRealtimeConnectionState.Offline);
    }

    /// <summary>
    /// The running flag stops overlapping refreshes, and the fetch is skipped unless policy allows
    /// presence for the current connection state and lease expiry.
    /// </summary>
    private async Task RefreshDrawioPresenceAsync()
    {
        if (_drawioPresenceRefreshRunning) { return; }
        var session = _drawioRealtimeSession;
        if (session is null || !DrawioRealtimeClientPolicy.CanShowPresence(
                _drawioRealtimeClient.State, session.ExpiresAtUtc, DateTimeOffset.UtcNow))
        {
            return;
        }
        _drawioPresenceRefreshRunning = true;
        try
        {
            var presence = await _viewModel.GetDrawioRealtimePresenceAsync(session.DiagramId);
            // Responses older than the known revision are ignored, e.g. stored 7 and response 6 is
            // dropped, while an equal revision is applied.
            if (presence.PresenceRevision < _drawioPresenceRevision) { return; }
            _drawioPresenceRevision = presence.PresenceRevision;
            _viewModel.ApplyDrawioPresence(presence, session.DiagramId);
        }
        finally { _drawioPresenceRefreshRunning = false; }
    }

    /// <summary>
    /// Applies the state on the UI thread through the Dispatcher, since the realtime client raises
    /// this callback.
    /// </summary>
    private async Task OnDrawioRealtimeStateChangedAsync(
        DrawioRealtimeConnectionState state)
    {
        await Dispatcher.InvokeAsync(() =>
        {
            _viewModel.SetDrawioRealtimeState(state);
            // 切断中に取り逃した遠隔操作はRESTで追いつく。
            if (state == DrawioRealtimeConnectionState.Connected
                && _drawioOperationSyncStarted)
            {
                // Catch-up is requested only once operation sync has started, since before
                // bootstrap there is no base revision; long.MaxValue is passed as the target.
                RequestDrawioCatchUp(long.MaxValue);
            }
        });
    }

    private async Task OnDrawioPresenceChangedAsync(
        DrawioPresenceChangedNotification notification)
    {
        await Dispatcher.InvokeAsync(() =>
        {
            // 別の図や古い版の通知は無視する。
            if (_openDrawioDiagram?.Id != notification.DiagramId
                || notification.PresenceRevision <= _drawioPresenceRevision) { return; }
            // The refresh is started without awaiting, so the dispatcher callback returns right
            // away.
            _ = RefreshDrawioPresenceSafelyAsync();
        });
    }

    private async Task OnDrawioRealtimeAccessRevokedAsync(Guid diagramId)
    {
        // Task.Unwrap makes the returned task finish when the async lambda completes, not when it
        // is merely dispatched.
        await Dispatcher.InvokeAsync(async () =>
        {
            if (_openDrawioDiagram?.Id != diagramId) { return; }
            // Local realtime state is dropped first, so the later
            // MaintainDrawioRealtimeSessionAsync finds no session and opens a new one.
            _ = StopDrawioHostOperationSyncAsync();
            ClearDrawioRealtimeClientState();
            _drawioRealtimePendingSessionId = null;
            _drawioRealtimeOpenOperationId = null;
            _drawioRealtimeHeartbeatOperationId = null;
            try
            {
                await _viewModel.RefreshDrawioAccessAsync();
                await MaintainDrawioRealtimeSessionAsync();
            }
            catch (DrawioRealtimeLeaseConflictException)
            {
                // A lease conflict resets the client, 401, 403 or 404 close the editor as
                // withdrawn access, and other HTTP or invalid-operation errors only go Offline.
                ResetDrawioRealtimeClientState();
            }
            catch (HttpRequestException exception)
                when (exception.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
            {
                CloseDrawioForRevocation(withdrewAccess: true);
            }
            catch (Exception exception) when (exception is HttpRequestException or InvalidOperationException)
            {
                _viewModel.SetDrawioRealtimeState(DrawioRealtimeConnectionState.Offline);
            }
        }).Task.Unwrap();
    }

    /// <summary>
    /// Under the operation gate, catches up from revision 0, which must include a snapshot, starts
    /// host sync, replaces the editor content when the snapshot differs from the local XML, and
    /// records the snapshot revision as the base.
    /// </summary>
    private async Task BootstrapDrawioOperationSyncAsync()
    {
        await _drawioOperationGate.WaitAsync();
        try
        {
            var session = _drawioRealtimeSession;
            if (session is null) { return; }
            var request = await _viewModel.CatchUpDrawioOperationsAsync(session.DiagramId,
                session.SessionId, session.LeaseRevision, 0);
            DrawioOperationClientPolicy.ValidateCatchUp(
                request, session.DiagramId, 0);
            if (request.SnapshotXml is null || request.SnapshotRevision is null)
            {
                throw new InvalidOperationException(
                    "Draw.io operation bootstrap did not return a snapshot.");
            }
            try
            {
                await StartDrawioHostOperationSyncAsync();
            }
            catch (Exception hostException)
            {
                // Host and snapshot failures are wrapped with status keys that
                // StartDrawioRealtimeSessionAsync reports to the view model.
                throw new DrawioOperationBootstrapException(
                    "DrawioOperationHostUnavailable", hostException);
            }
            // The ordinal comparison skips replacing the host content when it already holds the
            // same XML.
            if (!string.Equals(request.SnapshotXml, _drawioXml, StringComparison.Ordinal))
            {
                try { await ReplaceDrawioHostSnapshotAsync(request.SnapshotXml); }
                catch (Exception snapshotException)
                {
                    throw new DrawioOperationBootstrapException(
                        "DrawioOperationSnapshotUnavailable", snapshotException);
                }
            }
            // Revision and XML are stored only after the host holds the snapshot, so a failed
            // replace leaves the previous base untouched.
            _drawioOperationRevision = request.SnapshotRevision.Value;
            _drawioXml = request.SnapshotXml;
            _viewModel.SetDrawioOperationStatus("DrawioOperationSynced",
                _drawioOperationRevision);
        }
        finally { _drawioOperationGate.Release(); }
    }

    /// <summary>
    /// Queues an editor change only for a non-viewer diagram with a live session and started sync;
    /// any other change is dropped silently.
    /// </summary>
    private void QueueDrawioLocalOperation(string patch, string snapshotXml)
    {
        var diagram = _openDrawioDiagram;
        if (diagram is null || diagram.AccessRole == DrawioDiagramRole.Viewer
            || _drawioRealtimeSession is null || !_drawioOperationSyncStarted) { return; }
        DrawioOperationClientPolicy.ValidateLocalOperation(patch, snapshotXml);
        // At 100 pending operations the next change is refused, reported as a full queue, and the
        // state goes Offline instead of the queue growing further.
        if (_drawioPendingOperations.Count >= 100)
        {
            _viewModel.SetDrawioOperationStatus("DrawioOperationQueueFull");
            _viewModel.SetDrawioRealtimeState(DrawioRealtimeConnectionState.Offline);
            return;
        }
        // The sequence is incremented before enqueueing, so the first operation after a clear gets
        // 1.
        _drawioClientOperationSequence++;
        _drawioPendingOperations.Enqueue(new PendingDrawioOperation(Guid.NewGuid(),
            _drawioClientOperationSequence, patch, snapshotXml));
        _viewModel.SetDrawioOperationStatus("DrawioOperationPending",
            _drawioPendingOperations.Count);
        StartDrawioOperationFlush();
    }

    private void StartDrawioOperationFlush()
    {
        // The flag keeps to one flush run at a time; a call while one is running returns without
        // starting another.
        if (_drawioOperationFlushRunning) { return; }
        _drawioOperationFlushRunning = true;
        _ = RunDrawioOperationFlushAsync();
    }

    /// <summary>
    /// These wrappers take the operation gate so flush, catch-up and bootstrap never run
    /// concurrently; the Core methods are called with the gate held.
    /// </summary>
    private async Task FlushDrawioOperationsAsync()
    {
        await _drawioOperationGate.WaitAsync();
        try { await FlushDrawioOperationsCoreAsync(); }
        finally { _drawioOperationGate.Release(); }
    }

    private async Task CatchUpDrawioOperationsAsync()
    {
        await _drawioOperationGate.WaitAsync();
        try { await CatchUpDrawioOperationsCoreAsync(); }
        finally { _drawioOperationGate.Release(); }
    }

}
