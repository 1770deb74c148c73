/*
 * Handlers of the main window for opening the banking module, walking the WPF element tree,
 * offering a checked update, and the CSV export and import of matrix metadata, which the view
 * model carries out once a file dialog returns a path.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Microsoft.Win32;
using VALLALIO.CyleRa.Client.Sync;
using VALLALIO.CyleRa.Client.Update;

namespace VALLALIO.CyleRa.Client;

public partial class MainWindow
{
    /// <summary>
    /// Declared async void because WPF event handlers return void; the work is in OpenBankingAsync.
    /// </summary>
    private async void OnOpenBanking(object sender, RoutedEventArgs e) => await OpenBankingAsync();

    /// <summary>Shows the banking module; the first time, the matrix loads behind the transition and its blocks appear one by one.</summary>
    private async Task OpenBankingAsync()
    {
        // Nothing changes when the user lacks banking access, must sign in again, or the draw.io
        // editor does not close.
        if (!_viewModel.CanAccessBanking || _viewModel.IsAuthenticationRequired
            || !await CloseDrawioEditorForNavigationAsync())
            return;
        await CloseAllQwsAsync();
        ActivateBankingModule();
        // If the matrix is already interactive, the module is shown without a transition.
        if (_viewModel.IsMatrixInteractionReady)
            return;
        _viewModel.BeginBankingTransition();
        try
        {
            await _viewModel.EnsureBankingReadyAsync();
            await _viewModel.PresentBankingBlocksAsync();
        }
        finally
        {
            // This runs in finally, so a failed load or block presentation does not leave the
            // transition running.
            _viewModel.EndBankingTransition();
        }
    }

    private static T? FindVisualAncestor<T>(DependencyObject? source) where T : DependencyObject
    {
        // Visual and Visual3D nodes climb the visual tree; other nodes, such as content elements,
        // use the logical parent, because VisualTreeHelper.GetParent rejects non-visuals.
        for (var current = source; current is not null;
             current = current is Visual or Visual3D
                 ? VisualTreeHelper.GetParent(current)
                 : LogicalTreeHelper.GetParent(current))
        {
            if (current is T match)
                return match;
        }

        return null;
    }

    private static T? FindVisualDescendant<T>(DependencyObject root, Func<T, bool> predicate) where T : DependencyObject
    {
        // Depth-first in child order: a match deep in an earlier branch wins over a shallower
        // match in a later branch.
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            if (child is T match && predicate(match))
                return match;
            if (FindVisualDescendant(child, predicate) is { } found)
                return found;
        }

        return null;
    }

    /// <summary>After a manual check finds a newer version: confirm, install once verified, and close so the installer can run.</summary>
    private async Task OfferUpdateAsync(CheckedManualUpdate? update)
    {
        // A null update, or a check that found no newer version, returns without a prompt.
        if (update?.Decision.Availability != ManualUpdateAvailability.UpdateAvailable)
            return;
        var localization = App.LocalizationService.Localization;
        // No is the default button, so pressing Enter declines the update.
        if (MessageBox.Show(this,
                localization.Get("UpdateConfirmation", update.Manifest.Version, update.Manifest.Build, update.Manifest.ReleaseNotes),
                localization.Get("UpdateConfirmationTitle"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        // The application shuts down only if the editor closed and the download and launch
        // succeeded; otherwise the window stays open.
        if (await CloseDrawioEditorForNavigationAsync() && await _viewModel.DownloadAndLaunchUpdateAsync(update))
            Application.Current.Shutdown();
    }

    private async void OnExportMatrixMetadata(object sender, RoutedEventArgs e)
    {
        // The local time stamp in the proposed name gives each export its own file name, down to
        // the second.
        var dialog = new SaveFileDialog
        {
            AddExtension = true,
            DefaultExt = ".csv",
            Filter = App.LocalizationService.Localization.Get("CsvMetadataFilter"),
            FileName = $"vallalio-cylera-metadata-{DateTime.Now:yyyyMMdd-HHmmss}.csv"
        };
        if (dialog.ShowDialog(this) == true)
            await _viewModel.ExportMatrixMetadataAsync(dialog.FileName);
    }

    private async void OnPreviewMetadataImport(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            CheckFileExists = true,
            Filter = App.LocalizationService.Localization.Get("CsvMetadataFilter")
        };
        if (dialog.ShowDialog(this) == true)
            await _viewModel.PreviewMetadataImportAsync(dialog.FileName);
    }

    private async void OnApplyMetadataImport(object sender, RoutedEventArgs e) => await _viewModel.ApplyMetadataImportAsync();

    private async void OnExportMetadataImportIssues(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            AddExtension = true,
            DefaultExt = ".csv",
            Filter = App.LocalizationService.Localization.Get("CsvFilter"),
            FileName = $"vallalio-cylera-metadata-issues-{DateTime.Now:yyyyMMdd-HHmmss}.csv"
        };
        if (dialog.ShowDialog(this) == true)
            await _viewModel.ExportMetadataImportIssuesAsync(dialog.FileName);
    }
}
