/*
 * Builds editable rows and picker options from schema DTOs. SchemaManagementOption picks a single
 * display name for the current language. SchemaNamedRowViewModel (companies and banks) and
 * SchemaFieldRowViewModel (field definitions) keep each editable value twice, as a working value
 * and an unchanged original. Comparing the two with ordinal string or plain bool equality gives
 * HasChanges, and ChangeSummary lists one "name: before → after" line for each value that differs.
 */
using VALLALIO.CyleRa.Client.Sync;
using VALLALIO.CyleRa.Contracts;
namespace VALLALIO.CyleRa.Client.ViewModels;
public sealed record SchemaManagementOption(
    Guid Id,
    string EntityType,
    string Name,
    long Version,
    int DisplayOrder)
{
    /// <summary>
    /// Any language other than Russian takes the English display name. A missing name falls back to
    /// Name, so DisplayNameEn null with Name "X" gives "X".
    /// </summary>
    public static SchemaManagementOption FromCompany(SchemaCompanyDto source, ClientLanguage language) =>
        new(source.Id, "Company",
            language != ClientLanguage.Russian ? source.DisplayNameEn ?? source.Name : source.DisplayNameRu ?? source.Name,
            source.Version, source.DisplayOrder);

    public static SchemaManagementOption FromBank(SchemaBankDto source, ClientLanguage language) =>
        new(source.Id, "Bank",
            language != ClientLanguage.Russian ? source.DisplayNameEn ?? source.Name : source.DisplayNameRu ?? source.Name,
            source.Version, source.DisplayOrder);
}

public sealed class SchemaNamedRowViewModel : ObservableObject
{
    private readonly string _originalDisplayNameRu;
    private readonly string _originalDisplayNameEn;
    private string _displayNameRu;
    private string _displayNameEn;

    /// <summary>
    /// The constructor is private, so rows come only from FromCompany or FromBank. Working and
    /// original display names start equal, so HasChanges starts false.
    /// </summary>
    private SchemaNamedRowViewModel(
        Guid id, string entityType, string name,
        string displayNameRu, string displayNameEn,
        int displayOrder, long version, bool isActive, bool isArchived)
    {
        Id = id;
        EntityType = entityType;
        Name = name;
        DisplayOrder = displayOrder;
        Version = version;
        IsActive = isActive;
        IsArchived = isArchived;
        _displayNameRu = _originalDisplayNameRu = displayNameRu;
        _displayNameEn = _originalDisplayNameEn = displayNameEn;
    }

    /// <summary>
    /// Missing display names fall back to Name before they are stored, so the originals hold Name
    /// rather than the DTO's null.
    /// </summary>
    public static SchemaNamedRowViewModel FromCompany(SchemaCompanyDto source) => new(
        source.Id, "Company", source.Name,
        source.DisplayNameRu ?? source.Name, source.DisplayNameEn ?? source.Name,
        source.DisplayOrder, source.Version, source.IsActive, source.IsArchived);

    public static SchemaNamedRowViewModel FromBank(SchemaBankDto source) => new(
        source.Id, "Bank", source.Name,
        source.DisplayNameRu ?? source.Name, source.DisplayNameEn ?? source.Name,
        source.DisplayOrder, source.Version, source.IsActive, source.IsArchived);

    public Guid Id { get; }
    public string EntityType { get; }
    public string Name { get; }
    /// <summary>
    /// Settable within the assembly but not tracked: changing it raises no notification and does
    /// not affect HasChanges.
    /// </summary>
    public int DisplayOrder { get; internal set; }
    public long Version { get; }
    public bool IsActive { get; }
    public bool IsArchived { get; }

    public string DisplayNameRu
    {
        get => _displayNameRu;
        set
        {
            // A real change also re-raises HasChanges and ChangeSummary, which are recomputed from
            // the fields on each read.
            if (!SetField(ref _displayNameRu, value)) return;
            OnPropertyChanged(nameof(HasChanges));
            OnPropertyChanged(nameof(ChangeSummary));
        }
    }

    public string DisplayNameEn
    {
        get => _displayNameEn;
        set
        {
            if (!SetField(ref _displayNameEn, value)) return;
            OnPropertyChanged(nameof(HasChanges));
            OnPropertyChanged(nameof(ChangeSummary));
        }
    }

