/*
 * Carries a profile-content failure code, which also serves as the message.
 */
namespace VALLALIO.CyleRa.Client.Sync;

public sealed class VpnProfileContentException(string errorCode) : Exception(errorCode)
{
    public string ErrorCode { get; } = errorCode;
}
