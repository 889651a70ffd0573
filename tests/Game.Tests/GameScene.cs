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
            return this;
        }

        public string Log => log.ToString();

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
            StandIn.Reset();
            Console.SetOut(console);
            Environment.SetEnvironmentVariable("GAME_DATA_DIR", null);
            Directory.Delete(DataDir, true);
        }
    }
}
