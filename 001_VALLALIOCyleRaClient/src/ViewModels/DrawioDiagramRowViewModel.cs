/*
 * Holds one diagram row for a list view, built from either a summary DTO or a full diagram DTO.
 * Identity and creation fields are fixed at construction. Name, update info, version, archive
 * state and role are replaced by Apply when a newer DTO arrives, and change notifications let
 * bindings refresh. Derived display properties are computed on each read and announced explicitly.
 */
using VALLALIO.CyleRa.Contracts;
using VALLALIO.CyleRa.Client.Sync;

namespace VALLALIO.CyleRa.Client.ViewModels;

public sealed class DrawioDiagramRowViewModel : ObservableObject
{
    public DrawioDiagramRowViewModel(DrawioDiagramSummaryDto source)
    {
        Id = source.Id;
        CreatedByObjectId = source.CreatedByObjectId;
        CreatedByDisplayName = source.CreatedByDisplayName;
        CreatedAtUtc = source.CreatedAtUtc;
        // A null owner shows as a dash; the full-DTO constructor always passes null, so rows built
        // from it always show the dash.
        OwnerDisplayName = source.OwnerDisplayName ?? "—";
        // Backing fields are assigned directly instead of through the setters, so construction
        // raises no change notifications.
        _name = source.Name;
        _updatedByObjectId = source.UpdatedByObjectId;
        _updatedByDisplayName = source.UpdatedByDisplayName;
        _updatedAtUtc = source.UpdatedAtUtc;
        _currentVersion = source.CurrentVersion;
        _isArchived = source.Archived;
        AccessRole = source.AccessRole;
    }

    public DrawioDiagramRowViewModel(DrawioDiagramDto source)
        : this(new DrawioDiagramSummaryDto(
            source.Id, source.Name, source.CreatedByObjectId, source.CreatedByDisplayName,
            source.UpdatedByObjectId, source.UpdatedByDisplayName, source.CreatedAtUtc, source.UpdatedAtUtc,
            source.CurrentVersion, source.Archived, source.AccessRole, null))
    {
    }

    public Guid Id { get; }
    public DrawioDiagramRole AccessRole { get; private set; }
    public string CreatedByObjectId { get; }
    public string CreatedByDisplayName { get; }
    public DateTimeOffset CreatedAtUtc { get; }

    private string _name = null!;
    public string Name { get => _name; private set => SetField(ref _name, value); }

    private string _updatedByObjectId = null!;
    public string UpdatedByObjectId { get => _updatedByObjectId; private set => SetField(ref _updatedByObjectId, value); }

    private string? _updatedByDisplayName;
    public string? UpdatedByDisplayName { get => _updatedByDisplayName; private set => SetField(ref _updatedByDisplayName, value); }

    private DateTimeOffset _updatedAtUtc;
    public DateTimeOffset UpdatedAtUtc { get => _updatedAtUtc; private set => SetField(ref _updatedAtUtc, value); }

    private long _currentVersion;
    public long CurrentVersion { get => _currentVersion; private set => SetField(ref _currentVersion, value); }

    private bool _isArchived;
    public bool IsArchived { get => _isArchived; private set => SetField(ref _isArchived, value); }

    /// <summary>
    /// Falls back to the object id when the display name is null, empty or whitespace.
    /// </summary>
    public string? UpdatedBy => string.IsNullOrWhiteSpace(UpdatedByDisplayName) ? UpdatedByObjectId : UpdatedByDisplayName;
    public string OwnerDisplayName { get; }

    public bool CanInspectSharing => AccessRole == DrawioDiagramRole.Owner && !IsArchived;

    /// <summary>
    /// Builds the resource key from the enum name, so Owner gives the key DrawioRoleOwner.
    /// </summary>
    public string AccessRoleDisplay => App.LocalizationService.Localization.Get($"DrawioRole{AccessRole}");

    public void Apply(DrawioDiagramDto source)
    {
        Name = source.Name;
        UpdatedByObjectId = source.UpdatedByObjectId;
        UpdatedByDisplayName = source.UpdatedByDisplayName;
        UpdatedAtUtc = source.UpdatedAtUtc;
        CurrentVersion = source.CurrentVersion;
        IsArchived = source.Archived;
        AccessRole = source.AccessRole;
        // AccessRole has a plain setter, and UpdatedBy, AccessRoleDisplay and CanInspectSharing
        // are computed, so none of them notify on their own; they are raised here once all fields
        // are updated.
        OnPropertyChanged(nameof(UpdatedBy));
        OnPropertyChanged(nameof(AccessRole));
        OnPropertyChanged(nameof(AccessRoleDisplay));
        OnPropertyChanged(nameof(CanInspectSharing));
    }

    /// <summary>
    /// Called after the UI language switches so the localized role text is read again.
    /// </summary>
    public void NotifyLanguageChanged() => OnPropertyChanged(nameof(AccessRoleDisplay));
}
