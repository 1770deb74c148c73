/*
 * Wraps a set of versioned HTTP JSON routes in typed async methods, one route per method, all
 * sharing one injected HttpClient whose base address the relative paths resolve against. Most
 * methods serialize a request record as JSON, send it, call EnsureSuccessStatusCode and
 * deserialize the reply, turning a body that deserializes to null into InvalidOperationException.
 * Mutations guarded by a revision send an If-Match entity tag built from a prefix ("catalog-",
 * "acl-", "lease-", "operation-") and the caller's expected revision. Those calls, and a few
 * others, map HTTP 409 to typed conflict exceptions carrying whatever current revision the reply
 * body offered. The metadata import is a two-step flow: the apply call replays fingerprints taken
 * from an earlier preview result.
 */
using System.Net.Http;
using System.Net.Http.Json;
using VALLALIO.CyleRa.Contracts;
using System.Text.Json;

namespace VALLALIO.CyleRa.Client.Api;

/// <summary>
/// Keeps no state of its own beyond the client; each method builds the request it needs, awaits one
/// response and disposes what it created before returning, so calls do not depend on each other
/// except where a later call takes values from an earlier result.
/// </summary>
public sealed class CyleRaApiClient(HttpClient httpClient)
{
    /// <summary>
    /// The client is stored but never disposed here, so its lifetime and its BaseAddress belong to
    /// whoever built it. Every path below is relative, such as "api/v1/changes", so BaseAddress
    /// must be set or HttpClient rejects the request with InvalidOperationException; with a base
    /// ending in a slash the path is appended after it.
    /// </summary>
    private readonly HttpClient _client = httpClient;

    /// <summary>
    /// GetFromJsonAsync throws HttpRequestException for a non-success status by itself, so only a
    /// body that deserializes to null, such as the JSON literal null, reaches the ?? throw. An
    /// empty body instead fails inside the deserializer with JsonException.
    /// </summary>
    public async Task<DrawioInboxResponse> GetDrawioInboxAsync(CancellationToken token)
    {
        return await _client.GetFromJsonAsync<DrawioInboxResponse>(
            "api/v1/modules/drawio/inbox",
            token)
            ?? throw new InvalidOperationException("Storage API returned an empty inbox.");
    }

    public async Task<DrawioInboxClaimResponse> UpdateDrawioInboxAsync(
        string action,
        Guid[] ids,
        CancellationToken token)
    {
        // The action is checked before any network call because it becomes a path segment, so only
        // these three literals reach the server. For example "claim" posts to
        // api/v1/modules/drawio/inbox/claim, while "Claim" fails here since the pattern match
        // compares strings exactly and is case-sensitive.
        if (action is not ("seen" or "claim" or "dismiss")) throw new ArgumentException("Unknown inbox action.");
        // The ids travel in the JSON body wrapped in DrawioInboxIdsRequest; an empty array is not
        // rejected on the client and is sent as it is.
        using var response = await _client.PostAsJsonAsync(
            $"api/v1/modules/drawio/inbox/{action}",
            new DrawioInboxIdsRequest(ids),
            token);
        // PostAsJsonAsync returns a response for any status, unlike GetFromJsonAsync, so this
        // explicit check is what turns a 4xx or 5xx into HttpRequestException before the body is
        // read as the expected type.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<DrawioInboxClaimResponse>(token)
            ?? throw new InvalidOperationException("Storage API returned an empty inbox acknowledgement.");
    }

    /// <summary>
    /// Offset and limit are interpolated into the query without validation, e.g. offset 50 and
    /// limit 25 give api/v1/banking-matrix?offset=50&amp;limit=25; negative or oversized values are
    /// left for the server to judge.
    /// </summary>
    public async Task<BankingMatrixMetadataResponse> GetMatrixAsync(int offset, int limit, CancellationToken cancellationToken)
        => await _client.GetFromJsonAsync<BankingMatrixMetadataResponse>($"api/v1/banking-matrix?offset={offset}&limit={limit}", cancellationToken)
           ?? throw new InvalidOperationException("Storage API returned empty matrix metadata.");

