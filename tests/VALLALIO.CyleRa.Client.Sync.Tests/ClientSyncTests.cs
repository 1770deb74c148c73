/*
 * Unit tests for the client policies in the Sync library: localization catalogs, notification
 * delivery and preferences, deep-link targets, diagram import and export checks, realtime
 * presence, manual update manifests, matrix filtering, and the import issue report. Each test
 * calls static policies or small services directly with in-memory data. Only the notification test
 * touches the file system, using a unique temp folder that it deletes at the end. Most inputs are
 * built so that one assertion isolates one rule, often by copying a record with "with" and
 * changing a single member.
 */
using System.Text;
using VALLALIO.CyleRa.Contracts;

namespace VALLALIO.CyleRa.Client.Sync.Tests;

public sealed class ClientSyncTests
{
    [Fact]
    public void LocalizationFormatsPerLanguageAndNotifiesOnlyOnChange()
    {
        var localization = new ClientLocalization(ClientLanguage.Russian);
        var changes = 0;
        localization.LanguageChanged += (_, _) => changes++;
        Assert.Equal("Операция VPN отклонена: x.", localization.Get("VpnStateFailed", "x"));
        localization.SetLanguage(ClientLanguage.English);
        localization.SetLanguage(ClientLanguage.English);
        // Setting English twice raises LanguageChanged only once, so changes ends at 1.
        // CultureName follows the language.
        Assert.Equal(("VPN operation was rejected: x.", "en-US", 1), (localization.Get("VpnStateFailed", "x"), localization.CultureName, changes));
        // Catalog keys are case-sensitive: the lowercase spelling of a known key throws
        // KeyNotFoundException.
        Assert.Throws<KeyNotFoundException>(() => localization.Get("vpnstatefailed"));
        // Must return without throwing for the shipped catalogs.
        ClientLocalization.ValidateCatalogs();
        // TryParse trims the input and ignores case, so " RU " gives Russian.
        Assert.True(ClientLocalization.TryParse(" RU ", out var parsed) && parsed == ClientLanguage.Russian);
        // A null culture falls back to English.
        Assert.Equal(ClientLanguage.English, ClientLocalization.FromCulture(null));
    }

    /// <summary>
    /// Records each call as a string, so the test can check both the order and the arguments. Show
    /// always reports Delivered.
    /// </summary>
    private sealed class RecordingSink : ISystemNotificationSink
    {
        public readonly List<string> Calls = [];
        public NotificationDelivery Show(ApplicationNotification notification, bool showDetails) { Calls.Add($"show {notification.Title} {showDetails}"); return NotificationDelivery.Delivered; }
        public void Remove(string module, string key) => Calls.Add($"remove {module} {key}");
        public void RemoveModule(string module) => Calls.Add($"remove {module}");
        public void Clear() => Calls.Add("clear");
    }

