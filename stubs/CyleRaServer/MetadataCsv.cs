// Stands in for the CyleRa API server: the metadata CSV of stubs/CyleRaServer. Exports its companies, banks and
// field definitions, and parses an uploaded CSV against its schema for the import preview and apply.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using VALLALIO.CyleRa.Contracts;

namespace VALLALIO.CyleRa.Stubs.Server;

public static class MetadataCsv
{
    public const string Header = "entity_type,id,name,name_ru,name_en,display_order,data_type,is_required,is_sensitive";
    public static readonly string[] Columns = Header.Split(',');
    public static readonly string[] DataTypes = ["Text", "Url", "Email", "Phone", "Identifier", "Choice", "Secret"];

    public static void AppendRow(StringBuilder builder, IEnumerable<string?> values)
        => builder.AppendJoin(',', values.Select(Escape)).Append("\r\n");

    private static string Escape(string? value)
        => value is null ? string.Empty
            : value.IndexOfAny([',', '"', '\r', '\n']) >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;

    public static byte[] Utf8WithBom(string text) => [.. Encoding.UTF8.GetPreamble(), .. Encoding.UTF8.GetBytes(text)];

    /// <summary>RFC 4180 records: quoted fields may hold commas, quotes ("") and line breaks.</summary>
    public static List<List<string>> Parse(string text)
    {
        var records = new List<List<string>>();
        var record = new List<string>();
        var field = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (quoted)
            {
                if (c == '"' && i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                else if (c == '"') quoted = false;
                else field.Append(c);
            }
            else if (c == '"' && field.Length == 0) quoted = true;
            else if (c == ',') { record.Add(field.ToString()); field.Clear(); }
            else if (c is '\r' or '\n')
            {
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                record.Add(field.ToString());
                field.Clear();
                records.Add(record);
                record = [];
            }
            else field.Append(c);
        }
        if (field.Length > 0 || record.Count > 0)
        {
            record.Add(field.ToString());
            records.Add(record);
        }
        return records;
    }

    public static string Sha256(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
}

public sealed partial class CyleRaState
{
    private static readonly string[] SchemaKinds = ["company", "bank", "field"];

    public byte[] ExportMetadata(Guid operationId)
    {
        lock (_gate)
        {
            var builder = new StringBuilder(MetadataCsv.Header).Append("\r\n");
            var items = SchemaKinds.SelectMany(Active).ToList();
            foreach (var item in items)
            {
                var field = item.Kind == "field";
                MetadataCsv.AppendRow(builder, [item.Kind, item.Id.ToString("D"), item.Name, item.NameRu, item.NameEn,
                    item.DisplayOrder.ToString(CultureInfo.InvariantCulture), field ? item.DataType : null,
                    field ? Flag(item.IsRequired) : null, field ? Flag(item.IsSensitive) : null]);
            }
            Audit("MetadataExported", "Schema", Guid.Empty, operationId, null, $"{items.Count} rows");
            return MetadataCsv.Utf8WithBom(builder.ToString());
        }
    }

    private static string Flag(bool value) => value ? "true" : "false";

    private static bool TryFlag(string value, out bool result)
    {
        result = value is "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);
        return value.Length == 0 || result || value is "0" || value.Equals("false", StringComparison.OrdinalIgnoreCase);
    }

    private static bool Same(SchemaItem left, SchemaItem right)
        => left.Name == right.Name && left.NameRu == right.NameRu && left.NameEn == right.NameEn && left.DisplayOrder == right.DisplayOrder
           && left.DataType == right.DataType && left.IsRequired == right.IsRequired && left.IsSensitive == right.IsSensitive;

