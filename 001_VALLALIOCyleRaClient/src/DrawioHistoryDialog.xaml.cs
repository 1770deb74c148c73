/*
 * Shows a diagram's saved versions: the caller's name and version list bind directly to the title
 * text and the grid, and the close button ends the dialog.
 */
using System.Windows;
using VALLALIO.CyleRa.Contracts;

namespace VALLALIO.CyleRa.Client;

public partial class DrawioHistoryDialog : Window
{
    public DrawioHistoryDialog(string diagramName, IReadOnlyList<DrawioDiagramHistoryVersionDto> versions)
    {
        InitializeComponent();
        Title = App.LocalizationService.Localization.Get("DrawioHistoryTitle");
        DiagramTitle.Text = diagramName;
        HistoryGrid.ItemsSource = versions;
    }

    private void OnClose(object sender, RoutedEventArgs e)
        => Close();
}