    /// <summary>
    /// The reply is returned as raw bytes with no JSON parsing and no content-type check, so
    /// whatever format the server produces passes straight to the caller; the whole body is
    /// buffered in memory.
    /// </summary>
    public async Task<byte[]> ExportMatrixMetadataAsync(ExportMatrixMetadataRequest request, CancellationToken cancellationToken)
    {
        using var response = await _client.PostAsJsonAsync("api/v1/banking-matrix/export-metadata", request, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync(cancellationToken);
    }

    public async Task<ExportMatrixResponse> ExportMatrixAsync(Guid[] bankIds, Guid[] companyIds, Guid[] rowIds, CancellationToken cancellationToken)
    {
        // The three id arrays are packed positionally into ExportMatrixRequest, so passing bank
        // and company ids in swapped order would still compile and would filter on the wrong sets.
        using var response = await _client.PostAsJsonAsync("api/v1/banking-matrix/export", new ExportMatrixRequest(bankIds, companyIds, rowIds), cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<ExportMatrixResponse>(cancellationToken)
               ?? throw new InvalidOperationException("Storage API returned an empty matrix export.");
    }

    public async Task<AccessEntryDto> GetAccessEntryAsync(Guid entryId, CancellationToken cancellationToken)
    {
        // The "D" format writes the Guid as 32 hex digits in hyphenated groups without braces,
        // e.g. 0f8fad5b-d9cb-469f-a165-70867728950e; every id path segment in this class uses this
        // same form.
        using var response = await _client.GetAsync($"api/v1/access-entries/{entryId:D}", cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<AccessEntryDto>(cancellationToken)
               ?? throw new InvalidOperationException("Storage API returned an empty access entry response.");
    }

    public async Task<CopySecretResponse> CopySecretAsync(
        Guid entryId,
        CopySecretRequest request,
        CancellationToken cancellationToken)
    {
        // The copy request travels in the POST body while only the entry id appears in the URL;
        // the reply is deserialized only after EnsureSuccessStatusCode has passed.
        using var response = await _client.PostAsJsonAsync($"api/v1/access-entries/{entryId:D}/copy-secret", request, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<CopySecretResponse>(cancellationToken)
               ?? throw new InvalidOperationException("Storage API returned an empty secret copy response.");
    }

    public async Task<PatchAccessEntryResponse> PatchAccessEntryAsync(Guid entryId, PatchAccessEntryRequest request, CancellationToken cancellationToken)
    {
        // Built as a raw message because PATCH is sent through SendAsync here; JsonContent writes
        // the request as JSON when the message is sent, and the using disposes message and content
        // together.
        using var message = new HttpRequestMessage(HttpMethod.Patch, $"api/v1/access-entries/{entryId:D}")
        {
            Content = JsonContent.Create(request)
        };
        using var response = await _client.SendAsync(message, cancellationToken);
        // The 409 check has to come before EnsureSuccessStatusCode, which would otherwise turn the
        // conflict into a plain HttpRequestException and drop the body describing it.
        if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
        {
            // The conflict body is handed over as deserialized, so the exception receives null if
            // the server sent the literal null; any other status then falls through to
            // EnsureSuccessStatusCode below.
            throw new AccessEntryConflictException(await response.Content.ReadFromJsonAsync<AccessEntryConflictResponse>(cancellationToken));
        }
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<PatchAccessEntryResponse>(cancellationToken)
               ?? throw new InvalidOperationException("Storage API returned an empty patch response.");
    }

    public async Task<CreateAccessEntryResponse> CreateAccessEntryAsync(CreateAccessEntryRequest request, CancellationToken cancellationToken)
    {
        using var response = await _client.PostAsJsonAsync("api/v1/access-entries", request, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<CreateAccessEntryResponse>(cancellationToken)
               ?? throw new InvalidOperationException("Storage API returned an empty create response.");
    }

    /// <summary>
    /// The cursor is a long and the page size an int; both go into the query unchanged, e.g. since
    /// 1200 and limit 500 give api/v1/changes?since=1200&amp;limit=500.
    /// </summary>
    public async Task<SyncChangesResponse> GetChangesAsync(long since, int limit, CancellationToken cancellationToken)
        => await _client.GetFromJsonAsync<SyncChangesResponse>($"api/v1/changes?since={since}&limit={limit}", cancellationToken)
           ?? throw new InvalidOperationException("Storage API returned an empty delta response.");

    public async Task<AccessEntryHistoryResponse> GetHistoryAsync(
        Guid entryId,
        int offset,
        int limit,
        CancellationToken cancellationToken)
        => await _client.GetFromJsonAsync<AccessEntryHistoryResponse>(
               $"api/v1/access-entries/{entryId:D}/history?offset={offset}&limit={limit}",
               cancellationToken)
           ?? throw new InvalidOperationException("Storage API returned empty history metadata.");

    /// <summary>
    /// Both versions go into the query as given; the client does not check that fromVersion is
    /// lower than toVersion or that either exists.
    /// </summary>
    public async Task<AccessEntryHistoryDiffResponse> GetHistoryDiffAsync(
        Guid entryId,
        long fromVersion,
        long toVersion,
        CancellationToken cancellationToken)
        => await _client.GetFromJsonAsync<AccessEntryHistoryDiffResponse>(
               $"api/v1/access-entries/{entryId:D}/history/diff?fromVersion={fromVersion}&toVersion={toVersion}",
               cancellationToken)
           ?? throw new InvalidOperationException("Storage API returned an empty history diff.");

    /// <summary>
    /// Follows the same shape as PatchAccessEntryAsync, with the same response type and the same
    /// 409 mapping, but posts to the restore sub-route instead of sending PATCH.
    /// </summary>
    public async Task<PatchAccessEntryResponse> RestoreAsync(
        Guid entryId,
        RestoreAccessEntryRequest request,
        CancellationToken cancellationToken)
    {
        using var response = await _client.PostAsJsonAsync($"api/v1/access-entries/{entryId:D}/restore", request, cancellationToken);
        // Same ordering rule as the patch call: conflicts are read before EnsureSuccessStatusCode
        // so the typed exception carries the server's conflict body.
        if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
        {
            throw new AccessEntryConflictException(await response.Content.ReadFromJsonAsync<AccessEntryConflictResponse>(cancellationToken));
        }

        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<PatchAccessEntryResponse>(cancellationToken)
               ?? throw new InvalidOperationException("Storage API returned an empty restore response.");
    }

    /// <summary>
    /// Forwards to the full overload with module fixed to "banking-access", no entityType or
    /// entityId, and requiredCrud 0, so only the extended requirement comes from the caller.
    /// </summary>
    public async Task<EffectivePermissionsResponse> GetEffectivePermissionsAsync(
        string objectId,
        int requiredExtended,
        CancellationToken cancellationToken) => await GetEffectivePermissionsAsync(
            objectId,
            "banking-access",
            null,
            null,
            0,
            requiredExtended,
            cancellationToken);

    /// <summary>
    /// Builds the query by concatenation: objectId and module are always present and escaped,
    /// entityType only when it has non-whitespace text, entityId only when it has a value. Example:
    /// objectId "a b", module "banking-access", entityType null, entityId null, requiredCrud 0,
    /// requiredExtended 4 give
    /// ?objectId=a%20b&amp;module=banking-access&amp;requiredCrud=0&amp;requiredExtended=4.
    /// </summary>
    public async Task<EffectivePermissionsResponse> GetEffectivePermissionsAsync(
        string objectId,
        string module,
        string? entityType,
        Guid? entityId,
        int requiredCrud,
        int requiredExtended,
        CancellationToken cancellationToken)
        => await _client.GetFromJsonAsync<EffectivePermissionsResponse>(
               $"api/v1/permissions/effective?objectId={Uri.EscapeDataString(objectId)}&module={Uri.EscapeDataString(module)}" +
               (string.IsNullOrWhiteSpace(entityType) ? string.Empty : "&entityType=" + Uri.EscapeDataString(entityType)) +
               (entityId is null ? string.Empty : $"&entityId={entityId:D}") +
               $"&requiredCrud={requiredCrud}&requiredExtended={requiredExtended}",
               cancellationToken)
           ?? throw new InvalidOperationException("Storage API returned an empty permission response.");

    /// <summary>
    /// Paged like the other list calls; the offset and limit values are passed through unchanged.
    /// </summary>
    public async Task<PagedPrincipalsResponse> GetPrincipalsAsync(int offset, int limit, CancellationToken cancellationToken)
        => await _client.GetFromJsonAsync<PagedPrincipalsResponse>($"api/v1/permissions/principals?offset={offset}&limit={limit}", cancellationToken)
           ?? throw new InvalidOperationException("Storage API returned empty principals.");

    /// <summary>
    /// The email goes in the JSON body rather than the query, so it needs no escaping here.
    /// </summary>
    public async Task<EntraUserLookupResponse> LookupEntraUserAsync(string email, CancellationToken cancellationToken)
    {
        using var response = await _client.PostAsJsonAsync(
            "api/v1/permissions/principals/entra-lookup",
            new EntraUserLookupRequest(email),
            cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<EntraUserLookupResponse>(cancellationToken)
               ?? throw new InvalidOperationException("Storage API returned an empty Microsoft Entra lookup response.");
    }

    public async Task<AddEntraPrincipalResponse> AddEntraPrincipalAsync(
        AddEntraPrincipalRequest request,
        CancellationToken cancellationToken)
    {
        // The response is kept open so its status can be inspected before the generic success
        // check.
        using var response = await _client.PostAsJsonAsync(
            "api/v1/permissions/principals/entra",
            request,
            cancellationToken);
        // A 409 becomes EntraPrincipalArchivedException only when the body's errorCode equals
        // "principal_archived" under ordinal comparison; any other 409 falls through to
        // EnsureSuccessStatusCode and surfaces as HttpRequestException.
        if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
        {
            // Reading the stream consumes the body; that does no harm because every path after a
            // 409 either throws here or throws from EnsureSuccessStatusCode without reading the
            // body again.
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
            if (document.RootElement.TryGetProperty("errorCode", out var errorCode)
                && string.Equals(errorCode.GetString(), "principal_archived", StringComparison.Ordinal))
            {
                throw new EntraPrincipalArchivedException();
            }
        }
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<AddEntraPrincipalResponse>(cancellationToken)
               ?? throw new InvalidOperationException("Storage API returned an empty Microsoft Entra principal response.");
    }

    /// <summary>
    /// Paged listing of grants; offset and limit are passed through unchanged.
    /// </summary>
    public async Task<PagedPermissionGrantsResponse> GetPermissionGrantsAsync(int offset, int limit, CancellationToken cancellationToken)
        => await _client.GetFromJsonAsync<PagedPermissionGrantsResponse>($"api/v1/permissions/grants?offset={offset}&limit={limit}", cancellationToken)
           ?? throw new InvalidOperationException("Storage API returned empty permission grants.");

    public async Task<PrincipalMutationResponse> CreatePrincipalAsync(CreatePrincipalRequest request, CancellationToken cancellationToken)
    {
        // Creation and archiving both deserialize into PrincipalMutationResponse, so callers
        // handle one result shape for either change.
        using var response = await _client.PostAsJsonAsync("api/v1/permissions/principals", request, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<PrincipalMutationResponse>(cancellationToken)
               ?? throw new InvalidOperationException("Storage API returned empty principal mutation.");
    }

    public async Task<PrincipalMutationResponse> ArchivePrincipalAsync(Guid principalId, ArchivePrincipalRequest request, CancellationToken cancellationToken)
    {
        // The principal id is the only path segment; the archive details travel in the request
        // body.
        using var response = await _client.PostAsJsonAsync($"api/v1/permissions/principals/{principalId:D}/archive", request, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<PrincipalMutationResponse>(cancellationToken)
               ?? throw new InvalidOperationException("Storage API returned empty principal mutation.");
    }


    public async Task<PagedQwsUserPermissionsResponse> GetQwsPermissionsAsync(int offset, int limit, CancellationToken cancellationToken)
        => await _client.GetFromJsonAsync<PagedQwsUserPermissionsResponse>($"api/v1/permissions/qws?offset={offset}&limit={limit}", cancellationToken)
           ?? throw new InvalidOperationException("Storage API returned empty QWS permissions.");

    /// <summary>
    /// The entry is escaped because it becomes a path segment, e.g. "a/b" becomes "a%2Fb" and stays
    /// one segment instead of adding a level. PUT is used, so the request replaces the setting for
    /// that principal and entry pair.
    /// </summary>
    public async Task<QwsPermissionMutationResponse> SetQwsPermissionAsync(Guid principalId, string entry, SetQwsPermissionRequest request, CancellationToken cancellationToken)
    {
        using var response = await _client.PutAsJsonAsync($"api/v1/permissions/qws/{principalId:D}/{Uri.EscapeDataString(entry)}", request, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<QwsPermissionMutationResponse>(cancellationToken)
               ?? throw new InvalidOperationException("Storage API returned empty QWS permission mutation.");
    }

    public async Task<QwsAccessResponse> GetQwsAccessAsync(CancellationToken cancellationToken)
        => await _client.GetFromJsonAsync<QwsAccessResponse>("api/v1/modules/qws/access", cancellationToken)
           ?? throw new InvalidOperationException("Storage API returned empty QWS access state.");

    public async Task<CreateVpnEnrollmentGrantResponse> CreateVpnEnrollmentGrantAsync(
        CreateVpnEnrollmentGrantRequest request,
        CancellationToken cancellationToken)
    {
        // Posts the grant request and returns the deserialized grant; a failed status throws
        // before the body is read.
        using var response = await _client.PostAsJsonAsync("api/v1/modules/vpn/enrollment-grants", request, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<CreateVpnEnrollmentGrantResponse>(cancellationToken)
               ?? throw new InvalidOperationException("CyleRa API returned an empty VPN enrollment grant response.");
    }

    /// <summary>
    /// Reads the current VPN access state with a single GET; the caller gets either a value or an
    /// exception, never null.
    /// </summary>
    public async Task<VpnAccessResponse> GetVpnAccessAsync(CancellationToken cancellationToken)
        => await _client.GetFromJsonAsync<VpnAccessResponse>("api/v1/modules/vpn/access", cancellationToken)
           ?? throw new InvalidOperationException("CyleRa API returned an empty VPN access state.");

    /// <summary>
    /// Like the other access-state reads, a non-success status throws from GetFromJsonAsync and a
    /// null body throws InvalidOperationException.
    /// </summary>
    public async Task<DrawioAccessResponse> GetDrawioAccessAsync(CancellationToken cancellationToken)
        => await _client.GetFromJsonAsync<DrawioAccessResponse>("api/v1/modules/drawio/access", cancellationToken)
           ?? throw new InvalidOperationException("Storage API returned empty draw.io access state.");


    /// <summary>
    /// bool.ToString yields "True" or "False", so lowercasing is needed to send "true" or "false";
    /// e.g. true, 0, 20 give ?includeArchived=true&amp;offset=0&amp;limit=20.
    /// </summary>
    public async Task<DrawioDiagramListResponse> GetDrawioDiagramsAsync(
        bool includeArchived,
        int offset,
        int limit,
        CancellationToken cancellationToken)
        => await _client.GetFromJsonAsync<DrawioDiagramListResponse>(
               $"api/v1/modules/drawio/diagrams?includeArchived={includeArchived.ToString().ToLowerInvariant()}&offset={offset}&limit={limit}",
               cancellationToken)
           ?? throw new InvalidOperationException("Storage API returned an empty draw.io diagram list.");

    /// <summary>
    /// Fetches one diagram by id; the same DrawioDiagramDto shape is what the create, save, rename
    /// and archive calls return.
    /// </summary>
    public async Task<DrawioDiagramDto> GetDrawioDiagramAsync(Guid diagramId, CancellationToken cancellationToken)
        => await _client.GetFromJsonAsync<DrawioDiagramDto>($"api/v1/modules/drawio/diagrams/{diagramId:D}", cancellationToken)
           ?? throw new InvalidOperationException("Storage API returned an empty draw.io diagram.");

    /// <summary>
    /// Returns the sharing list that the grant, update, revoke and transfer calls also return, so
    /// its access revision can seed the next ExpectedAccessRevision.
    /// </summary>
    public async Task<DrawioShareListResponse> GetDrawioSharesAsync(Guid diagramId, CancellationToken cancellationToken)
        => await _client.GetFromJsonAsync<DrawioShareListResponse>(
               $"api/v1/modules/drawio/diagrams/{diagramId:D}/shares",
               cancellationToken)
           ?? throw new InvalidOperationException("Storage API returned an empty draw.io sharing state.");

    public async Task<DrawioEligiblePrincipalListResponse> GetDrawioEligiblePrincipalsAsync(
        Guid diagramId,
        CancellationToken cancellationToken)
        => await _client.GetFromJsonAsync<DrawioEligiblePrincipalListResponse>(
               $"api/v1/modules/drawio/diagrams/{diagramId:D}/eligible-principals",
               cancellationToken)
           ?? throw new InvalidOperationException("Storage API returned empty eligible draw.io principals.");

    /// <summary>
    /// Returns the catalog whose revision the palette and profile mutations below send back as
    /// ExpectedCatalogRevision.
    /// </summary>
    public async Task<DrawioCorporateCatalogResponse> GetDrawioCorporateCatalogAsync(
        Guid diagramId,
        CancellationToken cancellationToken)
        => await _client.GetFromJsonAsync<DrawioCorporateCatalogResponse>(
               $"api/v1/modules/drawio/diagrams/{diagramId:D}/corporate-palettes",
               cancellationToken)
           ?? throw new InvalidOperationException("Storage API returned an empty Draw.io corporate catalog.");

    /// <summary>
    /// Posts to the palette collection and takes the expected revision from the request itself, so
    /// the If-Match header and the body carry the same number.
    /// </summary>
    public Task<DrawioCorporateCatalogResponse> CreateDrawioCorporatePaletteAsync(
        Guid diagramId,
        CreateDrawioCorporatePaletteRequest request,
        CancellationToken cancellationToken)
        => SendDrawioCatalogMutationAsync(
            HttpMethod.Post,
            $"api/v1/modules/drawio/diagrams/{diagramId:D}/corporate-palettes",
            request,
            request.ExpectedCatalogRevision,
            cancellationToken);

    /// <summary>
    /// Patches one palette by id, with the same catalog revision guard as palette creation.
    /// </summary>
    public Task<DrawioCorporateCatalogResponse> UpdateDrawioCorporatePaletteAsync(
        Guid diagramId,
        Guid paletteId,
        UpdateDrawioCorporatePaletteRequest request,
        CancellationToken cancellationToken)
        => SendDrawioCatalogMutationAsync(
            HttpMethod.Patch,
            $"api/v1/modules/drawio/diagrams/{diagramId:D}/corporate-palettes/{paletteId:D}",
            request,
            request.ExpectedCatalogRevision,
            cancellationToken);

    /// <summary>
    /// The method and route follow profileId: with a value it PATCHes that profile's own route,
    /// without one it POSTs to the palette's profiles collection. For example profileId null sends
    /// POST .../corporate-palettes/{paletteId}/profiles.
    /// </summary>
    public Task<DrawioCorporateCatalogResponse> UpsertDrawioBlockProfileAsync(
        Guid diagramId,
        Guid paletteId,
        Guid? profileId,
        UpsertDrawioBlockProfileRequest request,
        CancellationToken cancellationToken)
        => SendDrawioCatalogMutationAsync(
            profileId.HasValue ? HttpMethod.Patch : HttpMethod.Post,
            profileId.HasValue
                ? $"api/v1/modules/drawio/diagrams/{diagramId:D}/corporate-palettes/{paletteId:D}/profiles/{profileId:D}"
                : $"api/v1/modules/drawio/diagrams/{diagramId:D}/corporate-palettes/{paletteId:D}/profiles",
            request,
            request.ExpectedCatalogRevision,
            cancellationToken);

    /// <summary>
    /// Shared by the three catalog mutations: adds the catalog revision tag, sends the request, and
    /// maps a 409 to DrawioCorporateCatalogConflictException before the success check.
    /// </summary>
    private async Task<DrawioCorporateCatalogResponse> SendDrawioCatalogMutationAsync<T>(
        HttpMethod method,
        string uri,
        T request,
        long expectedRevision,
        CancellationToken cancellationToken)
    {
        using var message = new HttpRequestMessage(method, uri)
        {
            Content = JsonContent.Create(request)
        };
        // The tag is quoted to form an entity tag, e.g. expected revision 7 sends If-Match:
        // "catalog-7". TryAddWithoutValidation skips header parsing, so the value goes out exactly
        // as built and its format cannot throw here.
        message.Headers.TryAddWithoutValidation("If-Match", $"\"catalog-{expectedRevision}\"");
        using var response = await _client.SendAsync(message, cancellationToken);
        if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
        {
            // Stays null when the body lacks currentCatalogRevision or holds a number that is
            // fractional or outside the long range.
            long? currentRevision = null;
            // JSON parse errors are caught so a malformed conflict body still produces the
            // conflict exception, only with a null revision, instead of a JsonException.
            try
            {
                await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
                using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
                if (document.RootElement.TryGetProperty("currentCatalogRevision", out var element)
                    && element.TryGetInt64(out var revision))
                {
                    currentRevision = revision;
                }
            }
            catch (JsonException)
            {
            }

            // Every 409 on this path ends here, with or without a revision, so callers see one
            // exception type for any catalog conflict.
            throw new DrawioCorporateCatalogConflictException(currentRevision);
        }

        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<DrawioCorporateCatalogResponse>(cancellationToken)
               ?? throw new InvalidOperationException("Storage API returned an empty Draw.io corporate catalog mutation.");
    }

    /// <summary>
    /// Paged diagram history; offset and limit go into the query unchanged.
    /// </summary>
    public async Task<DrawioDiagramHistoryResponse> GetDrawioHistoryAsync(
        Guid diagramId,
        int offset,
        int limit,
        CancellationToken cancellationToken)
        => await _client.GetFromJsonAsync<DrawioDiagramHistoryResponse>(
               $"api/v1/modules/drawio/diagrams/{diagramId:D}/history?offset={offset}&limit={limit}",
               cancellationToken)
           ?? throw new InvalidOperationException("Storage API returned empty draw.io history.");

    public async Task<DrawioShareListResponse> GrantDrawioShareAsync(
        Guid diagramId,
        GrantDrawioShareRequest request,
        CancellationToken cancellationToken)
    {
        // The "acl-" tag ties this grant to the access revision the caller last read from a
        // sharing list.
        using var message = CreateDrawioAclRequest(
            HttpMethod.Post,
            $"api/v1/modules/drawio/diagrams/{diagramId:D}/shares",
            request,
            request.ExpectedAccessRevision);
        using var response = await _client.SendAsync(message, cancellationToken);
        return await ReadDrawioSharingMutationAsync(response, cancellationToken);
    }

    public async Task<DrawioShareListResponse> UpdateDrawioShareAsync(
        Guid diagramId,
        Guid principalId,
        UpdateDrawioShareRequest request,
        CancellationToken cancellationToken)
    {
        // Builds the PATCH message inline but writes the same "acl-" tag format that
        // CreateDrawioAclRequest produces, so all four sharing mutations guard on the access
        // revision in the same way.
        using var message = new HttpRequestMessage(
            HttpMethod.Patch,
            $"api/v1/modules/drawio/diagrams/{diagramId:D}/shares/{principalId:D}")
        {
            Content = JsonContent.Create(request)
        };
        message.Headers.TryAddWithoutValidation("If-Match", $"\"acl-{request.ExpectedAccessRevision}\"");
        // The reply goes through the shared sharing reader, so a 409 here becomes
        // DrawioSharingConflictException like the other sharing calls.
        using var response = await _client.SendAsync(message, cancellationToken);
        return await ReadDrawioSharingMutationAsync(response, cancellationToken);
    }

    public async Task<DrawioShareListResponse> RevokeDrawioShareAsync(
        Guid diagramId,
        Guid principalId,
        RevokeDrawioShareRequest request,
        CancellationToken cancellationToken)
    {
        // Revocation is a POST to a revoke sub-route for the principal, guarded by the same access
        // revision tag.
        using var message = CreateDrawioAclRequest(
            HttpMethod.Post,
            $"api/v1/modules/drawio/diagrams/{diagramId:D}/shares/{principalId:D}/revoke",
            request,
            request.ExpectedAccessRevision);
        using var response = await _client.SendAsync(message, cancellationToken);
        return await ReadDrawioSharingMutationAsync(response, cancellationToken);
    }

    public async Task<DrawioShareListResponse> TransferDrawioOwnershipAsync(
        Guid diagramId,
        TransferDrawioOwnershipRequest request,
        CancellationToken cancellationToken)
    {
        // Ownership transfer uses the same access revision guard, so it conflicts with any sharing
        // change made since the caller's read.
        using var message = CreateDrawioAclRequest(
            HttpMethod.Post,
            $"api/v1/modules/drawio/diagrams/{diagramId:D}/ownership",
            request,
            request.ExpectedAccessRevision);
        using var response = await _client.SendAsync(message, cancellationToken);
        return await ReadDrawioSharingMutationAsync(response, cancellationToken);
    }

    /// <summary>
    /// Returns an undisposed message with its JSON content attached; callers own it and dispose it
    /// through their using declaration after the send.
    /// </summary>
    private static HttpRequestMessage CreateDrawioAclRequest<T>(
        HttpMethod method,
        string uri,
        T request,
        long expectedAccessRevision)
    {
        var message = new HttpRequestMessage(method, uri) { Content = JsonContent.Create(request) };
        message.Headers.TryAddWithoutValidation("If-Match", $"\"acl-{expectedAccessRevision}\"");
        return message;
    }

    /// <summary>
    /// Does not own the response and leaves disposal to the caller. On 409 it reads
    /// currentAccessRevision the same way the catalog path reads its revision: a missing property,
    /// unparsable JSON or a non-integral number leaves the value null.
    /// </summary>
    private static async Task<DrawioShareListResponse> ReadDrawioSharingMutationAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
        {
            long? currentRevision = null;
            try
            {
                await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
                using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
                if (document.RootElement.TryGetProperty("currentAccessRevision", out var element)
                    && element.TryGetInt64(out var revision))
                {
                    currentRevision = revision;
                }
            }
            catch (JsonException)
            {
            }
            // Thrown for every 409, so a sharing conflict never reaches EnsureSuccessStatusCode.
            throw new DrawioSharingConflictException(currentRevision);
        }

        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<DrawioShareListResponse>(cancellationToken)
               ?? throw new InvalidOperationException("Storage API returned an empty draw.io sharing mutation.");
    }

    /// <summary>
    /// Analysis is a plain POST with no revision guard and no conflict mapping; any non-success
    /// status becomes HttpRequestException.
    /// </summary>
    public async Task<DrawioAnalysisResponse> AnalyzeDrawioDiagramAsync(
        Guid diagramId,
        AnalyzeDrawioDiagramRequest request,
        CancellationToken cancellationToken)
    {
        using var response = await _client.PostAsJsonAsync(
            $"api/v1/modules/drawio/diagrams/{diagramId:D}/analysis",
            request,
            cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<DrawioAnalysisResponse>(cancellationToken)
               ?? throw new InvalidOperationException("Storage API returned an empty draw.io analysis response.");
    }

    public async Task<DrawioRealtimeSessionResponse> OpenDrawioRealtimeSessionAsync(
        Guid diagramId,
        OpenDrawioRealtimeSessionRequest request,
        CancellationToken cancellationToken)
    {
        // Opening sends no If-Match because no lease revision exists yet; the reply still goes
        // through the lease reader, so a 409 maps to the lease conflict exception.
        using var response = await _client.PostAsJsonAsync(
            $"api/v1/modules/drawio/diagrams/{diagramId:D}/realtime-sessions",
            request,
            cancellationToken);
        return await ReadDrawioRealtimeMutationAsync(response, cancellationToken);
    }

    public async Task<DrawioRealtimeSessionResponse> HeartbeatDrawioRealtimeSessionAsync(
        Guid diagramId,
        Guid sessionId,
        HeartbeatDrawioRealtimeSessionRequest request,
        CancellationToken cancellationToken)
    {
        // The "lease-" tag carries the lease revision the caller holds; e.g. revision 3 sends
        // If-Match: "lease-3".
        using var message = CreateDrawioLeaseRequest(
            $"api/v1/modules/drawio/diagrams/{diagramId:D}/realtime-sessions/{sessionId:D}/heartbeat",
            request,
            request.ExpectedLeaseRevision);
        using var response = await _client.SendAsync(message, cancellationToken);
        return await ReadDrawioRealtimeMutationAsync(response, cancellationToken);
    }

    public async Task<DrawioRealtimeSessionResponse> CloseDrawioRealtimeSessionAsync(
        Guid diagramId,
        Guid sessionId,
        CloseDrawioRealtimeSessionRequest request,
        CancellationToken cancellationToken)
    {
        // Closing uses the same lease guard as the heartbeat, so a session whose lease moved on
        // gets a lease conflict rather than closing.
        using var message = CreateDrawioLeaseRequest(
            $"api/v1/modules/drawio/diagrams/{diagramId:D}/realtime-sessions/{sessionId:D}/close",
            request,
            request.ExpectedLeaseRevision);
        using var response = await _client.SendAsync(message, cancellationToken);
        return await ReadDrawioRealtimeMutationAsync(response, cancellationToken);
    }

    /// <summary>
    /// Presence is a plain read with no lease or revision input.
    /// </summary>
    public async Task<DrawioPresenceResponse> GetDrawioRealtimePresenceAsync(
        Guid diagramId,
        CancellationToken cancellationToken)
        => await _client.GetFromJsonAsync<DrawioPresenceResponse>(
               $"api/v1/modules/drawio/diagrams/{diagramId:D}/realtime-presence",
               cancellationToken)
           ?? throw new InvalidOperationException("Storage API returned empty draw.io presence state.");

    public async Task<DrawioOperationResponse> SubmitDrawioOperationAsync(
        Guid diagramId,
        SubmitDrawioOperationRequest request,
        CancellationToken cancellationToken)
    {
        // Operations are posted to the collection route with an "operation-" tag built from
        // BaseRevision, e.g. base revision 12 sends If-Match: "operation-12".
        using var message = new HttpRequestMessage(
            HttpMethod.Post,
            $"api/v1/modules/drawio/diagrams/{diagramId:D}/realtime-operations") { Content = JsonContent.Create(request) };
        message.Headers.TryAddWithoutValidation("If-Match", $"\"operation-{request.BaseRevision}\"");
        using var response = await _client.SendAsync(message, cancellationToken);
        if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
        {
            // The three conflict values are independent, so each stays null unless its own
            // property is present and integral.
            long? revision = null; long? floor = null; long? sequence = null;
            try
            {
                await using var s = await response.Content.ReadAsStreamAsync(cancellationToken);
                using var doc = await JsonDocument.ParseAsync(s, cancellationToken: cancellationToken);
                // Each property is looked up separately; e.g. a body of
                // {"currentOperationRevision":12,"currentClientSequence":3} yields revision 12,
                // floor null and sequence 3.
                if (doc.RootElement.TryGetProperty("currentOperationRevision", out var r)
                    && r.TryGetInt64(out var rv)) revision = rv;
                if (doc.RootElement.TryGetProperty("retentionFloorRevision", out var f)
                    && f.TryGetInt64(out var fv)) floor = fv;
                if (doc.RootElement.TryGetProperty("currentClientSequence", out var c)
                    && c.TryGetInt64(out var cv)) sequence = cv;
            }
            catch (JsonException)
            {
            }
            // All three values, including nulls, go into the exception, which is thrown for every
            // 409 on this route.
            throw new DrawioOperationConflictException(revision, floor, sequence);
        }
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<DrawioOperationResponse>(cancellationToken)
               ?? throw new InvalidOperationException("Storage API returned empty Draw.io operation state.");
    }

    public async Task<DrawioOperationCatchUpResponse> CatchUpDrawioOperationsAsync(
        Guid diagramId,
        Guid sessionId,
        long expectedLeaseRevision,
        long afterRevision,
        int limit,
        CancellationToken cancellationToken)
    {
        // The session and lease revision go in the query rather than an If-Match header; e.g.
        // afterRevision 40 and limit 100 end the query with &afterRevision=40&limit=100.
        var query =
            $"api/v1/modules/drawio/diagrams/{diagramId:D}/realtime-operations" +
            $"?sessionId={sessionId:D}&expectedLeaseRevision={expectedLeaseRevision}&afterRevision={afterRevision}&limit={limit}";
        using var response = await _client.GetAsync(query, cancellationToken);
        // There is no 409 mapping here, so a conflict on catch-up surfaces as HttpRequestException
        // from this check.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<DrawioOperationCatchUpResponse>(cancellationToken)
               ?? throw new InvalidOperationException("Storage API returned empty Draw.io catch-up state.");
    }

    /// <summary>
    /// Always builds a POST; the open call does not use it because it has no lease revision to
    /// send.
    /// </summary>
    private static HttpRequestMessage CreateDrawioLeaseRequest<T>(
        string uri,
        T request,
        long expectedLeaseRevision)
    {
        var message = new HttpRequestMessage(HttpMethod.Post, uri)
        {
            Content = JsonContent.Create(request)
        };
        message.Headers.TryAddWithoutValidation("If-Match", $"\"lease-{expectedLeaseRevision}\"");
        return message;
    }

    /// <summary>
    /// Maps a 409 to DrawioRealtimeLeaseConflictException with currentLeaseRevision when the body
    /// offers an integral value, otherwise with null; other failures throw from
    /// EnsureSuccessStatusCode.
    /// </summary>
    private static async Task<DrawioRealtimeSessionResponse> ReadDrawioRealtimeMutationAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
        {
            long? currentRevision = null;
            try
            {
                await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
                using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
                if (document.RootElement.TryGetProperty("currentLeaseRevision", out var element)
                    && element.TryGetInt64(out var revision))
                {
                    currentRevision = revision;
                }
            }
            catch (JsonException)
            {
            }
            throw new DrawioRealtimeLeaseConflictException(currentRevision);
        }

        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<DrawioRealtimeSessionResponse>(cancellationToken)
               ?? throw new InvalidOperationException("Storage API returned empty draw.io realtime state.");
    }

    public async Task<DrawioDiagramDto> CreateDrawioDiagramAsync(
        CreateDrawioDiagramRequest request,
        CancellationToken cancellationToken)
    {
        // Creation posts to the diagram collection and reads the reply through the diagram
        // mutation reader, so a 409 becomes DrawioConflictException.
        using var response = await _client.PostAsJsonAsync("api/v1/modules/drawio/diagrams", request, cancellationToken);
        return await ReadDrawioMutationAsync(response, cancellationToken);
    }

    public async Task<DrawioDiagramDto> SaveDrawioDiagramAsync(
        Guid diagramId,
        SaveDrawioDiagramRequest request,
        CancellationToken cancellationToken)
    {
        // Save posts to the diagram's save sub-route; any conflict is described by the
        // currentVersion the mutation reader extracts.
        using var response = await _client.PostAsJsonAsync(
            $"api/v1/modules/drawio/diagrams/{diagramId:D}/save",
            request,
            cancellationToken);
        return await ReadDrawioMutationAsync(response, cancellationToken);
    }

    public async Task<DrawioDiagramDto> RenameDrawioDiagramAsync(
        Guid diagramId,
        RenameDrawioDiagramRequest request,
        CancellationToken cancellationToken)
    {
        // Rename sends PATCH to the name sub-route with no If-Match header, unlike the sharing and
        // catalog calls; a 409 is still mapped by the shared reader.
        using var message = new HttpRequestMessage(
            HttpMethod.Patch,
            $"api/v1/modules/drawio/diagrams/{diagramId:D}/name")
        {
            Content = JsonContent.Create(request)
        };
        using var response = await _client.SendAsync(message, cancellationToken);
        return await ReadDrawioMutationAsync(response, cancellationToken);
    }

    public Task<DrawioDiagramDto> ArchiveDrawioDiagramAsync(
        Guid diagramId,
        ChangeDrawioArchiveStateRequest request,
        CancellationToken cancellationToken)
        => ChangeDrawioArchiveStateAsync(diagramId, request, "archive", cancellationToken);

    public Task<DrawioDiagramDto> RestoreDrawioDiagramAsync(
        Guid diagramId,
        ChangeDrawioArchiveStateRequest request,
        CancellationToken cancellationToken)
        => ChangeDrawioArchiveStateAsync(diagramId, request, "restore", cancellationToken);

    /// <summary>
    /// The action is one of the two literals passed by the archive and restore wrappers and becomes
    /// the last path segment, e.g. "archive" posts to .../diagrams/{id}/archive.
    /// </summary>
    private async Task<DrawioDiagramDto> ChangeDrawioArchiveStateAsync(
        Guid diagramId,
        ChangeDrawioArchiveStateRequest request,
        string action,
        CancellationToken cancellationToken)
    {
        using var response = await _client.PostAsJsonAsync(
            $"api/v1/modules/drawio/diagrams/{diagramId:D}/{action}",
            request,
            cancellationToken);
        return await ReadDrawioMutationAsync(response, cancellationToken);
    }

    /// <summary>
    /// On 409 reads currentVersion into a nullable long, leaving null for a missing property,
    /// unparsable JSON or a non-integral number, and throws DrawioConflictException; otherwise
    /// applies the success check and deserializes the diagram.
    /// </summary>
    private static async Task<DrawioDiagramDto> ReadDrawioMutationAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
        {
            long? currentVersion = null;
            try
            {
                await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
                using var document = await JsonDocument.ParseAsync(
                    stream,
                    cancellationToken: cancellationToken);
                if (document.RootElement.TryGetProperty("currentVersion", out var element)
                    && element.TryGetInt64(out var version))
                {
                    currentVersion = version;
                }
            }
            catch (JsonException)
            {
            }
            throw new DrawioConflictException(currentVersion);
        }
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<DrawioDiagramDto>(cancellationToken)
               ?? throw new InvalidOperationException("Storage API returned an empty draw.io mutation response.");
    }

    public async Task<CreateQwsBootstrapResponse> CreateQwsBootstrapAsync(string entry, CreateQwsBootstrapRequest request, CancellationToken cancellationToken)
    {
        // The entry is escaped as a single path segment before the bootstrap sub-route, the same
        // way SetQwsPermissionAsync treats it.
        using var response = await _client.PostAsJsonAsync($"api/v1/modules/qws/{Uri.EscapeDataString(entry)}/bootstrap", request, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<CreateQwsBootstrapResponse>(cancellationToken)
               ?? throw new InvalidOperationException("Storage API returned empty QWS bootstrap response.");
    }

    public async Task RevokeQwsSessionAsync(Guid nativeSessionId, CancellationToken cancellationToken)
    {
        // Posting null content sends no body; the method returns nothing, so success is shown only
        // by the absence of an exception.
        using var response = await _client.PostAsync($"api/v1/modules/qws/sessions/{nativeSessionId:D}/revoke", null, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    public async Task<PermissionMutationResponse> CreatePermissionGrantAsync(CreatePermissionGrantRequest request, CancellationToken cancellationToken)
    {
        // Creation, update and archive of grants all deserialize into PermissionMutationResponse.
        using var response = await _client.PostAsJsonAsync("api/v1/permissions/grants", request, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<PermissionMutationResponse>(cancellationToken)
               ?? throw new InvalidOperationException("Storage API returned empty permission mutation.");
    }

    public async Task<PermissionMutationResponse> UpdatePermissionGrantAsync(Guid grantId, UpdatePermissionGrantRequest request, CancellationToken cancellationToken)
    {
        // PUT to the grant's own route replaces that grant with the request's values.
        using var response = await _client.PutAsJsonAsync($"api/v1/permissions/grants/{grantId:D}", request, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<PermissionMutationResponse>(cancellationToken)
               ?? throw new InvalidOperationException("Storage API returned empty permission mutation.");
    }

    public async Task<PermissionMutationResponse> ArchivePermissionGrantAsync(Guid grantId, ArchivePermissionGrantRequest request, CancellationToken cancellationToken)
    {
        using var response = await _client.PostAsJsonAsync($"api/v1/permissions/grants/{grantId:D}/archive", request, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<PermissionMutationResponse>(cancellationToken)
               ?? throw new InvalidOperationException("Storage API returned empty permission mutation.");
    }

    /// <summary>
    /// Paged listing of groups; offset and limit pass through unchanged.
    /// </summary>
    public async Task<PagedPermissionGroupsResponse> GetPermissionGroupsAsync(int offset, int limit, CancellationToken cancellationToken)
        => await _client.GetFromJsonAsync<PagedPermissionGroupsResponse>($"api/v1/permissions/groups?offset={offset}&limit={limit}", cancellationToken)
           ?? throw new InvalidOperationException("Storage API returned empty permission groups.");

    public async Task<PermissionGroupMutationResponse> CreatePermissionGroupAsync(CreatePermissionGroupRequest request, CancellationToken cancellationToken)
    {
        // Group creation, update, archive and restore all return PermissionGroupMutationResponse.
        using var response = await _client.PostAsJsonAsync("api/v1/permissions/groups", request, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<PermissionGroupMutationResponse>(cancellationToken)
               ?? throw new InvalidOperationException("Storage API returned empty permission group mutation.");
    }

    public async Task<PermissionGroupMutationResponse> UpdatePermissionGroupAsync(Guid groupId, UpdatePermissionGroupRequest request, CancellationToken cancellationToken)
    {
        using var response = await _client.PutAsJsonAsync($"api/v1/permissions/groups/{groupId:D}", request, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<PermissionGroupMutationResponse>(cancellationToken)
               ?? throw new InvalidOperationException("Storage API returned empty permission group mutation.");
    }

    public async Task<PermissionGroupMutationResponse> ArchivePermissionGroupAsync(Guid groupId, ArchivePermissionGroupRequest request, CancellationToken cancellationToken)
    {
        using var response = await _client.PostAsJsonAsync($"api/v1/permissions/groups/{groupId:D}/archive", request, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<PermissionGroupMutationResponse>(cancellationToken)
               ?? throw new InvalidOperationException("Storage API returned empty permission group mutation.");
    }

    /// <summary>
    /// Restore mirrors archive on a restore sub-route with its own request type.
    /// </summary>
    public async Task<PermissionGroupMutationResponse> RestorePermissionGroupAsync(Guid groupId, RestorePermissionGroupRequest request, CancellationToken cancellationToken)
    {
        using var response = await _client.PostAsJsonAsync($"api/v1/permissions/groups/{groupId:D}/restore", request, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<PermissionGroupMutationResponse>(cancellationToken)
               ?? throw new InvalidOperationException("Storage API returned empty permission group mutation.");
    }

    /// <summary>
    /// A single GET with no parameters; non-success throws from GetFromJsonAsync.
    /// </summary>
    public async Task<CurrentCapabilitiesResponse> GetCurrentCapabilitiesAsync(CancellationToken cancellationToken)
        => await _client.GetFromJsonAsync<CurrentCapabilitiesResponse>("api/v1/administration/capabilities", cancellationToken)
           ?? throw new InvalidOperationException("Storage API returned empty capabilities.");

    public async Task<SchemaSnapshotResponse> GetSchemaAsync(CancellationToken cancellationToken)
        => await _client.GetFromJsonAsync<SchemaSnapshotResponse>("api/v1/administration/schema", cancellationToken)
           ?? throw new InvalidOperationException("Storage API returned empty schema metadata.");

    /// <summary>
    /// Sends the CSV bytes unchanged as the body; the content type is labelled text/csv;
    /// charset=utf-8, but the bytes are not converted, so they must already be UTF-8 for the label
    /// to hold.
    /// </summary>
    public async Task<MetadataImportPreviewResponse> PreviewMetadataImportAsync(byte[] csv, CancellationToken cancellationToken)
    {
        using var content = new ByteArrayContent(csv);
        content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("text/csv") { CharSet = "utf-8" };
        using var response = await _client.PostAsync("api/v1/administration/schema/import-preview", content, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<MetadataImportPreviewResponse>(cancellationToken)
               ?? throw new InvalidOperationException("Storage API returned empty metadata import preview.");
    }

    /// <summary>
    /// Depends on an earlier PreviewMetadataImportAsync result: its three fingerprints are replayed
    /// as headers alongside the CSV bytes and the operation id.
    /// </summary>
    public async Task<MetadataImportApplyResponse> ApplyMetadataImportAsync(
        byte[] csv,
        Guid operationId,
        MetadataImportPreviewResponse preview,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/v1/administration/schema/import-apply");
        // Headers.Add validates values, unlike the TryAddWithoutValidation calls above, so a value
        // that is not allowed in a header throws FormatException before anything is sent.
        request.Headers.Add("X-VALLALIO-Operation-Id", operationId.ToString("D"));
        request.Headers.Add("X-VALLALIO-Content-Fingerprint", preview.ContentFingerprint);
        request.Headers.Add("X-VALLALIO-Reference-Fingerprint", preview.ReferenceFingerprint);
        request.Headers.Add("X-VALLALIO-Preview-Fingerprint", preview.PreviewFingerprint);
        // The content is attached to the request, so disposing the request through its using also
        // disposes these bytes' wrapper.
        request.Content = new ByteArrayContent(csv);
        request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("text/csv") { CharSet = "utf-8" };
        using var response = await _client.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<MetadataImportApplyResponse>(cancellationToken)
               ?? throw new InvalidOperationException("Storage API returned empty metadata import outcome.");
    }

    public async Task<SchemaMutationResponse> UpsertCompanyAsync(UpsertCompanyRequest request, CancellationToken cancellationToken)
    {
        // The entity id is read from the request, so the same id appears in the PUT path and in
        // the body.
        using var response = await _client.PutAsJsonAsync($"api/v1/administration/schema/companies/{request.EntityId:D}", request, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<SchemaMutationResponse>(cancellationToken)
               ?? throw new InvalidOperationException("Storage API returned empty schema mutation.");
    }

    public async Task<SchemaMutationResponse> UpsertBankAsync(UpsertBankRequest request, CancellationToken cancellationToken)
    {
        using var response = await _client.PutAsJsonAsync($"api/v1/administration/schema/banks/{request.EntityId:D}", request, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<SchemaMutationResponse>(cancellationToken)
               ?? throw new InvalidOperationException("Storage API returned empty schema mutation.");
    }

    public async Task<SchemaMutationResponse> UpsertFieldAsync(UpsertFieldDefinitionRequest request, CancellationToken cancellationToken)
    {
        using var response = await _client.PutAsJsonAsync($"api/v1/administration/schema/fields/{request.EntityId:D}", request, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<SchemaMutationResponse>(cancellationToken)
               ?? throw new InvalidOperationException("Storage API returned empty schema mutation.");
    }

    public async Task<ReorderFieldDefinitionsResponse> ReorderFieldsAsync(ReorderFieldDefinitionsRequest request, CancellationToken cancellationToken)
    {
        // Reorder posts the whole request to one fixed route and returns its own response type
        // rather than SchemaMutationResponse.
        using var response = await _client.PostAsJsonAsync("api/v1/administration/schema/fields/reorder", request, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<ReorderFieldDefinitionsResponse>(cancellationToken)
               ?? throw new InvalidOperationException("Storage API returned empty field reorder response.");
    }

    public async Task<SchemaMutationResponse> ArchiveSchemaAsync(string entityType, Guid entityId, ArchiveSchemaEntityRequest request, CancellationToken cancellationToken)
    {
        // The entity type is escaped as a path segment, so a value containing a slash stays one
        // segment instead of changing the route.
        using var response = await _client.PostAsJsonAsync($"api/v1/administration/schema/{Uri.EscapeDataString(entityType)}/{entityId:D}/archive", request, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<SchemaMutationResponse>(cancellationToken)
               ?? throw new InvalidOperationException("Storage API returned empty schema archive response.");
    }

    public async Task<SchemaMutationResponse> RestoreSchemaAsync(string entityType, Guid entityId, RestoreSchemaEntityRequest request, CancellationToken cancellationToken)
    {
        // Restore uses the same path shape as archive with a restore suffix.
        using var response = await _client.PostAsJsonAsync($"api/v1/administration/schema/{Uri.EscapeDataString(entityType)}/{entityId:D}/restore", request, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<SchemaMutationResponse>(cancellationToken)
               ?? throw new InvalidOperationException("Storage API returned empty schema restore response.");
    }

    /// <summary>
    /// Paged audit listing; offset and limit pass through unchanged.
    /// </summary>
    public async Task<PagedAuditEventsResponse> GetAuditAsync(int offset, int limit, CancellationToken cancellationToken)
        => await _client.GetFromJsonAsync<PagedAuditEventsResponse>($"api/v1/administration/audit?offset={offset}&limit={limit}", cancellationToken)
           ?? throw new InvalidOperationException("Storage API returned empty audit metadata.");

    public async Task<byte[]> ExportAuditAsync(CancellationToken cancellationToken)
    {
        // GetByteArrayAsync throws HttpRequestException on a non-success status and buffers the
        // whole export in memory before returning it.
        return await _client.GetByteArrayAsync("api/v1/administration/audit/export", cancellationToken);
    }
}
