/*
 * Builds, in code rather than markup, the visual template for one record field, alongside two
 * small row types used for record and setting lists. The field row is a two-column grid: a caption
 * on the left, and on the right the editors, a copy button, a required-field error and a
 * sync-conflict banner with two resolution buttons. Plain bindings resolve against the row's own
 * DataContext, which the caller assigns. WindowContextBinding instead reaches the window's
 * DataContext for edit and copy permission. Button clicks go to the window's OnCopyField,
 * OnAcceptServerConflict and OnKeepLocalConflict handlers.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using VALLALIO.CyleRa.Contracts.VaultRecords;
using VALLALIO.CyleRa.Client.Core;
using VALLALIO.CyleRa.Client.Sync;

namespace VALLALIO.CyleRa.Client.Mac;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Wraps a cached record for list display. AllowsInlineValueDisplay is false only for Note and
    /// CardPayment records. When Record is null, both comparisons see a null type, so the result is
    /// true.
    /// </summary>
    public sealed class RecordSummary(CachedVaultRecord record)
    {
        public CachedVaultRecord? Record { get; } = record;

        public bool AllowsInlineValueDisplay =>
            Record?.Type != VaultRecordType.Note &&
            Record?.Type != VaultRecordType.CardPayment;
    }

    /// <summary>
    /// Immutable label and value pair for a read-only settings list.
    /// </summary>
    public sealed class SettingRow(string label, string value)
    {
        public string Label { get; } = label;
        public string Value { get; } = value;
    }

    /// <summary>
    /// Prefixes the path with "DataContext." and resolves it from the nearest ancestor Window, so
    /// "CanEdit" becomes DataContext.CanEdit on the window. This lets controls inside a row follow
    /// window-level state while their own DataContext stays the field item.
    /// </summary>
    private static Binding WindowContextBinding(string path) =>
        new("DataContext." + path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
        };

    /// <summary>
    /// Returns a fresh control tree on each call and sets no DataContext, so every binding stays
    /// inactive until the caller assigns a field item. Layout: three Auto rows (editor, error,
    /// conflict) and a fixed 250-unit caption column beside a star-sized value column.
    /// </summary>
    private Control BuildFieldRow()
    {
        // A one-unit bottom border only, which draws a separator between stacked rows.
        var root = new Border
        {
            BorderBrush = new ImmutableSolidColorBrush(0xFFE5EAF2),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0, 10, 0, 14)
        };

        var layout = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            ColumnDefinitions = new ColumnDefinitions("250,*")
        };
        root.Child = layout;

        // Field caption, required mark and hints
        var captionPanel = new StackPanel { Spacing = 3, Margin = new Thickness(0, 5, 18, 0) };
        // Without a row set, the caption sits in grid row 0 beside the editors. The error and
        // conflict rows therefore leave the caption column empty.
        Grid.SetColumn(captionPanel, 0);
        layout.Children.Add(captionPanel);

        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        captionPanel.Children.Add(titleRow);

        var label = new TextBlock { FontWeight = FontWeight.SemiBold };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        titleRow.Children.Add(label);

        var requiredMark = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFFB54708),
            Text = "●"
        };
        requiredMark.Bind(Visual.IsVisibleProperty, new Binding("IsRequired"));
        titleRow.Children.Add(requiredMark);

        var hint = new TextBlock { FontSize = 11, Foreground = new ImmutableSolidColorBrush(0xFF8792A5) };
        hint.Bind(TextBlock.TextProperty, new Binding("Hint"));
        captionPanel.Children.Add(hint);

        var typeLabel = new TextBlock { FontSize = 11, Foreground = new ImmutableSolidColorBrush(0xFF8792A5) };
        typeLabel.Bind(TextBlock.TextProperty, new Binding("TypeLabel"));
        captionPanel.Children.Add(typeLabel);

        // Value editors and copy button
        var valueGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        Grid.SetColumn(valueGrid, 1);
        layout.Children.Add(valueGrid);

        // The plain and secret editors share the same cell and both bind Value two-way, so typing
        // in either updates the same property. Which one shows depends only on the IsPlainText and
        // IsSecret flags. If both are true they overlap; if neither is, the cell is empty.
        var plainEditor = new TextBox();
        Grid.SetColumn(plainEditor, 0);
        plainEditor.Bind(TextBox.TextProperty, new Binding("Value") { Mode = BindingMode.TwoWay });
        plainEditor.Bind(InputElement.IsEnabledProperty, WindowContextBinding("CanEdit"));
        plainEditor.Watermark = "Введите значение";
        plainEditor.Bind(Visual.IsVisibleProperty, new Binding("IsPlainText"));
        valueGrid.Children.Add(plainEditor);

        var secretEditor = new TextBox();
        Grid.SetColumn(secretEditor, 0);
        secretEditor.Bind(TextBox.TextProperty, new Binding("Value") { Mode = BindingMode.TwoWay });
        secretEditor.Bind(InputElement.IsEnabledProperty, WindowContextBinding("CanEdit"));
        // PasswordChar masks only the display; the bound Value still holds the real text.
        secretEditor.PasswordChar = '●';
        secretEditor.Watermark = "Введите секретное значение";
        secretEditor.Bind(Visual.IsVisibleProperty, new Binding("IsSecret"));
        valueGrid.Children.Add(secretEditor);

        var copyButton = new Button
        {
            Margin = new Thickness(8, 0, 0, 0),
            Content = "Копировать"
        };
        Grid.SetColumn(copyButton, 1);
        copyButton.Classes.Add("secondary");
        copyButton.Click += OnCopyField;
        // Unlike the editors, the copy button is gated by the window's CanCopy rather than
        // CanEdit.
        copyButton.Bind(InputElement.IsEnabledProperty, WindowContextBinding("CanCopy"));
        valueGrid.Children.Add(copyButton);

        // Validation message
        var requiredError = new TextBlock
        {
            Margin = new Thickness(0, 5, 0, 0),
            Foreground = new ImmutableSolidColorBrush(0xFFC4320A),
            FontSize = 11,
            Text = "Обязательное поле не может быть пустым."
        };
        // Row 1, value column only, so the message lines up under the editor and not under the
        // caption.
        Grid.SetRow(requiredError, 1);
        Grid.SetColumn(requiredError, 1);
        requiredError.Bind(Visual.IsVisibleProperty, new Binding("ShowRequiredError"));
        layout.Children.Add(requiredError);

        // Sync conflict banner
        var conflictBanner = new Border
        {
            Margin = new Thickness(0, 8, 0, 0),
            Padding = new Thickness(12),
            Background = new ImmutableSolidColorBrush(0xFFFFF3E0),
            CornerRadius = new CornerRadius(8)
        };
        // Row 2, below any required-field error. Both can be visible at once because their flags
        // are independent.
        Grid.SetRow(conflictBanner, 2);
        Grid.SetColumn(conflictBanner, 1);
        conflictBanner.Bind(Visual.IsVisibleProperty, new Binding("HasConflict"));
        layout.Children.Add(conflictBanner);

        var conflictGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        conflictBanner.Child = conflictGrid;

        var conflictText = new StackPanel { Spacing = 3 };
        conflictGrid.Children.Add(conflictText);

        conflictText.Children.Add(new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFF93370D),
            FontWeight = FontWeight.SemiBold,
            Text = "Конфликт изменений"
        });

        var conflictMessage = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFFB54708),
            FontSize = 11
        };
        conflictMessage.Bind(TextBlock.TextProperty, new Binding("ConflictMessage"));
        conflictMessage.TextWrapping = TextWrapping.Wrap;
        conflictText.Children.Add(conflictMessage);

        var conflictActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        Grid.SetColumn(conflictActions, 1);
        conflictGrid.Children.Add(conflictActions);

        // Neither conflict button has an IsEnabled binding, so they stay clickable whenever the
        // banner is visible, regardless of CanEdit.
        var acceptServerButton = new Button { Content = "Принять сервер" };
        acceptServerButton.Classes.Add("secondary");
        acceptServerButton.Click += OnAcceptServerConflict;
        conflictActions.Children.Add(acceptServerButton);

        var keepLocalButton = new Button { Content = "Оставить моё" };
        keepLocalButton.Classes.Add("primary");
        keepLocalButton.Click += OnKeepLocalConflict;
        conflictActions.Children.Add(keepLocalButton);

        return root;
    }
}
