// Stands in for the CyleRa API server: the in-memory state behind stubs/CyleRaServer (companies, banks,
// field definitions, access entries with versions and history, audit events, QWS sessions).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VALLALIO.CyleRa.Contracts;

namespace VALLALIO.CyleRa.Stubs.Server;

/// <summary>One schema entity; Kind is company, bank or field, Name is a field's key.</summary>
public sealed class SchemaItem
{
    public Guid Id { get; set; }
    public string Kind { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? NameRu { get; set; }
    public string? NameEn { get; set; }
    public int DisplayOrder { get; set; }
    public string DataType { get; set; } = "Text";
    public bool IsRequired { get; set; }
    public bool IsSensitive { get; set; }
    public long Version { get; set; } = 1;
    public bool IsArchived { get; set; }
}

public sealed class ServerUser
{
    public string ObjectId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public int Crud { get; set; }
    public int Extended { get; set; }
    public string[] QwsEntries { get; set; } = [];
}

public sealed class QwsEntryOptions
{
    public string Title { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
}

public sealed partial class CyleRaState
{
    private sealed record SeedEntry(Guid Id, Guid CompanyId, Guid BankId, Dictionary<Guid, string?> Values);

    private sealed record SeedFile(List<SchemaItem> Companies, List<SchemaItem> Banks, List<SchemaItem> Fields, List<SeedEntry> Entries);

    private sealed record FieldChange(Guid FieldId, string? Before, string? After);

    private sealed record HistoryRecord(Guid ChangeSetId, long PreviousVersion, long Version, string Kind, string ActorDisplayName, DateTimeOffset TimestampUtc, IReadOnlyList<FieldChange> Changes);

    private sealed class Entry
    {
        public Guid Id { get; init; }
        public Guid CompanyId { get; init; }
        public Guid BankId { get; init; }
        public long Version { get; set; }
        public Dictionary<Guid, (string? Value, long Changed)> Values { get; } = [];
        public List<HistoryRecord> History { get; } = [];
    }

    private sealed class QwsSession
    {
        public Guid Id { get; init; }
        public string Entry { get; init; } = string.Empty;
        public string Code { get; init; } = string.Empty;
        public string Nonce { get; init; } = string.Empty;
        public DateTimeOffset ExpiresAtUtc { get; init; }
        public bool Used { get; set; }
        public bool Revoked { get; set; }
    }

    public const long PermissionRevision = 1;
    private static readonly JsonSerializerOptions SeedJson = new(JsonSerializerDefaults.Web) { ReadCommentHandling = JsonCommentHandling.Skip };
    private readonly object _gate = new();
    private readonly List<SchemaItem> _schema = [];
    private readonly Dictionary<Guid, Entry> _entries = [];
    private readonly List<AuditEventDto> _audit = [];
    private readonly Dictionary<Guid, QwsSession> _qwsSessions = [];
    private readonly IHttpContextAccessor _http;
    private readonly Dictionary<string, QwsEntryOptions> _qwsEntries;
    private readonly string? _qwsPublicOrigin;
    private readonly TimeSpan _bootstrapLifetime;
    private long _cursor;

