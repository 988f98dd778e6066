/*
 * Part of the stand-in for the broker platform's Open API server: the JSON seed it starts from
 * (format described at the top of Program.cs). Volumes are in 1/100 units as on the wire; money
 * is in account currency.
 */
using System.Text.Json;

namespace BrokerServer
{
    public class Seed
    {
        public List<SeedAsset> Assets { get; set; } = new();

        public List<SeedSymbol> Symbols { get; set; } = new();

        public List<SeedUser> Users { get; set; } = new();

        public static Seed Load(string path) => Parse(File.ReadAllText(path));

        public static Seed Parse(string json) => JsonSerializer.Deserialize<Seed>(json, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        });
    }

    public class SeedAsset
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public string DisplayName { get; set; }

        public int Digits { get; set; } = 2;
    }

    public class SeedSymbol
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public string BaseAsset { get; set; }

        public string QuoteAsset { get; set; }

        public int Digits { get; set; } = 5;

        public int PipPosition { get; set; } = 4;

        public long LotSize { get; set; } = 10_000_000;

        public long MinVolume { get; set; } = 100_000;

        public long MaxVolume { get; set; } = 10_000_000_000;

        public long StepVolume { get; set; } = 100_000;

        public double Bid { get; set; }

        public double Ask { get; set; }
    }

    public class SeedUser
    {
        public long UserId { get; set; }

        public string AuthCode { get; set; }

        public string AccessToken { get; set; }

        public string RefreshToken { get; set; }

        public List<SeedAccount> Accounts { get; set; } = new();
    }

    public class SeedAccount
    {
        public long Id { get; set; }

        public long Login { get; set; }

        public bool Live { get; set; }

        public decimal Balance { get; set; }

        public string DepositAsset { get; set; } = "USD";

        public int Leverage { get; set; } = 100;

        public string BrokerName { get; set; } = "Loopback Broker";

        /// <summary>"hedged" or "netted".</summary>
        public string Type { get; set; } = "hedged";

        /// <summary>Names of the symbols the account trades; all symbols when empty.</summary>
        public List<string> Symbols { get; set; } = new();
    }
}
