/*
 * Stand-in for the Open API service library's connection service contract.
 */
using Google.Protobuf;
using OpenAPI.Models;
using OpenAPI.Net;

namespace OpenAPI
{
    public interface IOpenApiService
    {
        bool IsConnected { get; }

        /// <summary>Every unsolicited message of the live connection; fails with OnError when the connection ends.</summary>
        IObservable<IMessage> LiveObservable { get; }

        IObservable<IMessage> DemoObservable { get; }

        Task Connect(ApiCredentials credentials);

        void Disconnect();

        Task SendMessage(IMessage message, ProtoOAPayloadType payloadType, bool isLive);

        /// <summary>Sends a request and awaits its response; an error response throws InvalidOperationException.</summary>
        Task<TResponse> SendRequest<TResponse>(IMessage request, bool isLive) where TResponse : class, IMessage;

        Task CancelOrder(long orderId, long accountId, bool isLive);

        Task<ProtoOARefreshTokenRes> RefreshToken(string refreshToken);

        Task<ProtoOACtidProfile> GetProfile(string accessToken);

        Task<IEnumerable<ProtoOADeal>> GetDeals(long accountId, bool isLive, DateTimeOffset from, DateTimeOffset to);

        Task<IEnumerable<ProtoOADepositWithdraw>> GetCashFlowHistory(long accountId, bool isLive, DateTimeOffset from, DateTimeOffset to);
    }
}
