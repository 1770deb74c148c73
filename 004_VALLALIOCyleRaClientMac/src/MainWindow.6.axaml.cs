using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;

namespace VALLALIO.CyleRa.Client.Mac;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The window keeps the platform's own title bar, opens centred, and cannot shrink below the
    /// size at which the entry list, the editor and the history still fit side by side.
    /// </summary>
    private void InitializeChromeRobustness()
    {
        SystemDecorations = SystemDecorations.Full;
        ExtendClientAreaToDecorationsHint = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        MinWidth = 960;
        MinHeight = 600;
    }

    private void InitializeItemTemplates()
    {
        EntryList.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildSummaryItem());
        EditorFieldList.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildFieldRow());
        HistoryDiffList.ItemTemplate = new FuncDataTemplate<object>((_, _) => new StackPanel
        {
            Margin = new(0, 4),
            Children =
            {
                BuildLabelItem(),
                new TextBlock { FontSize = 12, [!TextBlock.TextProperty] = new Binding("ChangeText") }
            }
        });
    }
}
