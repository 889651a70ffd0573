using System;
using System.Collections.Generic;
using System.Linq;
using DRAVOLIN.Memory;
using DRAVOLIN.Networking.Client;
using ELNOVIK.ExileSkies;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    /// <summary>
    /// In battle against the server stand-in's bot: targeting, cannon, missiles, the bot's end, other players, pause.
    /// </summary>
    public class CombatTests
    {
        // Into battle with the bot ahead; no level-up (its ship swap would reset the targeting) unless a test asks.
        static GameScene Battle(Action<Server.Settings> configure = null)
        {
            return GameScene.Battle(s =>
            {
                s.ExpTable = new ushort[] { 0, 1000, 2000 };
                s.BotFires = false;
                // The test's configure runs after the defaults, so it can override them; when it
                // is null, only the defaults apply.
                configure?.Invoke(s);
            });
        }

        // A label's text without its rich-text tags.
        static string Plain(string name)
        {
            // Anything from "<" to the next ">" is removed, so "<b>1</b>\tMaverick" becomes
            // "1\tMaverick".
            return System.Text.RegularExpressions.Regex.Replace(GameScene.TextOf(name), "<[^>]+>", "");
        }

        static bool Interactable(string name)
        {
            return GameScene.Find<Button>(name).interactable;
        }

        static ESShipClient Bot()
        {
            // This returns null once no AI-owned ship exists, which the exploding-bot test waits
            // for. Ships without an owner are skipped rather than dereferenced.
            return UnityEngine.Object.FindObjectsOfType<ESShipClient>().FirstOrDefault(s => s.Owner != null && s.Owner.IsAi);
        }

        // The bot's label shows (with its name: the bot targets us), a tap on it locks on.
        static void LockOnTheBot(GameScene game)
        {
            Assert.True(GameScene.Until(() => GameScene.IsActive("TargetLabel(Clone)") && GameScene.IsActive("TargetLabelText"), 3f));
            Assert.Equal("Bot_1", GameScene.TextOf("TargetLabelText"));
            StandIn.Click("TargetLabel(Clone)");
            Assert.True(GameScene.Until(() => game.Log.Contains("<- TARGET_TAG (4 bytes) from Maverick"), 2f));
            Assert.Equal("Bot_1", GameScene.TextOf("TargetName"));
        }

        [Fact]
        public void TargetingLocksOnTheBotAndTheCannonHitsIt()
        {
            // The short missile lifetime is what lets the missile at the end of this test time out
            // before it reaches the bot.
            using (var game = Battle(s => s.MissileLifetime = 0.3f))
            {
                Assert.False(Interactable("CannonButton"));
                Assert.False(Interactable("MissileButton"));
                // What the cannon button does; the button itself is disabled without a target.
                Controller<UITargetingController>.Instance.SendShootRequest();
                Assert.Equal("No valid target!", GameScene.TextOf("Message"));

                LockOnTheBot(game);
                Assert.True(Interactable("MissileButton"));
                Assert.False(Interactable("CannonButton"));
                // Right after lock-on, the missile is usable but the cannon is not. The lock ring
                // starts below full and reaches exactly 1 by the time the cannon becomes
                // interactable.
                Assert.InRange(GameScene.Find<Image>("MainTarget").fillAmount, 0f, 0.99f);
                Assert.True(GameScene.Until(() => Interactable("CannonButton"), 2f));
                Assert.Equal(1f, GameScene.Find<Image>("MainTarget").fillAmount);

                // The ids are read now so the expected log lines can be built. With a bot id of 7,
                // for example, the first one is "-> HP_UPDATE 7 90".
                ushort me = game.Scene.UI.Ship.ObjectId, bot = Bot().ObjectId;
                StandIn.Click("CannonButton");
                Assert.True(GameScene.Until(() => game.Log.Contains("-> HP_UPDATE " + bot + " 90"), 2f));
                Assert.Contains("<- PLAYER_SHOOT_REQUEST (30 bytes) from Maverick", game.Log);
                Assert.Contains("-> SHOOT_RESULT " + me + " 0 " + bot + " 0 1", game.Log);
                Assert.True(GameScene.Until(() => GameScene.IsActive("CannonOverlay") && Bot().CurrentHPValue == 90, 1f));
                Assert.True(UnityEngine.Object.FindObjectsOfType<ESProjectile>().Length > 0);
                Assert.Contains("CRI Play PlayerFireCannon", game.Log);
                // Right after a shot the cannon is disabled. It becomes usable again only after
                // the reload sound and CANNON_RELOAD, by which time the overlay is gone.
                Assert.False(Interactable("CannonButton"));
                Assert.True(GameScene.Until(() => game.Log.Contains("CRI Play Reload"), 2.5f));
                Assert.Contains("-> CANNON_RELOAD " + me + " 0", game.Log);
                Assert.False(GameScene.IsActive("CannonOverlay"));
                Assert.True(GameScene.Until(() => Interactable("CannonButton"), 0.5f));

                // A missile the server times out before it reaches the bot goes away.
                StandIn.Click("MissileButton");
                Assert.True(GameScene.Until(() => game.Log.Contains("-> MISSILE_TIMEOUT"), 2f));
                Assert.True(GameScene.Until(() => UnityEngine.Object.FindObjectsOfType<ESClientMissile>().Length == 0, 1f));
                // The missile that timed out did no damage, so the bot still has the HP the cannon
                // left it.
                Assert.Equal(90, Bot().CurrentHPValue);
            }
        }

        static bool Shows(string effect)
        {
            // Effects are matched by the start of their object name, so any suffix on the instance
            // name does not matter.
            return UnityEngine.Object.FindObjectsOfType<ESEffect>().Any(e => e.name.StartsWith(effect));
        }

        [Fact]
        public void AMissileHitsAndTheBotWithoutHpLeavesExplodingAndRaisesTheShootersScore()
        {
            // The low bot HP makes the single missile fired below enough to end the bot.
            using (var game = Battle(s => s.BotHp = 25))
            {
                LockOnTheBot(game);
                ESShipClient botShip = Bot();
                ushort me = game.Scene.UI.Ship.ObjectId, bot = botShip.ObjectId;
                // The owner's id is read before the hit, because Bot() returns null once the bot
                // has left.
                int botOwner = botShip.Owner.Id;
                StandIn.Click("MissileButton");
                Assert.True(GameScene.Until(() => UnityEngine.Object.FindObjectsOfType<ESClientMissile>().Length == 1, 1f));
                Assert.Contains("-> MISSILE_LAUNCH " + me + " " + bot + " ", game.Log);
                Assert.Contains("CRI Play Missile ", game.Log);
                Assert.True(GameScene.IsActive("MissileOverlay"));

                Assert.True(GameScene.Until(() => game.Log.Contains("CRI Play HitObject_Enemy"), 4f));
                Assert.True(Shows("MissileExplosion"));
                Assert.Empty(UnityEngine.Object.FindObjectsOfType<ESClientMissile>());
                Assert.Contains("-> MISSILE_HIT ", game.Log);
                Assert.Contains("-> BOT_LEAVE " + botOwner + " 21", game.Log);
                Assert.True(GameScene.Until(() => Shows("ShipExplosion") && game.Log.Contains("CRI Play ShipEliminated_Enemy"), 1f));
                // A further hit on the exploding ship shows no second explosion.
                botShip.GotHit();
                Assert.Single(UnityEngine.Object.FindObjectsOfType<ESEffect>(), e => e.name.StartsWith("ShipExplosion"));
                Assert.True(GameScene.Until(() => Bot() == null && !Plain("RankNames").Contains("Bot_1"), 3f));
                // Only the local player is left in the ranking, at rank 1, with rank and name
                // separated by a tab.
                Assert.Equal("1\tMaverick\n", Plain("RankNames"));
                Assert.True(int.Parse(Plain("RankScores").Split('\n')[0]) >= 100);
                Assert.True(GameScene.Find<Image>("EXPBar").fillAmount >= 0.05f);
                Assert.True(GameScene.Until(() => !GameScene.IsActive("MissileOverlay"), 3f));
                Assert.Contains("-> MISSILE_RELOAD " + me + " 0", game.Log);
            }
        }

        // A second player made of the client library (KNClient), speaking the game's messages itself.
        sealed class OtherPlayer : IDisposable
        {
            /// <summary>
            /// One connection is used for both the handshake and later traffic, and Dispose
            /// disconnects it.
            /// </summary>
            readonly KNClient client;
            /// <summary>
            /// Raw copies of parsed messages in arrival order. Next clears this list, so anything
            /// received before a Next call is lost.
            /// </summary>
            public readonly List<byte[]> Got = new List<byte[]>();

            /// <summary>
            /// The handshake must run in this order: connect, wait for ACK_CHL, answer it, wait for
            /// ACK_RESULT, send CLIENT_INFO with the name, and wait for SERVER_INFO. A failure at
            /// any step fails the test through Next.
            /// </summary>
            public OtherPlayer(int port, string name)
            {
                client = new KNClient(new KNClientSetting("127.0.0.1", port, 250000, Server.Settings.DefaultKey, Server.Settings.DefaultIV));
                // The callbacks are set to no-ops so that the library's events have handlers.
                client.onConnectionSuccess = client.onConnectionFail = client.onConnectionLost = client.onDisconnection = (a, b) => { };
                client.onCriticalError = () => { };
                client.Connect();
                byte[] chl = Next(EXILE_SKIES_MESSAGE.ACK_CHL);
                byte[] mask = { chl[2], chl[3], chl[5], chl[6] };
                var reply = new byte[16];
                reply[0] = (byte)EXILE_SKIES_MESSAGE.ACK_RESULT;
                // Reply bytes 8 to 15 are challenge bytes 8 to 15 XORed with a four-byte mask
                // taken from challenge bytes 2, 3, 5 and 6. For example, reply[13] is chl[13] ^
                // mask[1], and mask[1] is chl[3]. Bytes 1 to 7 stay zero.
                for (int i = 0; i < 8; i++) reply[8 + i] = (byte)(chl[8 + i] ^ mask[i % 4]);
                Send(w => w.CopyToMain(reply, 0, reply.Length));
                Next(EXILE_SKIES_MESSAGE.ACK_RESULT);
                Send(w => { w.Write((byte)EXILE_SKIES_MESSAGE.CLIENT_INFO); w.Write(name); });
                Next(EXILE_SKIES_MESSAGE.SERVER_INFO);
            }

            public void Pump()
            {
                client.CheckLibraryEvents();
                // Each parsed message is copied from the worker's start up to its current write
                // position.
                client.ParsePendingMessages(w => Got.Add(w.CopyFromMainToNewArray(0, w.Seek)));
            }

            byte[] Next(EXILE_SKIES_MESSAGE type)
            {
                byte[] m = null;
                // Pumping inside the wait keeps messages coming in. The first message whose type
                // byte matches is taken, and the wait gives up after 5 seconds with a message
                // naming the type.
                Assert.True(GameScene.Until(() => { Pump(); return (m = Got.FirstOrDefault(g => g[0] == (byte)type)) != null; }, 5f), type + " never came");
                Got.Clear();
                return m;
            }

            void Send(Action<MemoryWorker> write)
            {
                // A fresh 4096-byte worker is used for each message.
                var w = new MemoryWorker(4096);
                write(w);
                client.SendDataToServer(w);
            }

            // The upload of the own ship's pose (USER_INPUT), as the game sends it.
            public void Fly(Vector3 pos)
            {
                Send(w =>
                {
                    w.Write((byte)EXILE_SKIES_MESSAGE.EVENTS);
                    w.Write((ushort)1);
                    w.Write((byte)EXILE_SKIES_EVENT.USER_INPUT);
                    // The event length is 32: two floats (8 bytes) plus two Vector3 values (24
                    // bytes).
                    w.Write((ushort)32);
                    w.Write(0f);
                    w.Write(0f);
                    w.WriteVec3(pos);
                    w.WriteVec3(Vector3.zero);
                });
            }

            // The last position of an object in the DYNAMIC_OBJECTS_UPDATE events received so far.
            public Vector3? LastPosition(ushort id)
            {
                Vector3? last = null;
                foreach (byte[] m in Got.Where(g => g[0] == (byte)EXILE_SKIES_MESSAGE.EVENTS))
                {
                    // An EVENTS message holds its type in byte 0 and its event count in bytes 1
                    // and 2. Events start at offset 3, each with a one-byte type, a two-byte
                    // length and then its body.
                    for (int e = 0, at = 3, count = BitConverter.ToUInt16(m, 1); e < count; e++)
                    {
                        byte type = m[at];
                        int length = BitConverter.ToUInt16(m, at + 1);
                        at += 3;
                        if (type == (byte)EXILE_SKIES_EVENT.DYNAMIC_OBJECTS_UPDATE)
                        {
                            // A DYNAMIC_OBJECTS_UPDATE body starts with a two-byte object count
                            // followed by 26-byte entries. In each entry the id comes first, then
                            // x, y and z at offsets 2, 6 and 10. The second entry, for example,
                            // starts at at + 28.
                            for (int i = 0, n = BitConverter.ToUInt16(m, at); i < n; i++)
                            {
                                int o = at + 2 + 26 * i;
                                if (BitConverter.ToUInt16(m, o) == id)
                                {
                                    // Later entries overwrite earlier ones, so the most recent
                                    // position wins. The result stays null if the id never
                                    // appeared.
                                    last = new Vector3(BitConverter.ToSingle(m, o + 2), BitConverter.ToSingle(m, o + 6), BitConverter.ToSingle(m, o + 10));
                                }
                            }
                        }
                        // Stepping by the declared length skips every event body, whether or not
                        // it was read.
                        at += length;
                    }
                }
                return last;
            }

            public void Dispose()
            {
                try
                {
                    if (client.IsConnected) client.Disconnect();
                }
                catch (ObjectDisposedException)
                {
                    // KNClient.Disconnect can meet the socket already closed by its listener (after the close frame).
                }
            }
        }

        [Fact]
        public void AnotherPlayerJoinsFliesRanksAndLeavesAndAPauseEndsTheBattle()
        {
            using (var game = Battle())
            {
                Assert.True(GameScene.Until(() => GameScene.TextOf("Message") == "Welcome, Maverick!", 2f));
                ushort mine = game.Scene.UI.Ship.ObjectId;
                using (var other = new OtherPlayer(game.GameServer.GamePort, "Iceman"))
                {
                    // The other player is pumped while waiting so that its connection keeps
                    // processing.
                    Assert.True(GameScene.Until(() => { other.Pump(); return GameScene.TextOf("Message") == "Iceman joined the battle"; }, 2f), "join message " + GameScene.TextOf("Message"));
                    Assert.Contains("-> PLAYER_JOIN Iceman", game.Log);
                    ESShipClient iceman = UnityEngine.Object.FindObjectsOfType<ESShipClient>().Single(s => s.Owner != null && s.Owner.Name == "Iceman");

                    // Each sees the other's ship move: its own reported pose comes to us, ours to it.
                    var to = new Vector3(40f, 90f, -150f);
                    Assert.True(GameScene.Until(() => { other.Pump(); other.Fly(to); return Vector3.Distance(iceman.transform.position, to) < 5f; }, 3f), "iceman at " + iceman.transform.position);
                    float z = other.LastPosition(mine).Value.z;
                    // Our own ship's z, as seen by the other player, must grow by more than 5,
                    // which shows our pose updates reach that player.
                    Assert.True(GameScene.Until(() => { other.Pump(); return other.LastPosition(mine).Value.z > z + 5f; }, 2f));

                    // The ranking lists every pilot, the scores from the highest down.
                    string[] names = Plain("RankNames").TrimEnd('\n').Split('\n');
                    int[] scores = Plain("RankScores").TrimEnd('\n').Split('\n').Select(int.Parse).ToArray();
                    Assert.Equal(new[] { "Bot_1", "Iceman", "Maverick" }, names.Select(n => n.Split('\t')[1]).OrderBy(n => n));
                    Assert.Equal(scores.OrderByDescending(x => x), scores);
                    Assert.Equal(new[] { "1", "2", "3" }, names.Select(n => n.Split('\t')[0]));
                }
                // Leaving the inner using disconnects Iceman, and the ranking then drops him.
                Assert.True(GameScene.Until(() => !Plain("RankNames").Contains("Iceman"), 3f));
                Assert.Contains("-> PLAYER_LEAVE ", game.Log);

                StandIn.Pause();
                Assert.True(GameScene.Until(() => GameScene.IsActive("LoadingLabel"), 2f));
                Assert.Equal("The application was suspended. Returning to main menu.", GameScene.TextOf("LoadingLabel"));
                Assert.True(GameScene.InLobby());
                // Either leave reason is accepted here.
                Assert.True(GameScene.Until(() => game.Log.Contains("left: APP_ENTERED_BG") || game.Log.Contains("left: LOGOUT"), 3f));
            }
        }
    }
}
