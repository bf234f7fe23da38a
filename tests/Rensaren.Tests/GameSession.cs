using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using System.Text;

namespace Rensaren.Tests
{
    /// <summary>
    /// Starts the game as stubs/UnityPlayer does and drives it with the player's typed commands
    /// (UnityPlayer.PlayerSession). Each session loads the player, the game and the stand-in engine
    /// into a load context of its own, so it begins from fresh static state like a new start of
    /// the program; two sessions on one data folder are two starts of the player.
    /// </summary>
    public sealed class GameSession : IDisposable
    {
        private static readonly string[] OwnCopies = { "UnityPlayer", "Rensaren", "UnityEngine" };

        private readonly Context _context = new Context();
        private readonly Func<string, string> _run;

        public string DataDir { get; }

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

        /// <summary>Runs each line as a typed command and returns all that the commands printed.</summary>
        public string Run(params string[] commands)
        {
            var sb = new StringBuilder();
            foreach (var c in commands) sb.Append(_run(c));
            return sb.ToString();
        }

        public void Dispose() => _context.Unload();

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
