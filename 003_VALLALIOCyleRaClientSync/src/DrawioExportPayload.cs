/*
 * Immutable pair of a file extension and its exported bytes.
 */
namespace VALLALIO.CyleRa.Client.Sync;

public sealed record DrawioExportPayload(string Extension, byte[] Content);