    public CyleRaState(IConfiguration configuration, IHostEnvironment environment, IHttpContextAccessor http)
    {
        _http = http;
        User = configuration.GetSection("User").Get<ServerUser>() ?? new ServerUser();
        _qwsEntries = configuration.GetSection("Qws:Entries").Get<Dictionary<string, QwsEntryOptions>>() ?? [];
        _qwsPublicOrigin = configuration["Qws:PublicOrigin"] is { Length: > 0 } origin ? origin.TrimEnd('/') : null;
        _bootstrapLifetime = TimeSpan.FromSeconds(configuration.GetValue("Qws:BootstrapLifetimeSeconds", 60));
        var path = Path.Combine(environment.ContentRootPath, configuration["DataFile"] ?? "seed.json");
        var seed = JsonSerializer.Deserialize<SeedFile>(File.ReadAllText(path), SeedJson)
            ?? throw new InvalidDataException($"Empty data file {path}.");
        foreach (var (kind, items) in new[] { ("company", seed.Companies), ("bank", seed.Banks), ("field", seed.Fields) })
        {
            foreach (var item in items)
            {
                item.Kind = kind;
                _schema.Add(item);
            }
        }

        var now = DateTimeOffset.UtcNow;
        foreach (var seedEntry in seed.Entries)
        {
            var entry = new Entry { Id = seedEntry.Id, CompanyId = seedEntry.CompanyId, BankId = seedEntry.BankId, Version = 1 };
            foreach (var (fieldId, value) in seedEntry.Values) entry.Values[fieldId] = (value, 1);
            entry.History.Add(new HistoryRecord(Guid.NewGuid(), 0, 1, "Create", User.DisplayName, now,
                seedEntry.Values.Select(item => new FieldChange(item.Key, null, item.Value)).ToList()));
            _entries.Add(entry.Id, entry);
        }
        _cursor = 1;
    }

    public ServerUser User { get; }

    private IEnumerable<SchemaItem> Active(string kind)
        => _schema.Where(item => item.Kind == kind && !item.IsArchived).OrderBy(item => item.DisplayOrder).ThenBy(item => item.Name);

    private SchemaItem? Field(Guid id) => _schema.FirstOrDefault(item => item.Kind == "field" && item.Id == id);

    private string EntryName(Entry entry)
        => $"{_schema.FirstOrDefault(item => item.Id == entry.CompanyId)?.Name} / {_schema.FirstOrDefault(item => item.Id == entry.BankId)?.Name}";

    private void Audit(string action, string targetType, Guid targetId, Guid operationId, string? targetName, string? details)
        => _audit.Add(new AuditEventDto(_audit.Count + 1, User.ObjectId, User.DisplayName, targetType, targetId, action, operationId,
            _http.HttpContext?.TraceIdentifier ?? string.Empty, DateTimeOffset.UtcNow, targetName, details));

    public bool Has(int crud, int extended) => (User.Crud & crud) == crud && (User.Extended & extended) == extended;

    public IResult GetMatrix(int offset, int limit)
    {
        lock (_gate)
        {
            var companies = Active("company").ToList();
            var fields = Active("field").ToList();
            return Results.Ok(new BankingMatrixMetadataResponse(
                companies.Select(item => new CompanyDto(item.Id, item.Name, item.DisplayOrder)).ToList(),
                Active("bank").Select(item => new BankDto(item.Id, item.Name, item.DisplayOrder)).ToList(),
                companies.SelectMany(company => fields.Select(field => new FieldDefinitionDto(
                    field.Id, company.Id, field.Name, field.NameRu ?? field.Name, field.NameEn ?? field.Name,
                    field.DataType, field.DisplayOrder, field.IsSensitive))).ToList(),
                _entries.Values.OrderBy(item => item.Id).Skip(Math.Max(0, offset)).Take(Math.Clamp(limit, 0, 500))
                    .Select(item => new AccessEntryMetadataDto(item.Id, item.CompanyId, item.BankId, item.Version)).ToList(),
                _cursor));
        }
    }

    /// <summary>The whole schema, archived entities included; a field definition here applies to all companies.</summary>
    public IResult GetSchema()
    {
        lock (_gate)
        {
            IEnumerable<SchemaItem> All(string kind) => _schema.Where(item => item.Kind == kind).OrderBy(item => item.DisplayOrder).ThenBy(item => item.Name);
            return Results.Ok(new SchemaSnapshotResponse(
                All("company").Select(item => new SchemaCompanyDto(item.Id, item.Name, item.DisplayOrder, item.Version, !item.IsArchived, item.IsArchived, item.NameRu, item.NameEn)).ToList(),
                All("bank").Select(item => new SchemaBankDto(item.Id, item.Name, item.DisplayOrder, item.Version, !item.IsArchived, item.IsArchived, item.NameRu, item.NameEn)).ToList(),
                All("field").Select(item => new SchemaFieldDefinitionDto(item.Id, Guid.Empty, null, item.Name, item.NameRu ?? item.Name, item.NameEn ?? item.Name,
                    item.DataType, item.DisplayOrder, item.IsRequired, item.IsSensitive, item.Version, !item.IsArchived, item.IsArchived, null, true)).ToList()));
        }
    }

