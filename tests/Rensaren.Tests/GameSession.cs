using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Rensaren.Tests
{
    /// <summary>
    /// Starts the game as stubs/UnityPlayer does and drives it with the player's typed commands
    /// (UnityPlayer.PlayerSession). Each session loads the player, the game and the stand-in engine
    /// into a load context of its own, so it begins from fresh static state like a new start of
    /// the program; two sessions on one data folder are two starts of the player.
    /// Beside it, the player's usual steps: a seeded profile, the login and the start of a character.
    /// </summary>
    public sealed class GameSession : IDisposable
    {
        private static readonly string[] OwnCopies = { "UnityPlayer", "Rensaren", "UnityEngine" };

        private readonly Context _context = new Context();
        private readonly Func<string, string> _run;

        public string DataDir { get; }

        static GameSession()
        {
            // xunit plays each test on a thread of the pool and the test holds it; with no threads
            // to spare, the game's own background work (profile writes, HTTP, sockets) would wait
            // for the pool to grow, as it never does in a player's game.
            ThreadPool.GetMinThreads(out _, out int io);
            ThreadPool.SetMinThreads(64, io);
        }

        public GameSession(string dataDir = null)
        {
            DataDir = dataDir ?? NewDataDir();
            var player = _context.LoadFromAssemblyName(new AssemblyName("UnityPlayer"));
            object session = Activator.CreateInstance(player.GetType("UnityPlayer.PlayerSession"), DataDir);
            _run = (Func<string, string>)Delegate.CreateDelegate(typeof(Func<string, string>), session, "Run");
        }

        /// <summary>A fresh data folder; the game keeps its profile beside it, in its parent.</summary>
        public static string NewDataDir() =>
            Path.Combine(Path.GetTempPath(), "rensaren-tests", Guid.NewGuid().ToString("N"), "PlayerData");

        private static string ProfileFile(string dataDir) =>
            Path.Combine(Path.GetDirectoryName(dataDir), "RENSAREN Mobile 3D Preview", "rensaren_profiles.json");

        /// <summary>A saved character of Trường An (level 7); more JSON fields override or add to its own.</summary>
        public static string Character(string name, string more = "", string server = "Thiên Bình") =>
            $"{{\"characterName\":\"{name}\",\"serverName\":\"{server}\",\"race\":0,\"gender\":0,\"cityId\":1,\"level\":7,"
            + $"\"hp\":100,\"maxHp\":200,\"mp\":50,\"maxMp\":100,\"exp\":250,\"maxExp\":1000,\"sp\":42{more}}}";

        /// <summary>A fresh data folder beside a saved profile (server Thiên Bình) holding these characters.</summary>
        public static string NewProfile(params string[] characters)
        {
            string dataDir = NewDataDir(), file = ProfileFile(dataDir);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "{\"lastLoginId\":\"hero\",\"lastPassword\":\"secret\",\"selectedServer\":\"Thiên Bình\","
                + $"\"characters\":[{string.Join(",", characters)}]}}");
            return dataDir;
        }

        /// <summary>Enters the world as Hero, a character of <see cref="Character"/> with the given JSON fields.</summary>
        public static GameSession EnterWorld(string more = "") => Enter(NewProfile(Character("Hero", more)), "Hero");

        /// <summary>Starts the game on the data folder, logs in (local mode) and starts the named character.</summary>
        public static GameSession Enter(string dataDir, string name)
        {
            var game = new GameSession(dataDir);
            game.Run("key Space", "click BtnConnect", "wait 2.5");
            game.Start(name);
            return game;
        }

        /// <summary>
        /// Clicks the character standing under its name plate in character select (a click in the
        /// 3D stage), again while the click has not selected it; returns the screen.
        /// </summary>
        public string ClickCharacter(string name)
        {
            string info = "";
            for (int i = 0; i < 20 && !Regex.IsMatch(info, "button Btn(Delete|Restore) "); i++)
            {
                var plate = Until($"text \"{Regex.Escape(name)}\" @(\\d+),(\\d+)");
                info = Run($"click {plate.Groups[1].Value} {int.Parse(plate.Groups[2].Value) - 150}", "wait 1.2", "screen");
            }
            return info;
        }

        /// <summary>Clicks the character, starts the game and waits for the world; returns the screen there.</summary>
        public string Start(string name)
        {
            ClickCharacter(name);
            Run("click BtnStart");
            Until("\\[Hệ thống\\] Đã vào");
            return Run("screen");
        }

        /// <summary>Runs each line as a typed command and returns all that the commands printed.</summary>
        public string Run(params string[] commands)
        {
            var sb = new StringBuilder();
            foreach (var c in commands) sb.Append(_run(c));
            return sb.ToString();
        }

        /// <summary>
        /// Plays on in tenths of a second until the screen matches the pattern, for at least the
        /// given game seconds and 20 seconds of real time; returns the match. The game spreads its
        /// loading over frames by budgets of real time, and the network and the background writes
        /// take real time, so each step also lets a little real time pass.
        /// </summary>
        public Match Until(string pattern, float seconds = 60f)
        {
            var m = Watch(pattern, seconds, 20000, out string screen);
            Assert.True(m.Success, $"never saw {pattern} on the screen:\n{screen}");
            return m;
        }

        /// <summary>Plays on as <see cref="Until"/> does and returns the match, whether or not it came.</summary>
        public Match Watch(string pattern, float seconds, int realMs, out string screen)
        {
            screen = Run("screen");
            var m = Regex.Match(screen, pattern);
            var real = Stopwatch.StartNew();
            for (float t = 0f; (t < seconds || real.ElapsedMilliseconds < realMs) && !m.Success; t += 0.1f)
            {
                Thread.Sleep(5);
                m = Regex.Match(screen = Run("wait 0.1", "screen"), pattern);
            }
            return m;
        }

        /// <summary>
        /// Ends this start of the program once the game's background write of the profile is on disk,
        /// as it is in the moment a player takes before starting again.
        /// </summary>
        public void Dispose()
        {
            _context.Unload();
            string file = ProfileFile(DataDir);
            var sw = Stopwatch.StartNew();
            Thread.Sleep(20);
            while (sw.ElapsedMilliseconds < 10000 && (File.Exists(file + ".tmp")
                || (File.Exists(file) && DateTime.UtcNow - File.GetLastWriteTimeUtc(file) < TimeSpan.FromMilliseconds(200))))
                Thread.Sleep(20);
        }

        private sealed class Context : AssemblyLoadContext
        {
            public Context() : base(isCollectible: true) { }

            protected override Assembly Load(AssemblyName name) =>
                Array.IndexOf(OwnCopies, name.Name) >= 0
                    ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll"))
                    : null;
        }
    }
}
