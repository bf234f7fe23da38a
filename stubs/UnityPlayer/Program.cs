// Stand-in for the Unity player: the program's start. Loads the scene into the data folder given
// as first argument (default ./PlayerData) and reads one typed command a line from standard input.
using System;

namespace UnityPlayer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var session = new PlayerSession(args.Length > 0 ? args[0] : "PlayerData");
            string line;
            while (!session.HasQuit && (line = Console.ReadLine()) != null)
                Console.Out.Write(session.Run(line));
        }
    }
}
