/*
 * Records for a policy lease: the decoded payload fields, and the signed form that carries the
 * payload both as JSON and as base64url, with its key id, algorithm and signature.
 */
using System.Text.Json;

namespace VALLALIO.CyleRa.Client.Sync;

public sealed record VpnPolicyLeasePayload(
    string DeviceIdentifier,
    string EffectiveStatus,
    DateTimeOffset IssuedAt,
    DateTimeOffset ValidUntil,
    long PolicyVersion,
    IReadOnlyList<VpnPolicyProfileManifest> Profiles);

public sealed record VpnSignedPolicyLease(
    JsonElement Payload,
    string PayloadBase64Url,
    string KeyId,
    string Algorithm,
    string Signature,
    string? DevelopmentPublicKeySpki);
