using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using RENSAREN.GameServer;

namespace Rensaren.Tests
{
    /// <summary>
    /// The stand-in game server started in this process on a free 127.0.0.1 port, the data folders
    /// whose patch_config.json points the game at it (server address and patch base URL), and the
    /// player's steps from the login to the world.
    /// </summary>
    public sealed class OnlineServer : IDisposable
    {
        private readonly WebApplication _app;

        public GameServerState State { get; } = new GameServerState();
        public string Url { get; }

        public OnlineServer()
        {
            _app = GameServerProgram.Create(0, State);
            _app.StartAsync().Wait();
            Url = _app.Urls.First();
        }

        /// <summary>A POST of JSON to the server, with a player's token when given; the reply.</summary>
        public JsonNode Post(string path, string json, string token = null)
        {
            using var http = new HttpClient();
            if (token != null) http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return JsonNode.Parse(http.PostAsync(Url + path, new StringContent(json, Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result);
        }

        public GameSession NewGame(string apiPath = "")
        {
            string dataDir = GameSession.NewDataDir();
            Directory.CreateDirectory(dataDir);
            File.WriteAllText(Path.Combine(dataDir, "patch_config.json"), $"{{\"gameServerApiUrl\":\"{Url}{apiPath}\",\"patchBaseUrl\":\"{Url}\"}}");
            return new GameSession(dataDir);
        }

        /// <summary>A new client whose player logs in, creates a Chinese character and starts it.</summary>
        public GameSession EnterWorld(string id, string name)
        {
            var game = NewGame();
            Login(game, id, "pw");
            Create(game, name);
            Start(game, name);
            return game;
        }

        public static void Login(GameSession game, string id, string password)
        {
            game.Run("key Space", "click EditID", "type " + id, "click EditPW", "type " + password, "click BtnConnect");
            game.Until("button BtnCreate");
        }

        public static void Create(GameSession game, string name)
        {
            game.Run("click BtnCreate", "wait 5.5", "click ChinaCard", "wait 1.5", "click EditName", "type " + name, "click BtnConfirm", "click BtnWCreate");
            game.Until($"text \"{name}\"");
        }

        /// <summary>Starts the character once the stage has settled and waits for the world.</summary>
        public static string Start(GameSession game, string name)
        {
            game.Run("wait 1");
            return game.Start(name);
        }

        public void Dispose() => _app.StopAsync(new CancellationToken(true)).Wait();
    }

    /// <summary>A second player that speaks the client's /ws protocol from the test.</summary>
    public sealed class WsPlayer : IDisposable
    {
        private readonly ClientWebSocket _ws = new ClientWebSocket();
        private readonly BlockingCollection<JsonObject> _inbox = new BlockingCollection<JsonObject>();

        public WsPlayer(OnlineServer server, string id)
        {
            var login = server.Post("/api/auth/login", $"{{\"username\":\"{id}\",\"password\":\"pw\"}}");
            _ws.ConnectAsync(new Uri("ws" + server.Url.Substring(4) + "/ws?token=" + login["token"]), default).Wait();
            Task.Run(async () =>
            {
                var buffer = new byte[64 * 1024];
                while (true)
                {
                    var r = await _ws.ReceiveAsync(buffer, default);
                    _inbox.Add(JsonNode.Parse(Encoding.UTF8.GetString(buffer, 0, r.Count)).AsObject());
                }
            });
        }

        public void Send(string json) => _ws.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, default).Wait();

        /// <summary>The next message that matches, skipping the others (the game's heartbeats among them).</summary>
        public JsonObject Next(Func<JsonObject, bool> match)
        {
            while (_inbox.TryTake(out JsonObject msg, 5000))
                if (match(msg)) return msg;
            throw new TimeoutException("no matching /ws message");
        }

        public void Dispose() => _ws.Abort();
    }
}
