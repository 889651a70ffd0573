// Stand-in for the HTTP node gateway and the game server (not the real server): the console program.
using System;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace Server
{

    public static class Program
    {
        const string Usage = "Server.exe [--http-port 8080] [--game-port 8001] [--key K32] [--iv IV32]"
            + " [--gw-code 0] [--gw-message TEXT] [--gw-payload TEXT] [--ship-assets 5000,5001,5002] [--sphere-asset 200]"
            + " [--health-asset 210] [--cooldown-asset 220] [--missile-asset 300] [--no-bot] [--bot-holds-fire]";

        public static int Main(string[] args)
        {
            Settings s;
            try
            {
                s = Parse(args);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine("usage: " + Usage);
                return 2;
            }
            var server = new StandInServer(s);
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (o, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            try
            {
                server.Start();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("[server] cannot start: " + e.Message);
                return 1;
            }
            // The engine is single-threaded: frames (and with them the server's Tick) run here, 60 a second of real time.
            UnityEngine.StandIn.Paced = true;
            while (!stop.WaitOne(0))
            {
                UnityEngine.StandIn.Frame();
            }
            server.Stop();
            return 0;
        }

        static Settings Parse(string[] args)
        {
            var s = new Settings();
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                Func<string> next = () =>
                {
                    if (++i >= args.Length) throw new ArgumentException(a + " needs a value");
                    return args[i];
                };
                switch (a)
                {
                    case "--http-port": s.HttpPort = int.Parse(next()); break;
                    case "--game-port": s.GamePort = int.Parse(next()); break;
                    case "--key": s.Key = next(); break;
                    case "--iv": s.IV = next(); break;
                    case "--gw-code": s.GwCode = int.Parse(next(), CultureInfo.InvariantCulture); break;
                    case "--gw-message": s.GwMessage = next(); break;
                    case "--gw-payload": s.GwPayload = next(); break;
                    case "--ship-assets": s.ShipAssets = next().Split(',').Select(ushort.Parse).ToArray(); break;
                    case "--sphere-asset": s.SphereAsset = ushort.Parse(next()); break;
                    case "--health-asset": s.HealthAsset = ushort.Parse(next()); break;
                    case "--cooldown-asset": s.CooldownAsset = ushort.Parse(next()); break;
                    case "--missile-asset": s.MissileAsset = ushort.Parse(next()); break;
                    case "--no-bot": s.Bot = false; break;
                    case "--bot-holds-fire": s.BotFires = false; break;
                    default: throw new ArgumentException("unknown option " + a);
                }
            }
            return s;
        }
    }
}
