using System;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    public class ConnectTests
    {
        static bool LoadingLabelShows(string text)
        {
            // The label is matched by its start, with up to 8 seconds to appear.
            return GameScene.Until(() => GameScene.IsActive("LoadingLabel") && GameScene.TextOf("LoadingLabel").StartsWith(text), 8f);
        }

        [Fact]
        public void BattleButtonConnectsRegistersAndShowsTheHud()
        {
            // Without waiting for the HUD, the loading label is still visible and can be checked.
            using (var game = GameScene.Battle(awaitHud: false))
            {
                Assert.Equal("Now loading...", GameScene.TextOf("LoadingLabel"));
                Assert.True(GameScene.InBattle());
                Assert.Equal(1f, GameScene.Find<Image>("HPBar").fillAmount);
                Assert.True(GameScene.IsActive("EXPBar"));
                Assert.Contains("client info, player name 'Maverick'", game.Log);
                Assert.Contains("SERVER_INFO sent", game.Log);
                Assert.True(GameScene.Until(() => game.Log.Contains("esNData report: {"), 5f));
                Assert.NotNull(game.Scene.UI.Ship);
                Assert.True(GameScene.Until(() => GameScene.TextOf("RankNames").Contains("Maverick"), 2f));
            }
        }

        [Fact]
        public void DisconnectAndEscapeLeaveWithTheLogoutMessageAndTheScore()
        {
            using (var game = GameScene.Battle())
            {
                StandIn.Click("DisconnectButton");
                Assert.True(LoadingLabelShows("Back/Quit button pressed."));
                Assert.True(GameScene.InLobby());
                // The best rank reads 1 of 2, counting this player and the bot.
                Assert.EndsWith(">1</color></b> of 2", GameScene.TextOf("BestRank"));
                Assert.True(GameScene.Until(() => game.Log.Contains("sent a close frame"), 3f));

                StandIn.Click("BattleButton");
                Assert.True(GameScene.InBattle());
                // Escape in the second round must lead to the same leave path as the disconnect
                // button.
                StandIn.KeyDown(KeyCode.Escape);
                Assert.True(LoadingLabelShows("Back/Quit button pressed."));
                Assert.True(GameScene.Until(() => GameScene.IsActive("Lobby"), 5f));
            }
        }

        // The loss is told on the loading popup, then the lobby is back.
        static void LossShownAndBackInTheLobby()
        {
            Assert.True(GameScene.Until(() => GameScene.IsActive("LoadingLabel"), 6f));
            // Either of the two loss texts is accepted.
            Assert.Matches("^(Connection to the game server lost.|Got disconnected.)$", GameScene.TextOf("LoadingLabel"));
            Assert.True(GameScene.InLobby());
        }

        [Fact]
        public void LosingTheServerMidBattleReturnsToTheLobby()
        {
            using (var game = GameScene.Battle())
            {
                game.GameServer.Stop();
                LossShownAndBackInTheLobby();
            }
        }

        [Fact]
        public void LosingTheConnectionWithoutACloseFrameMidBattleReturnsToTheLobby()
        {
            LibraryTests.Relay relay = null;
            // The relay is created inside configure, so it exists before the second using takes
            // it. The gateway payload sends the client to the relay's port instead of the game
            // port.
            using (var game = GameScene.Battle(s => { relay = new LibraryTests.Relay(s.GamePort); s.GwPayload = "127.0.0.1:" + relay.Port; }))
            using (relay)
            {
                relay.Drop();
                LossShownAndBackInTheLobby();
            }
        }

        [Fact]
        public void GatewayFailuresShowTheirMessageAndReturnToTheLobby()
        {
            using (var game = new GameScene())
            {
                // Serve is not called here, so the battle click fails to connect.
                game.Start();
                PlayerPrefs.SetInt("CmpTut", 1);
                StandIn.Click("BattleButton");
                Assert.True(LoadingLabelShows("Could not connect to the internet"));
                Assert.True(GameScene.InLobby());
            }
            // The gateway's code and message are shown together as "code : message".
            using (var game = GameScene.Battle(awaitHud: false, configure: s => { s.GwCode = 3; s.GwMessage = "Server full"; }))
            {
                Assert.True(LoadingLabelShows("3 : Server full"));
                Assert.True(GameScene.InLobby());
            }
            // With this negative code, a dialog shows the message, and its OK button opens the
            // payload as a URL.
            using (var game = GameScene.Battle(awaitHud: false, configure: s => { s.GwCode = -5; s.GwMessage = "Please update"; s.GwPayload = "http://localhost/update"; }))
            {
                Assert.True(GameScene.Until(() => GameScene.IsActive("DialogText"), 8f));
                Assert.Equal("Please update", GameScene.TextOf("DialogText"));
                StandIn.Click("DialogOkButton");
                Assert.Contains("OpenURL http://localhost/update", game.Log);
                Assert.False(GameScene.IsActive("DialogText"));
            }
            // A node that answers every request with a web page instead of the gateway's JSON.
            using (var page = new System.Net.HttpListener())
            using (var game = new GameScene())
            {
                game.Settings.Node = "127.0.0.1:" + Server.StandInServer.FreePort();
                page.Prefixes.Add("http://" + game.Settings.Node + "/");
                page.Start();
                // The thread is a background thread so it cannot keep the process alive.
                // GetContext throws once the listener is disposed, which ends the loop silently.
                new System.Threading.Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            System.Net.HttpListenerContext c = page.GetContext();
                            byte[] body = System.Text.Encoding.UTF8.GetBytes("<html><body>Bad gateway</body></html>");
                            c.Response.OutputStream.Write(body, 0, body.Length);
                            c.Response.Close();
                        }
                    }
                    catch (Exception)
                    {
                    }
                }) { IsBackground = true }.Start();
                Environment.SetEnvironmentVariable("GAME_HOST_MAP", "www.google.com=" + game.Settings.Node);
                game.Start();
                PlayerPrefs.SetInt("CmpTut", 1);
                StandIn.Click("BattleButton");
                Assert.True(LoadingLabelShows("Unknown error occured while connecting to game server."));
                Assert.True(GameScene.InLobby());
            }
        }
    }
}
