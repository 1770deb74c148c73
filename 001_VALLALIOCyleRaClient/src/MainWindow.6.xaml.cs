/*
 * Handles the main window's reactions to view-model permission and state changes, and all mouse
 * and keyboard work on the access matrix. Permission changes are marshalled to the UI thread: the
 * window resynchronises the notification session, closes Drawio or QWS entries whose access was
 * withdrawn, and switches which module host, navigation panel and highlighted button are shown. On
 * the matrix, a single cell click is delayed so a double click can cancel it and start an edit
 * instead. Bank columns and company blocks can be dragged to reorder them; the fields
 * `_draggedBankColumn`, `_draggedCompanyBlock` and `_matrixDragStart` carry that drag from
 * mouse-down to drop. A right-click menu shows a loading placeholder, held in three
 * `_matrixPreparation*` fields, until the matrix is ready.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using VALLALIO.CyleRa.Client.ViewModels;
using VALLALIO.CyleRa.Client.Sync;
using VALLALIO.CyleRa.Contracts;
using System.IO.Compression;
using System.Xml.Linq;
using System.Threading;

namespace VALLALIO.CyleRa.Client;

public partial class MainWindow
{
    /// <summary>
    /// All the checks below run in order in one pass, with no early return before the QWS switch,
    /// so one change can trigger several reactions. Each UI action runs directly when already on
    /// the dispatcher thread and is otherwise marshalled with `InvokeAsync`.
    /// </summary>
    private async void OnViewModelPropertyChanged(
        object? sender,
        PropertyChangedEventArgs e)
    {
        // A change to any of these five properties can alter who should receive notifications, so
        // the session is resynchronised for each of them.
        if (e.PropertyName is
            nameof(ViewModels.MainWindowViewModel.NotificationAccountKey) or
            nameof(ViewModels.MainWindowViewModel.IsAuthenticationRequired) or
            nameof(ViewModels.MainWindowViewModel.CurrentUserName) or
            nameof(ViewModels.MainWindowViewModel.CanAccessDrawio) or
            nameof(ViewModels.MainWindowViewModel.CanAccessVpn))
        {
            if (Dispatcher.CheckAccess())
                SynchronizeNotificationSession();
            else
                await Dispatcher.InvokeAsync(SynchronizeNotificationSession);
        }

        // `UpdateMatrixPreparationMenu` moves itself onto the dispatcher, so it is called here
        // without an access check.
        if (e.PropertyName is nameof(ViewModels.MainWindowViewModel.MatrixLoadingPercentage) or
            nameof(ViewModels.MainWindowViewModel.IsMatrixInteractionReady))
            UpdateMatrixPreparationMenu();

        // This runs only when Drawio access turns false, not when it is granted. After closing
        // Drawio, the Banking module is shown if the user may see it.
        if (e.PropertyName == nameof(ViewModels.MainWindowViewModel.CanAccessDrawio) &&
            !_viewModel.CanAccessDrawio)
        {
            if (Dispatcher.CheckAccess())
                CloseDrawioForRevocation(withdrewAccess: true);
            else
                await Dispatcher.InvokeAsync(() => CloseDrawioForRevocation(withdrewAccess: true));
            if (_viewModel.CanAccessBanking)
                ActivateBankingModule();
        }

        // VPN permission changes are ignored until `_startupServicesInitialized` is set.
        if (_startupServicesInitialized &&
            e.PropertyName == nameof(ViewModels.MainWindowViewModel.CanAccessVpn))
        {
            if (Dispatcher.CheckAccess())
                await HandleVpnPermissionChangedAsync();
            else
                await Dispatcher.InvokeAsync(() => HandleVpnPermissionChangedAsync()).Task.Unwrap();
        }

        // Maps a withdrawn QWS permission to its entry key. A granted permission, or any other
        // property, gives null, and the method ends.
        var revokedEntry = e.PropertyName switch
        {
            nameof(ViewModels.MainWindowViewModel.CanAccessQwsTreasury) when
                !_viewModel.CanAccessQwsTreasury => "treasury",
            nameof(ViewModels.MainWindowViewModel.CanAccessQwsLegal) when
                !_viewModel.CanAccessQwsLegal => "legal",
            _ => null
        };
        if (revokedEntry is null)
            return;

        // Any pending launch for the entry is cancelled before the entry itself is closed.
        CancelPendingQwsLaunch(revokedEntry);
        if (Dispatcher.CheckAccess())
            await CloseQwsEntryAsync(revokedEntry);
        else
            await Dispatcher.InvokeAsync(() => CloseQwsEntryAsync(revokedEntry)).Task.Unwrap();
    }

    /// <summary>
    /// Stops Drawio access validation and shows only the Banking host and navigation, with only the
    /// Banking button drawn as active.
    /// </summary>
    private void ActivateBankingModule()
    {
        _drawioAccessValidationTimer.Stop();
        BankingModuleHost.Visibility = Visibility.Visible;
        QwsModuleHost.Visibility = Visibility.Collapsed;
        DrawioModuleHost.Visibility = Visibility.Collapsed;
        VpnModuleHost.Visibility = Visibility.Collapsed;
        BankingModuleNavigation.Visibility = Visibility.Visible;
        QwsTreasuryModuleNavigation.Visibility = Visibility.Collapsed;
        QwsLegalModuleNavigation.Visibility = Visibility.Collapsed;
        DrawioModuleNavigation.Visibility = Visibility.Collapsed;
        VpnModuleNavigation.Visibility = Visibility.Collapsed;
        BankingModuleButton.Background = ActiveModuleBrush;
        QwsTreasuryModuleButton.Background = InactiveModuleBrush;
        QwsLegalModuleButton.Background = InactiveModuleBrush;
        DrawioModuleButton.Background = InactiveModuleBrush;
        VpnModuleButton.Background = InactiveModuleBrush;
    }

    /// <summary>
    /// Only the exact ordinal string "treasury" selects Treasury. Any other value, including
    /// "legal" or null, shows the Legal navigation and highlights the Legal button.
    /// </summary>
    private void ActivateQwsModule(string entry)
    {
        _drawioAccessValidationTimer.Stop();
        var treasury = string.Equals(entry, "treasury", StringComparison.Ordinal);
        BankingModuleHost.Visibility = Visibility.Collapsed;
        DrawioModuleHost.Visibility = Visibility.Collapsed;
        VpnModuleHost.Visibility = Visibility.Collapsed;
        BankingModuleNavigation.Visibility = Visibility.Collapsed;
        QwsTreasuryModuleNavigation.Visibility = treasury ? Visibility.Visible : Visibility.Collapsed;
        QwsLegalModuleNavigation.Visibility = treasury ? Visibility.Collapsed : Visibility.Visible;
        DrawioModuleNavigation.Visibility = Visibility.Collapsed;
        VpnModuleNavigation.Visibility = Visibility.Collapsed;
        BankingModuleButton.Background = InactiveModuleBrush;
        QwsTreasuryModuleButton.Background = treasury ? ActiveModuleBrush : InactiveModuleBrush;
        QwsLegalModuleButton.Background = treasury ? InactiveModuleBrush : ActiveModuleBrush;
        DrawioModuleButton.Background = InactiveModuleBrush;
        VpnModuleButton.Background = InactiveModuleBrush;
    }

    /// <summary>
    /// Unlike the other two activators, this one leaves `_drawioAccessValidationTimer` running.
    /// </summary>
    private void ActivateDrawioModule()
    {
        BankingModuleHost.Visibility = Visibility.Collapsed;
        QwsModuleHost.Visibility = Visibility.Collapsed;
        VpnModuleHost.Visibility = Visibility.Collapsed;
        DrawioModuleHost.Visibility = Visibility.Visible;
        BankingModuleNavigation.Visibility = Visibility.Collapsed;
        QwsTreasuryModuleNavigation.Visibility = Visibility.Collapsed;
        QwsLegalModuleNavigation.Visibility = Visibility.Collapsed;
        DrawioModuleNavigation.Visibility = Visibility.Visible;
        VpnModuleNavigation.Visibility = Visibility.Collapsed;
        BankingModuleButton.Background = InactiveModuleBrush;
        QwsTreasuryModuleButton.Background = InactiveModuleBrush;
        QwsLegalModuleButton.Background = InactiveModuleBrush;
        DrawioModuleButton.Background = ActiveModuleBrush;
        VpnModuleButton.Background = InactiveModuleBrush;
    }

    /// <summary>
    /// A frozen brush is read-only, can be shared across threads, and needs no change tracking.
    /// </summary>
    private static Brush CreateFrozenBrush(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    private void OnFieldColumnDragDelta(object sender, DragDeltaEventArgs e)
    {
        // Forwards each drag increment in pixels, so the view model receives many small deltas
        // during one drag.
        _viewModel.ResizeFieldColumn(e.HorizontalChange);
    }

    private void OnBankColumnDragDelta(object sender, DragDeltaEventArgs e)
    {
        // The thumb's `Tag` names the bank column to resize; a thumb without one is ignored.
        if (sender is not Thumb { Tag: BankColumnViewModel column })
            return;

        _viewModel.ResizeBankColumn(column.Id, e.HorizontalChange);
    }

    private void OnColumnDragCompleted(object sender, DragCompletedEventArgs e)
    {
        // Saves column widths once, when the drag ends, rather than on every delta.
        _viewModel.SaveLayoutPreferences();
    }

    /// <summary>
    /// A single click only schedules opening in the browser. If a double click arrives within the
    /// system double-click interval, `OnMatrixCellPreviewMouseLeftButtonDown` cancels this wait.
    /// The `TaskCanceledException` is then swallowed, and an edit begins instead.
    /// </summary>
    private async void OnOpenCell(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: AccessCellViewModel cell })
            return;

        // In history-selection mode, a click opens the cell's history straight away, with no
        // delay.
        if (_viewModel.IsHistorySelectionMode)
        {
            await _viewModel.OpenHistoryFromMatrixAsync(cell);
            return;
        }

        if (!cell.CanOpenInBrowser)
            return;

        // A repeat click on the same cell replaces its earlier pending open, so at most one open
        // is waiting per cell.
        CancelPendingCellClick(cell);
        var cancellation = new CancellationTokenSource();
        _pendingCellClicks[cell] = cancellation;
        try
        {
            await Task.Delay((int)GetDoubleClickTime(), cancellation.Token);
            // Checked again because cancellation can land just after the delay completes.
            if (!cancellation.IsCancellationRequested)
                await _viewModel.OpenCellInBrowserAsync(cell, new WindowInteropHelper(this).Handle);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // The entry is removed only if it still holds this token source; a newer click may
            // already have replaced it.
            if (_pendingCellClicks.GetValueOrDefault(cell) == cancellation)
                _pendingCellClicks.Remove(cell);
            cancellation.Dispose();
        }
    }

    private async void OnMatrixCellPreviewMouseLeftButtonDown(
        object sender,
        MouseButtonEventArgs e)
    {
        // Only the second press of a double click reaches the edit path.
        if (e.ClickCount != 2 || sender is not Button { Tag: AccessCellViewModel cell } button)
            return;

        // Marking the preview event handled also marks the bubbling mouse-down as handled, so the
        // button does not process this press.
        e.Handled = true;
        CancelPendingCellClick(cell);
        await BeginCellEditAsync(cell, button, e.GetPosition(button).X);
    }

    private void CancelPendingCellClick(AccessCellViewModel cell)
    {
        if (_pendingCellClicks.Remove(cell, out var cancellation))
            cancellation.Cancel();
    }

    /// <summary>
    /// Nothing happens without write permission. Inline mode focuses the in-cell `TextBox` when the
    /// view model accepts the edit. Otherwise the editor panel opens, and both scroll offsets are
    /// restored after focusing, keeping the matrix view where it was.
    /// </summary>
    private async Task BeginCellEditAsync(AccessCellViewModel cell, Button button, double clickX)
    {
        if (!_viewModel.CanWriteMatrix)
            return;

        if (_viewModel.EditInCellEnabled)
        {
            if (await _viewModel.BeginInlineEditAsync(cell))
                await FocusInlineCellEditorAsync(cell, clickX);
            return;
        }

        var verticalOffset = MainContentScrollViewer.VerticalOffset;
        var horizontalOffset = MatrixScrollViewer.HorizontalOffset;
        await _viewModel.OpenEditorAsync(cell);
        await FocusEditorFieldAsync(cell.FieldId);
        MainContentScrollViewer.ScrollToVerticalOffset(verticalOffset);
        MatrixScrollViewer.ScrollToHorizontalOffset(horizontalOffset);
    }

    private void OnBankHeaderMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Drag state is cleared on every press, so a drag can only start from the header pressed
        // last.
        _draggedBankColumn = null;
        if (sender is not TextBlock { Tag: BankColumnViewModel column })
            return;

        // In export selection mode a press toggles the column's selection and never starts a drag.
        if (_viewModel.IsExportSelectionMode)
        {
            column.IsExportSelected = !column.IsExportSelected;
            e.Handled = true;
            return;
        }

        if (!_viewModel.CanReorderMatrix)
            return;

        _matrixDragStart = e.GetPosition(this);
        _draggedBankColumn = column;
    }

    /// <summary>
    /// The drag starts once the pointer moves the system minimum distance on either axis from
    /// `_matrixDragStart`.
    /// </summary>
    private bool MatrixDragThresholdReached(MouseEventArgs e)
    {
        var position = e.GetPosition(this);
        return Math.Abs(position.X - _matrixDragStart.X) >= SystemParameters.MinimumHorizontalDragDistance ||
               Math.Abs(position.Y - _matrixDragStart.Y) >= SystemParameters.MinimumVerticalDragDistance;
    }

    private void OnBankHeaderDrag(object sender, MouseEventArgs e)
    {
        // A drag needs the left button still down, on the same column that was pressed, with
        // reordering allowed and the threshold passed.
        if (e.LeftButton != MouseButtonState.Pressed ||
            sender is not TextBlock { Tag: BankColumnViewModel column } ||
            !ReferenceEquals(_draggedBankColumn, column) ||
            !_viewModel.CanReorderMatrix ||
            !MatrixDragThresholdReached(e))
        {
            return;
        }

        // `DoDragDrop` blocks until the drop finishes. `OnBankHeaderDrop` therefore still sees
        // `_draggedBankColumn` set, and `finally` clears it afterwards.
        try { DragDrop.DoDragDrop(sender as DependencyObject, column, DragDropEffects.Move); }
        finally { _draggedBankColumn = null; }
        e.Handled = true;
    }

    private void OnBankHeaderDrop(object sender, DragEventArgs e)
    {
        // Only data that is the very column this window started dragging is accepted; drops from
        // elsewhere are ignored.
        if (e.Data.GetData(typeof(BankColumnViewModel)) is not BankColumnViewModel source ||
            !ReferenceEquals(source, _draggedBankColumn) ||
            sender is not FrameworkElement { Tag: BankColumnViewModel target })
        {
            return;
        }
        _viewModel.ReorderBankColumns(source, target);
        e.Handled = true;
    }

    /// <summary>
    /// Export mode toggles the block's selection, except when the press lands inside a `CheckBox`,
    /// which handles its own toggle. Otherwise the mouse is captured so the matching mouse-up
    /// returns to this header.
    /// </summary>
    private void OnCompanyHeaderMouseDown(object sender, MouseButtonEventArgs e)
    {
        _draggedCompanyBlock = null;
        if (_viewModel.IsExportSelectionMode)
        {
            if (FindVisualAncestor<CheckBox>(e.OriginalSource as DependencyObject) is not null)
                return;
            if (sender is FrameworkElement { Tag: AccessBlockViewModel selectedBlock })
                selectedBlock.IsExportSelected = !selectedBlock.IsExportSelected;
            e.Handled = true;
            return;
        }
        if (!_viewModel.CanReorderMatrix ||
            sender is not FrameworkElement { Tag: AccessBlockViewModel block })
        {
            return;
        }
        _matrixDragStart = e.GetPosition(this);
        _draggedCompanyBlock = block;
        ((UIElement)sender).CaptureMouse();
        e.Handled = true;
    }

    /// <summary>
    /// A press and release without a drag toggles expansion. After a drag, `_draggedCompanyBlock`
    /// is already null, so nothing toggles.
    /// </summary>
    private void OnCompanyHeaderMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement header ||
            _draggedCompanyBlock is not { } block)
        {
            return;
        }

        _draggedCompanyBlock = null;
        header.ReleaseMouseCapture();
        block.IsExpanded = !block.IsExpanded;
        e.Handled = true;
    }

    private void OnCompanyHeaderDrag(object sender, MouseEventArgs e)
    {
        // Uses the same drag conditions as bank headers, applied to company blocks.
        if (e.LeftButton != MouseButtonState.Pressed ||
            sender is not FrameworkElement { Tag: AccessBlockViewModel block } ||
            !ReferenceEquals(_draggedCompanyBlock, block) ||
            !_viewModel.CanReorderMatrix ||
            !MatrixDragThresholdReached(e))
        {
            return;
        }

        ((UIElement)sender).ReleaseMouseCapture();
        // Capture is released just before the modal drag, and the block is cleared afterwards, so
        // the later mouse-up does not toggle expansion.
        try { DragDrop.DoDragDrop(sender as DependencyObject, block, DragDropEffects.Move); }
        finally { _draggedCompanyBlock = null; }
        e.Handled = true;
    }

    private void OnCompanyHeaderDrop(object sender, DragEventArgs e)
    {
        // Only the block dragged from this window is accepted as the source.
        if (e.Data.GetData(typeof(AccessBlockViewModel)) is not AccessBlockViewModel source ||
            !ReferenceEquals(source, _draggedCompanyBlock) ||
            sender is not FrameworkElement { Tag: AccessBlockViewModel target })
        {
            return;
        }
        _viewModel.ReorderCompanyBlocks(source, target);
        e.Handled = true;
    }

    /// <summary>
    /// Waiting at `Loaded` priority lets the inline editor be generated and laid out before it is
    /// searched for by `Tag`. The click X is clamped to the editor, for example width 120 and click
    /// 150 give 119. A click past the last character puts the caret at the end.
    /// </summary>
    private async Task FocusInlineCellEditorAsync(AccessCellViewModel cell, double clickX)
    {
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);
        var editor = FindVisualDescendant<TextBox>(this, candidate => ReferenceEquals(candidate.Tag, cell));
        if (editor is null)
            return;

        editor.Focus();
        editor.UpdateLayout();
        var text = editor.Text ?? string.Empty;
        var x = Math.Clamp(
            clickX,
            0d,
            Math.Max(0d, editor.ActualWidth - 1d));
        var selectionEnd = editor.GetRectFromCharacterIndex(text.Length, true);
        if (text.Length == 0 || (!selectionEnd.IsEmpty && x >= selectionEnd.Left))
        {
            editor.CaretIndex = text.Length;
            return;
        }

        // Hit-tests at the vertical middle of the editor; a result of -1 also puts the caret at
        // the end.
        var caret = editor.GetCharacterIndexFromPoint(
            new Point(x, editor.ActualHeight / 2),
            snapToText: true);
        editor.CaretIndex = caret >= 0 ? caret : text.Length;
    }

    private async void OnInlineCellPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Only Enter commits; other keys reach the `TextBox` as usual.
        if (e.Key != Key.Enter ||
            sender is not TextBox { Tag: AccessCellViewModel cell })
            return;

        e.Handled = true;
        await _viewModel.CommitInlineEditAsync(cell);
    }

    private async void OnInlineCellLostKeyboardFocus(
        object sender,
        KeyboardFocusChangedEventArgs e)
    {
        if (sender is not TextBox { Tag: AccessCellViewModel cell })
            return;

        // The edit is committed on focus loss only while the view model still reports this cell as
        // the one being edited.
        if (ReferenceEquals(_viewModel.InlineEditingCell, cell))
            await _viewModel.CommitInlineEditAsync(cell);
    }

    private async void OnBeginHistorySelection(object sender, RoutedEventArgs e)
    {
        // Enters selection mode and opens the currently selected history record at once.
        _viewModel.BeginHistorySelection();
        await _viewModel.OpenSelectedHistoryRecordAsync();
    }

    private async void OnHistoryRecordSelectionChanged(
        object sender,
        SelectionChangedEventArgs e)
    {
        // Selection changes are ignored while history is loading or closed.
        if (_viewModel.IsHistoryLoading || !_viewModel.IsHistoryOpen)
            return;

        await _viewModel.OpenSelectedHistoryRecordAsync();
    }

    private void OnToggleExportEntity(object sender, MouseButtonEventArgs e)
    {
        if (!_viewModel.IsExportSelectionMode ||
            sender is not TextBlock { Tag: object entity })
            return;

        // Toggles export selection for the three matrix entity types. Any other tag leaves the
        // event unhandled.
        switch (entity)
        {
            case AccessBlockViewModel block:
                block.IsExportSelected = !block.IsExportSelected;
                break;
            case BankColumnViewModel column:
                column.IsExportSelected = !column.IsExportSelected;
                break;
            case AccessRowViewModel row:
                row.IsExportSelected = !row.IsExportSelected;
                break;
            default:
                return;
        }
        e.Handled = true;
    }

    private void OnMatrixCellPreviewMouseRightButtonDown(
        object sender,
        MouseButtonEventArgs e)
    {
        // Any earlier placeholder menu is closed first, so at most one is tracked.
        if (sender is not Border { Tag: AccessCellViewModel cell })
            return;

        e.Handled = true;
        CloseMatrixPreparationMenu();

        var menu = new ContextMenu
        {
            Placement = PlacementMode.MousePoint,
            PlacementTarget = sender as UIElement
        };
        // While the matrix is not ready, the menu gets one disabled item, stored with the cell so
        // it can be filled in once loading finishes.
        if (!_viewModel.IsMatrixInteractionReady)
        {
            var loadingItem = new MenuItem { IsEnabled = false };
            menu.Items.Add(loadingItem);
            _matrixPreparationMenu = menu;
            _matrixPreparationMenuItem = loadingItem;
            _matrixPreparationCell = cell;
            menu.Closed += OnMatrixPreparationMenuClosed;
            UpdateMatrixPreparationMenu();
        }
        else
        {
            PopulateMatrixContextMenu(menu, cell);
        }
        menu.IsOpen = true;
    }

    /// <summary>
    /// Marshals itself at `DataBind` priority when called off the UI thread, and does nothing
    /// without a tracked placeholder. While not ready, it rewrites the header with the current
    /// percentage. Once ready, it swaps in the real items in the still-open menu and stops tracking
    /// it.
    /// </summary>
    private void UpdateMatrixPreparationMenu()
    {
        if (!Dispatcher.CheckAccess())
        {
            _ = Dispatcher.BeginInvoke(UpdateMatrixPreparationMenu, DispatcherPriority.DataBind);
            return;
        }

        if (_matrixPreparationMenu is not { } menu ||
            _matrixPreparationMenuItem is not { } item ||
            _matrixPreparationCell is not { } cell)
        {
            return;
        }

        if (!_viewModel.IsMatrixInteractionReady)
        {
            item.Header = App.LocalizationService.Localization.Get(
                "MatrixActionsPreparing",
                _viewModel.MatrixLoadingPercentage);
            return;
        }

        menu.Items.Clear();
        PopulateMatrixContextMenu(menu, cell);
        menu.Closed -= OnMatrixPreparationMenuClosed;
        _matrixPreparationMenu = null;
        _matrixPreparationMenuItem = null;
        _matrixPreparationCell = null;
    }

    /// <summary>
    /// Copy and Open in browser appear only when the cell allows them; History is always added.
    /// </summary>
    private void PopulateMatrixContextMenu(ContextMenu menu, AccessCellViewModel cell)
    {
        if (cell.CanCopy)
        {
            var copyItem = new MenuItem
            {
                Header = App.LocalizationService.Localization.Get("CopyToClipboard"),
                Tag = cell
            };
            copyItem.Click += OnCopyCell;
            menu.Items.Add(copyItem);
        }

        if (cell.CanOpenInBrowser)
        {
            var browserItem = new MenuItem
            {
                Header = App.LocalizationService.Localization.Get("OpenInBrowser"),
                Tag = cell
            };
            browserItem.Click += OnOpenCellInBrowser;
            menu.Items.Add(browserItem);
        }

        var historyItem = new MenuItem
        {
            Header = App.LocalizationService.Localization.Get("History"),
            Tag = cell
        };
        historyItem.Click += OnOpenCellHistory;
        menu.Items.Add(historyItem);
    }

    private void OnMatrixPreparationMenuClosed(object? sender, RoutedEventArgs e)
    {
        CloseMatrixPreparationMenu();
    }

    /// <summary>
    /// The `Closed` handler is detached before closing the menu, so closing it does not re-enter
    /// this method.
    /// </summary>
    private void CloseMatrixPreparationMenu()
    {
        if (_matrixPreparationMenu is { } menu)
        {
            menu.Closed -= OnMatrixPreparationMenuClosed;
            if (menu.IsOpen)
                menu.IsOpen = false;
        }
        _matrixPreparationMenu = null;
        _matrixPreparationMenuItem = null;
        _matrixPreparationCell = null;
    }

    private async void OnCopyCell(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: AccessCellViewModel cell })
            return;

        // The menu item's `Tag` carries the cell chosen when the menu was built.
        await _viewModel.CopyMatrixCellAsync(cell);
    }

    private async void OnOpenCellInBrowser(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: AccessCellViewModel cell })
            return;

        // Unlike `OnOpenCell`, the menu opens the cell at once, with no double-click delay.
        await _viewModel.OpenCellInBrowserAsync(cell, new WindowInteropHelper(this).Handle);
    }
}
