/*
 * Stand-in for the OAuth part of the OpenAPI.Net protocol library. The authorization URL is built
 * as the library does; the auth code is exchanged with the broker server stand-in over loopback
 * (OpenApiSettings), never with the base URL the caller passes.
 */
using System.Net.Sockets;
using OpenAPI.Net.Helpers;

namespace OpenAPI.Net.Auth
{
    public enum Scope
    {
        Accounts
    }

    public class App
    {
        public App(string clientId, string secret, string redirectUri)
        {
            ClientId = clientId;
            Secret = secret;
            RedirectUri = redirectUri;
        }

        public string ClientId { get; }

        public string Secret { get; }

        public string RedirectUri { get; }

        public Uri GetAuthUri(Scope scope, string baseUrl) =>
            new($"{baseUrl}auth?client_id={Uri.EscapeDataString(ClientId ?? string.Empty)}" +
                $"&redirect_uri={Uri.EscapeDataString(RedirectUri ?? string.Empty)}&scope={scope.ToString().ToLowerInvariant()}");
    }

    public class Token
    {
        public string AccessToken { get; init; } = string.Empty;

        public string RefreshToken { get; init; } = string.Empty;

        public DateTimeOffset ExpiresIn { get; init; }

        public string ErrorDescription { get; init; } = string.Empty;
    }

    public static class TokenFactory
    {
        /// <summary>
        /// Exchanges the code with the broker server stand-in; a refusal or an unreachable server
        /// gives a Token with empty tokens and an ErrorDescription.
        /// </summary>
        public static async Task<Token> GetToken(string authCode, App app, string baseUrl)
        {
            try
            {
                using var client = new TcpClient();
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                await client.ConnectAsync(OpenApiSettings.Host, OpenApiSettings.LivePort, timeout.Token);
                var stream = client.GetStream();

                var request = new ProtoOAAuthCodeReq
                {
                    Code = authCode ?? string.Empty,
                    ClientId = app.ClientId ?? string.Empty,
                    ClientSecret = app.Secret ?? string.Empty,
                    RedirectUri = app.RedirectUri ?? string.Empty
                };
                await ProtoWire.WriteAsync(stream, request, ProtoWire.GetPayloadType(request));

                var response = await ProtoWire.ReadAsync(stream, timeout.Token);
                return (response == null ? null : ProtoWire.Unpack(response)) switch
                {
                    ProtoOAAuthCodeRes res => new Token
                    {
                        AccessToken = res.AccessToken,
                        RefreshToken = res.RefreshToken,
                        ExpiresIn = DateTimeOffset.UtcNow.AddSeconds(res.ExpiresIn)
                    },
                    ProtoOAErrorRes error => new Token { ErrorDescription = $"{error.ErrorCode}: {error.Description}" },
                    _ => new Token { ErrorDescription = "No answer from the Open API server" }
                };
            }
            catch (Exception exception) when (exception is IOException or SocketException or OperationCanceledException)
            {
                return new Token { ErrorDescription = exception.Message };
            }
        }
    }
}
