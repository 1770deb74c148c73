/*
 * Stores and applies each account's personal order of banks and companies. Apply merges a saved
 * order with the ids that exist now. AccountPath derives a per-account file name from a hash of
 * the tenant and object ids. Load reads that file and falls back to the empty default on read or
 * format errors, and Save writes it through a temporary file.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace VALLALIO.CyleRa.Client.Sync;

/// <summary>The user's own order of banks and companies in the matrix.</summary>
public sealed record BankingOrderPreferences(IReadOnlyList<Guid> Banks, IReadOnlyList<Guid> Companies)
{
    /// <summary>
    /// Both lists are empty, so Apply with the default keeps the current order unchanged.
    /// </summary>
    public static BankingOrderPreferences Default { get; } = new([], []);

    /// <summary>The preferred ids that still exist, in preferred order, then the rest in current order.</summary>
    public static IReadOnlyList<Guid> Apply(IEnumerable<Guid> current, IReadOnlyList<Guid> preferred)
    {
        var currentIds = current.ToList();
        var present = currentIds.ToHashSet();
        // Remove both filters and consumes: a preferred id is kept only if it is present and not
        // already taken, so stale or repeated ids drop out. With current [A,B,C] and preferred
        // [C,X,C,A], this gives [C,A], and B is then appended.
        var ordered = preferred.Where(present.Remove).ToList();
        ordered.AddRange(currentIds.Where(present.Contains));
        return ordered;
    }
}

/// <summary>One order file per signed-in account.</summary>
public static class BankingOrderPreferenceStore
{
    public static string AccountPath(string root, string tenantId, string objectId)
    {
        // Both ids are trimmed and lower-cased before hashing, so differently cased spellings of
        // the same account share one file. Only the first 32 hex characters of the SHA-256 digest
        // are used.
        var account = Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes($"{tenantId.Trim().ToLowerInvariant()}/{objectId.Trim().ToLowerInvariant()}")))[..32];
        return Path.Combine(root, "banking-order", account.ToLowerInvariant() + ".json");
    }

    public static BankingOrderPreferences Load(string path)
    {
        try
        {
            // A file holding JSON null, or one missing a list, reads as empty. Repeated ids are
            // reduced to their first occurrence.
            var order = JsonSerializer.Deserialize<BankingOrderPreferences>(File.ReadAllText(path));
            return order is null
                ? BankingOrderPreferences.Default
                : new BankingOrderPreferences(
                    (order.Banks ?? []).Distinct().ToArray(),
                    (order.Companies ?? []).Distinct().ToArray());
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            return BankingOrderPreferences.Default;
        }
    }

    /// <exception cref="IOException">The file could not be written.</exception>
    public static void Save(string path, BankingOrderPreferences order)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + ".tmp";
        // The data goes to a temporary file that is then moved over the target, so a failed write
        // leaves the existing file as it was.
        File.WriteAllText(temporary, JsonSerializer.Serialize(order));
        File.Move(temporary, path, overwrite: true);
    }
}
