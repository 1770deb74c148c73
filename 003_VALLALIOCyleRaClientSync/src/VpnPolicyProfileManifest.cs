/*
 * Describes one profile in a policy lease; Engine defaults to "singBox".
 */
namespace VALLALIO.CyleRa.Client.Sync;

public sealed record VpnPolicyProfileManifest(
    Guid ProfileId,
    string Name,
    long Revision,
    string SourceUrlSha256,
    string Engine = "singBox");