    public IResult GetEntry(Guid id)
    {
        lock (_gate)
        {
            if (!_entries.TryGetValue(id, out var entry)) return Results.NotFound();
            // Sensitive values never leave in a read: they are copied one at a time through copy-secret.
            return Results.Ok(new AccessEntryDto(entry.Id, entry.CompanyId, entry.BankId, entry.Version,
                entry.Values.Where(item => Field(item.Key) is { IsArchived: false })
                    .Select(item => new FieldValueDto(item.Key, Field(item.Key)!.IsSensitive ? null : item.Value.Value, item.Value.Changed))
                    .ToList()));
        }
    }

    public IResult Patch(Guid id, PatchAccessEntryRequest request)
    {
        lock (_gate)
        {
            if (!_entries.TryGetValue(id, out var entry)) return Results.NotFound();
            var errors = new Dictionary<string, string[]>();
            foreach (var change in request.Changes ?? [])
            {
                var field = Field(change.FieldId);
                if (field is null || field.IsArchived) errors[change.FieldId.ToString()] = ["unknown_field"];
                else if (field.IsRequired && string.IsNullOrWhiteSpace(change.Value)) errors[change.FieldId.ToString()] = ["required"];
            }
            if (errors.Count > 0) return Results.ValidationProblem(errors);
            if (request.ExpectedVersion != entry.Version && !request.KeepLocal)
            {
                return Results.Conflict(new AccessEntryConflictResponse(entry.Id, entry.Version, false,
                    (request.Changes ?? []).Where(change => entry.Values.TryGetValue(change.FieldId, out var current) && current.Changed > request.ExpectedVersion)
                        .Select(change =>
                        {
                            var current = entry.Values[change.FieldId];
                            var sensitive = Field(change.FieldId)!.IsSensitive;
                            return new ConflictingFieldDto(change.FieldId, current.Changed, sensitive ? null : current.Value, sensitive);
                        })
                        .ToList()));
            }

            var changes = (request.Changes ?? [])
                .Select(change => new FieldChange(change.FieldId, entry.Values.TryGetValue(change.FieldId, out var current) ? current.Value : null, change.Value))
                .Where(change => change.Before != change.After)
                .ToList();
            var previous = entry.Version;
            if (changes.Count > 0)
            {
                entry.Version++;
                _cursor++;
                foreach (var change in changes) entry.Values[change.FieldId] = (change.After, entry.Version);
                entry.History.Add(new HistoryRecord(Guid.NewGuid(), previous, entry.Version, "Update", User.DisplayName, DateTimeOffset.UtcNow, changes));
                Audit(request.KeepLocal ? "AccessEntryKeepLocal" : "AccessEntryUpdated", "AccessEntry", entry.Id, request.OperationId, EntryName(entry),
                    $"v{previous}->v{entry.Version}: " + string.Join(", ", changes.Select(change => Field(change.FieldId)!.Name)));
            }

            return Results.Ok(new PatchAccessEntryResponse(entry.Id, previous, entry.Version, false,
                changes.Select(change => new AppliedFieldChangeDto(change.FieldId, Field(change.FieldId)!.IsSensitive ? null : change.After)).ToList(),
                _cursor));
        }
    }

