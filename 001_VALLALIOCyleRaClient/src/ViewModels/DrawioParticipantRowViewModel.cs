/*
 * A participant row whose DisplayText joins the name and role with a middle dot.
 */
namespace VALLALIO.CyleRa.Client.ViewModels;

public sealed record DrawioParticipantRowViewModel(Guid ParticipantId, string DisplayName, string RoleDisplay, DateTimeOffset LastSeenAtUtc)
{
    public string DisplayText => DisplayName + " · " + RoleDisplay;
}
