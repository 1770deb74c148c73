/*
 * A modal sign-in window built in code: a fixed-width form with a user name box, a masked password
 * box and Sign in and Cancel buttons. ShowAsync opens it over an owner window, and the returned
 * task completes when the window closes, carrying whatever Close received.
 */
using Avalonia.Controls;
using Avalonia.Layout;

namespace VALLALIO.CyleRa.Client.Mac;

/// <summary>Asks for a user name and password; null when dismissed.</summary>
public sealed class LoginDialog : Window
{
    private readonly TextBox _username = new() { Watermark = "User name" };
    private readonly TextBox _password = new() { Watermark = "Password", PasswordChar = '●' };

    private LoginDialog(string title, string? message, string username)
    {
        Title = title;
        Width = 360;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        _username.Text = username;
        var ok = new Button { Content = "Sign in", IsDefault = true };
        ok.Classes.Add("primary");
        // Null box text is turned into an empty string, so a returned pair never holds null. An
        // empty user name or password is still returned as entered; the dialog does not refuse it.
        ok.Click += (_, _) => Close((_username.Text ?? string.Empty, _password.Text ?? string.Empty));
        var cancel = new Button { Content = "Cancel", IsCancel = true };
        cancel.Classes.Add("secondary");
        cancel.Click += (_, _) => Close(null);
        var panel = new StackPanel { Margin = new(16), Spacing = 8 };
        // The message line appears only when a non-empty message is given, so a plain sign-in
        // shows just the two boxes and the buttons.
        if (!string.IsNullOrEmpty(message))
        {
            panel.Children.Add(new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        }

        panel.Children.Add(_username);
        panel.Children.Add(_password);
        panel.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Children = { cancel, ok }
        });
        Content = panel;
        // Focus goes to the user name box when none was prefilled, and otherwise to the password
        // box, so a returning user only types the password.
        Opened += (_, _) => (string.IsNullOrEmpty(username) ? _username : _password).Focus();
    }

    public static Task<(string Username, string Password)?> ShowAsync(Window owner, string title, string? message, string username) =>
        new LoginDialog(title, message, username).ShowDialog<(string Username, string Password)?>(owner);
}