    [Fact]
    public void NotificationsAreDeliveredOnceUntilExpiryAndHonourChannelsAndPreferences()
    {
        var sink = new RecordingSink();
        // Details are shown, and the category vpn/state is turned off.
        var service = new ApplicationNotificationService(sink) { Preferences = new(ShowDetails: true, DisabledCategories: ["vpn/state"]) };
        var inApp = new List<string>();
        service.InAppReceived += item => inApp.Add(item.Title);
        var now = DateTimeOffset.UtcNow;
        // The base notification expires five minutes after now and targets both the in-app and the
        // Windows channel.
        var shared = new ApplicationNotification(Guid.NewGuid(), "drawio", "share", "Shared", "m", now.AddMinutes(5), NotificationChannels.InApp | NotificationChannels.Windows);

        Assert.Equal(NotificationDelivery.Delivered, service.Publish(shared, now));
        // Republishing the same EventId a minute later is a Duplicate. A new id published after
        // the five-minute expiry is Expired.
        Assert.Equal(NotificationDelivery.Duplicate, service.Publish(shared, now.AddMinutes(1)));
        Assert.Equal(NotificationDelivery.Expired, service.Publish(shared with { EventId = Guid.NewGuid() }, now.AddMinutes(6)));
        // Without the Windows channel, nothing reaches the sink and the result is Suppressed.
        Assert.Equal(NotificationDelivery.Suppressed, service.Publish(shared with { EventId = Guid.NewGuid(), Channels = NotificationChannels.InApp }, now));
        // Module vpn with category state matches the disabled vpn/state, so it is Suppressed.
        Assert.Equal(NotificationDelivery.Suppressed, service.Publish(shared with { EventId = Guid.NewGuid(), Module = "vpn", Category = "state" }, now));
        // An empty EventId is refused with ArgumentException, not given a delivery result.
        Assert.Throws<ArgumentException>(() => service.Publish(shared with { EventId = Guid.Empty }, now));
        // ResetSession forgets the ids already seen and clears the sink, so the same event is
        // delivered again. The sink log shows clear between the two shows.
        service.ResetSession();
        Assert.Equal(NotificationDelivery.Delivered, service.Publish(shared, now));
        Assert.Equal(["show Shared True", "clear", "show Shared True"], sink.Calls);
        // inApp holds four titles while the sink showed only two, so in-app delivery does not
        // require a Delivered result.
        Assert.Equal(4, inApp.Count);

        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "notifications.json");
        service.Preferences.Save(path);
        Assert.Equal(["vpn/state"], NotificationPreferences.Load(path).DisabledCategories!);
        // Unreadable JSON loads as default preferences, with WindowsEnabled true.
        File.WriteAllText(path, "{");
        Assert.True(NotificationPreferences.Load(path).WindowsEnabled);
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }

    [Fact]
    public void NotificationTargetsRoundTripAndRejectForeignDeepLinks()
    {
        var objectId = Guid.NewGuid();
        var fieldId = Guid.NewGuid();
        // Three shapes round-trip: module with object and field, module with object, and module
        // alone.
        foreach (var target in new NotificationTarget[] { new("banking-access", objectId, fieldId), new("drawio", objectId), new("vpn") })
            Assert.Equal(target, NotificationTarget.Parse(target.ToUri()));
        // The object id is written in Guid D format, with hyphens.
        Assert.Equal($"vallalio-cylera://drawio/{objectId:D}", new NotificationTarget("drawio", objectId).ToUri());
        // Parse refuses an id in N format, a query string, user info in the authority, and any
        // other scheme, returning null for each.
        Assert.Null(NotificationTarget.Parse($"vallalio-cylera://drawio/{objectId:N}"));
        Assert.Null(NotificationTarget.Parse($"vallalio-cylera://drawio/{objectId:D}?x=1"));
        Assert.Null(NotificationTarget.Parse($"vallalio-cylera://user@banking-access/{objectId:D}/{fieldId:D}"));
        Assert.Null(NotificationTarget.Parse($"https://banking-access/{objectId:D}/{fieldId:D}"));
        // A banking-access target that has an object but no field cannot be turned into a URI.
        Assert.Throws<ArgumentException>(() => new NotificationTarget("banking-access", objectId).ToUri());
    }

    [Fact]
    public void DrawioTransferAcceptsDiagramsAndRendersAndRejectsUnsafeContent()
    {
        const string xml = "<mxfile><diagram id=\"p\">x</diagram></mxfile>";
        // A leading UTF-8 BOM is stripped on import.
        Assert.Equal(xml, DrawioTransferPolicy.DecodeImport([0xEF, 0xBB, 0xBF, .. Encoding.UTF8.GetBytes(xml)]));
        // An xml export ignores the empty data argument and returns the UTF-8 bytes of the diagram
        // XML.
        Assert.Equal(Encoding.UTF8.GetBytes(xml), DrawioTransferPolicy.DecodeExport("xml", "", xml).Content);
        // The eight-byte PNG signature followed by two payload bytes, enough to pass as PNG.
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2];
        Assert.Equal(png, DrawioTransferPolicy.DecodeEmbeddedMenuExport("xmlpng", "data:image/png;base64," + Convert.ToBase64String(png), xml).Content);
        string Svg(string text) => "data:image/svg+xml;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        Assert.Equal("svg", DrawioTransferPolicy.DecodeExport("svg", Svg("<svg><g/></svg>"), xml).Extension);
        // An HTML label goes out as foreignObject; it is no active content.
        Assert.Equal("svg", DrawioTransferPolicy.DecodeExport("svg", Svg("<svg><foreignObject><div xmlns=\"http://www.w3.org/1999/xhtml\">Label</div></foreignObject></svg>"), xml).Extension);

        // The input is one byte over 10 MiB (10 × 1,048,576 + 1), which exceeds the import size
        // limit.
        Assert.Throws<ArgumentException>(() => DrawioTransferPolicy.DecodeImport(new byte[10485761]));
        // 0xC3 must be followed by a continuation byte, and 0x28 is not one, so the input is
        // invalid UTF-8.
        Assert.Throws<ArgumentException>(() => DrawioTransferPolicy.DecodeImport([0xC3, 0x28]));
        // An mxfile with no diagram is refused.
        Assert.Throws<ArgumentException>(() => DrawioTransferPolicy.ValidateDrawioXml("<mxfile/>"));
        // A DOCTYPE that declares an entity is refused, even for an otherwise valid graph model.
        Assert.Throws<ArgumentException>(() => DrawioTransferPolicy.ValidateDrawioXml("<!DOCTYPE x [<!ENTITY e \"e\">]><mxGraphModel>&e;</mxGraphModel>"));
        // The PNG data lacks the PNG signature, so it is refused.
        Assert.Throws<ArgumentException>(() => DrawioTransferPolicy.DecodeExport("png", "data:image/png;base64," + Convert.ToBase64String([1, 2, 3]), xml));
        // Each of these SVGs must be refused: a script element, an event handler attribute, a
        // javascript link hidden behind a leading space and a tab character reference, and an
        // iframe inside foreignObject.
        foreach (var unsafeSvg in new[]
        {
            "<svg><script/></svg>", "<svg onload=\"x()\"><g/></svg>",
            "<svg xmlns:l=\"http://www.w3.org/1999/xlink\"><a l:href=\" java&#9;script:x()\">t</a></svg>",
            "<svg><foreignObject><iframe xmlns=\"http://www.w3.org/1999/xhtml\" src=\"https://example.com\"/></foreignObject></svg>"
        })
        {
            Assert.Throws<ArgumentException>(() => DrawioTransferPolicy.DecodeExport("svg", Svg(unsafeSvg), xml));
        }
        // An unknown export format is refused.
        Assert.Throws<ArgumentException>(() => DrawioTransferPolicy.DecodeExport("pdf", "", xml));
    }

    [Fact]
    public void PresenceIsShownOnlyWhileConnectedAndIsNormalized()
    {
        var now = DateTimeOffset.UtcNow;
        // Presence shows only while Connected and before its expiry. An expiry equal to now
        // already hides it.
        Assert.True(DrawioRealtimeClientPolicy.CanShowPresence(DrawioRealtimeConnectionState.Connected, now.AddSeconds(30), now));
        Assert.False(DrawioRealtimeClientPolicy.CanShowPresence(DrawioRealtimeConnectionState.Reconnecting, now.AddSeconds(30), now));
        Assert.False(DrawioRealtimeClientPolicy.CanShowPresence(DrawioRealtimeConnectionState.Connected, now, now));
        var diagramId = Guid.NewGuid();
        var ann = Guid.NewGuid();
        // The entries cover a duplicate user id, an empty Guid and a blank name. Only the first
        // entry for Ann survives, with its name trimmed.
        var response = new DrawioPresenceResponse(diagramId, 3, now,
        [
            new(ann, "  Ann ", DrawioDiagramRole.Editor, now), new(ann, "Ann again", DrawioDiagramRole.Editor, now),
            new(Guid.Empty, "Ghost", DrawioDiagramRole.Viewer, now), new(Guid.NewGuid(), " ", DrawioDiagramRole.Viewer, now)
        ]);
        Assert.Equal("Ann", Assert.Single(DrawioRealtimeClientPolicy.NormalizePresence(response, diagramId)).DisplayName);
        // A response for a different diagram id throws instead of being filtered.
        Assert.Throws<InvalidOperationException>(() => DrawioRealtimeClientPolicy.NormalizePresence(response, Guid.NewGuid()));
    }

    /// <summary>
    /// Builds a manifest with build 87 and a 64-character hash. The extra argument adds members,
    /// and the other arguments replace the version or the installer URL.
    /// </summary>
    private static byte[] Manifest(string version = "1.4.2", string url = "https://updates.example/cylera/VALLALIO.CyleRa-Setup-1.4.2.87.exe", string extra = "") =>
        Encoding.UTF8.GetBytes($"{{\"version\":\"{version}\",\"build\":87,\"releaseNotes\":\"Fixes\",\"installerUrl\":\"{url}\",\"installerSha256\":\"{new string('a', 64)}\"{extra}}}");

    [Fact]
    public void ManualUpdateParsesTheSignedManifestAndDecides()
    {
        // The host and path prefix form the allowlist that the installer URL must match.
        var manifest = ManualUpdatePolicy.ParseManifest(Manifest(), "updates.example", "/cylera/");
        Assert.Equal(("1.4.2", 87), (manifest.Version, manifest.Build));
        // Same version and build means up to date. A lower local build of the same version means
        // an update is available.
        Assert.Equal(ManualUpdateAvailability.UpToDate, ManualUpdatePolicy.Decide(new Version(1, 4, 2), 87, manifest).Availability);
        Assert.Equal(ManualUpdateAvailability.UpdateAvailable, ManualUpdatePolicy.Decide(new Version(1, 4, 2), 80, manifest).Availability);
        // A local version newer than the manifest throws, because the channel is behind the
        // installed app.
        Assert.Throws<ManualUpdateChannelBehindException>(() => ManualUpdatePolicy.Decide(new Version(1, 5, 0), 1, manifest));
        var mac = Manifest(url: "https://updates.example/cylera/VALLALIO.CyleRa-macOS-1.4.2.87-osx-arm64.dmg");
        // The last 13 characters of the installer file name must be the runtime identifier and the
        // .dmg extension.
        Assert.Equal("osx-arm64.dmg", ManualUpdatePolicy.ParseManifest(mac, "updates.example", "/cylera/", artifact: ManualUpdateArtifact.MacDmg, macRuntimeIdentifier: "osx-arm64").InstallerUri.Segments[^1][^13..]);
    }

    [Fact]
    public void ManualUpdateRejectsBadManifestsAndUrlsOutsideTheAllowlist()
    {
        // Refused: an unknown member, a version with a leading zero, an installer name whose
        // version differs from the manifest, plain http, one byte over the size limit, and
        // truncated JSON.
        Assert.Throws<InvalidDataException>(() => ManualUpdatePolicy.ParseManifest(Manifest(extra: ",\"x\":1"), "updates.example", "/cylera/"));
        Assert.Throws<InvalidDataException>(() => ManualUpdatePolicy.ParseManifest(Manifest(version: "1.04.2"), "updates.example", "/cylera/"));
        Assert.Throws<InvalidDataException>(() => ManualUpdatePolicy.ParseManifest(Manifest(url: "https://updates.example/cylera/VALLALIO.CyleRa-Setup-1.4.3.87.exe"), "updates.example", "/cylera/"));
        Assert.Throws<InvalidDataException>(() => ManualUpdatePolicy.ParseManifest(Manifest(url: "http://updates.example/cylera/VALLALIO.CyleRa-Setup-1.4.2.87.exe"), "updates.example", "/cylera/"));
        Assert.Throws<InvalidDataException>(() => ManualUpdatePolicy.ParseManifest(new byte[ManualUpdatePolicy.MaximumManifestBytes + 1], "updates.example", "/cylera/"));
        Assert.Throws<InvalidDataException>(() => ManualUpdatePolicy.ParseManifest(Encoding.UTF8.GetBytes("{\"version\":"), "updates.example", "/cylera/"));
        // Refused: an encoded dot-dot segment, another host, and a non-default port.
        Assert.Throws<InvalidDataException>(() => ManualUpdatePolicy.ValidateHttpsUri(new Uri("https://updates.example/cylera/%2e%2e/x.exe"), "updates.example", "/cylera/"));
        Assert.Throws<InvalidDataException>(() => ManualUpdatePolicy.ValidateHttpsUri(new Uri("https://evil.example/cylera/x.exe"), "updates.example", "/cylera/"));
        Assert.Throws<InvalidDataException>(() => ManualUpdatePolicy.ValidateHttpsUri(new Uri("https://updates.example:8443/cylera/x.exe"), "updates.example", "/cylera/"));
    }

    [Fact]
    public void MatrixViewFiltersSearchesAcrossKeyboardLayoutsAndSorts()
    {
        Guid alfa = Guid.NewGuid(), beta = Guid.NewGuid(), sber = Guid.NewGuid(), vtb = Guid.NewGuid(), login = Guid.NewGuid(), token = Guid.NewGuid();
        var metadata = new BankingMatrixMetadataResponse(
            [new(alfa, "Альфа", 2), new(beta, "Бета", 1)],
            [new(sber, "Sber", 1), new(vtb, "VTB", 2)],
            [new(login, alfa, "login", "Логин", "Login", "text", 1, false), new(token, beta, "token", "Токен", "Token", "text", 1, true)],
            [], 42);

        // Source order follows the number given with each company, 1 before 2, so Бета comes
        // before Альфа.
        var all = MatrixMetadataView.Build(metadata, new("", null, null, MatrixCompanySort.Source));
        Assert.Equal([beta, alfa], all.OrderedCompanyIds);
        Assert.Equal([alfa, beta], MatrixMetadataView.Build(metadata, new("", null, null, MatrixCompanySort.NameAscending)).VisibleCompanyIds);

        // "fkmaf" is "альфа" typed with a Latin layout on Russian keys, so the search matches only
        // Альфа and its field. OrderedCompanyIds still lists both companies, sorted by name
        // descending.
        var wrongLayout = MatrixMetadataView.Build(metadata, new("fkmaf", null, null, MatrixCompanySort.NameDescending));
        Assert.Equal([alfa], wrongLayout.VisibleCompanyIds);
        Assert.Equal([login], wrongLayout.VisibleFieldIds);
        Assert.Equal([beta, alfa], wrongLayout.OrderedCompanyIds);

        // A search text found only in an access value narrows all three lists to the company, bank
        // and field of that value.
        var byValue = MatrixMetadataView.Build(metadata, new("secret-7", null, null, MatrixCompanySort.Source, [new(beta, vtb, token, "secret-7")]));
        Assert.Equal([[beta], [vtb], [token]], [byValue.VisibleCompanyIds, byValue.VisibleBankIds, byValue.VisibleFieldIds]);

        // The company and bank filters leave Бета, Sber and the one field that belongs to Бета.
        var filtered = MatrixMetadataView.Build(metadata, new("", beta, sber, MatrixCompanySort.Source));
        Assert.Equal([[beta], [sber], [token]], [filtered.VisibleCompanyIds, filtered.VisibleBankIds, filtered.VisibleFieldIds]);
    }

    [Fact]
    public void MetadataImportIssueReportWritesSafeCsvWithBomAndTruncationMarker()
    {
        // With this preview, BuildCsv appends a truncation row after the issues.
        MetadataImportPreviewResponse Preview(IReadOnlyList<MetadataImportPreviewIssue> issues) =>
            new(2, new(0, 0, 0, 0), new(0, 0, 0, 0), new(0, 0, 0, 0), issues, true, false, false, false, "c", "r", "p");
        var csv = MetadataImportIssueReport.BuildCsv(Preview([new(2, "bank_name", "required"), new(3, "company", "duplicate_name")]));
        Assert.Equal([0xEF, 0xBB, 0xBF], csv[..3]);
        // The report has a row,column,code header and CRLF line ends, and ends with a row-0
        // marker.
        Assert.Equal("row,column,code\r\n2,bank_name,required\r\n3,company,duplicate_name\r\n0,report,issues_truncated\r\n", Encoding.UTF8.GetString(csv[3..]));
        // A column that starts with = is refused instead of being written into the CSV.
        Assert.Throws<ArgumentException>(() => MetadataImportIssueReport.BuildCsv(Preview([new(2, "=cmd()", "required")])));
        // A preview with no issues has no report and throws.
        Assert.Throws<ArgumentException>(() => MetadataImportIssueReport.BuildCsv(Preview([])));
    }
}
