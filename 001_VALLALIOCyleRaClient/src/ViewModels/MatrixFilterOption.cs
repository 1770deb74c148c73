namespace VALLALIO.CyleRa.Client.ViewModels;

/// <summary>Presentation model for one independently filterable column option.</summary>
public sealed record MatrixFilterOption(Guid? Id, string Name);
