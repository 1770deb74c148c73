/*
 * Maps a notification destination to an activation URI and back. ToUri covers three registered
 * modules and throws for anything else. Parse tries a strict banking-access URI first, then drawio
 * activation, then the fixed vpn URI, and returns null when none match.
 */
namespace VALLALIO.CyleRa.Client.Sync;

public sealed record NotificationTarget(
	string Module,
	Guid? ObjectId = null,
	Guid? FieldId = null)
{
	/// <summary>
	/// Missing or empty ids make a target unregistered. A vpn target is valid only without an
	/// object id.
	/// </summary>
	public string ToUri() => Module switch
	{
		"drawio" when ObjectId is { } id && id != Guid.Empty => DrawioActivation.UriFor(id),
		"banking-access" when ObjectId is { } objectId
			&& objectId != Guid.Empty
			&& FieldId is { } fieldId
			&& fieldId != Guid.Empty
			=> $"vallalio-cylera://banking-access/{objectId:D}/{fieldId:D}",
		"vpn" when ObjectId is null => "vallalio-cylera://vpn/open",
		_ => throw new ArgumentException("Unregistered notification target.")
	};

	public static NotificationTarget? Parse(string? argument)
	{
		if (Uri.TryCreate(argument, UriKind.Absolute, out var banking)
			&& banking.Scheme == "vallalio-cylera"
			&& banking.Host == "banking-access"
			&& string.IsNullOrEmpty(banking.Query)
			&& string.IsNullOrEmpty(banking.Fragment)
			&& string.IsNullOrEmpty(banking.UserInfo)
			&& banking.IsDefaultPort)
		{
			var parts = banking.AbsolutePath.Split(
				'/',
				StringSplitOptions.RemoveEmptyEntries);

			// The path must be exactly two non-empty GUIDs in lowercase hyphenated form. The final
			// comparison rejects uppercase hex or doubled slashes that the split would tolerate.
			if (parts.Length == 2
				&& Guid.TryParseExact(parts[0], "D", out var objectId)
				&& objectId != Guid.Empty
				&& Guid.TryParseExact(parts[1], "D", out var fieldId)
				&& fieldId != Guid.Empty
				&& banking.AbsolutePath == $"/{objectId:D}/{fieldId:D}")
			{
				return new("banking-access", objectId, fieldId);
			}
		}

		if (DrawioActivation.Parse(argument) is { } drawio) return new("drawio", drawio);
		// The vpn target matches only this exact URI text, ignoring case.
		return string.Equals(
			argument,
			"vallalio-cylera://vpn/open",
			StringComparison.OrdinalIgnoreCase)
			? new("vpn") : null;
	}
}
