/*
 * Exercises the main window's everyday jobs against the class's server: opening and closing QWS
 * modules, showing an entry's fields and history, copying fields with a timed clipboard clear,
 * saving edits with version checks and resolving conflicts, showing history diffs, and exporting
 * and previewing metadata and audit CSVs. Each test opens its own window, but server data is
 * shared by the class, so an edit made in one test stays on the server for the tests that follow.
 * Entries are picked by bank and company through SelectAsync. Changes by another client are made
 * with PatchOnServerAsync, which leaves the window's loaded copy stale.
 */
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input.Platform;
using Avalonia.VisualTree;
using VALLALIO.CyleRa.Client.Mac.Qws;
using VALLALIO.CyleRa.Client.Mac.ViewModels;
using VALLALIO.CyleRa.Contracts;

namespace VALLALIO.CyleRa.Client.Mac.Tests;

public sealed class MainWindowJobsTests(StandInServer server) : IClassFixture<StandInServer>
{
    private const string BankOfBaroda = "Bank of Baroda";
    /// <summary>
    /// Field ids for the login and password fields. They let a test patch the server directly,
    /// without going through the editor.
    /// </summary>
    private static readonly Guid LoginFieldId = Guid.Parse("315a003a-7bf9-4664-b007-8c5903fd263d");
    private static readonly Guid PasswordFieldId = Guid.Parse("dbbf02bb-9b08-44eb-adf6-c517ea77c768");

    [AvaloniaFact]
    public async Task Qws_modules_show_their_page_and_closing_revokes_the_session()
    {
        var (window, _) = await server.OpenWindowAsync();
        // Each module's entry button is found by its Tag, and the title then shown must match that
        // module.
        foreach (var (entry, title) in new[] { ("treasury", "QWS Treasury"), ("legal", "QWS Legal") })
        {
            Ui.Click(window.GetVisualDescendants().OfType<Button>().Single(button => Equals(button.Tag, entry)));
            await Ui.UntilAsync(() => window.QwsCloseButton.IsVisible);
            // Exactly one native surface is hosted while a module is open, and its page text must
            // mention the session.
            var surface = window.QwsNativeSurfaceHost.Children.OfType<QwsNativeSurface>().Single();
            Assert.Equal(title, window.QwsModuleTitle.Text);
            Assert.Contains("Session", surface.PageText);

            Ui.Click(window.QwsCloseButton);
            // Closing must hide the module host and remove the native surface before the next
            // module is opened.
            await Ui.UntilAsync(() => !window.QwsModuleHost.IsVisible && window.QwsNativeSurfaceHost.Children.Count == 0);
        }

        var audit = await server.CreateApiClient().GetAuditAsync(0, 500, default);
        // The count is exact: the fixture server belongs to this class alone, and no other test
        // here opens a QWS module, so each of the two closes accounts for one revocation.
        Assert.Equal(2, audit.Items.Count(item => item.Action == "QwsSessionRevoked"));
    }

    [AvaloniaFact]
    public async Task Selecting_an_entry_shows_its_fields_and_history()
    {
        var (window, viewModel) = await server.OpenWindowAsync();
        await SelectAsync(viewModel, BankOfBaroda, "Dornera Trading");

        var login = viewModel.EditorFields.Single(field => field.Label == "Логин");
        Assert.Equal("dornera.treasury", login.Value);
        Assert.True(login.IsRequired);
        Assert.True(viewModel.EditorFields.Single(field => field.Label == "Пароль").IsSecret);
        // The login value must reach a rendered TextBox, not only the view model.
        await Ui.UntilAsync(() => window.GetVisualDescendants().OfType<TextBox>().Any(box => box.Text == "dornera.treasury"));
        Assert.NotEmpty(viewModel.HistoryVersions);
    }

