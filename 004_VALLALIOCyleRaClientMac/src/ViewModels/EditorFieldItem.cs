/*
 * One editor row: the field's metadata from its definition, plus an editable Value measured
 * against BaseValue. Both values start from the server value, or empty when there is none. Value
 * changes raise PropertyChanged for Value and ShowRequiredError, and conflict state is set from
 * outside through HasConflict, ConflictMessage and ServerValue.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using VALLALIO.CyleRa.Contracts;

namespace VALLALIO.CyleRa.Client.Mac.ViewModels;

/// <summary>
/// One field of the selected entry in the editor. BaseValue is the server value the draft started
/// from; Value is what the user sees and edits.
/// </summary>
public sealed class EditorFieldItem : INotifyPropertyChanged
{
    private string _value;
    private bool _hasConflict;
    private string _conflictMessage = string.Empty;

    public EditorFieldItem(FieldDefinitionDto definition, FieldValueDto? field, bool isRequired)
    {
        FieldId = definition.Id;
        Label = definition.DisplayNameRu;
        Hint = definition.DisplayNameEn;
        TypeLabel = definition.DataType;
        IsSecret = definition.IsSensitive;
        IsRequired = isRequired;
        // A missing field or a null value starts both values as empty, so such a row opens
        // unedited.
        BaseValue = _value = field?.Value ?? string.Empty;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public Guid FieldId { get; }

    public string Label { get; }

    public string Hint { get; }

    public string TypeLabel { get; }

    public bool IsRequired { get; }

    public bool IsSecret { get; }

    public bool IsPlainText => !IsSecret;

    /// <summary>
    /// Setting BaseValue raises no change event. IsEdited and ShowRequiredError are computed each
    /// time they are read.
    /// </summary>
    public string BaseValue { get; set; }

    /// <summary>The server's value of a field in conflict.</summary>
    public string? ServerValue { get; set; }

    public bool IsEdited => !string.Equals(Value, BaseValue, StringComparison.Ordinal);

    public string Value
    {
        get => _value;
        set
        {
            // A null assignment is stored as an empty string. ShowRequiredError depends on Value,
            // so it is announced whenever Value actually changes.
            if (Set(ref _value, value ?? string.Empty))
            {
                OnPropertyChanged(nameof(ShowRequiredError));
            }
        }
    }

    /// <summary>
    /// The error shows only when a required value that was not empty has been cleared. For example,
    /// base "abc" cleared to "" shows the error, while base "" left as "" does not, because that
    /// row counts as unedited.
    /// </summary>
    public bool ShowRequiredError => IsRequired && IsEdited && string.IsNullOrEmpty(Value);

    public bool HasConflict
    {
        get => _hasConflict;
        set => Set(ref _hasConflict, value);
    }

    public string ConflictMessage
    {
        get => _conflictMessage;
        set => Set(ref _conflictMessage, value);
    }

    /// <summary>
    /// Returns whether the value changed. An equal value raises no event, and callers use the
    /// result to chain further notifications.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(name);
        return true;
    }

    private void OnPropertyChanged(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
