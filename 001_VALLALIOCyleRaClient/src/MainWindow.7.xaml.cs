/*
 * Routes the main window's input and UI events to the shared view model, keeping view-only
 * concerns here: focus, scrolling, file dialogs and confirmation prompts. Button, menu and
 * checkbox handlers read the target row or cell from the sender's Tag and pass it to the matching
 * view-model method, mostly awaited from async void handlers. Escape closes overlays in a fixed
 * priority order, and Enter saves in the schema dialog and the editor. Wheel input goes to
 * whichever ScrollViewer can move. Scroll changes feed the matrix's frozen header and field
 * offsets back to the view model. Destructive schema and history actions ask for one or two
 * confirmations before the view model is called.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Win32;
using VALLALIO.CyleRa.Client.ViewModels;

namespace VALLALIO.CyleRa.Client;

public partial class MainWindow
{
    private async void OnOpenCellHistory(object sender, RoutedEventArgs e)
    {
        // The context menu item carries the matrix cell in its Tag; any other sender or Tag is
        // ignored.
        if (sender is MenuItem { Tag: AccessCellViewModel cell })
            await _viewModel.OpenHistoryFromMatrixAsync(cell);
    }

    /// <summary>
    /// A press on the overlay closes the editor and discards its changes, the same as Cancel.
    /// </summary>
    private async void OnOverlayMouseDown(object sender, MouseButtonEventArgs e) =>
        await _viewModel.CloseEditorAsync(false);

    /// <summary>
    /// Marking the press handled stops it bubbling further, so clicks inside the editor do not
    /// reach an enclosing handler such as the overlay's discard-and-close.
    /// </summary>
    private void OnEditorMouseDown(object sender, MouseButtonEventArgs e) =>
        e.Handled = true;

    private async void OnCancelEditor(object sender, RoutedEventArgs e) =>
        await _viewModel.CloseEditorAsync(false);

    private async void OnSaveEditor(object sender, RoutedEventArgs e) =>
        await _viewModel.CloseEditorAsync(true);

    private async void OnAcceptServerChange(object sender, RoutedEventArgs e)
    {
        // The false argument takes the server's value for the conflicting row; OnKeepLocalChange
        // passes true to keep the local one.
        if (sender is Button { Tag: AccessRowViewModel row })
            await _viewModel.ResolveConflictAsync(row, false);
    }

    private async void OnKeepLocalChange(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: AccessRowViewModel row })
            await _viewModel.ResolveConflictAsync(row, true);
    }

    private void OnOpenHttpsLink(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: AccessRowViewModel row })
            _viewModel.OpenHttpsLink(row);
    }
    /// <summary>
    /// Each Escape press closes only the first open layer in this chain, from audit detail down to
    /// export selection mode, so stacked overlays unwind one at a time. Handled is set in each
    /// branch so the key does not also reach controls underneath.
    /// </summary>
    private async void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && _viewModel.IsAuditDetailOpen)
        {
            _viewModel.CloseAuditDetail();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && _viewModel.IsNotificationsOpen)
        {
            _viewModel.CloseNotifications();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && _viewModel.IsAuditOpen)
        {
            _viewModel.CloseAudit();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && _viewModel.IsSchemaNamePromptOpen)
        {
            _viewModel.CancelSchemaNamePrompt();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && _viewModel.IsSettingsOpen)
        {
            _viewModel.CloseSettings();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && _viewModel.IsModuleSettingsOpen)
        {
            _viewModel.CloseModuleSettings();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && _viewModel.IsSchemaOpen)
        {
            _viewModel.CloseSchema();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && _viewModel.IsPermissionsOpen)
        {
            _viewModel.ClosePermissions();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && _viewModel.IsHistoryOpen)
        {
            _viewModel.CloseHistory();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && _viewModel.IsEditorOpen)
        {
            // Handled is set before the await because code after an await in an async void handler
            // runs after event routing has finished, so setting it later would not stop the key.
            e.Handled = true;
            await _viewModel.CloseEditorAsync(false);
        }
        else if (e.Key == Key.Escape && _viewModel.InlineEditingCell is { } inlineEditingCell)
        {
            _viewModel.CancelInlineEdit(inlineEditingCell);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && _viewModel.IsExportSelectionMode)
        {
            _viewModel.CancelExportSelection();
            e.Handled = true;
        }
        else if ((e.Key == Key.Enter || e.Key == Key.Return) && _viewModel.IsSchemaOpen
            && (Keyboard.FocusedElement is TextBox or CheckBox
                || Keyboard.FocusedElement is ComboBox { IsDropDownOpen: false })
            && Keyboard.Modifiers == ModifierKeys.None)
        {
            // Set before any await for the same routing reason as the Escape branch; the key
            // counts as handled even when the tab index matches no case.
            e.Handled = true;
            // Tab indices 0, 1 and 2 are companies, banks and fields.
            switch (SchemaTabs.SelectedIndex)
            {
                case 0:
                    // Committing the cell and then the row pushes a pending grid edit into the row
                    // view model, so HasChanges reflects it before the save check.
                    SchemaCompaniesGrid.CommitEdit(DataGridEditingUnit.Cell, true);
                    SchemaCompaniesGrid.CommitEdit(DataGridEditingUnit.Row, true);
                    // The selected company's pending edit is checked first; when there is none, or
                    // the edit is not confirmed, the branch falls through to offering company
                    // creation if it is allowed.
                    if (_viewModel.SelectedSchemaCompany is { HasChanges: true } company && ConfirmNamedEdit(company))
                        await _viewModel.SaveNamedSchemaRowAsync(company);
                    else if (_viewModel.CanCreateSchemaCompany && ConfirmSchemaMutation("SchemaCreateCompanyConfirmation"))
                        await _viewModel.SaveCompanyAsync();
                    break;
                case 1:
                    SchemaBanksGrid.CommitEdit(DataGridEditingUnit.Cell, true);
                    SchemaBanksGrid.CommitEdit(DataGridEditingUnit.Row, true);
                    if (_viewModel.SelectedSchemaBank is { HasChanges: true } bank && ConfirmNamedEdit(bank))
                        await _viewModel.SaveNamedSchemaRowAsync(bank);
                    else if (_viewModel.CanCreateSchemaBank && ConfirmSchemaMutation("SchemaCreateBankConfirmation"))
                        await _viewModel.SaveBankAsync();
                    break;
                case 2:
                    SchemaFieldsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
                    SchemaFieldsGrid.CommitEdit(DataGridEditingUnit.Row, true);
                    // The fields tab only saves an edited row; it has no create path on Enter.
                    if (_viewModel.SelectedSchemaField is { HasChanges: true } field && ConfirmFieldEdit(field))
                        await _viewModel.SaveFieldRowAsync(field);
                    break;
            }
        }
        else if ((e.Key == Key.Enter || e.Key == Key.Return) && _viewModel.IsEditorOpen && !_viewModel.IsHistoryOpen
            && (Keyboard.FocusedElement is TextBox
                || Keyboard.FocusedElement is ComboBox { IsDropDownOpen: false }))
        {
            e.Handled = true;
            await _viewModel.CloseEditorAsync(true);
        }
    }

    /// <summary>
    /// Shift turns the vertical wheel into horizontal scrolling. Each notch moves a fixed 48 units,
    /// regardless of the size of the wheel delta.
    /// </summary>
    private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        var useHorizontalScroll = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
        var viewer = FindScrollableViewer(e.OriginalSource as DependencyObject, useHorizontalScroll);
        if (viewer is null)
            return;

        // A positive delta (wheel pushed away) scrolls up or left: delta 120 at offset 200 gives
        // 152, and delta -120 gives 248.
        var amount = e.Delta > 0 ? -48d : 48d;
        if (useHorizontalScroll)
            viewer.ScrollToHorizontalOffset(viewer.HorizontalOffset + amount);
        else
            viewer.ScrollToVerticalOffset(viewer.VerticalOffset + amount);
        // Handling the event stops the default scrolling, which would otherwise scroll again or
        // hit a viewer that cannot move.
        e.Handled = true;
    }

    private static ScrollViewer? FindScrollableViewer(DependencyObject? source, bool horizontal)
    {
        // Walks up the visual tree from the element under the pointer and returns the nearest
        // ScrollViewer with room in the requested axis. Inner viewers that cannot scroll that way
        // are skipped, so the wheel reaches an outer one instead.
        for (DependencyObject? current = source; current is not null; current = System.Windows.Media.VisualTreeHelper.GetParent(current))
        {
            if (current is ScrollViewer viewer && (horizontal ? viewer.ScrollableWidth > 0 : viewer.ScrollableHeight > 0))
                return viewer;
        }
        return null;
    }

    /// <summary>
    /// Has the shape of an HwndSource hook. WPF offers no horizontal-wheel event, so the raw window
    /// message is read and applied to the matrix only while the pointer is over it and it can
    /// scroll sideways.
    /// </summary>
    private IntPtr OnWindowMessage(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (message != WmMouseHorizontalWheel || !MatrixScrollViewer.IsMouseOver || MatrixScrollViewer.ScrollableWidth <= 0)
            return IntPtr.Zero;

        // The signed wheel delta sits in the high 16 bits of wParam. A high word of 0xFF88 casts
        // to -120, whose sign -1 moves the matrix 48 units left; a positive delta moves it 48
        // units right.
        var delta = unchecked((short)((wParam.ToInt64() >> 16) & 0xFFFF));
        if (delta == 0)
            return IntPtr.Zero;

        MatrixScrollViewer.ScrollToHorizontalOffset(MatrixScrollViewer.HorizontalOffset + Math.Sign(delta) * 48);
        handled = true;
        // The message is marked handled but still returns zero, the result expected for a
        // processed wheel message.
        return IntPtr.Zero;
    }

    /// <summary>
    /// The matrix's horizontal offset is copied into the view model as FrozenFieldOffset, which the
    /// view model holds for the matrix's frozen field area.
    /// </summary>
    private void OnMatrixScrollChanged(object sender, ScrollChangedEventArgs e) =>
        _viewModel.FrozenFieldOffset = e.HorizontalOffset;

    /// <summary>
    /// Keeps the matrix header pinned at the top of the main scroll area while the matrix scrolls
    /// past. Both heights must be laid out first, otherwise the maximum offset would be
    /// meaningless.
    /// </summary>
    private void OnMainContentScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (MatrixHeaderRow.ActualHeight <= 0 || MatrixScrollViewer.ActualHeight <= 0)
            return;

        // The header's content position is cached and recomputed only on first use or when the
        // content height changes, since scrolling alone does not move it within the content.
        if (!_matrixHeaderContentTop.HasValue || Math.Abs(e.ExtentHeightChange) > double.Epsilon)
        {
            var headerPosition = MatrixHeaderRow.TranslatePoint(new Point(0, 0), MainContentScrollViewer);
            // The header's rendered position already includes the current frozen shift, so that
            // shift is subtracted to get its unshifted top within the scrolled content.
            _matrixHeaderContentTop = headerPosition.Y + MainContentScrollViewer.VerticalOffset - _viewModel.FrozenHeaderOffset;
        }

        var maxOffset = Math.Max(0, MatrixScrollViewer.ActualHeight - MatrixHeaderRow.ActualHeight);
        // The shift follows the scroll but never goes above the matrix or past its bottom. With
        // top 300, offset 450, matrix 800 and header 40, the shift is 150; at offset 1200 it stops
        // at 760.
        _viewModel.FrozenHeaderOffset = Math.Clamp(MainContentScrollViewer.VerticalOffset - _matrixHeaderContentTop.Value, 0, maxOffset);
    }

    /// <summary>
    /// Focuses the editor control bound to a field. It runs at ContextIdle so bindings and item
    /// containers exist, and calls UpdateLayout so newly generated rows can be found.
    /// </summary>
    private async Task FocusEditorFieldAsync(Guid fieldId)
    {
        if (!_viewModel.IsEditorOpen)
            return;

        await Dispatcher.InvokeAsync(() =>
        {
            EditorRowsItemsControl.UpdateLayout();
            // The control is matched by a visible control whose Tag equals the field's Guid; if
            // none is found, nothing is focused.
            if (FindVisualDescendant<Control>(EditorRowsItemsControl, control => control.IsVisible
                && control.Tag is Guid tag && tag == fieldId) is not { } control)
                return;

            control.BringIntoView();
            control.Focus();
            Keyboard.Focus(control);
            // The caret goes to the end of the text, or to 0 when the text is null.
            if (control is TextBox textBox)
                textBox.CaretIndex = textBox.Text?.Length ?? 0;
        }, DispatcherPriority.ContextIdle);
    }

    private void OnToggleExpandCollapse(object sender, RoutedEventArgs e) => _viewModel.ToggleAllExpanded();

    private void OnClearMatrixView(object sender, RoutedEventArgs e) => _viewModel.ClearMatrixView();

    /// <summary>
    /// A two-step action: the first click enters selection mode and returns, and a later click
    /// validates the selection, asks for a file and exports.
    /// </summary>
    private async void OnExportMatrix(object sender, RoutedEventArgs e)
    {
        if (!_viewModel.IsExportSelectionMode)
        {
            _viewModel.BeginExportSelection();
            return;
        }

        if (!_viewModel.ValidateExportSelection())
            return;

        var dialog = new SaveFileDialog
        {
            AddExtension = true,
            DefaultExt = ".xlsx",
            Filter = App.LocalizationService.Localization.Get("XlsxFilter"),
            FileName = $"vallalio-cylera-export-{DateTime.Now:yyyyMMdd-HHmmss}.xlsx"
        };

        // ShowDialog returns a nullable bool; anything other than true counts as a cancel.
        if (dialog.ShowDialog(this) != true)
            return;

        await _viewModel.ExportSelectedMatrixAsync(dialog.FileName);
    }

    private async void OnSignIn(object sender, RoutedEventArgs e)
    {
        // The native handle of this window is passed to the view model's sign-in. Services are
        // initialized and notifications polled only after sign-in returns.
        var handle = new WindowInteropHelper(this).Handle;
        await _viewModel.SignInAsync(handle);
        await InitializeAuthorizedServicesAsync();
        await PollApplicationNotificationsAsync();
    }

    private async void OnSignOut(object sender, RoutedEventArgs e)
    {
        // The startup flag is cleared first so the next sign-in initializes services again. Open
        // sessions and the VPN are closed before the view model signs out, and navigation is
        // deactivated last.
        _startupServicesInitialized = false;
        await CloseAllQwsAsync();
        await DisconnectVpnForSignOutAsync();
        await _viewModel.SignOutAsync();
        DeactivateServiceNavigation();
    }
    private async void OnOpenHistory(object sender, RoutedEventArgs e) =>
        await _viewModel.OpenEditorHistoryAsync();
    private void OnCloseHistory(object sender, RoutedEventArgs e) =>
        _viewModel.CloseHistory();
    private void OnHistoryOverlayMouseDown(object sender, MouseButtonEventArgs e) =>
        _viewModel.CloseHistory();
    private async void OnLoadHistoryDiff(object sender, RoutedEventArgs e) =>
        await _viewModel.LoadSelectedHistoryDiffAsync();

    /// <summary>
    /// Only additions trigger a diff load, and not while history is loading, so selection changes
    /// made while the list fills do not start extra loads.
    /// </summary>
    private async void OnHistoryVersionSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (e.AddedItems.Count > 0 && !_viewModel.IsHistoryLoading)
            await _viewModel.LoadSelectedHistoryDiffAsync();
    }

    /// <summary>
    /// Rollback needs a selected version and the view model's permission, plus a Yes in a dialog
    /// that defaults to No.
    /// </summary>
    private async void OnRestoreHistoryVersion(object sender, RoutedEventArgs e)
    {
        if (!_viewModel.CanRestoreHistoryVersion || _viewModel.SelectedHistoryVersion is null)
            return;

        var confirmation = MessageBox.Show(
            this,
            App.LocalizationService.Localization.Get("HistoryRollbackConfirmation", _viewModel.SelectedHistoryVersion.Version),
            App.LocalizationService.Localization.Get("HistoryRollbackConfirmationTitle"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);

        if (confirmation != MessageBoxResult.Yes)
            return;

        await _viewModel.RestoreSelectedHistoryVersionAsync();
    }
    private async void OnOpenPermissions(object sender, RoutedEventArgs e)
    {
        if (!await PrepareForCommonApplicationNavigationAsync())
            return;
        await _viewModel.OpenPermissionsAsync();
    }

    /// <summary>
    /// Returns false, leaving the current view as it is, when the diagram editor does not close.
    /// Otherwise it closes all open sessions and switches to the banking module before the caller
    /// opens its view.
    /// </summary>
    private async Task<bool> PrepareForCommonApplicationNavigationAsync()
    {
        if (!await CloseDrawioEditorForNavigationAsync())
            return false;
        await CloseAllQwsAsync();
        ActivateBankingModule();
        return true;
    }

    private async void OnRefreshPermissions(object sender, RoutedEventArgs e) =>
        await _viewModel.RefreshPermissionsAsync();
    private async void OnSearchEntraUser(object sender, RoutedEventArgs e) =>
        await _viewModel.SearchEntraUserAsync();
    private async void OnAddEntraUser(object sender, RoutedEventArgs e) =>
        await _viewModel.AddFoundEntraUserAsync();
    private void OnClosePermissions(object sender, RoutedEventArgs e) =>
        _viewModel.ClosePermissions();
    private void OnPermissionsOverlayMouseDown(object sender, MouseButtonEventArgs e) =>
        _viewModel.ClosePermissions();

    private async void OnUserPermissionChanged(object sender, RoutedEventArgs e)
    {
        // The checkbox Tag holds the user row and its CommandParameter the permission name; a name
        // that does not parse to UserPermissionKind is ignored.
        if (sender is not CheckBox { Tag: UserPermissionRowViewModel row } checkBox
            || checkBox.CommandParameter is not string permissionName
            || !Enum.TryParse<UserPermissionKind>(permissionName, out var kind))
            return;

        // An indeterminate checkbox (null) is sent as false.
        await _viewModel.UpdateUserPermissionAsync(row, kind, checkBox.IsChecked == true);
    }

    private async void OnOpenSchema(object sender, RoutedEventArgs e) => await _viewModel.OpenSchemaAsync();
    private void OnCloseSchema(object sender, RoutedEventArgs e) => _viewModel.CloseSchema();
    private void OnSchemaOverlayMouseDown(object sender, MouseButtonEventArgs e) => _viewModel.CloseSchema();
    private void OnSchemaTabChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged also bubbles up from grids and combo boxes inside the tabs; only the
        // tab control's own change clears the schema editor.
        if (ReferenceEquals(e.OriginalSource, sender))
            _viewModel.ClearSchemaEditor();
    }
    private async void OnCreateGlobalField(object sender, RoutedEventArgs e)
    {
        if (ConfirmSchemaMutation("SchemaCreateFieldConfirmation"))
            await _viewModel.SaveFieldAsync();
    }

    private async void OnCreateCompany(object sender, RoutedEventArgs e)
    {
        if (_viewModel.CanCreateSchemaCompany && ConfirmSchemaMutation("SchemaCreateCompanyConfirmation"))
            await _viewModel.SaveCompanyAsync();
    }

    private async void OnCreateBank(object sender, RoutedEventArgs e)
    {
        if (_viewModel.CanCreateSchemaBank && ConfirmSchemaMutation("SchemaCreateBankConfirmation"))
            await _viewModel.SaveBankAsync();
    }

    private async void OnOpenAddBank(object sender, RoutedEventArgs e) =>
        await OpenSchemaNamePromptAsync("Bank");

    private async void OnOpenAddCompany(object sender, RoutedEventArgs e) =>
        await OpenSchemaNamePromptAsync("Company");

    /// <summary>
    /// The prompt is opened first, and focus is set at Input priority so the text box is shown
    /// before it takes focus and its text is selected.
    /// </summary>
    private async Task OpenSchemaNamePromptAsync(string entityType)
    {
        _viewModel.OpenSchemaNamePrompt(entityType);
        await Dispatcher.InvokeAsync(() =>
        {
            SchemaNamePromptTextBox.Focus();
            Keyboard.Focus(SchemaNamePromptTextBox);
            SchemaNamePromptTextBox.SelectAll();
        }, DispatcherPriority.Input);
    }

    private void OnSchemaNamePromptOverlayMouseDown(object sender, MouseButtonEventArgs e) =>
        _viewModel.CancelSchemaNamePrompt();

    private void OnCancelSchemaNamePrompt(object sender, RoutedEventArgs e) =>
        _viewModel.CancelSchemaNamePrompt();

    private async void OnConfirmSchemaNamePrompt(object sender, RoutedEventArgs e)
    {
        if (!_viewModel.CanConfirmSchemaNamePrompt)
            return;

        // Any entity type other than "Bank" uses the company wording. The trimmed name is shown in
        // the question, which defaults to No.
        var entityType = _viewModel.SchemaNamePromptEntityType;
        var name = _viewModel.SchemaNamePromptValue.Trim();
        var confirmationKey = entityType == "Bank" ? "AddBankConfirmation" : "AddCompanyConfirmation";
        var confirmed = MessageBox.Show(
            this,
            App.LocalizationService.Localization.Get(confirmationKey, name),
            App.LocalizationService.Localization.Get("SchemaConfirmationTitle"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            MessageBoxResult.No) == MessageBoxResult.Yes;
        if (confirmed)
            await _viewModel.ConfirmSchemaNamePromptAsync();
    }

    private async void OnHideSettingsBank(object sender, RoutedEventArgs e)
    {
        if (_viewModel.SelectedVisibleSettingsBank is { } bank && ConfirmHideSettingsEntity(bank))
            await _viewModel.HideSettingsSchemaEntityAsync(bank);
    }

    private async void OnHideSettingsCompany(object sender, RoutedEventArgs e)
    {
        if (_viewModel.SelectedVisibleSettingsCompany is { } company && ConfirmHideSettingsEntity(company))
            await _viewModel.HideSettingsSchemaEntityAsync(company);
    }

    private async void OnShowSettingsBank(object sender, RoutedEventArgs e)
    {
        if (_viewModel.SelectedHiddenSettingsBank is { } bank)
            await _viewModel.ShowSettingsSchemaEntityAsync(bank);
    }

    private async void OnShowSettingsCompany(object sender, RoutedEventArgs e)
    {
        if (_viewModel.SelectedHiddenSettingsCompany is { } company)
            await _viewModel.ShowSettingsSchemaEntityAsync(company);
    }

    /// <summary>
    /// Hiding asks twice; a No or a closed dialog at either step cancels, and both default to No.
    /// </summary>
    private bool ConfirmHideSettingsEntity(SchemaManagementOption option)
    {
        var firstDecision = MessageBox.Show(
            this,
            App.LocalizationService.Localization.Get("SettingsHideFirstConfirmation", option.Name),
            App.LocalizationService.Localization.Get("SchemaConfirmationTitle"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);
        if (firstDecision != MessageBoxResult.Yes)
            return false;

        var secondDecision = MessageBox.Show(
            this,
            App.LocalizationService.Localization.Get("SettingsHideSecondConfirmation", option.Name),
            App.LocalizationService.Localization.Get("SchemaConfirmationTitle"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);
        return secondDecision == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Starts editing on a single click. The clicked element's DataGridCell ancestor must exist and
    /// not be read-only; it is made the grid's current cell before BeginEdit.
    /// </summary>
    private void OnSchemaNamedGridMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not DataGrid grid
            || FindVisualAncestor<DataGridCell>(e.OriginalSource as DependencyObject) is not { IsReadOnly: false } cell)
            return;

        cell.Focus();
        grid.CurrentCell = new DataGridCellInfo(cell);
        grid.BeginEdit();
    }

    private void OnSchemaNamedDrag(object sender, MouseEventArgs e)
    {
        // Drags start only with the left button held and never for archived rows.
        if (e.LeftButton != MouseButtonState.Pressed
            || sender is not FrameworkElement { Tag: SchemaNamedRowViewModel row }
            || row.IsArchived)
            return;
        // The row is kept in a field because the drop handler reads it from there rather than from
        // the drag data. DoDragDrop returns only after the drag ends.
        _draggedSchemaNamedRow = row;
        DragDrop.DoDragDrop((DependencyObject)sender, row, DragDropEffects.Move);
    }

    private async void OnSchemaNamedDrop(object sender, DragEventArgs e)
    {
        // The field is cleared before any check, so a rejected or cancelled drop leaves no stale
        // row for the next drop.
        var source = _draggedSchemaNamedRow;
        _draggedSchemaNamedRow = null;
        var target = FindVisualAncestor<DataGridRow>(e.OriginalSource as DependencyObject)?.Item as SchemaNamedRowViewModel;
        // Reordering needs a non-archived target row different from the dragged one.
        if (source is null || target is null || target.IsArchived || source.Id == target.Id)
            return;
        await _viewModel.ReorderNamedSchemaRowsAsync(source, target);
    }

    private async void OnToggleNamedArchived(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox { Tag: SchemaNamedRowViewModel row } checkBox)
            return;
        // The target state comes from the row, not the checkbox, which the click has already
        // toggled. When the change is not confirmed, the checkbox is reset to the row's state.
        var targetArchived = !row.IsArchived;
        var confirmationKey = targetArchived ? "SchemaArchiveConfirmation" : "SchemaRestoreConfirmation";
        if (ConfirmSchemaMutation(confirmationKey))
            await _viewModel.SetNamedSchemaArchivedAsync(row, targetArchived);
        else
            checkBox.IsChecked = row.IsArchived;
        e.Handled = true;
    }
    private async void OnSaveNamedRow(object sender, RoutedEventArgs e)
    {
        // The row comes from the button's Tag, and a save runs only after the named-row edit is
        // confirmed.
        if (sender is Button { Tag: SchemaNamedRowViewModel row } && ConfirmNamedEdit(row))
            await _viewModel.SaveNamedSchemaRowAsync(row);
    }

    private async void OnSaveFieldRow(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: SchemaFieldRowViewModel row } && ConfirmFieldEdit(row))
            await _viewModel.SaveFieldRowAsync(row);
    }
}
