namespace VALLALIO.CyleRa.Contracts;

/// <summary>Asks the server for, or gives back, the admin configuration lock in the holder's name.</summary>
public sealed record AdminLockRequest(string Holder);

/// <summary>The admin lock as the server holds it after the request; Holder is null while it is free.</summary>
public sealed record AdminLockResponse(bool Held, string? Holder, string Message);
