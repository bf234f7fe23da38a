// Stand-in for the game's server: what it keeps in memory. Accounts are made by their first login,
// characters are kept per account as the JSON the client syncs, silk is billing and starts at 0
// for every account (only a test's own call to SetSilkBalance changes it), and rates are served as
// server_rates.json and pushed to the connected players when they change (SetRates, called in process
// or by the operator's "rates" line).
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace RENSAREN.GameServer
{
    public class ServerRates
    {
        public float ExpRate { get; set; } = 1f;
        public float SpRate { get; set; } = 1f;
        public float GoldDropRate { get; set; } = 1f;
        public float GoldAmountRate { get; set; } = 0.55f;
        public float EquipDropRate { get; set; } = 1f;
        public float SealDropRate { get; set; } = 1f;
        public float PotionDropRate { get; set; } = 1f;
        public float AlchemyDropRate { get; set; } = 1f;
        public float ElixirDropRate { get; set; } = 1f;
        public float StoneDropRate { get; set; } = 1f;
        public string EventBanner { get; set; } = "";
    }

    public class GameServerState
    {
        public class Account
        {
            public string Password;
            public int Silk;
            public readonly List<JsonObject> Characters = new List<JsonObject>();
        }

        public readonly object Sync = new object();
        public readonly Dictionary<string, Account> Accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, string> Tokens = new Dictionary<string, string>();
        public ServerRates Rates { get; set; } = new ServerRates();

        /// <summary>Raised by SetRates; the world stream sends the new rates to every player as rates_update.</summary>
        public event Action RatesChanged;

        public void SetRates(ServerRates rates)
        {
            Rates = rates;
            RatesChanged?.Invoke();
        }

        /// <summary>The only way a silk balance changes other than by spending it (tests call it in process).</summary>
        public void SetSilkBalance(string username, int balance)
        {
            lock (Sync)
            {
                Accounts[username].Silk = balance;
            }
        }

        public string UserOfToken(string token)
        {
            lock (Sync)
            {
                return token != null && Tokens.TryGetValue(token, out string user) ? user : null;
            }
        }
    }
}
