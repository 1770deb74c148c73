/*
 * Holds the bindable state of an access matrix. Each AccessBlockViewModel groups, for one company,
 * a collection of AccessTargetViewModel columns and a collection of AccessRowViewModel rows, and
 * each row holds AccessCellViewModel cells that point at a target. A cell subscribes to its
 * target's change events, so a new EntryId re-evaluates the cell's display, emptiness and
 * browser-open state. Rows carry the editor value, write and copy permissions and a conflict
 * message. Cells run an inline edit cycle: begin, then either cancel or complete. A language
 * switch is passed on by calling NotifyLanguageChanged, which re-raises the properties built from
 * localized text.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using VALLALIO.CyleRa.Client.Sync;
namespace VALLALIO.CyleRa.Client.ViewModels;
public sealed class AccessBlockViewModel : ObservableObject
{
    private bool _isExpanded;
    private bool _isExportSelected;
    private bool _isVisible = true;
    public ObservableCollection<AccessRowViewModel> Rows { get; } = new ObservableCollection<AccessRowViewModel>();
    /// <summary>
    /// Targets are copied into a new collection, and Rows starts empty.
    /// </summary>
    public AccessBlockViewModel(Guid companyId, string companyName, IEnumerable<AccessTargetViewModel> targets, bool isExpanded)
    {
        CompanyId = companyId;
        CompanyName = companyName;
        Targets = new ObservableCollection<AccessTargetViewModel>(targets);
        _isExpanded = isExpanded;
    }

    public Guid CompanyId { get; }
    public string CompanyName { get; }
    public ObservableCollection<AccessTargetViewModel> Targets { get; }
    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetField(ref _isExpanded, value);
    }

    public bool IsVisible
    {
        get => _isVisible;
        set => SetField(ref _isVisible, value);
    }

    public bool IsExportSelected
    {
        get => _isExportSelected;
        set
        {
            // The cascade runs only on a real change, so setting the same value again leaves rows
            // that were selected one by one as they are.
            if (!SetField(ref _isExportSelected, value))
            {
                return;
            }

            // Only rows with IsMatrixVisible true are touched. For example, selecting a block of
            // three rows with one hidden selects two rows and leaves the hidden row's selection
            // unchanged.
            foreach (var row in Rows.Where(row => row.IsMatrixVisible))
            {
                row.IsExportSelected = value;
            }
        }
    }
}

public sealed class AccessTargetViewModel : ObservableObject
{
    private readonly ClientLocalization _localization;

    public AccessTargetViewModel(Guid companyId, Guid bankId, string bankName, Guid? entryId, long version, ClientLocalization localization)
    {
        CompanyId = companyId;
        BankId = bankId;
        BankName = bankName;
        _entryId = entryId;
        _version = version;
        _localization = localization;
    }

    public Guid CompanyId { get; }
    public Guid BankId { get; }
    public string BankName { get; }
    private Guid? _entryId;

    /// <summary>
    /// Both EntryId and Version feed DisplayText, so each setter re-raises it after a real change.
    /// </summary>
    public Guid? EntryId
    {
        get => _entryId;
        set
        {
            if (SetField(ref _entryId, value))
            {
                OnPropertyChanged(nameof(DisplayText));
            }
        }
    }

    private long _version;

    public long Version
    {
        get => _version;
        set
        {
            if (SetField(ref _version, value))
            {
                OnPropertyChanged(nameof(DisplayText));
            }
        }
    }

    /// <summary>
    /// With no entry the text is the NoEntry string, whatever Version holds. Otherwise the
    /// OpenVersion string is formatted with Version, for example 7.
    /// </summary>
    public string DisplayText => EntryId is null
        ? _localization.Get("NoEntry")
        : _localization.Get("OpenVersion", Version);

    /// <summary>
    /// DisplayText reads _localization on every get, so re-raising it is enough to show the new
    /// language.
    /// </summary>
    public void NotifyLanguageChanged() => OnPropertyChanged(nameof(DisplayText));
}

public sealed class AccessCellViewModel : ObservableObject
{
    private readonly ClientLocalization _localization;
    private string _value;
    private double _columnWidth;
    private bool _canCopy;
    private readonly bool _isUrl;
    private bool _isNotificationHighlighted;
    public bool IsNotificationHighlighted
    {
        get => _isNotificationHighlighted;
        set => SetField(ref _isNotificationHighlighted, value);
    }

    private bool _isInlineEditing;
    private bool _isInlineSaving;
    private string _inlineEditValue;
    /// <summary>
    /// The width is normalized on entry. The cell also subscribes to its target's PropertyChanged,
    /// so entry changes reach OnTargetPropertyChanged.
    /// </summary>
    public AccessCellViewModel(Guid companyId, Guid fieldId, AccessTargetViewModel target, string value, ClientLocalization localization, double columnWidth, bool isUrl = false)
    {
        CompanyId = companyId;
        FieldId = fieldId;
        Target = target;
        _value = value;
        _localization = localization;
        _columnWidth = ClientLayoutSettings.NormalizeWidth(columnWidth);
        _isUrl = isUrl;
        Target.PropertyChanged += OnTargetPropertyChanged;
    }

    public Guid CompanyId { get; }
    public Guid FieldId { get; }
    public Guid BankId => Target.BankId;
    public AccessTargetViewModel Target { get; }
    private bool _isMatrixVisible = true;
    public string Value
    {
        get => _value;
        set
        {
            // On a real change, the three properties derived from Value are re-raised.
            if (SetField(ref _value, value))
            {
                OnPropertyChanged(nameof(DisplayText));
                OnPropertyChanged(nameof(IsEmpty));
                OnPropertyChanged(nameof(CanOpenInBrowser));
            }
        }
    }

    /// <summary>
    /// Null, empty or whitespace-only values display as a dash.
    /// </summary>
    public string DisplayText => string.IsNullOrWhiteSpace(Value) ? "—" : Value;
    /// <summary>
    /// A cell counts as empty whenever its target has no entry, even if Value holds text.
    /// </summary>
    public bool IsEmpty => !Target.EntryId.HasValue || string.IsNullOrWhiteSpace(Value);
    public bool IsUrl => _isUrl;
    /// <summary>
    /// True only when there is an entry, the cell is a Url cell and SafeHttpsLink.TryCreate accepts
    /// the value.
    /// </summary>
    public bool CanOpenInBrowser => Target.EntryId.HasValue && IsUrl && SafeHttpsLink.TryCreate(Value, out _);
    public bool IsInlineEditing
    {
        get => _isInlineEditing;
        private set => SetField(ref _isInlineEditing, value);
    }

    public bool IsInlineSaving
    {
        get => _isInlineSaving;
        private set => SetField(ref _isInlineSaving, value);
    }

    public string InlineEditValue
    {
        get => _inlineEditValue;
        set => SetField(ref _inlineEditValue, value);
    }

    /// <summary>
    /// These are set by BeginInlineEdit. CancelInlineEdit leaves them as they are, and
    /// CompleteInlineEdit updates only InlineOriginalValue.
    /// </summary>
    public string InlineOriginalValue { get; private set; }
    public Guid? InlineEntryId { get; private set; }
    public long InlineBaseVersion { get; private set; }
    public bool IsMatrixVisible
    {
        get => _isMatrixVisible;
        set => SetField(ref _isMatrixVisible, value);
    }

    public bool CanCopy
    {
        get => _canCopy;
        set => SetField(ref _canCopy, value);
    }

    public double ColumnWidth
    {
        get => _columnWidth;
        // The setter runs the same NormalizeWidth as the constructor, so the stored width is
        // always the normalized value.
        set => SetField(ref _columnWidth, ClientLayoutSettings.NormalizeWidth(value));
    }

    /// <summary>
    /// Records the value, entry id and version as they were when editing started. Value itself
    /// stays unchanged while editing, because edits go to InlineEditValue.
    /// </summary>
    public void BeginInlineEdit()
    {
        InlineOriginalValue = Value;
        InlineEntryId = Target.EntryId;
        InlineBaseVersion = Target.Version;
        InlineEditValue = Value;
        IsInlineEditing = true;
    }

    /// <summary>
    /// Discards the edit by resetting the edit text to the unchanged Value and clearing both the
    /// saving and editing flags.
    /// </summary>
    public void CancelInlineEdit()
    {
        InlineEditValue = Value;
        IsInlineSaving = false;
        IsInlineEditing = false;
    }

    /// <summary>
    /// Commits the edit. Value, the original value and the edit text all become the given value,
    /// and setting Value raises its dependent notifications.
    /// </summary>
    public void CompleteInlineEdit(string value)
    {
        Value = value;
        InlineOriginalValue = value;
        InlineEditValue = value;
        IsInlineSaving = false;
        IsInlineEditing = false;
    }

    /// <summary>
    /// IsInlineSaving has a private setter, so this is the way for outside code to toggle it
    /// between begin and complete or cancel.
    /// </summary>
    public void SetInlineSaving(bool value) => IsInlineSaving = value;

    public void NotifyLanguageChanged()
    {
        OnPropertyChanged(nameof(DisplayText));
    }

    private void OnTargetPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only EntryId matters here; a change to Version alone raises nothing on the cell.
        if (e.PropertyName != nameof(AccessTargetViewModel.EntryId))
        {
            return;
        }

        OnPropertyChanged(nameof(DisplayText));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(CanOpenInBrowser));
    }
}

public sealed class AccessRowViewModel : ObservableObject
{
    private readonly ClientLocalization _localization;
    private string _fieldName;
    private string _editorValue;
    private long _lastChangedVersion;
    private bool _isDirty;
    private bool _isConflict;
    private bool _isExportSelected;
    private bool _canWrite;
    private bool _canCopy;
    private long _conflictServerVersion;
    private bool _conflictIsRedacted;
    private bool _isMatrixVisible = true;
    private string _conflictMessage = string.Empty;
    /// <summary>
    /// Cells are copied into a new collection. Permission, dirty, export and conflict flags start
    /// false, and visibility starts true.
    /// </summary>
    public AccessRowViewModel(Guid fieldId, string fieldName, string dataType, bool isSensitive, IEnumerable<AccessCellViewModel> cells, ClientLocalization localization)
    {
        FieldId = fieldId;
        _fieldName = fieldName;
        DataType = dataType;
        IsSensitive = isSensitive;
        Cells = new ObservableCollection<AccessCellViewModel>(cells);
        _localization = localization;
    }
    public Guid FieldId { get; }
    public string FieldName
    {
        get => _fieldName;
        set => SetField(ref _fieldName, value);
    }

    public string DataType { get; }
    public bool IsSensitive { get; }
    /// <summary>
    /// DataType is matched ignoring case, so "url" and "URL" also count.
    /// </summary>
    public bool IsUrl => string.Equals(DataType, "Url", StringComparison.OrdinalIgnoreCase);
    public bool IsChoice => string.Equals(DataType, "Choice", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Every row exposes the same fixed BrowserChoices list, whatever its DataType.
    /// </summary>
    public IReadOnlyList<ChoiceOptionViewModel> ChoiceOptions => BrowserChoices;
    /// <summary>
    /// Unlike a cell, a row treats whitespace-only text as a value, because only null or empty is
    /// rejected.
    /// </summary>
    public bool HasValue => !string.IsNullOrEmpty(EditorValue);
    public bool HasSafeUrl => SafeHttpsLink.TryCreate(EditorValue, out _);
    /// <summary>
    /// When TryCreate accepts the value, the text is OpenHost formatted with the link's host.
    /// Otherwise the HttpsOnly text is used.
    /// </summary>
    public string UrlButtonText => SafeHttpsLink.TryCreate(EditorValue, out var link)
        ? _localization.Get("OpenHost", link.Hostname)
        : _localization.Get("HttpsOnly");
    public ObservableCollection<AccessCellViewModel> Cells { get; }
    public string EditorValue
    {
        get => _editorValue;
        set
        {
            // A real change re-raises the three properties computed from EditorValue.
            if (SetField(ref _editorValue, value))
            {
                OnPropertyChanged(nameof(HasValue));
                OnPropertyChanged(nameof(HasSafeUrl));
                OnPropertyChanged(nameof(UrlButtonText));
            }
        }
    }

    public long LastChangedVersion
    {
        get => _lastChangedVersion;
        set => SetField(ref _lastChangedVersion, value);
    }

    /// <summary>
    /// Thirteen fixed value and display-name pairs, shared by all rows; the display names are
    /// literal and are not passed through _localization.
    /// </summary>
    private static readonly IReadOnlyList<ChoiceOptionViewModel> BrowserChoices =
    [
        new("any", "Any"),
        new("default", "System default"),
        new("internet_explorer", "Internet Explorer"),
        new("edge", "Microsoft Edge"),
        new("opera", "Opera"),
        new("firefox", "Mozilla Firefox"),
        new("safari", "Safari"),
        new("chrome", "Google Chrome"),
        new("chromium", "Chromium"),
        new("gost", "Chromium-Gost"),
        new("yandex", "Yandex Browser"),
        new("brave", "Brave"),
        new("vivaldi", "Vivaldi")
    ];

    public bool IsDirty
    {
        get => _isDirty;
        set => SetField(ref _isDirty, value);
    }

    public bool IsMatrixVisible
    {
        get => _isMatrixVisible;
        set => SetField(ref _isMatrixVisible, value);
    }

    public bool IsExportSelected
    {
        get => _isExportSelected;
        set => SetField(ref _isExportSelected, value);
    }

    public bool CanWrite
    {
        get => _canWrite;
        set
        {
            if (SetField(ref _canWrite, value))
            {
                OnPropertyChanged(nameof(IsReadOnly));
            }
        }
    }

    /// <summary>
    /// Derived from CanWrite, whose setter raises this property.
    /// </summary>
    public bool IsReadOnly => !CanWrite;
    public bool CanCopy
    {
        get => _canCopy;
        set
        {
            if (SetField(ref _canCopy, value))
            {
                OnPropertyChanged(nameof(CanCopySensitive));
            }
        }
    }

    /// <summary>
    /// IsSensitive is fixed at construction, so only a CanCopy change can alter this result, and
    /// the CanCopy setter raises it.
    /// </summary>
    public bool CanCopySensitive => IsSensitive && CanCopy;
    public bool IsConflict
    {
        get => _isConflict;
        private set => SetField(ref _isConflict, value);
    }

    public string ConflictMessage
    {
        get => _conflictMessage;
        private set => SetField(ref _conflictMessage, value);
    }

    /// <summary>
    /// Keeps the server version and redaction flag so NotifyLanguageChanged can rebuild the
    /// message. For example, SetConflict(12, true) gives the ConflictRedacted text formatted with
    /// 12.
    /// </summary>
    public void SetConflict(long serverVersion, bool isRedacted)
    {
        _conflictServerVersion = serverVersion;
        _conflictIsRedacted = isRedacted;
        IsConflict = true;
        ConflictMessage = isRedacted
            ? _localization.Get("ConflictRedacted", serverVersion)
            : _localization.Get("ConflictDraft", serverVersion);
    }

    public void NotifyLanguageChanged()
    {
        OnPropertyChanged(nameof(UrlButtonText));
        // Calling SetConflict again re-reads the localized template. With no conflict, the message
        // stays empty.
        if (IsConflict)
        {
            SetConflict(_conflictServerVersion, _conflictIsRedacted);
        }
    }

    /// <summary>
    /// The stored version and redaction flag are left in place; they are read only while IsConflict
    /// is true.
    /// </summary>
    public void ClearConflict()
    {
        IsConflict = false;
        ConflictMessage = string.Empty;
    }
}

public sealed record ChoiceOptionViewModel(string Value, string DisplayName);
