/*
 * Builds, in code rather than markup, the item templates the window's lists use for activity rows,
 * cards and notices. Each static template calls a builder that creates a fresh control tree. In
 * that tree, text blocks bind by property name to the data context the list assigns, so item
 * objects need to expose those names. The builders share BoundText for bindings and DividerBrush
 * for the bottom rule drawn under activity rows and notices.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace VALLALIO.CyleRa.Client.Mac;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Both lambda arguments are discarded, so every item gets the same layout whatever its
    /// content.
    /// </summary>
    internal static readonly FuncDataTemplate<object> ActivityRowTemplate = new((_, _) => BuildActivityRow());

    internal static readonly FuncDataTemplate<object> CardItemTemplate = new((_, _) => BuildCardItem());

    internal static readonly FuncDataTemplate<object> NoticeItemTemplate = new((_, _) => BuildNoticeItem());

    /// <summary>
    /// A new brush is created on each call, so each border gets its own instance of the same color.
    /// </summary>
    private static IBrush DividerBrush() => new ImmutableSolidColorBrush(Color.FromUInt32(0xFFE5EAF2));

    private static TextBlock BoundText(string path)
    {
        var textBlock = new TextBlock();
        // A path-only binding resolves against the control's DataContext, which the list sets to
        // each item.
        textBlock.Bind(TextBlock.TextProperty, new Binding(path));
        return textBlock;
    }

    private static Control BuildActivityRow()
    {
        // The four fixed columns total 150+220+240+180 = 790 pixels; the star column gives Details
        // whatever width remains beyond that.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(150, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(220, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(240, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(180, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star))
            }
        };

        // Time stays in column 0 by default, so it needs no SetColumn call, and it is neither
        // trimmed nor wrapped.
        var time = BoundText("Time");
        grid.Children.Add(time);

        var user = BoundText("User");
        Grid.SetColumn(user, 1);
        // An ellipsis keeps long names inside the fixed 220-pixel column.
        user.TextTrimming = TextTrimming.CharacterEllipsis;
        grid.Children.Add(user);

        var device = BoundText("Device");
        Grid.SetColumn(device, 2);
        device.TextTrimming = TextTrimming.CharacterEllipsis;
        grid.Children.Add(device);

        var action = BoundText("Action");
        Grid.SetColumn(action, 3);
        action.FontWeight = FontWeight.SemiBold;
        grid.Children.Add(action);

        var details = BoundText("Details");
        Grid.SetColumn(details, 4);
        // Details wraps instead of trimming, so long text makes the row taller rather than being
        // cut.
        details.TextWrapping = TextWrapping.Wrap;
        grid.Children.Add(details);

        // Only the bottom edge gets a 1-pixel line, dividing consecutive rows.
        return new Border
        {
            BorderBrush = DividerBrush(),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(10),
            Child = grid
        };
    }

    private static Control BuildCardItem()
    {
        // Cards have no border, unlike the other two templates; the margin alone separates them.
        var panel = new StackPanel
        {
            Margin = new Thickness(12, 9, 12, 9),
            Spacing = 3
        };

        var title = BoundText("Title");
        title.FontWeight = FontWeight.SemiBold;
        panel.Children.Add(title);

        var subtitle = BoundText("Subtitle");
        subtitle.FontSize = 12;
        panel.Children.Add(subtitle);

        var detail = BoundText("Detail");
        detail.FontSize = 11;
        // Detail and Meta use size 11 with their own foreground colors, below Subtitle's 12.
        detail.Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF657086));
        panel.Children.Add(detail);

        var meta = BoundText("Meta");
        meta.FontSize = 11;
        meta.Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF8792A5));
        panel.Children.Add(meta);

        return panel;
    }

    private static Control BuildNoticeItem()
    {
        var panel = new StackPanel
        {
            Spacing = 3
        };

        var title = BoundText("Title");
        title.FontWeight = FontWeight.SemiBold;
        panel.Children.Add(title);

        var message = BoundText("Message");
        message.Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF536078));
        message.TextWrapping = TextWrapping.Wrap;
        panel.Children.Add(message);

        // Padding is vertical only, so notice text lines up with the list's left edge.
        return new Border
        {
            BorderBrush = DividerBrush(),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0, 10, 0, 10),
            Child = panel
        };
    }
}