    public IResult CopySecret(Guid id, CopySecretRequest request)
    {
        lock (_gate)
        {
            if (!_entries.TryGetValue(id, out var entry) || Field(request.FieldId) is not { IsArchived: false } field) return Results.NotFound();
            if (!field.IsSensitive) return Results.BadRequest();
            entry.Values.TryGetValue(field.Id, out var current);
            if (current.Changed > request.ExpectedVersion)
            {
                return Results.Conflict(new AccessEntryConflictResponse(entry.Id, entry.Version, false,
                    [new ConflictingFieldDto(field.Id, current.Changed, null, true)]));
            }
            Audit("SecretCopied", "AccessEntry", entry.Id, request.OperationId, EntryName(entry), field.Name);
            return Results.Ok(new CopySecretResponse(entry.Id, field.Id, entry.Version, current.Value ?? string.Empty, false));
        }
    }

    private HistoryFieldMetadataDto Metadata(Guid fieldId)
    {
        var field = Field(fieldId);
        return new HistoryFieldMetadataDto(fieldId, field?.NameRu ?? field?.Name ?? fieldId.ToString(), field?.NameEn ?? field?.Name ?? fieldId.ToString(),
            field?.IsSensitive ?? true, field?.IsArchived ?? true);
    }

    public IResult GetHistory(Guid id, int offset, int limit)
    {
        lock (_gate)
        {
            if (!_entries.TryGetValue(id, out var entry)) return Results.NotFound();
            offset = Math.Max(0, offset);
            limit = Math.Clamp(limit, 1, 200);
            var versions = Enumerable.Reverse(entry.History).Skip(offset).Take(limit)
                .Select(record => new HistoryVersionDto(record.ChangeSetId, record.PreviousVersion, record.Version, record.Kind, null,
                    record.ActorDisplayName, record.TimestampUtc, record.Changes.Select(change => Metadata(change.FieldId)).ToList(),
                    record.Changes.Any(change => Metadata(change.FieldId).IsSensitive)))
                .ToList();
            return Results.Ok(new AccessEntryHistoryResponse(entry.Id, versions, offset, limit, offset + versions.Count < entry.History.Count));
        }
    }

    public IResult GetHistoryDiff(Guid id, long fromVersion, long toVersion)
    {
        lock (_gate)
        {
            if (!_entries.TryGetValue(id, out var entry)) return Results.NotFound();
            if (fromVersion < 0 || fromVersion > toVersion || toVersion > entry.Version) return Results.BadRequest();
            Dictionary<Guid, string?> At(long version)
            {
                var values = new Dictionary<Guid, string?>();
                foreach (var change in entry.History.Where(record => record.Version <= version).SelectMany(record => record.Changes))
                    values[change.FieldId] = change.After;
                return values;
            }
            var from = At(fromVersion);
            var to = At(toVersion);
            var fields = from.Keys.Union(to.Keys)
                .Where(fieldId => from.GetValueOrDefault(fieldId) != to.GetValueOrDefault(fieldId))
                .Select(fieldId =>
                {
                    var metadata = Metadata(fieldId);
                    return new HistoryDiffFieldDto(fieldId, metadata.DisplayNameRu, metadata.DisplayNameEn, metadata.IsSensitive, metadata.IsArchived,
                        metadata.IsSensitive ? null : from.GetValueOrDefault(fieldId), metadata.IsSensitive ? null : to.GetValueOrDefault(fieldId));
                })
                .OrderBy(item => Field(item.FieldId)?.DisplayOrder ?? int.MaxValue)
                .ToList();
            return Results.Ok(new AccessEntryHistoryDiffResponse(entry.Id, fromVersion, toVersion, fields));
        }
    }

    public IResult GetAudit(int offset, int limit)
    {
        lock (_gate)
        {
            offset = Math.Max(0, offset);
            limit = Math.Clamp(limit, 1, 500);
            var items = Enumerable.Reverse(_audit).Skip(offset).Take(limit).ToList();
            return Results.Ok(new PagedAuditEventsResponse(items, offset, limit, offset + items.Count < _audit.Count));
        }
    }

