/*
 * Checks that a string is an absolute HTTPS URI with a host and no user information, and wraps it
 * in a record whose Hostname is the IDN host.
 */
namespace VALLALIO.CyleRa.Client.Sync;

/// <summary>An absolute HTTPS address with a host and no user information.</summary>
public sealed record SafeHttpsLink(Uri Uri)
{
    public string Hostname => Uri.IdnHost;

    public static bool TryCreate(string? value, out SafeHttpsLink link)
    {
        // The link is null whenever TryCreate returns false, so callers read it only after a true
        // result.
        link = null!;
        if (string.IsNullOrWhiteSpace(value)
            || !Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || string.IsNullOrEmpty(uri.Host)
            || !string.IsNullOrEmpty(uri.UserInfo))
        {
            return false;
        }

        link = new SafeHttpsLink(uri);
        return true;
    }
}
