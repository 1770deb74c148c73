/*
 * Prompts for a diagram name in a dialog. Confirm stays disabled while the text is empty or
 * whitespace, Escape cancels, and DiagramName returns the trimmed text.
 */
using System.Windows;
using System.Windows.Input;

namespace VALLALIO.CyleRa.Client;

public partial class DrawioNameDialog : Window
{
    public DrawioNameDialog(string title, string initialName = "")
    {
        InitializeComponent();
        Title = title;
        DialogTitle.Text = title;
        NameTextBox.Text = initialName;
        // Focus and selection wait for Loaded so the text box can take focus; selecting all lets
        // typing replace the initial name.
        Loaded += (_, _) =>
        {
            NameTextBox.Focus();
            NameTextBox.SelectAll();
        };
        // Run once in the constructor because the initial name defaults to empty, which must start
        // with Confirm disabled.
        UpdateConfirmState();
    }

    /// <summary>
    /// Trimmed, so "  Plan " yields "Plan".
    /// </summary>
    public string DiagramName => NameTextBox.Text.Trim();

    private void OnNameChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        UpdateConfirmState();
    }

    private void UpdateConfirmState()
    {
        ConfirmButton.IsEnabled = !string.IsNullOrWhiteSpace(NameTextBox.Text);
    }

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        // This guard keeps a blank name from ever confirming the dialog.
        if (!ConfirmButton.IsEnabled)
            return;

        DialogResult = true;
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
            return;

        // Setting DialogResult closes a dialog shown with ShowDialog and returns false to the
        // caller.
        DialogResult = false;
        e.Handled = true;
    }
}
