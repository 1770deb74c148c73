// Stands in for the CyleRa API server: the endpoints that the clients' CyleRaApiClient calls for the Avalonia
// client's jobs, and the QWS module's launch page. Every request acts as the user in appsettings.json; only the
// metadata import apply is signed in, with HTTP Basic against SignIn:Users (AdminLock.cs).
using System.Net;
using VALLALIO.CyleRa.Contracts;
using VALLALIO.CyleRa.Stubs.Server;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
builder.Services.AddHttpContextAccessor();
builder.Services.AddSingleton<CyleRaState>();
var app = builder.Build();
var state = app.Services.GetRequiredService<CyleRaState>();

// Bits as the clients read them: Crud View=2, Create=1, Update=4; Extended export=4, schema=16, audit=64, copy=128.
IResult Denied() => Results.StatusCode(StatusCodes.Status403Forbidden);
static async Task<byte[]> ReadBodyAsync(HttpRequest request)
{
    using var buffer = new MemoryStream();
    await request.Body.CopyToAsync(buffer, request.HttpContext.RequestAborted);
    return buffer.ToArray();
}

var api = app.MapGroup("api/v1");
api.MapGet("banking-matrix", (int? offset, int? limit) => state.Has(2, 0) ? state.GetMatrix(offset ?? 0, limit ?? 50) : Denied());
api.MapPost("banking-matrix/export-metadata", (ExportMatrixMetadataRequest request) => state.Has(0, 4)
    ? Results.File(state.ExportMetadata(request.OperationId), "text/csv; charset=utf-8", "metadata.csv")
    : Denied());
api.MapGet("access-entries/{id:guid}", (Guid id) => state.Has(2, 0) ? state.GetEntry(id) : Denied());
api.MapPatch("access-entries/{id:guid}", (Guid id, PatchAccessEntryRequest request) => state.Has(4, 0) ? state.Patch(id, request) : Denied());
api.MapPost("access-entries/{id:guid}/copy-secret", (Guid id, CopySecretRequest request) => state.Has(2, 128) ? state.CopySecret(id, request) : Denied());
api.MapGet("access-entries/{id:guid}/history", (Guid id, int? offset, int? limit) => state.Has(2, 0) ? state.GetHistory(id, offset ?? 0, limit ?? 50) : Denied());
api.MapGet("access-entries/{id:guid}/history/diff", (Guid id, long fromVersion, long toVersion) => state.Has(2, 0) ? state.GetHistoryDiff(id, fromVersion, toVersion) : Denied());
api.MapGet("administration/capabilities", () => Results.Ok(new CurrentCapabilitiesResponse(state.User.Crud, state.User.Extended, CyleRaState.PermissionRevision)));
api.MapGet("administration/schema", () => state.Has(0, 16) ? state.GetSchema() : Denied());
api.MapPost("administration/schema/import-preview", async (HttpRequest request) => state.Has(0, 16) ? state.PreviewImport(await ReadBodyAsync(request)) : Denied());
api.MapPost("administration/schema/import-apply", async (HttpRequest request) =>
{
    if (!state.Has(0, 16)) return Denied();
    if (!Guid.TryParse(request.Headers["X-VALLALIO-Operation-Id"], out var operationId)) return Results.BadRequest();
    return state.ApplyImport(await ReadBodyAsync(request), operationId, request.Headers["X-VALLALIO-Content-Fingerprint"],
        request.Headers["X-VALLALIO-Reference-Fingerprint"], request.Headers["X-VALLALIO-Preview-Fingerprint"]);
});
api.MapGet("administration/audit", (int? offset, int? limit) => state.Has(0, 64) ? state.GetAudit(offset ?? 0, limit ?? 50) : Denied());
api.MapGet("administration/audit/export", () => state.Has(0, 64 | 4) ? Results.File(state.ExportAudit(), "text/csv; charset=utf-8", "audit.csv") : Denied());
api.MapGet("modules/qws/access", () => state.GetQwsAccess());
api.MapPost("modules/qws/{entry}/bootstrap", (string entry, CreateQwsBootstrapRequest request, HttpRequest http)
    => state.CreateQwsBootstrap(entry, request, $"{http.Scheme}://{http.Host}"));
api.MapPost("modules/qws/sessions/{id:guid}/revoke", (Guid id) => state.RevokeQwsSession(id));

// The QWS module's launch page on the QWS public origin: takes the bootstrap form (bootstrap_code, client_nonce) once.
app.MapPost("qws/{entry}/launch", async (string entry, HttpRequest request, HttpResponse response) =>
{
    var form = request.HasFormContentType ? await request.ReadFormAsync() : null;
    var (accepted, sessionId, title) = state.LaunchQws(entry, form?["bootstrap_code"], form?["client_nonce"]);
    var html = WebUtility.HtmlEncode(title);
    if (!accepted)
    {
        return Results.Content($"<!DOCTYPE html><html><head><title>{html}</title></head><body><h1>{html}</h1><p>The launch code was refused.</p></body></html>",
            "text/html; charset=utf-8", statusCode: StatusCodes.Status403Forbidden);
    }
    response.Cookies.Append("qws_session", sessionId.ToString("N"), new CookieOptions { HttpOnly = true, Path = $"/qws/{entry}", SameSite = SameSiteMode.Strict });
    return Results.Content($"<!DOCTYPE html><html><head><title>{html}</title></head><body><h1>{html}</h1><p>{WebUtility.HtmlEncode(state.User.DisplayName)}</p>" +
        $"<p>Session {sessionId:D}</p></body></html>", "text/html; charset=utf-8");
});

app.MapAdminLock(state);
app.Run();