    [AvaloniaFact]
    public async Task Copying_a_plain_and_a_secret_field_fills_the_clipboard_until_it_is_cleared()
    {
        var (window, viewModel) = await server.OpenWindowAsync();
        await SelectAsync(viewModel, BankOfBaroda, "Dornera Trading");
        var clipboard = window.Clipboard!;

        await CopyAsync(window, viewModel.EditorFields.Single(field => field.Label == "Логин"), "dornera.treasury");
        // The secret field is copied through the same row button as a plain field, and its value
        // must arrive on the clipboard in full.
        await CopyAsync(window, viewModel.EditorFields.Single(field => field.Label == "Пароль"), "Baroda#2026-spring");

        // The test settings clear the clipboard after one second.
        await UntilClipboardAsync(window, string.IsNullOrEmpty, "The clipboard was not cleared.");

        // What the user copied since is not the service's to clear: after the clear time it is still there.
        await CopyAsync(window, viewModel.EditorFields.Single(field => field.Label == "Логин"), "dornera.treasury");
        await clipboard.SetTextAsync("copied elsewhere");
        // 1500 ms is past the one-second clear time, counted from the last field copy. A clear of
        // the foreign text would already have happened by now.
        await Task.Delay(1500);
        Assert.Equal("copied elsewhere", await clipboard.TryGetTextAsync());
    }

    [AvaloniaFact]
    public async Task An_edit_the_server_changed_meanwhile_is_a_conflict_resolved_either_way()
    {
        var (window, viewModel) = await server.OpenWindowAsync();
        var entry = await SelectAsync(viewModel, "Nordic Trust Bank", "Dornera Trading");
        var login = viewModel.EditorFields.Single(field => field.Label == "Логин");

        // Accepting the server value is applied locally right away: the test asserts straight
        // after the click, without waiting.
        await MakeConflictAsync(viewModel, entry, login, "mine-1", "server-1");
        Ui.Click(await RowButtonAsync(window, login, "Принять сервер"));
        Assert.Equal("server-1", login.Value);
        Assert.False(login.HasConflict);

        await MakeConflictAsync(viewModel, entry, login, "mine-2", "server-2");
        // Keeping the local value writes it to the server. The conflict clears only after that
        // round trip, so the test waits before reading the stored value.
        Ui.Click(await RowButtonAsync(window, login, "Оставить моё"));
        await Ui.UntilAsync(() => !login.HasConflict);
        var stored = await server.CreateApiClient().GetAccessEntryAsync(entry.Id, default);
        Assert.Equal("mine-2", stored.Fields.Single(field => field.FieldId == login.FieldId).Value);
    }

    [AvaloniaFact]
    public async Task An_edit_is_saved_at_the_next_version_and_a_stale_save_shows_the_conflict()
    {
        var (window, viewModel) = await server.OpenWindowAsync();
        var entry = await SelectAsync(viewModel, "Nordic Trust Bank", "Dornera Trading");
        var login = viewModel.EditorFields.Single(field => field.Label == "Логин");
        var api = server.CreateApiClient();
        // Reads the stored version before editing, so the save is expected to produce exactly this
        // version plus one.
        var version = (await api.GetAccessEntryAsync(entry.Id, default)).Version;
        // The Save button is found by the view model's SaveLabel, so the test does not depend on
        // the label's wording.
        var save = window.GetVisualDescendants().OfType<Button>().Single(button => Equals(button.Content, viewModel.SaveLabel));

        login.Value = "saved-login";
        Ui.Click(save);
        // Waits until the history lists the new version. If the wait times out, viewModel.Status
        // is shown in the failure message.
        await Ui.UntilAsync(() => viewModel.HistoryVersions.Any(item => item.Version == version + 1), () => viewModel.Status);
        var stored = await api.GetAccessEntryAsync(entry.Id, default);
        Assert.Equal((version + 1, "saved-login"), (stored.Version, stored.Fields.Single(field => field.FieldId == login.FieldId).Value));
        // Detail ends with the new version number. For example, a stored version of 4 before the
        // save gives a Detail ending in " 5".
        Assert.EndsWith($" {version + 1}", entry.Detail);
        Assert.Contains(viewModel.AuditEvents, item => item.Action == "AccessEntryUpdated");

        login.Value = "mine";
        // The local edit is still based on the old version while another client has moved the
        // server on, so this save must be refused and shown as a conflict.
        await PatchOnServerAsync(entry.Id, login.FieldId, "theirs");
        Ui.Click(save);
        await Ui.UntilAsync(() => login.HasConflict);
        // The test only waits for the keep-mine button to appear and does not click it, so the
        // server must still hold the other client's value.
        await RowButtonAsync(window, login, "Оставить моё");
        Assert.Equal("theirs", (await api.GetAccessEntryAsync(entry.Id, default)).Fields.Single(field => field.FieldId == login.FieldId).Value);
    }