    public byte[] ExportAudit()
    {
        lock (_gate)
        {
            Audit("AuditExported", "Audit", Guid.Empty, Guid.Empty, null, $"{_audit.Count} events");
            var builder = new StringBuilder("id,timestamp_utc,actor_object_id,actor_display_name,action,target_type,target_id,target_name,operation_id,correlation_id,details\r\n");
            foreach (var item in _audit)
            {
                MetadataCsv.AppendRow(builder, [item.Id.ToString(), item.TimestampUtc.ToString("O"), item.ActorObjectId, item.ActorDisplayName, item.Action,
                    item.TargetType, item.TargetId.ToString("D"), item.TargetName, item.OperationId.ToString("D"), item.CorrelationId, item.Details]);
            }
            return MetadataCsv.Utf8WithBom(builder.ToString());
        }
    }

    public IResult GetQwsAccess()
    {
        lock (_gate)
        {
            return Results.Ok(new QwsAccessResponse(
                _qwsEntries.Keys.Select(entry => new QwsPermissionStateDto(entry, $"qws-{entry}", User.QwsEntries.Contains(entry), null, null)).ToList(),
                PermissionRevision));
        }
    }

    public IResult CreateQwsBootstrap(string entry, CreateQwsBootstrapRequest request, string requestOrigin)
    {
        lock (_gate)
        {
            if (!_qwsEntries.TryGetValue(entry, out var options)) return Results.NotFound();
            if (!User.QwsEntries.Contains(entry)) return Results.StatusCode(StatusCodes.Status403Forbidden);
            if (request.ContractVersion != "qws-native-sso/1" || request.ClientNonce is not { Length: >= 16 and <= 512 }) return Results.BadRequest();
            var session = new QwsSession
            {
                Id = Guid.NewGuid(),
                Entry = entry,
                Code = Base64Url(RandomNumberGenerator.GetBytes(32)),
                Nonce = request.ClientNonce,
                ExpiresAtUtc = DateTimeOffset.UtcNow.Add(_bootstrapLifetime)
            };
            _qwsSessions.Add(session.Id, session);
            Audit("QwsBootstrapIssued", "QwsSession", session.Id, Guid.Empty, options.Title, entry);
            return Results.Ok(new CreateQwsBootstrapResponse(request.ContractVersion, session.Id, entry, options.Role,
                $"{_qwsPublicOrigin ?? requestOrigin}/qws/{Uri.EscapeDataString(entry)}/launch", session.Code, session.ExpiresAtUtc, PermissionRevision));
        }
    }

    public IResult RevokeQwsSession(Guid id)
    {
        lock (_gate)
        {
            if (!_qwsSessions.TryGetValue(id, out var session)) return Results.NotFound();
            if (!session.Revoked) Audit("QwsSessionRevoked", "QwsSession", id, Guid.Empty, _qwsEntries.GetValueOrDefault(session.Entry)?.Title, session.Entry);
            session.Revoked = true;
            return Results.NoContent();
        }
    }

    /// <summary>The QWS module's launch page: the bootstrap code is taken once, and only with the nonce it was issued for.</summary>
    public (bool Accepted, Guid SessionId, string Title) LaunchQws(string entry, string? code, string? nonce)
    {
        lock (_gate)
        {
            var title = QwsTitle(entry);
            var session = _qwsSessions.Values.FirstOrDefault(item => item.Code == code);
            if (session is null || session.Entry != entry) return (false, Guid.Empty, title);
            var fresh = !session.Used && !session.Revoked && session.ExpiresAtUtc > DateTimeOffset.UtcNow;
            session.Used = true;
            var accepted = fresh && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(nonce ?? string.Empty), Encoding.UTF8.GetBytes(session.Nonce));
            Audit(accepted ? "QwsLaunchAccepted" : "QwsLaunchRefused", "QwsSession", session.Id, Guid.Empty, title, entry);
            return (accepted, session.Id, title);
        }
    }

    public string QwsTitle(string entry) => _qwsEntries.GetValueOrDefault(entry)?.Title ?? entry;

    private static string Base64Url(byte[] bytes) => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
