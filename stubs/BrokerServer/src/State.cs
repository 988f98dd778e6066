/*
 * Part of the stand-in for the broker platform's Open API server: the in-memory state of users,
 * trading accounts and symbols built from the seed.
 */
using OpenAPI.Net;

namespace BrokerServer
{
    internal sealed class UserState
    {
        public long UserId;
        public string AuthCode;
        public string AccessToken;
        public string RefreshToken;
        public List<AccountState> Accounts = new();
    }

    internal sealed class SymbolState
    {
        public SeedSymbol Seed;
        public long BaseAssetId;
        public long QuoteAssetId;
        public double Bid;
        public double Ask;

        public long Id => Seed.Id;

        public string Name => Seed.Name;

        public double Point => Math.Pow(10, -Seed.Digits);

        public double Round(double price) => Math.Round(price, Seed.Digits);

        public ProtoOALightSymbol ToLight() => new()
        {
            SymbolId = Seed.Id, SymbolName = Seed.Name, BaseAssetId = BaseAssetId, QuoteAssetId = QuoteAssetId
        };

        public ProtoOASymbol ToData()
        {
            // Every symbol gets the same fixed UTC trading week and no commission, swap or
            // trading-mode fields, unlike the real Open API server, which reports each symbol's
            // broker-set schedule, time zone and trading terms.
            var data = new ProtoOASymbol
            {
                SymbolId = Seed.Id,
                Digits = Seed.Digits,
                PipPosition = Seed.PipPosition,
                LotSize = Seed.LotSize,
                MinVolume = Seed.MinVolume,
                MaxVolume = Seed.MaxVolume,
                StepVolume = Seed.StepVolume,
                ScheduleTimeZone = "UTC"
            };
            // Trading from Sunday 22:00 to Friday 21:00 (seconds from the start of the week, Sunday 00:00).
            data.Schedule.Add(new ProtoOAInterval { StartSecond = 22 * 3600, EndSecond = 5 * 86400 + 21 * 3600 });
            return data;
        }
    }

    internal sealed class AccountState
    {
        public long Id;
        public long Login;
        public bool IsLive;
        public bool IsNetted;
        public long Balance;
        public long DepositAssetId;
        public int Leverage;
        public string BrokerName;
        public long RegistrationTimestamp;
        public UserState Owner;
        public List<SymbolState> Symbols = new();
        public Dictionary<long, ProtoOAOrder> Orders = new();
        public Dictionary<long, ProtoOAPosition> Positions = new();
        public Dictionary<long, ProtoOAOrder> ProtectionOrders = new();
        public List<ProtoOADeal> Deals = new();
        public List<ProtoOADepositWithdraw> CashFlow = new();

        public SymbolState FindSymbol(long id) => Symbols.FirstOrDefault(symbol => symbol.Id == id);

        public SymbolState FindSymbol(string name) =>
            Symbols.FirstOrDefault(symbol => string.Equals(symbol.Name, name, StringComparison.OrdinalIgnoreCase));
    }
}
