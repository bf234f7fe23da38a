// Stand-in for the game's server: the /ws world stream. Each socket is one player; "enter" places
// it in a city (snapshot to it, join to the city), "move" and "equip" go to the others in that city,
// "chat" to everyone (all, global), to the sender's guild, or to the whisper's target alone; new rates
// go to everyone as rates_update.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace RENSAREN.GameServer
{
    public class WorldRelay
    {
        private class Session
        {
            public string User;
            public WebSocket Ws;
            public JsonObject Player;
            public readonly SemaphoreSlim SendLock = new SemaphoreSlim(1, 1);
        }

        private readonly GameServerState _state;
        private readonly List<Session> _sessions = new List<Session>();

        public WorldRelay(GameServerState state)
        {
            _state = state;
            state.RatesChanged += () => SendAsync(Others(null, s => true), new JsonObject
            {
                ["type"] = "rates_update", ["rates"] = JsonSerializer.SerializeToNode(state.Rates, new JsonSerializerOptions(JsonSerializerDefaults.Web))
            }).Wait();
        }

        public int OnlineCount
        {
            get { lock (_sessions) return _sessions.Count; }
        }

        public async Task RunAsync(string user, WebSocket ws)
        {
            var me = new Session { User = user, Ws = ws };
            lock (_sessions) _sessions.Add(me);
            await SendAsync(Others(me, s => true), new JsonObject { ["type"] = "online_count", ["count"] = OnlineCount });

            var buffer = new byte[16 * 1024];
            var message = new MemoryStream();
            try
            {
                while (ws.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult r = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    message.Write(buffer, 0, r.Count);
                    if (r.EndOfMessage)
                    {
                        if (JsonNode.Parse(message.ToArray()) is JsonObject msg) await HandleAsync(me, msg);
                        message.SetLength(0);
                    }
                }
            }
            catch (WebSocketException)
            {
                // the client went away
            }

            lock (_sessions) _sessions.Remove(me);
            if (me.Player != null)
            {
                await SendAsync(InCity(me, CityOf(me.Player)), new JsonObject { ["type"] = "leave", ["characterName"] = NameOf(me) });
            }
            await SendAsync(Others(me, s => true), new JsonObject { ["type"] = "online_count", ["count"] = OnlineCount });
        }

        private async Task HandleAsync(Session me, JsonObject msg)
        {
            string type = (string)msg["type"];
            msg.Remove("type");
            switch (type)
            {
                case "enter":
                    JsonObject before = me.Player;
                    me.Player = msg;
                    if (before != null && CityOf(before) != CityOf(msg))
                    {
                        await SendAsync(InCity(me, CityOf(before)), new JsonObject { ["type"] = "leave", ["characterName"] = NameOf(me) });
                    }
                    var players = new JsonArray();
                    foreach (Session s in InCity(me, CityOf(msg))) players.Add(s.Player.DeepClone());
                    int silk;
                    lock (_state.Sync) silk = _state.Accounts[me.User].Silk;
                    await SendAsync(new List<Session> { me }, new JsonObject
                    {
                        ["type"] = "snapshot", ["onlineCount"] = OnlineCount, ["silkBalance"] = silk, ["cityId"] = CityOf(msg), ["players"] = players
                    });
                    await SendAsync(InCity(me, CityOf(msg)), new JsonObject { ["type"] = "join", ["player"] = msg.DeepClone() });
                    break;

                case "equip":
                    me.Player = msg;
                    await SendAsync(InCity(me, CityOf(msg)), new JsonObject { ["type"] = "equip", ["player"] = msg.DeepClone() });
                    break;

                case "move":
                    if (me.Player == null) return;
                    foreach (KeyValuePair<string, JsonNode> kv in msg) me.Player[kv.Key] = kv.Value?.DeepClone();
                    msg["type"] = "move";
                    msg["characterName"] = NameOf(me);
                    await SendAsync(InCity(me, CityOf(me.Player)), msg);
                    break;

                case "chat":
                    if (me.Player == null) return;
                    int channel = (int)msg["channel"];
                    string target = (string)msg["target"] ?? "";
                    string guild = (string)me.Player["guildName"] ?? "";
                    List<Session> to = Others(me, s => s.Player != null && (channel == 5 ? SameText(NameOf(s), target)
                        : channel != 2 || (guild != "" && SameText((string)s.Player["guildName"], guild))));
                    await SendAsync(to, new JsonObject
                    {
                        ["type"] = "chat", ["channel"] = channel, ["sender"] = NameOf(me), ["guildName"] = guild, ["text"] = (string)msg["text"]
                    });
                    break;
            }
        }

        private static int CityOf(JsonObject player) => (int)player["cityId"];

        private static string NameOf(Session s) => (string)s.Player["characterName"];

        private static bool SameText(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        private List<Session> Others(Session me, Func<Session, bool> pick)
        {
            lock (_sessions) return _sessions.FindAll(s => s != me && pick(s));
        }

        private List<Session> InCity(Session me, int cityId)
        {
            return Others(me, s => s.Player != null && CityOf(s.Player) == cityId);
        }

        private static async Task SendAsync(List<Session> to, JsonObject msg)
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(msg.ToJsonString());
            foreach (Session s in to)
            {
                await s.SendLock.WaitAsync();
                try
                {
                    await s.Ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
                }
                catch (Exception)
                {
                    // a socket that closed meanwhile; its own loop removes it
                }
                finally
                {
                    s.SendLock.Release();
                }
            }
        }
    }
}