    [AvaloniaFact]
    public async Task Picking_a_history_version_shows_its_diff_with_secrets_hidden()
    {
        var (_, viewModel) = await server.OpenWindowAsync();
        // The entry is located without SelectAsync, because the server must be patched before the
        // entry is loaded.
        var entry = viewModel.Entries.Single(item => item.Title == BankOfBaroda && item.Subtitle == "Vallalio Holding");
        var api = server.CreateApiClient();
        var current = await api.GetAccessEntryAsync(entry.Id, default);
        var login = current.Fields.Single(field => field.FieldId == LoginFieldId);
        // Patches login and password in one request at the current version. This produces one new
        // history version with exactly two changed fields.
        await api.PatchAccessEntryAsync(entry.Id, new PatchAccessEntryRequest(Guid.NewGuid(), current.Version,
            [new FieldChangeDto(LoginFieldId, "vallalio.treasury"), new FieldChangeDto(PasswordFieldId, "changed")]), default);
        await SelectAsync(viewModel, BankOfBaroda, "Vallalio Holding");

        viewModel.SelectedHistoryVersion = viewModel.HistoryVersions.Single(version => version.Version == current.Version + 1);
        await Ui.UntilAsync(() => viewModel.HistoryDiffFields.Count == 2);
        // A plain field's change reads as old value, arrow, new value.
        Assert.Equal($"{login.Value} → vallalio.treasury", viewModel.HistoryDiffFields.Single(field => field.DisplayName == "Логин").ChangeText);
        // The secret field is listed as changed, but its new value is not shown.
        Assert.DoesNotContain("changed", viewModel.HistoryDiffFields.Single(field => field.DisplayName == "Пароль").ChangeText);
    }

    [AvaloniaFact]
    public async Task Metadata_csv_is_exported_and_an_import_is_previewed_with_its_issues()
    {
        var (_, viewModel) = await server.OpenWindowAsync();
        var exported = Path.GetTempFileName();
        var broken = Path.GetTempFileName();
        try
        {
            await viewModel.ExportMatrixMetadataAsync(exported);
            var csv = await File.ReadAllTextAsync(exported);
            // The export may begin with a UTF-8 BOM, so the BOM is trimmed before the header is
            // checked.
            Assert.StartsWith("entity_type,id,name", csv.TrimStart('\uFEFF'));
            Assert.Contains("Nordic Trust Bank", csv);

            // A bank row with an empty id is a valid addition, so the preview reports counts and
            // no errors.
            await File.AppendAllTextAsync(exported, "bank,,Baltic Cargo Bank,,,3,,,\r\n");
            await viewModel.PreviewMetadataImportAsync(exported);
            Assert.StartsWith("Preview без записи — строки: ", viewModel.Status);
            // A clean preview is kept in LastPreviewedImport. The admin Save test later applies
            // this kept preview, and a preview with errors clears it.
            Assert.NotNull(viewModel.LastPreviewedImport);

            // Encoding.UTF8 writes its own BOM. The original BOM was trimmed first so the file
            // does not begin with two. The appended field row must add four errors, one of which
            // is data_type: invalid_value.
            await File.WriteAllTextAsync(broken, csv.TrimStart('\uFEFF') + "field,,,,,x,Bogus,maybe,\r\n", Encoding.UTF8);
            await viewModel.PreviewMetadataImportAsync(broken);
            Assert.Contains("Ошибок: 4", viewModel.Status);
            Assert.Contains("data_type: invalid_value", viewModel.Status);
            Assert.Null(viewModel.LastPreviewedImport);
        }
        finally
        {
            File.Delete(exported);
            File.Delete(broken);
        }
    }

