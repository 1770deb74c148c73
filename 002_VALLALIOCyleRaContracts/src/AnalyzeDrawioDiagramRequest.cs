/*
 * Immutable record pairing a diagram version with a requested analysis type.
 */
namespace VALLALIO.CyleRa.Contracts;

public sealed record AnalyzeDrawioDiagramRequest(
    long Version,
    string RequestedAnalysisType);
