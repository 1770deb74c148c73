/*
 * Builds, in code, the two controls that display list entries: a single line bound to DisplayName,
 * and a three-line stack bound to Title, Subtitle and Detail. The bindings are resolved against
 * whatever DataContext each control receives, so the bound objects must expose properties with
 * those names.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using VALLALIO.CyleRa.Client.Sync;
using VALLALIO.CyleRa.Contracts;

namespace VALLALIO.CyleRa.Client.Mac;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Has no fixed text and only shows the bound DisplayName.
    /// </summary>
    private static Control BuildLabelItem() =>
        new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("DisplayName")
        };

    private static Control BuildSummaryItem()
    {
        var panel = new StackPanel
        {
            Margin = new Thickness(12, 9, 12, 9),
            Spacing = 3
        };

        // Ellipsis trimming keeps a long title from overflowing the panel's width.
        panel.Children.Add(new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            [!TextBlock.TextProperty] = new Binding("Title"),
            TextTrimming = TextTrimming.CharacterEllipsis
        });

        // The subtitle and detail lines use successively smaller font sizes and fixed opaque ARGB
        // brushes.
        panel.Children.Add(new TextBlock
        {
            FontSize = 12,
            Foreground = new ImmutableSolidColorBrush(0xFF657086),
            [!TextBlock.TextProperty] = new Binding("Subtitle")
        });

        panel.Children.Add(new TextBlock
        {
            FontSize = 11,
            Foreground = new ImmutableSolidColorBrush(0xFF8792A5),
            [!TextBlock.TextProperty] = new Binding("Detail")
        });

        return panel;
    }
}
