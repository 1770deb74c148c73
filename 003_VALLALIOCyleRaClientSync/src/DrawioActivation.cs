/*
 * Builds and reads the custom-scheme URI that opens one draw.io diagram, and names the realtime
 * connection states. Parse accepts only the exact form UriFor produces and returns null otherwise.
 */
namespace VALLALIO.CyleRa.Client.Sync;

public enum DrawioRealtimeConnectionState
{
	Offline,
	Connecting,
	Connected,
	Reconnecting,
	WaitingToReconnect
}

/// <summary>The activation URI that opens one diagram: vallalio-cylera://drawio/{id}.</summary>
public static class DrawioActivation
{
	public static string UriFor(Guid diagramId) => $"vallalio-cylera://drawio/{diagramId:D}";

	/// <summary>
	/// The last comparison rejects paths that parse as a Guid but are not canonical, such as
	/// upper-case hex digits.
	/// </summary>
	public static Guid? Parse(string? argument) =>
		Uri.TryCreate(argument, UriKind.Absolute, out var uri)
		&& uri.Scheme == "vallalio-cylera"
		&& uri.Host == "drawio"
		&& string.IsNullOrEmpty(uri.Query)
		&& string.IsNullOrEmpty(uri.Fragment)
		&& string.IsNullOrEmpty(uri.UserInfo)
		&& uri.IsDefaultPort
		&& Guid.TryParseExact(uri.AbsolutePath.TrimStart('/'), "D", out var id)
		&& id != Guid.Empty
		&& uri.AbsolutePath == $"/{id:D}"
			? id : null;
}
