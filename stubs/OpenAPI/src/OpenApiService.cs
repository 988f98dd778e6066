/*
 * Stand-in for the Open API service library's connection service: one loopback TCP connection for
 * live and one for demo accounts to the broker server stand-in (address from OpenApiSettings),
 * each application-authorized on Connect.
 */
using System.Reactive.Linq;
using Google.Protobuf;
using OpenAPI.Models;
using OpenAPI.Net;
using OpenAPI.Net.Exceptions;
using OpenAPI.Net.Helpers;

namespace OpenAPI
{
    public class OpenApiService : IOpenApiService
    {
        private OpenApiConnection _live;
        private OpenApiConnection _demo;

        public bool IsConnected => _live?.IsOpen == true && _demo?.IsOpen == true;

        public IObservable<IMessage> LiveObservable => _live?.Messages ?? NotConnected;

        public IObservable<IMessage> DemoObservable => _demo?.Messages ?? NotConnected;

        private static IObservable<IMessage> NotConnected =>
            Observable.Throw<IMessage>(new ConnectionException("Not connected", new IOException("Not connected")));

        public async Task Connect(ApiCredentials credentials)
        {
            Disconnect();

            var live = await OpenApiConnection.Open(OpenApiSettings.Host, OpenApiSettings.LivePort);
            OpenApiConnection demo = null;
            try
            {
                demo = await OpenApiConnection.Open(OpenApiSettings.Host, OpenApiSettings.DemoPort);
                foreach (var connection in new[] { live, demo })
                {
                    var request = new ProtoOAApplicationAuthReq { ClientId = credentials.ClientId ?? string.Empty, ClientSecret = credentials.Secret ?? string.Empty };
                    Check<ProtoOAApplicationAuthRes>(await connection.Request(request));
                }
            }
            catch (Exception)
            {
                live.Close(new IOException("Connect failed"));
                demo?.Close(new IOException("Connect failed"));
                throw;
            }

            _live = live;
            _demo = demo;
        }

        public void Disconnect()
        {
            _live?.Close(new IOException("Disconnected"));
            _demo?.Close(new IOException("Disconnected"));
        }

        public Task SendMessage(IMessage message, ProtoOAPayloadType payloadType, bool isLive) =>
            GetConnection(isLive).Send(message, (uint)payloadType);

        public async Task<TResponse> SendRequest<TResponse>(IMessage request, bool isLive) where TResponse : class, IMessage =>
            Check<TResponse>(await GetConnection(isLive).Request(request));

        public Task CancelOrder(long orderId, long accountId, bool isLive)
        {
            var request = new ProtoOACancelOrderReq { CtidTraderAccountId = accountId, OrderId = orderId };
            return SendMessage(request, request.PayloadType, isLive);
        }

        public Task<ProtoOARefreshTokenRes> RefreshToken(string refreshToken) =>
            SendRequest<ProtoOARefreshTokenRes>(new ProtoOARefreshTokenReq { RefreshToken = refreshToken ?? string.Empty }, true);

        public async Task<ProtoOACtidProfile> GetProfile(string accessToken) =>
            (await SendRequest<ProtoOAGetCtidProfileByTokenRes>(new ProtoOAGetCtidProfileByTokenReq { AccessToken = accessToken ?? string.Empty }, true)).Profile;

        public async Task<IEnumerable<ProtoOADeal>> GetDeals(long accountId, bool isLive, DateTimeOffset from, DateTimeOffset to)
        {
            var request = new ProtoOADealListReq { CtidTraderAccountId = accountId, FromTimestamp = from.ToUnixTimeMilliseconds(), ToTimestamp = to.ToUnixTimeMilliseconds() };
            return (await SendRequest<ProtoOADealListRes>(request, isLive)).Deal;
        }

        public async Task<IEnumerable<ProtoOADepositWithdraw>> GetCashFlowHistory(long accountId, bool isLive, DateTimeOffset from, DateTimeOffset to)
        {
            var request = new ProtoOACashFlowHistoryListReq { CtidTraderAccountId = accountId, FromTimestamp = from.ToUnixTimeMilliseconds(), ToTimestamp = to.ToUnixTimeMilliseconds() };
            return (await SendRequest<ProtoOACashFlowHistoryListRes>(request, isLive)).DepositWithdraw;
        }

        private OpenApiConnection GetConnection(bool isLive) =>
            (isLive ? _live : _demo) is { IsOpen: true } connection
                ? connection
                : throw new InvalidOperationException("Not connected to the Open API server");

        private static TResponse Check<TResponse>(IMessage response) where TResponse : class, IMessage => response switch
        {
            TResponse expected => expected,
            ProtoOAErrorRes error => throw new InvalidOperationException($"{error.ErrorCode}: {error.Description}"),
            ProtoErrorRes error => throw new InvalidOperationException($"{error.ErrorCode}: {error.Description}"),
            _ => throw new InvalidOperationException($"Unexpected answer {response.Descriptor.Name}")
        };
    }
}
