/*
 * Handles the window's schema-editing grid, archive and restore confirmations, and the audit
 * overlay. A field drag stores the dragged row in `_draggedSchemaField`, and the drop handler
 * reads and clears it before asking the view model to reorder. Every archive or restore action
 * shows a Yes/No warning dialog that defaults to No, and only Yes reaches the view model. Audit
 * handlers open, close, drill into and export audit events through the view model.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using VALLALIO.CyleRa.Client.ViewModels;
using Microsoft.Win32;

namespace VALLALIO.CyleRa.Client;

public partial class MainWindow : Window
{
    private static readonly TimeSpan DrawioHostOperationReadyDelay = TimeSpan.FromMilliseconds(250);
    private static readonly TimeSpan DrawioVersionCheckpointInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Web defaults make JSON property names camel-case and case-insensitive when reading.
    /// </summary>
    private static readonly JsonSerializerOptions ProblemJson = new(JsonSerializerDefaults.Web);
    private static readonly int[] VpnActivityScaleMinutes =
        [1, 3, 5, 8, 10, 15, 20, 25, 30];
    private static readonly System.Windows.Media.Brush ActiveModuleBrush =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(23, 56, 103));
    private static readonly System.Windows.Media.Brush InactiveModuleBrush =
        CreateFrozenBrush(System.Windows.Media.Color.FromRgb(17, 39, 64));

    private void OnSchemaFieldGridMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Starting the edit on mouse down lets a single click enter edit mode. Clicks outside a
        // cell and clicks on read-only cells are ignored.
        var cell = FindVisualAncestor<DataGridCell>(e.OriginalSource as DependencyObject);
        if (cell == null || cell.IsReadOnly) return;
        cell.Focus();
        SchemaFieldsGrid.CurrentCell = new DataGridCellInfo(cell);
        SchemaFieldsGrid.BeginEdit();
    }

    private void OnSchemaFieldDrag(object sender, MouseEventArgs e)
    {
        // A drag starts only while the left button is held on an element whose Tag is an
        // unarchived field row, so archived fields can't be moved.
        if (e.LeftButton != MouseButtonState.Pressed ||
            sender is not FrameworkElement element ||
            element.Tag is not SchemaFieldRowViewModel field ||
            field.IsArchived) return;
        // This is stored before `DoDragDrop` because that call blocks until the drop finishes, and
        // the drop handler needs the row.
        _draggedSchemaField = field;
        DragDrop.DoDragDrop(element, field, DragDropEffects.Move);
    }

    private async void OnSchemaFieldDrop(object sender, DragEventArgs e)
    {
        var dragged = _draggedSchemaField;
        // Clearing the field first means a later drop that has no fresh drag can't reuse a stale
        // row.
        _draggedSchemaField = null;
        var target = FindVisualAncestor<DataGridRow>(e.OriginalSource as DependencyObject)?.Item as
            SchemaFieldRowViewModel;
        // Dropping outside a row, onto an archived row, or onto the dragged row itself does
        // nothing.
        if (dragged == null || target == null || target.IsArchived || dragged.Id == target.Id) return;
        await _viewModel.ReorderSchemaFieldsAsync(dragged, target);
    }

    private async void OnToggleFieldArchived(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox toggle || toggle.Tag is not SchemaFieldRowViewModel field) return;
        // The click has already flipped the checkbox, so the requested state is the inverse of the
        // model's. For example, checking an unarchived field gives archive = true. If the user
        // answers No, the box is reset to false.
        var archive = !field.IsArchived;
        var confirmationKey = archive ? "SchemaArchiveConfirmation" : "SchemaRestoreConfirmation";
        if (ConfirmSchemaMutation(confirmationKey))
            await _viewModel.SetFieldArchivedAsync(field, archive);
        else
            toggle.IsChecked = field.IsArchived;
        // The event is marked handled whether or not the change was confirmed.
        e.Handled = true;
    }

    private bool ConfirmFieldEdit(SchemaFieldRowViewModel field)
    {
        // The field's change summary is inserted into the localized message. Because No is the
        // default button, pressing Enter declines the edit.
        var result = MessageBox.Show(this,
            App.LocalizationService.Localization.Get("SchemaEditFieldConfirmation", field.ChangeSummary),
            App.LocalizationService.Localization.Get("SchemaConfirmationTitle"),
            MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
        return result == MessageBoxResult.Yes;
    }

    private bool ConfirmNamedEdit(SchemaNamedRowViewModel row)
    {
        // This matches the field confirmation, but it shows the named row's change summary.
        var result = MessageBox.Show(this,
            App.LocalizationService.Localization.Get("SchemaEditNamedConfirmation", row.ChangeSummary),
            App.LocalizationService.Localization.Get("SchemaConfirmationTitle"),
            MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
        return result == MessageBoxResult.Yes;
    }

    private async void OnArchiveCompany(object sender, RoutedEventArgs e)
    {
        if (ConfirmSchemaMutation("SchemaArchiveConfirmation"))
            await _viewModel.ArchiveSelectedSchemaAsync("Company");
    }

    private async void OnRestoreCompany(object sender, RoutedEventArgs e)
    {
        if (ConfirmSchemaMutation("SchemaRestoreConfirmation"))
            await _viewModel.RestoreSelectedSchemaAsync("Company");
    }

    private async void OnArchiveBank(object sender, RoutedEventArgs e)
    {
        if (ConfirmSchemaMutation("SchemaArchiveConfirmation"))
            await _viewModel.ArchiveSelectedSchemaAsync("Bank");
    }

    private async void OnRestoreBank(object sender, RoutedEventArgs e)
    {
        if (ConfirmSchemaMutation("SchemaRestoreConfirmation"))
            await _viewModel.RestoreSelectedSchemaAsync("Bank");
    }

    private async void OnArchiveField(object sender, RoutedEventArgs e)
    {
        if (ConfirmSchemaMutation("SchemaArchiveConfirmation"))
            await _viewModel.ArchiveSelectedSchemaAsync("FieldDefinition");
    }

    private async void OnRestoreField(object sender, RoutedEventArgs e)
    {
        if (ConfirmSchemaMutation("SchemaRestoreConfirmation"))
            await _viewModel.RestoreSelectedSchemaAsync("FieldDefinition");
    }

    private bool ConfirmSchemaMutation(string messageKey)
    {
        // The warning icon sets archive and restore apart from the question-style edit prompts. As
        // with those prompts, No is the default.
        var result = MessageBox.Show(this, App.LocalizationService.Localization.Get(messageKey),
            App.LocalizationService.Localization.Get("SchemaConfirmationTitle"),
            MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        return result == MessageBoxResult.Yes;
    }

    private async void OnOpenAudit(object sender, RoutedEventArgs e)
    {
        await _viewModel.OpenAuditAsync();
    }

    private async void OnBackgroundUpdateCheck(object sender, EventArgs e)
    {
        await _viewModel.CheckForUpdateInBackgroundAsync();
    }

    private void OnCloseAudit(object sender, RoutedEventArgs e)
    {
        _viewModel.CloseAudit();
    }

    private void OnAuditOverlayMouseDown(object sender, MouseButtonEventArgs e)
    {
        // A mouse down on the overlay closes the audit view.
        _viewModel.CloseAudit();
    }

    private void OnAuditPanelMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Marking the click handled stops it from bubbling on to enclosing handlers, such as the
        // overlay's close.
        e.Handled = true;
    }

    private void OnAuditSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not DataGrid grid || grid.SelectedItem is not AuditEventViewModel selected) return;
        _viewModel.OpenAuditDetail(selected);
        // Clearing the selection lets the same row be picked again, because picking it raises
        // SelectionChanged again.
        grid.SelectedItem = null;
    }

    private void OnCloseAuditDetail(object sender, RoutedEventArgs e)
    {
        _viewModel.CloseAuditDetail();
    }

    private async void OnExportAudit(object sender, RoutedEventArgs e)
    {
        // The suggested file name carries a local timestamp down to the second, so repeated
        // exports don't collide by default.
        var dialog = new SaveFileDialog
        {
            AddExtension = true,
            DefaultExt = ".csv",
            Filter = App.LocalizationService.Localization.Get("CsvFilter"),
            FileName = $"vallalio-cylera-audit-{DateTime.Now:yyyyMMdd-HHmmss}.csv"
        };
        // `ShowDialog` returns a nullable bool, so cancelling (false or null) skips the export.
        if (dialog.ShowDialog(this) == true)
            await _viewModel.ExportAuditAsync(dialog.FileName);
    }

    /// <summary>
    /// A palette option groups its selectable profiles. Each profile carries its own identifier,
    /// style string and numeric version.
    /// </summary>
    private sealed record DrawioCorporatePaletteOption(
        Guid Id, string DisplayName, IReadOnlyList<DrawioCorporateProfileOption> Profiles);
    private sealed record DrawioCorporateProfileOption(
        Guid Id, string DisplayName, string Style, long Version);
}
