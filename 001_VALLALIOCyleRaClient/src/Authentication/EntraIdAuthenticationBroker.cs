using System.Diagnostics;
using System.Windows;

using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Broker;

using VALLALIO.CyleRa.Client.Configuration;

namespace VALLALIO.CyleRa.Client.Authentication;

public sealed class EntraIdAuthenticationBroker : IAuthenticationBroker
{
    private readonly ClientConfiguration _configuration;
    private readonly IPublicClientApplication _application;

    public EntraIdAuthenticationBroker(ClientConfiguration configuration)
    {
        _configuration = configuration;

        var options = new BrokerOptions(BrokerOptions.OperatingSystems.Windows)
        {
            Title = "VALLALIO CyleRa",
        };

        _application = PublicClientApplicationBuilder
            .Create(configuration.Entra.ClientId)
            .WithAuthority(
                AzureCloudInstance.AzurePublic,
                configuration.Entra.TenantId)
            .WithBroker(options)
            .WithDefaultRedirectUri()
            .Build();
    }

    public async Task<AuthenticationSession> GetSessionAsync(
        bool interactive,
        CancellationToken cancellationToken = default)
    {
        var account = await _application.GetAccountAsync(
            _configuration.Entra.NativeClientPrincipal);

        Trace(interactive
            ? "[CyleRa Auth] Starting interactive Entra ID authentication."
            : "[CyleRa Auth] Starting silent Entra ID authentication.");

        var builder = _application.AcquireTokenSilent(
                _configuration.Entra.Scopes,
                account)
            .WithForceRefresh(false)
            .ExecuteAsync(cancellationToken);

        try
        {
            var silentResult = await builder;

            Trace("[CyleRa Auth] Entra ID authentication succeeded.");

            return CreateSession(silentResult);
        }
        catch (MsalException exception)
        {
            var exceptionType = exception.GetType();

            Trace(
                $"""
                [CyleRa Auth] Entra ID authentication failed.
                Error          : {exception.ErrorCode}
                Type           : {exceptionType.FullName}
                InnerException : {exception.InnerException?.GetType().FullName ?? "None"}
                IsExpected     : {IsExpectedAuthenticationFailure(exception)}

                {exception}
                """);

            if (!interactive)
            {
                throw new AuthenticationRequiredException();
            }
        }

        try
        {
            var popupResult = await _application
                .AcquireTokenInteractive(_configuration.Entra.Scopes)
                .WithUseEmbeddedWebView(true)
                .WithPrompt(Prompt.SelectAccount)
                .WithParentActivityOrWindow(GetParentWindowHandle)
                .ExecuteAsync(cancellationToken);

            Trace("[CyleRa Auth] Entra ID authentication succeeded.");

            return CreateSession(popupResult);
        }
        catch (OperationCanceledException exception)
        {
            Trace(
                $"""
                [CyleRa Auth] Entra ID authentication was cancelled.
                Exception type : {exception.GetType().FullName}
                Message        : {exception.Message}

                {exception}
                """);

            throw;
        }
        catch (MsalException exception)
        {
            Trace(
                $"""
                [CyleRa Auth] Entra ID authentication failed.
                Error          : {exception.ErrorCode}
                Exception type : {exception.GetType().FullName}
                Message        : {exception.Message}

                {exception}
                """);

            throw new AuthenticationRequiredException(exception);
        }
    }

    private static AuthenticationSession CreateSession(
        AuthenticationResult result)
    {
        var session = new AuthenticationSession(
            accessToken: result.AccessToken,
            objectId: result.UniqueId ?? string.Empty,
            displayName: result.Account.Username,
            userPrincipalName: result.Account.Username,
            expiresUtc: result.ExpiresOn.UtcDateTime);

        return session;
    }

    private static nint GetParentWindowHandle()
    {
        if (Application.Current?.MainWindow is null)
        {
            return nint.Zero;
        }

        return new System.Windows.Interop.WindowInteropHelper(Application.Current.MainWindow).Handle;
    }

    private void Trace(string message)
    {
        if (_configuration.DiagnosticMode)
        {
            Debug.WriteLine(message);
        }
    }

    private static bool IsExpectedAuthenticationFailure(MsalException exception)
    {
        return string.Equals(
            exception.ErrorCode,
            MsalError.AuthenticationCanceledError,
            StringComparison.OrdinalIgnoreCase);
    }
}
