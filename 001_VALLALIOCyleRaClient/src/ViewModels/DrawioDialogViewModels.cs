/*
 * Wraps share records and diagram roles for display, reading each role's name from the app's
 * localization on every get. Nothing caches that text, so callers invoke NotifyLanguageChanged
 * after a language switch to make bindings re-read it.
 */
using VALLALIO.CyleRa.Client.ViewModels;
using VALLALIO.CyleRa.Contracts;
using System;

namespace VALLALIO.CyleRa.Client.ViewModels
{
    public sealed class DrawioShareRowViewModel : ObservableObject
    {
        public DrawioShareRowViewModel(DrawioShareDto source)
        {
            // Values are copied once, so later changes to the source object are not reflected
            // here.
            PrincipalId = source.PrincipalId; ObjectId = source.ObjectId;
            DisplayName = source.DisplayName; Role = source.Role; Version = source.Version;
        }
        public Guid PrincipalId { get; }
        public string ObjectId { get; }
        public string DisplayName { get; }
        public DrawioDiagramRole Role { get; }
        public long Version { get; }
        /// <summary>
        /// The lookup key is "DrawioRole" followed by the enum member's name.
        /// </summary>
        public string RoleDisplay => App.LocalizationService.Localization.Get($"DrawioRole{Role}");
        public void NotifyLanguageChanged() => OnPropertyChanged(nameof(RoleDisplay));
    }

    public sealed class DrawioRoleOption : ObservableObject
    {
        public DrawioRoleOption(DrawioDiagramRole role) => Role = role;
        public DrawioDiagramRole Role { get; }
        public string DisplayName => App.LocalizationService.Localization.Get($"DrawioRole{Role}");
        public void NotifyLanguageChanged() => OnPropertyChanged(nameof(DisplayName));
        /// <summary>
        /// Options compare equal by Role alone, so separately built instances for one role match.
        /// </summary>
        public override bool Equals(object? obj) => obj is DrawioRoleOption other && other.Role == Role;
        /// <summary>
        /// The enum's numeric value keeps the hash consistent with Equals.
        /// </summary>
        public override int GetHashCode() => (int)Role;
    }
}