    [AvaloniaFact]
    public async Task Audit_csv_is_exported_and_its_events_are_listed()
    {
        var (_, viewModel) = await server.OpenWindowAsync();
        var path = Path.GetTempFileName();
        try
        {
            // Exporting metadata first makes sure a MetadataExported event exists. The audit
            // export then overwrites the same file with that event in it.
            await viewModel.ExportMatrixMetadataAsync(path);
            await viewModel.ExportAuditAsync(path);
            Assert.Contains("MetadataExported", await File.ReadAllTextAsync(path));
            Assert.Contains(viewModel.AuditEvents, item => item.Action == "MetadataExported");
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// Waits for both fields and history, because both load separately after an entry is selected.
    /// </summary>
    private static async Task<EntrySummaryItem> SelectAsync(MainWindowViewModel viewModel, string bank, string company)
    {
        var entry = viewModel.Entries.Single(item => item.Title == bank && item.Subtitle == company);
        viewModel.SelectedEntry = entry;
        await Ui.UntilAsync(() => viewModel.EditorFields.Count > 0 && viewModel.HistoryVersions.Count > 0);
        return entry;
    }

    /// <summary>
    /// Clicks the row's copy button for this field, then waits until the clipboard holds exactly
    /// the expected text.
    /// </summary>
    private static async Task CopyAsync(Window window, EditorFieldItem field, string expected)
    {
        Ui.Click(await RowButtonAsync(window, field, "Копировать"));
        await UntilClipboardAsync(window, text => text == expected, $"The clipboard did not receive {field.Label}.");
    }

    /// <summary>
    /// Polls the clipboard every 20 ms for up to ten seconds. Unlike Ui.UntilAsync, it does not run
    /// dispatcher jobs itself.
    /// </summary>
    private static async Task UntilClipboardAsync(Window window, Func<string?, bool> condition, string message)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition(await window.Clipboard!.TryGetTextAsync()))
        {
            Assert.True(DateTime.UtcNow < deadline, message);
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// A row button belongs to a field when its DataContext is that field item, and only a visible
    /// button counts. Find runs once more after the wait, so the returned button is one that exists
    /// at that moment.
    /// </summary>
    private static async Task<Button> RowButtonAsync(Window window, EditorFieldItem field, string content)
    {
        Button? Find() => window.GetVisualDescendants().OfType<Button>()
            .SingleOrDefault(button => Equals(button.Content, content) && button.DataContext == field && button.IsEffectivelyVisible);
        await Ui.UntilAsync(() => Find() is not null);
        return Find()!;
    }

    private async Task PatchOnServerAsync(Guid entryId, Guid fieldId, string value)
    {
        // Patches at whatever version is currently stored, with a fresh Guid on each call, acting
        // as a second client.
        var api = server.CreateApiClient();
        var current = await api.GetAccessEntryAsync(entryId, default);
        await api.PatchAccessEntryAsync(entryId, new PatchAccessEntryRequest(Guid.NewGuid(), current.Version, [new FieldChangeDto(fieldId, value)]), default);
    }

    /// <summary>The user edits the field, another client saves a different value, and the entry is selected again.</summary>
    private async Task MakeConflictAsync(MainWindowViewModel viewModel, EntrySummaryItem entry, EditorFieldItem field, string mine, string theirs)
    {
        field.Value = mine;
        await PatchOnServerAsync(entry.Id, field.FieldId, theirs);
        // Switching to another entry and waiting until this field object has left EditorFields
        // forces a reload. When the entry is selected again, the same field object must come back
        // with the unsaved edit and report the conflict.
        viewModel.SelectedEntry = viewModel.Entries.First(item => item != entry);
        await Ui.UntilAsync(() => !viewModel.EditorFields.Contains(field));
        viewModel.SelectedEntry = entry;
        await Ui.UntilAsync(() => field.HasConflict);
    }
}
