// Stand-in for the game's server (not available): the HTTP routes RensarenOnlineClient calls
// (login, character sync, silk spend), server_rates.json for the patch base URL, and the /ws world
// stream. Start: dotnet run --project stubs/GameServer -- <port> (listens on 127.0.0.1 only). Its
// operator types lines on its standard input: "rates EXP SP DROP" sets the rates it serves and
// pushes them to the connected players.
using System;
using System.Globalization;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace RENSAREN.GameServer
{
    public static class GameServerProgram
    {
        public record AuthRequest(string Username, string Password);

        public record SpendRequest(int Amount);

        public static void Main(string[] args)
        {
            var state = new GameServerState();
            WebApplication app = Create(int.Parse(args[0]), state);
            app.Start();
            Task.Run(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                    Console.WriteLine(Command(state, line));
            });
            app.WaitForShutdown();
        }

        /// <summary>
        /// A line from the operator: "rates EXP SP DROP" (positive numbers; DROP for every drop
        /// rate) sets the rates through SetRates. Anything else is answered with the usage.
        /// </summary>
        private static string Command(GameServerState state, string line)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var r = new float[3];
            for (int i = 0; i < 3; i++)
            {
                if (words.Length != 4 || words[0] != "rates" || !float.TryParse(words[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out r[i])
                    || !float.IsFinite(r[i]) || r[i] <= 0f)
                {
                    return "usage: rates EXP SP DROP (positive numbers, e.g. rates 2 2 1.5)";
                }
            }
            state.SetRates(new ServerRates
            {
                ExpRate = r[0], SpRate = r[1], GoldDropRate = r[2], EquipDropRate = r[2], SealDropRate = r[2], PotionDropRate = r[2],
                AlchemyDropRate = r[2], ElixirDropRate = r[2], StoneDropRate = r[2]
            });
            return string.Format(CultureInfo.InvariantCulture, "rates: EXP {0}x, SP {1}x, drops {2}x", r[0], r[1], r[2]);
        }

        /// <summary>The server on 127.0.0.1:port (0 picks a free port; read app.Urls after start).</summary>
        public static WebApplication Create(int port, GameServerState state)
        {
            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
            builder.WebHost.UseUrls("http://127.0.0.1:" + port);
            builder.WebHost.UseShutdownTimeout(TimeSpan.Zero);
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            WebApplication app = builder.Build();
            var world = new WorldRelay(state);
            app.UseWebSockets();

            app.MapPost("/api/auth/login", (AuthRequest req) =>
            {
                lock (state.Sync)
                {
                    if (!state.Accounts.TryGetValue(req.Username, out GameServerState.Account acc))
                    {
                        state.Accounts[req.Username] = acc = new GameServerState.Account { Password = req.Password };
                    }
                    else if (acc.Password != req.Password)
                    {
                        return Results.Json(new { ok = false, message = "Sai mật khẩu." }, statusCode: 401);
                    }
                    string token = Guid.NewGuid().ToString("N");
                    state.Tokens[token] = req.Username;
                    return Results.Json(new { ok = true, token, message = "", username = req.Username, silkBalance = acc.Silk, onlineCount = world.OnlineCount, characters = acc.Characters });
                }
            });

            app.MapPost("/api/characters/sync", (HttpRequest http, JsonObject ch) =>
            {
                string user = UserOfBearer(state, http);
                if (user == null) return Unauthorized();
                string name = (string)ch["characterName"];
                lock (state.Sync)
                {
                    foreach (var other in state.Accounts)
                    {
                        if (!string.Equals(other.Key, user, StringComparison.OrdinalIgnoreCase) && other.Value.Characters.Exists(c => SameName(c, name)))
                        {
                            return Results.Json(new { ok = false, message = "Tên nhân vật đã có người sử dụng trên máy chủ Thiên Bình!" });
                        }
                    }
                    GameServerState.Account acc = state.Accounts[user];
                    int i = acc.Characters.FindIndex(c => SameName(c, name));
                    if (i >= 0) acc.Characters[i] = ch;
                    else acc.Characters.Add(ch);
                    return Results.Json(new { ok = true, message = "", silkBalance = acc.Silk });
                }
            });

            app.MapPost("/api/silk/spend", (HttpRequest http, SpendRequest req) =>
            {
                string user = UserOfBearer(state, http);
                if (user == null) return Unauthorized();
                lock (state.Sync)
                {
                    GameServerState.Account acc = state.Accounts[user];
                    if (req.Amount <= 0)
                    {
                        return Results.Json(new { ok = false, message = "Số Silk không hợp lệ.", silkBalance = acc.Silk });
                    }
                    if (req.Amount > acc.Silk)
                    {
                        return Results.Json(new { ok = false, message = "Số dư Silk không đủ (" + acc.Silk + " Silk).", silkBalance = acc.Silk });
                    }
                    acc.Silk -= req.Amount;
                    return Results.Json(new { ok = true, message = "", silkBalance = acc.Silk });
                }
            });

            app.MapGet("/server_rates.json", () => state.Rates);

            app.Map("/ws", async (HttpContext ctx) =>
            {
                string user = state.UserOfToken(ctx.Request.Query["token"]);
                if (!ctx.WebSockets.IsWebSocketRequest || user == null)
                {
                    ctx.Response.StatusCode = 401;
                    return;
                }
                await world.RunAsync(user, await ctx.WebSockets.AcceptWebSocketAsync());
            });

            return app;
        }

        private static string UserOfBearer(GameServerState state, HttpRequest http)
        {
            string auth = http.Headers.Authorization.ToString();
            return auth.StartsWith("Bearer ") ? state.UserOfToken(auth.Substring(7)) : null;
        }

        private static IResult Unauthorized()
        {
            return Results.Json(new { ok = false, message = "Phiên đăng nhập không hợp lệ." }, statusCode: 401);
        }

        private static bool SameName(JsonObject ch, string name)
        {
            return string.Equals((string)ch["characterName"], name, StringComparison.OrdinalIgnoreCase);
        }
    }
}
