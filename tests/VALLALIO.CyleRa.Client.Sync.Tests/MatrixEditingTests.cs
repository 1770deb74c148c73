using VALLALIO.CyleRa.Contracts;

namespace VALLALIO.CyleRa.Client.Sync.Tests;

public sealed class MatrixEditingTests
{
    private static readonly Guid Login = Guid.NewGuid();
    private static readonly Guid Password = Guid.NewGuid();

    private static AccessEntryDto Entry(long version, string? login, string? password) =>
        new(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), version,
            [new FieldValueDto(Login, login, version), new FieldValueDto(Password, password, version)]);

    [Fact]
    public void EditSessionSendsOnlyDirtyFieldsAndSettlesThemOnSave()
    {
        var session = new EntryEditSession(Entry(3, "alice", "one"), [Login, Password]);
        session.SetLocalValue(Login, "alice");
        session.SetLocalValue(Password, "two");

        var changes = session.CreateChanges([]);

        Assert.Equal([new FieldChangeDto(Password, "two")], changes);
        session.CompleteSave(new PatchAccessEntryResponse(Guid.NewGuid(), 3, 4, false, [new AppliedFieldChangeDto(Password, "two")]));
        Assert.Equal((4L, 0, "two"), (session.ServerVersion, session.DirtyFields.Count, session.GetBaseValue(Password)));
        Assert.Throws<ArgumentException>(() => session.SetLocalValue(Guid.NewGuid(), "x"));
    }

    [Fact]
    public void RemoteChangeFollowsCleanFieldsAndTurnsDivergentDraftsIntoConflicts()
    {
        var session = new EntryEditSession(Entry(3, "alice", "one"), [Login, Password]);
        session.SetLocalValue(Password, "mine");

        Assert.Equal(RemoteApplyResult.NoChange, session.ApplyRemote(Entry(3, "bob", "theirs")));
        Assert.Equal(RemoteApplyResult.Conflict, session.ApplyRemote(Entry(5, "bob", "theirs")));

        Assert.Equal(("bob", "mine", 5L), (session.GetLocalValue(Login), session.GetLocalValue(Password), session.ServerVersion));
        Assert.False(session.IsDirty(Login));
        Assert.True(session.AcceptServer(Password));
        Assert.Equal(("theirs", 0), (session.GetLocalValue(Password), session.PendingRemoteChanges.Count));
    }

    [Fact]
    public void ConflictFromServerKeepsRedactedValuesAndSettlesEqualOrUneditedFields()
    {
        var note = Guid.NewGuid();
        var session = new EntryEditSession(Entry(3, "alice", "one"), [Login, Password, note]);
        session.SetLocalValue(Login, "bob");
        session.SetLocalValue(Password, "two");

        session.ApplyConflict(new AccessEntryConflictResponse(Guid.NewGuid(), 7, false,
            [new ConflictingFieldDto(Login, 6, "bob", false), new ConflictingFieldDto(Password, 7, null, true),
             new ConflictingFieldDto(note, 5, "theirs", false)]));

        Assert.Equal(7, session.ServerVersion);
        Assert.Equal([Password], session.PendingRemoteChanges.Keys);
        Assert.Equal("theirs", session.GetLocalValue(note));
        Assert.False(session.IsDirty(Login));
        Assert.False(session.AcceptServer(Password));
        Assert.Equal([new FieldChangeDto(Password, "two")], session.CreateChanges([Password]));
    }

    private static SyncDeltaDto Delta(long cursor) =>
        new(cursor, "access_entry", Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), cursor, false);

    [Fact]
    public void CursorSkipsOwnWritesWithoutSkippingEarlierChangesOfOthers()
    {
        var cursor = new SyncCursorState(10);
        cursor.Advance(12);
        Assert.Equal(10, cursor.Cursor);

        var page = new SyncChangesResponse(10, 13, 13, [Delta(13), Delta(11), Delta(12), Delta(11)], false);
        var applied = cursor.Apply(page);

        Assert.Equal([11L, 13L], applied.Select(delta => delta.Cursor));
        Assert.Equal(13, cursor.Cursor);
        cursor.Advance(14);
        Assert.Equal(14, cursor.Cursor);
        cursor.Reset(2);
        Assert.Equal(2, cursor.Cursor);
    }

    [Fact]
    public void PersonalOrderKeepsPreferredIdsThatStillExistThenTheRest()
    {
        Guid a = Guid.NewGuid(), b = Guid.NewGuid(), c = Guid.NewGuid(), gone = Guid.NewGuid();

        Assert.Equal([c, a, b], BankingOrderPreferences.Apply([a, b, c], [c, gone, a, c]));

        var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        var path = BankingOrderPreferenceStore.AccountPath(root, "Tenant", "User");
        Assert.Equal(path, BankingOrderPreferenceStore.AccountPath(root, "tenant ", "user"));
        Assert.Same(BankingOrderPreferences.Default, BankingOrderPreferenceStore.Load(path));
        BankingOrderPreferenceStore.Save(path, new BankingOrderPreferences([b], [c, a]));
        var loaded = BankingOrderPreferenceStore.Load(path);
        Assert.Equal([b], loaded.Banks);
        Assert.Equal([c, a], loaded.Companies);
        File.WriteAllText(path, "{");
        Assert.Same(BankingOrderPreferences.Default, BankingOrderPreferenceStore.Load(path));
        Directory.Delete(root, true);
    }

    [Fact]
    public void NotificationCenterIgnoresRepeatsKeepsTheNewestAndResetsOnPermissionChange()
    {
        var center = new NotificationCenterState(2);
        var entry = Guid.NewGuid();
        var now = DateTimeOffset.UtcNow;

        Assert.False(center.AddEntryFieldChanged(1, 2, "C", "B", "F", "x", "x", now, entry, Login));
        Assert.True(center.AddEntryFieldChanged(1, 2, "C", "B", "F", "x", "y", now, entry, Login));
        Assert.False(center.AddEntryFieldChanged(1, 2, "C", "B", "F", "x", "y", now, entry, Login));
        Assert.True(center.AddSchemaChanged(3, now));
        Assert.True(center.AddSchemaChanged(4, now));

        Assert.Equal([4L, 3L], center.Items.Select(item => item.Sequence));
        center.MarkAllRead();
        Assert.Equal(0, center.UnreadCount);
        center.ReplaceWithPermissionsChanged(9, now);
        Assert.Equal(ClientNotificationKind.PermissionChange, Assert.Single(center.Items).Kind);
    }

    [Fact]
    public void UpdateReminderKeepsReadStateForTheSameUpdateAndDropsInstalledOnes()
    {
        var current = new Version(1, 4, 2);
        var decision = new ManualUpdateDecision(ManualUpdateAvailability.UpdateAvailable, current, 87, new Version(1, 4, 3), 90);
        var read = new UpdateNotificationState("1.4.3", 90, true);

        Assert.Same(read, UpdateNotificationState.Observe(read, decision));
        Assert.Equal(new UpdateNotificationState("1.4.3", 91, false),
            UpdateNotificationState.Observe(read, decision with { RemoteBuild = 91 }));
        Assert.Null(UpdateNotificationState.Observe(read, decision with { Availability = ManualUpdateAvailability.UpToDate }));

        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "update.json");
        UpdateNotificationState.Save(path, read);
        Assert.Equal(read, UpdateNotificationState.Load(path, current, 87));
        Assert.Null(UpdateNotificationState.Load(path, new Version(1, 4, 3), 90));
        UpdateNotificationState.Save(path, null);
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void AuditDetailsGiveBeforeAndAfterFromJsonOrTheWholeText()
    {
        Assert.Equal(new AuditDetailsDiff("a", "{\"n\":1}"),
            AuditDetailsDiffParser.Parse("SchemaUpdated", "{\"Before\":\"a\",\"after\":{\"n\":1}}"));
        Assert.Equal(new AuditDetailsDiff(null, "Password"), AuditDetailsDiffParser.Parse("SecretCopied", "Password"));
        Assert.Equal(new AuditDetailsDiff(null, null), AuditDetailsDiffParser.Parse("Archived", null));
    }

    [Fact]
    public void LinksStartupChoiceAndLayoutAreKeptWithinTheirRules()
    {
        Assert.True(SafeHttpsLink.TryCreate(" https://bank.example/login ", out var link));
        Assert.Equal("bank.example", link.Hostname);
        Assert.False(SafeHttpsLink.TryCreate("http://bank.example", out _));
        Assert.False(SafeHttpsLink.TryCreate("https://user:pass@bank.example", out _));

        Assert.Equal(StartupService.QwsLegal, StartupServiceSelector.Select(false, false, true, true, true));
        Assert.Equal(StartupService.None, StartupServiceSelector.Select(false, false, false, false, false));

        var layout = new ClientLayoutSettings(FieldColumnWidth: double.NaN,
            BankColumnWidths: new Dictionary<string, double> { ["bad"] = 100, [Login.ToString("D")] = 5 }).Normalize();
        Assert.Equal(ClientLayoutSettings.DefaultColumnWidth, layout.FieldColumnWidth);
        Assert.Equal(ClientLayoutSettings.MinimumColumnWidth, Assert.Single(layout.BankColumnWidths).Value);
        Assert.Equal(new ClientSecuritySettings(false, 0), ClientSecuritySettings.FromSeconds(0));
        Assert.Equal(new ClientSecuritySettings(true, 120), ClientSecuritySettings.FromSeconds(500));
    }
}
