using VALLALIO.CyleRa.Contracts.VaultRecords;

namespace VALLALIO.CyleRa.Client.Core
{
    /// <summary>A vault record held in the local cache; its type decides whether the value may show inline.</summary>
    public sealed record CachedVaultRecord(VaultRecordType Type);
}

namespace VALLALIO.CyleRa.Contracts.VaultRecords
{
    public enum VaultRecordType
    {
        Note,
        CardPayment
    }
}
