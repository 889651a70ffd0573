using System;
using System.IO;
using System.Linq;
using Start;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Game.Tests
{
    /// <summary>
    /// The start's scene on the stand-in engine, in a fresh data folder, with the log captured.
    /// </summary>
    public sealed class GameScene : IDisposable
    {
        public readonly string DataDir = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));
        public readonly StartSettings Settings = new StartSettings();
        public Scene Scene;
        public Server.StandInServer GameServer;
        readonly StringWriter log = new StringWriter();
        readonly TextWriter console = Console.Out;

        public GameScene()
        {
            Environment.SetEnvironmentVariable("GAME_DATA_DIR", DataDir);
            Console.SetOut(TextWriter.Synchronized(log));
        }

        public GameScene Start()
        {
            StandIn.Reset();
            Scene = SceneBuilder.Build(Settings);
            StandIn.RunSeconds(1f);
            GameServer?.Start();
            return this;
        }

        public string Log => log.ToString();

        /// <summary>
        /// Starts the server stand-in in this process on free loopback ports, and points the scene's node
        /// address and the connectivity check at its gateway. Call before Start.
        /// </summary>
        public Server.StandInServer Serve(Action<Server.Settings> configure = null)
        {
            var settings = new Server.Settings { HttpPort = Server.StandInServer.FreePort(), GamePort = Server.StandInServer.FreePort() };
            configure?.Invoke(settings);
            Settings.Node = "127.0.0.1:" + settings.HttpPort;
            Environment.SetEnvironmentVariable("GAME_HOST_MAP", "www.google.com=" + Settings.Node);
            GameServer = new Server.StandInServer(settings);
            return GameServer;
        }

        /// <summary>
        /// With the tutorial done, the player "Maverick" clicks the battle button against the server stand-in;
        /// unless told otherwise, the battle HUD is awaited.
        /// </summary>
        public static GameScene Battle(Action<Server.Settings> configure = null, bool awaitHud = true)
        {
            var game = new GameScene();
            game.Serve(configure);
            game.Start();
            PlayerPrefs.SetInt("CmpTut", 1);
            StandIn.Type("UsernameField", "Maverick");
            StandIn.Click("BattleButton");
            if (awaitHud && !InBattle())
            {
                string log = game.Log;
                game.Dispose();
                Assert.Fail("not in battle:\n" + log);
            }
            return game;
        }

        public static bool InBattle()
        {
            return Until(() => IsActive("BattleHUD") && !IsActive("Popup"), 15f);
        }

        public static bool InLobby(float seconds = 5f)
        {
            return Until(() => IsActive("Lobby") && !IsActive("Popup"), seconds);
        }

        /// <summary>
        /// Runs frames in real time until the condition holds; false when the time runs out first.
        /// </summary>
        public static bool Until(Func<bool> condition, float seconds)
        {
            StandIn.Paced = true;
            float end = Time.realtimeSinceStartup + seconds;
            while (!condition())
            {
                if (Time.realtimeSinceStartup > end)
                {
                    return false;
                }
                StandIn.Frame();
            }
            return true;
        }

        public static T Find<T>(string name) where T : Component
        {
            T found = UnityEngine.Object.FindObjectsOfType<T>().FirstOrDefault(c => c.gameObject.name == name);
            Assert.True(found != null, name + " is not active");
            return found;
        }

        public static bool IsActive(string name)
        {
            return UnityEngine.Object.FindObjectsOfType<Transform>().Any(t => t.gameObject.name == name);
        }

        public static string TextOf(string name)
        {
            return Find<UnityEngine.UI.Text>(name).text;
        }

        public void Dispose()
        {
            GameServer?.Stop();
            StandIn.Reset();
            Console.SetOut(console);
            Environment.SetEnvironmentVariable("GAME_HOST_MAP", null);
            Environment.SetEnvironmentVariable("GAME_DATA_DIR", null);
            Directory.Delete(DataDir, true);
        }
    }
}
