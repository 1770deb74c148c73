namespace VALLALIO.CyleRa.Client.Mac;

/// <summary>The toast's style class: info, success or error.</summary>
public enum StatusLevel
{
    Info,
    Success,
    Error
}
