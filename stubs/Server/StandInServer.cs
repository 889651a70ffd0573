// Stand-in for the HTTP node gateway and the game server (not the real server): settings and the server host.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DRAVOLIN.Memory;
using DRAVOLIN.Networking;

namespace Server
{

    public sealed class Settings
    {
        public const string DefaultKey = "0123456789ABCDEF0123456789ABCDEF";
        public const string DefaultIV = "FEDCBA9876543210FEDCBA9876543210";
        public int HttpPort = 8080;
        public int GamePort = 8001;
        public string Key = DefaultKey;
        public string IV = DefaultIV;
        public int GwCode = 0;
        public string GwMessage = "";
        public string GwPayload;
        public ushort[] ShipAssets = { 5000, 5001, 5002 };
        public ushort SphereAsset = 200;
        public ushort HealthAsset = 210;
        public ushort CooldownAsset = 220;
        public ushort MissileAsset = 300;
        public bool Bot = true;
        public bool BotFires = true;
        public int BotHp = 0;                   // the bot's HP at its spawn; 0: its ship's max HP
        public float MissileLifetime = 6f;      // seconds until a missile that has not hit times out
        public ushort[] ExpTable = { 0, 30, 80 };

        // The ship numbers the client's templates share (level is 1..6): max HP, thermal mass, cannon range.
        public static ushort MaxHp(int level) => (ushort)(100 * level);
        public static ushort ThermalMass(int level) => 100;
        public static float CannonRange(int level) => 150f + 25f * level;
    }

    // Runs the gateway and the game server. Network threads only move bytes; the world works in Tick(), on the frame
    // thread: a component on the server's root calls it every frame, and a host may call it too.
    public sealed class StandInServer
    {
        public readonly Settings Settings;
        public Action<string> Log = line => Console.WriteLine(line);
        public int HttpPort => Settings.HttpPort;
        public int GamePort => Settings.GamePort;
        internal readonly KRIJ256Key RegKey;
        internal readonly ConcurrentQueue<Connection> Attached = new ConcurrentQueue<Connection>();
        internal readonly ConcurrentDictionary<string, Connection> Recoverable = new ConcurrentDictionary<string, Connection>();
        readonly HashSet<int> usedIds = new HashSet<int>();
        readonly List<Connection> connections = new List<Connection>();
        TcpListener listener;
        Gateway gateway;
        World world;
        volatile bool running;

        public StandInServer(int httpPort, int gamePort, string key = Settings.DefaultKey, string iv = Settings.DefaultIV)
            : this(new Settings { HttpPort = httpPort, GamePort = gamePort, Key = key, IV = iv })
        {
        }

        public StandInServer(Settings settings)
        {
            Settings = settings;
            if (settings.Key.Length != 32 || settings.IV.Length != 32)
            {
                throw new ArgumentException("registration key and IV must be 32 ASCII characters each");
            }
            if (settings.ShipAssets.Length < 1 || settings.ShipAssets.Length > 6)
            {
                throw new ArgumentException("one to six ship assets (ship levels 1..6)");
            }
            RegKey = new KRIJ256Key(Encoding.ASCII.GetBytes(settings.Key), Encoding.ASCII.GetBytes(settings.IV));
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        // Call on the frame thread: it builds the world (GameObjects) there.
        public void Start()
        {
            if (Settings.HttpPort == 0) Settings.HttpPort = FreePort();
            listener = new TcpListener(IPAddress.Loopback, Settings.GamePort);
            listener.Start();
            Settings.GamePort = ((IPEndPoint)listener.LocalEndpoint).Port;
            world = new World(this);
            gateway = new Gateway(this);
            running = true;
            new Thread(AcceptLoop) { IsBackground = true, Name = "server-accept" }.Start();
            Say("game server on 127.0.0.1:" + GamePort + ", gateway on http://127.0.0.1:" + HttpPort + "/");
        }

        public void Tick()
        {
            if (running) world.Tick();
        }

        public void Stop()
        {
            if (!running) return;
            running = false;
            listener.Stop();
            gateway.Stop();
            lock (connections)
            {
                foreach (Connection c in connections) c.Close(true);
            }
            world.Dispose();
            Say("stopped");
        }

        internal void Say(string text)
        {
            Log("[server] " + text);
        }

        internal int NewSessionId()
        {
            lock (usedIds)
            {
                int id;
                do
                {
                    id = NetHelper.GeneratePlayerHash();
                }
                while (id == 0 || id == int.MinValue || !usedIds.Add(id));
                return id;
            }
        }

        void AcceptLoop()
        {
            while (running)
            {
                try
                {
                    Socket s = listener.AcceptSocket();
                    s.NoDelay = true;
                    Say("tcp connection from " + s.RemoteEndPoint);
                    lock (connections)
                    {
                        connections.RemoveAll(c => c.Closed);
                        connections.Add(new Connection(this, s));
                    }
                }
                catch (Exception e)
                {
                    if (running) Say("accept failed: " + e.Message);
                }
            }
        }
    }
}
