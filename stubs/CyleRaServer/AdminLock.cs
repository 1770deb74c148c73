// Stands in for the CyleRa API server: the admin configuration lock (one, held in memory), the
// user-name-and-password check of the metadata import apply against the users in appsettings.json
// (SignIn:Users), and the QWS module page reloaded with its session cookie.
using System.Net;
using System.Text;
using VALLALIO.CyleRa.Contracts;

namespace VALLALIO.CyleRa.Stubs.Server;

public static class AdminLock
{
    private const string ImportApplyPath = "/api/v1/administration/schema/import-apply";

    public static void MapAdminLock(this WebApplication app, CyleRaState state)
    {
        var gate = new object();
        string? holder = null;
        var users = app.Configuration.GetSection("SignIn:Users").Get<Dictionary<string, string>>() ?? [];

        AdminLockResponse Current(string message) => new(holder is not null, holder, message);

        app.MapGet("api/v1/administration/admin-lock", () =>
        {
            lock (gate) return Current(holder is null ? "The admin lock is free." : $"The admin lock is held by {holder}.");
        });
        app.MapPost("api/v1/administration/admin-lock", (AdminLockRequest request) =>
        {
            lock (gate)
            {
                if (string.IsNullOrWhiteSpace(request.Holder)) return Results.BadRequest();
                if (holder is not null && holder != request.Holder) return Results.Json(Current("Lock failed."), statusCode: StatusCodes.Status409Conflict);
                holder = request.Holder;
                return Results.Ok(Current($"Admin lock acquired by {holder}."));
            }
        });
        app.MapPost("api/v1/administration/admin-lock/release", (AdminLockRequest request) =>
        {
            lock (gate)
            {
                if (holder is not null && holder != request.Holder) return Results.Json(Current($"The admin lock is held by {holder}."), statusCode: StatusCodes.Status409Conflict);
                var message = holder is null ? "The admin lock was not held." : "Admin lock released.";
                holder = null;
                return Results.Ok(Current(message));
            }
        });

        // The apply is signed in with HTTP Basic, and refused while someone else holds the admin lock.
        app.Use(async (context, next) =>
        {
            if (!HttpMethods.IsPost(context.Request.Method) || !context.Request.Path.Equals(ImportApplyPath, StringComparison.OrdinalIgnoreCase))
            {
                await next(context);
                return;
            }

            var user = SignedInUser(context.Request, users);
            string? lockedBy;
            lock (gate) lockedBy = holder is not null && holder != user ? holder : null;
            if (user is null)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                context.Response.Headers.WWWAuthenticate = "Basic realm=\"CyleRa\"";
                await context.Response.WriteAsync("Sign-in failed: unknown user name or wrong password.");
            }
            else if (lockedBy is not null)
            {
                context.Response.StatusCode = StatusCodes.Status423Locked;
                await context.Response.WriteAsync($"The admin configuration is locked by {lockedBy}.");
            }
            else
            {
                await next(context);
            }
        });

        // A reload of the module page: answered only while the session its cookie names is open.
        app.MapGet("qws/{entry}/launch", (string entry, HttpRequest request) =>
        {
            var open = Guid.TryParse(request.Cookies["qws_session"], out var sessionId) && state.IsQwsSessionOpen(sessionId, entry);
            var title = WebUtility.HtmlEncode(state.QwsTitle(entry));
            return open
                ? Results.Content($"<!DOCTYPE html><html><body><h1>{title}</h1><p>{WebUtility.HtmlEncode(state.User.DisplayName)}</p><p>Session {sessionId:D}</p></body></html>", "text/html; charset=utf-8")
                : Results.Content($"<!DOCTYPE html><html><body><h1>{title}</h1><p>The session has ended.</p></body></html>", "text/html; charset=utf-8", statusCode: StatusCodes.Status401Unauthorized);
        });
    }

    private static string? SignedInUser(HttpRequest request, Dictionary<string, string> users)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return null;
        try
        {
            var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header["Basic ".Length..].Trim())).Split(':', 2);
            return pair.Length == 2 && users.TryGetValue(pair[0], out var password) && password == pair[1] ? pair[0] : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }
}

public sealed partial class CyleRaState
{
    public bool IsQwsSessionOpen(Guid id, string entry)
    {
        lock (_gate) return _qwsSessions.TryGetValue(id, out var session) && session.Entry == entry && session.Used && !session.Revoked;
    }
}
