/*
 * Signs a user into Microsoft Entra through MSAL with the Windows broker and supplies access
 * tokens for one configured API scope. A caller first tries TrySignInSilentlyAsync and can fall
 * back to SignInAsync with a parent window handle; either way SetCurrentSession stores the
 * account, token and expiry. GetAccessTokenAsync reuses that token until shortly before expiry,
 * then refreshes it silently under a single-entry semaphore, throwing
 * AuthenticationRequiredException when no account is held or MSAL demands interaction.
 * SignOutAsync clears the stored state and removes every cached account.
 */
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Broker;
using System.Linq;
using VALLALIO.CyleRa.Client.Configuration;

namespace VALLALIO.CyleRa.Client.Authentication;

public sealed class EntraAuthenticationService
{
    private readonly EntraConfiguration _configuration;
    private readonly IPublicClientApplication _application;
    private readonly string[] _scopes;
    /// <summary>
    /// Lets one refresh run at a time, so concurrent callers that miss the fast path do not each
    /// call MSAL.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);

    private IAccount? _currentAccount;
    private string? _currentAccessToken;
    private DateTimeOffset _currentAccessTokenExpiresOn;
    /// <summary>
    /// The token is treated as expired two minutes early: one expiring at 10:00 is refreshed for
    /// calls made from 09:58 onward.
    /// </summary>
    private static readonly TimeSpan AccessTokenReuseSkew = TimeSpan.FromMinutes(2);

    public EntraAuthenticationService(EntraConfiguration configuration)
    {
        _configuration = configuration;
        _scopes = [configuration.ApiScope];

        var brokerOptions = new BrokerOptions(BrokerOptions.OperatingSystems.Windows)
        {
            Title = "VALLALIO CyleRa"
        };

        _application = PublicClientApplicationBuilder
            .Create(configuration.DesktopClientId)
            .WithAuthority(AzureCloudInstance.AzurePublic, configuration.TenantId)
            .WithBroker(brokerOptions)
            .Build();
    }

    public async Task<AuthenticationSession?> TrySignInSilentlyAsync(CancellationToken cancellationToken)
    {
        var accounts = await _application.GetAccountsAsync().WaitAsync(cancellationToken);
        // Prefers a cached account from the configured tenant; if there is none, it falls back to
        // the operating system account so the broker can try the Windows sign-in.
        var candidateAccount = accounts.FirstOrDefault(candidate =>
                               string.Equals(candidate.HomeAccountId.TenantId, _configuration.TenantId, StringComparison.OrdinalIgnoreCase))
                               ?? PublicClientApplication.OperatingSystemAccount;

        try
        {
            var authenticationResult = await _application
                .AcquireTokenSilent(_scopes, candidateAccount)
                .ExecuteAsync(cancellationToken);

            return SetCurrentSession(authenticationResult);
        }
        catch (MsalUiRequiredException)
        {
            // Null tells the caller that interactive sign-in is needed; any other exception
            // propagates.
            return null;
        }
    }

    public async Task<AuthenticationSession> SignInAsync(IntPtr parentWindowHandle, CancellationToken cancellationToken)
    {
        var builder = _application.AcquireTokenInteractive(_scopes).WithParentActivityOrWindow(parentWindowHandle);

        // With no known account the user is asked to pick one; otherwise the prompt is aimed at
        // the current account.
        builder = _currentAccount is null
            ? builder.WithPrompt(Prompt.SelectAccount)
            : builder.WithAccount(_currentAccount);

        var authenticationResult = await builder.ExecuteAsync(cancellationToken);
        return SetCurrentSession(authenticationResult);
    }

    public async Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken)
    {
        // Fast path: return cached token if it has more than the skew window remaining.
        if (!string.IsNullOrWhiteSpace(_currentAccessToken) &&
            _currentAccessTokenExpiresOn > DateTimeOffset.UtcNow.Add(AccessTokenReuseSkew))
        {
            return _currentAccessToken;
        }

        await _refreshGate.WaitAsync(cancellationToken);

        try
        {
            // Double-check after acquiring the semaphore.
            if (!string.IsNullOrWhiteSpace(_currentAccessToken) &&
                _currentAccessTokenExpiresOn > DateTimeOffset.UtcNow.Add(AccessTokenReuseSkew))
            {
                return _currentAccessToken;
            }

            // No account means no sign-in has succeeded since construction or the last sign-out,
            // so the caller must run SignInAsync.
            var account = _currentAccount
                ?? throw new AuthenticationRequiredException();

            try
            {
                var authenticationResult = await _application
                    .AcquireTokenSilent(_scopes, account)
                    .ExecuteAsync(cancellationToken);
                // Updates the stored token and expiry so that later calls take the fast path.
                SetCurrentSession(authenticationResult);
                return authenticationResult.AccessToken;
            }
            catch (MsalUiRequiredException exception)
            {
                throw new AuthenticationRequiredException(exception);
            }
        }
        finally
        {
            // Released in finally so that a thrown exception cannot leave the gate held and block
            // every later caller.
            _refreshGate.Release();
        }
    }

    public async Task SignOutAsync()
    {
        // Clearing first means a failing RemoveAsync still leaves the service signed out in
        // memory.
        ClearCurrentSession();
        var accounts = await _application.GetAccountsAsync();

        foreach (var account in accounts)
        {
            await _application.RemoveAsync(account);
        }
    }

    private AuthenticationSession SetCurrentSession(AuthenticationResult result)
    {
        _currentAccount = result.Account;
        _currentAccessToken = result.AccessToken;
        _currentAccessTokenExpiresOn = result.ExpiresOn;

        var claimsPrincipal = result.ClaimsPrincipal;

        // A missing oid claim becomes an empty string, while missing name or preferred_username
        // claims fall back to the account's username.
        var objectId = claimsPrincipal.FindFirst("oid")?.Value ?? string.Empty;
        var displayName = claimsPrincipal.FindFirst("name")?.Value ?? result.Account.Username;
        var userPrincipalName = claimsPrincipal.FindFirst("preferred_username")?.Value ?? result.Account.Username;

        return new AuthenticationSession(objectId, displayName, userPrincipalName);
    }

    private void ClearCurrentSession()
    {
        _currentAccount = null;
        _currentAccessToken = null;
        _currentAccessTokenExpiresOn = default;
    }
}

public sealed record AuthenticationSession(string ObjectId, string DisplayName, string UserPrincipalName);

/// <summary>
/// Thrown by GetAccessTokenAsync when a silent refresh cannot go ahead without user interaction.
/// </summary>
public sealed class AuthenticationRequiredException : Exception
{
    public AuthenticationRequiredException()
        : base("Interactive Microsoft Entra authentication is required.")
    {
    }

    public AuthenticationRequiredException(Exception innerException)
        : base("Interactive Microsoft Entra authentication is required.", innerException)
    {
    }
}