    /// <summary>Reads the CSV against the current schema: what each row would create, update, restore or leave, and every issue.</summary>
    private (MetadataImportPreviewResponse Preview, List<(SchemaItem? Existing, SchemaItem Proposed)> Changes) Plan(byte[] csv)
    {
        var issues = new List<MetadataImportPreviewIssue>();
        var records = MetadataCsv.Parse(Encoding.UTF8.GetString(csv).TrimStart('\uFEFF'))
            .Select((fields, index) => (Row: index + 1, Fields: fields))
            .Where(record => record.Fields is not [""])
            .ToList();
        if (records.Count == 0 || !records[0].Fields.Select(name => name.Trim().ToLowerInvariant()).SequenceEqual(MetadataCsv.Columns))
        {
            issues.Add(new MetadataImportPreviewIssue(1, "header", "invalid_header"));
        }

        var rows = records.Skip(1).ToList();
        var counts = SchemaKinds.ToDictionary(kind => kind, _ => new int[4]);
        var changes = new List<(SchemaItem? Existing, SchemaItem Proposed)>();
        var seen = new HashSet<Guid>();
        foreach (var (row, fields) in issues.Count == 0 ? rows : [])
        {
            void Issue(string column, string code) => issues.Add(new MetadataImportPreviewIssue(row, column, code));
            if (fields.Count != MetadataCsv.Columns.Length)
            {
                Issue("row", "column_count");
                continue;
            }
            string Get(string column) => fields[Array.IndexOf(MetadataCsv.Columns, column)].Trim();
            var kind = Get("entity_type").ToLowerInvariant();
            if (!SchemaKinds.Contains(kind))
            {
                Issue("entity_type", "invalid_value");
                continue;
            }
            var before = issues.Count;
            var id = Guid.Empty;
            if (Get("id").Length > 0 && !Guid.TryParse(Get("id"), out id)) Issue("id", "invalid_guid");
            var name = Get("name");
            if (name.Length == 0) Issue("name", "required");
            if (!int.TryParse(Get("display_order"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var order)) Issue("display_order", "invalid_number");
            var dataType = "Text";
            bool required = false, sensitive = false;
            if (kind == "field")
            {
                dataType = MetadataCsv.DataTypes.FirstOrDefault(type => type.Equals(Get("data_type"), StringComparison.OrdinalIgnoreCase)) ?? string.Empty;
                if (dataType.Length == 0) Issue("data_type", "invalid_value");
                if (!TryFlag(Get("is_required"), out required)) Issue("is_required", "invalid_boolean");
                if (!TryFlag(Get("is_sensitive"), out sensitive)) Issue("is_sensitive", "invalid_boolean");
            }
            if (issues.Count > before) continue;

            var existing = id != Guid.Empty
                ? _schema.FirstOrDefault(item => item.Id == id)
                : _schema.FirstOrDefault(item => item.Kind == kind && item.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (existing is not null && existing.Kind != kind)
            {
                Issue("id", "kind_mismatch");
                continue;
            }
            var proposed = new SchemaItem
            {
                Id = existing?.Id ?? (id != Guid.Empty ? id : Guid.NewGuid()),
                Kind = kind,
                Name = name,
                NameRu = Get("name_ru") is { Length: > 0 } ru ? ru : null,
                NameEn = Get("name_en") is { Length: > 0 } en ? en : null,
                DisplayOrder = order,
                DataType = dataType,
                IsRequired = required,
                IsSensitive = sensitive
            };
            if (!seen.Add(proposed.Id))
            {
                Issue("id", "duplicate");
                continue;
            }
            var tally = counts[kind];
            if (existing is null) tally[0]++;
            else if (existing.IsArchived) tally[2]++;
            else if (Same(existing, proposed))
            {
                tally[3]++;
                continue;
            }
            else tally[1]++;
            changes.Add((existing, proposed));
        }

        MetadataImportPreviewCounts Counts(string kind) => new(counts[kind][0], counts[kind][1], counts[kind][2], counts[kind][3]);
        var content = MetadataCsv.Sha256(csv);
        var reference = MetadataCsv.Sha256(Encoding.UTF8.GetBytes(string.Join("\n",
            _schema.OrderBy(item => item.Id).Select(item => $"{item.Kind}:{item.Id:D}:{item.Version}:{item.IsArchived}"))));
        var preview = MetadataCsv.Sha256(Encoding.UTF8.GetBytes(
            $"{content}|{reference}|{rows.Count}|{string.Join(";", SchemaKinds.Select(kind => string.Join(",", counts[kind])))}|{issues.Count}"));
        return (new MetadataImportPreviewResponse(rows.Count, Counts("company"), Counts("bank"), Counts("field"),
            issues.Take(100).ToList(), issues.Count > 100, issues.Count == 0, changes.Count > 0, false, content, reference, preview), changes);
    }

    public IResult PreviewImport(byte[] csv)
    {
        lock (_gate) return Results.Ok(Plan(csv).Preview);
    }

    public IResult ApplyImport(byte[] csv, Guid operationId, string? contentFingerprint, string? referenceFingerprint, string? previewFingerprint)
    {
        lock (_gate)
        {
            var (preview, changes) = Plan(csv);
            if (!preview.IsValid) return Results.Problem("The file has issues; preview it to see them.", statusCode: StatusCodes.Status400BadRequest);
            if (preview.ContentFingerprint != contentFingerprint) return Results.Problem("The file differs from the previewed one.", statusCode: StatusCodes.Status400BadRequest);
            if (preview.ReferenceFingerprint != referenceFingerprint || preview.PreviewFingerprint != previewFingerprint)
            {
                return Results.Problem("The schema changed since the preview; preview the file again.", statusCode: StatusCodes.Status409Conflict);
            }

            foreach (var (existing, proposed) in changes)
            {
                var action = existing is null ? "MetadataImportCreated" : existing.IsArchived ? "MetadataImportRestored" : "MetadataImportUpdated";
                if (existing is null) _schema.Add(proposed);
                else
                {
                    (existing.Name, existing.NameRu, existing.NameEn, existing.DisplayOrder) = (proposed.Name, proposed.NameRu, proposed.NameEn, proposed.DisplayOrder);
                    (existing.DataType, existing.IsRequired, existing.IsSensitive) = (proposed.DataType, proposed.IsRequired, proposed.IsSensitive);
                    existing.Version++;
                    existing.IsArchived = false;
                }
                Audit(action, proposed.Kind, proposed.Id, operationId, proposed.Name, null);
            }
            if (changes.Count > 0) _cursor++;
            return Results.Ok(new MetadataImportApplyResponse(operationId, preview.RowCount, preview.Companies, preview.Banks, preview.FieldDefinitions,
                changes.Count, _cursor, false, changes.Count > 0));
        }
    }
}