    /// <summary>
    /// Uses ordinal comparison, so a case-only edit counts as a change, and typing the original
    /// text back clears it.
    /// </summary>
    public bool HasChanges =>
        !string.Equals(DisplayNameRu, _originalDisplayNameRu, StringComparison.Ordinal) ||
        !string.Equals(DisplayNameEn, _originalDisplayNameEn, StringComparison.Ordinal);

    /// <summary>
    /// Unchanged entries give null and are dropped, so with no edits the result is an empty string.
    /// </summary>
    public string ChangeSummary => string.Join(Environment.NewLine, new[]
    {
        Change("Russian name", _originalDisplayNameRu, DisplayNameRu),
        Change("English name", _originalDisplayNameEn, DisplayNameEn)
    }.Where(value => value is not null));

    private static string? Change(string name, string? before, string? after) =>
        string.Equals(before, after, StringComparison.Ordinal) ? null : $"{name}: {before} → {after}";
}

public sealed class SchemaFieldRowViewModel : ObservableObject
{
    private readonly string _originalDisplayNameRu;
    private readonly string _originalDisplayNameEn;
    private readonly string _originalDataType;
    private readonly bool _originalIsRequired;
    private readonly bool _originalIsSensitive;
    private string _displayNameRu;
    private string _displayNameEn;
    private string _dataType;
    private bool _isRequired;
    private bool _isSensitive;

    public SchemaFieldRowViewModel(SchemaFieldDefinitionDto source)
    {
        Id = source.Id;
        TemplateId = source.TemplateId;
        Key = source.Key;
        DisplayOrder = source.DisplayOrder;
        Version = source.Version;
        IsActive = source.IsActive;
        IsArchived = source.IsArchived;
        // Unlike the named rows, display names are copied as they are, with no fallback.
        _displayNameRu = _originalDisplayNameRu = source.DisplayNameRu;
        _displayNameEn = _originalDisplayNameEn = source.DisplayNameEn;
        _dataType = _originalDataType = source.DataType;
        _isRequired = _originalIsRequired = source.IsRequired;
        _isSensitive = _originalIsSensitive = source.IsSensitive;
    }

    public Guid Id { get; }
    public Guid? TemplateId { get; }
    public string Key { get; }
    public int DisplayOrder { get; internal set; }
    public long Version { get; }
    public bool IsActive { get; }
    public bool IsArchived { get; }

    /// <summary>
    /// Each setter re-raises HasChanges after a real change, and ChangeSummary is recomputed
    /// whenever it is read.
    /// </summary>
    public string DisplayNameRu { get => _displayNameRu; set { if (SetField(ref _displayNameRu, value)) OnPropertyChanged(nameof(HasChanges)); } }
    public string DisplayNameEn { get => _displayNameEn; set { if (SetField(ref _displayNameEn, value)) OnPropertyChanged(nameof(HasChanges)); } }
    public string DataType { get => _dataType; set { if (SetField(ref _dataType, value)) OnPropertyChanged(nameof(HasChanges)); } }
    public bool IsRequired { get => _isRequired; set { if (SetField(ref _isRequired, value)) OnPropertyChanged(nameof(HasChanges)); } }
    public bool IsSensitive { get => _isSensitive; set { if (SetField(ref _isSensitive, value)) OnPropertyChanged(nameof(HasChanges)); } }

    public bool HasChanges =>
        !string.Equals(DisplayNameRu, _originalDisplayNameRu, StringComparison.Ordinal) ||
        !string.Equals(DisplayNameEn, _originalDisplayNameEn, StringComparison.Ordinal) ||
        !string.Equals(DataType, _originalDataType, StringComparison.Ordinal) ||
        IsRequired != _originalIsRequired || IsSensitive != _originalIsSensitive;

    public string ChangeSummary => string.Join(Environment.NewLine, new[]
    {
        Change("Russian name", _originalDisplayNameRu, DisplayNameRu),
        Change("English name", _originalDisplayNameEn, DisplayNameEn),
        Change("Data type", _originalDataType, DataType),
        Change("Required", _originalIsRequired.ToString(), IsRequired.ToString()),
        Change("Sensitive", _originalIsSensitive.ToString(), IsSensitive.ToString())
    }.Where(value => value is not null));

    private static string? Change(string name, string? before, string? after) =>
        string.Equals(before, after, StringComparison.Ordinal) ? null : $"{name}: {before} → {after}";
}
