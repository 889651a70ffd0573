/*
 * Checks the auto-play toggle across rounds. A first click turns the button green, and rounds then
 * run without input: the battle HUD comes up, the no-target message shows, and the client returns
 * to the lobby and logs out. A second click while the next round is loading turns the button red.
 * That round still finishes, but no further one starts.
 */
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    public class AutoPlayTests
    {
        [Fact]
        public void AutoPlayPlaysRoundsUntilTheSecondClick()
        {
            using (var game = new GameScene())
            {
                game.Serve();
                game.Start();
                PlayerPrefs.SetInt("CmpTut", 1);
                StandIn.Click("AutoPlayButton");
                Assert.Equal(Color.green, GameScene.Find<Image>("AutoPlayButton").color);
                Assert.True(GameScene.Until(() => GameScene.IsActive("BattleHUD"), 10f));
                Assert.True(GameScene.Until(() => GameScene.IsActive("Message") && GameScene.TextOf("Message") == "No valid target!", 6f));
                Assert.True(GameScene.InLobby(35f));
                Assert.True(GameScene.Until(() => game.Log.Contains(") left: LOGOUT"), 3f));

                // The next round starts; the button is clicked while the lobby is still up under the loading popup.
                Assert.True(GameScene.Until(() => GameScene.IsActive("Popup"), 16f));
                StandIn.Click("AutoPlayButton");
                Assert.Equal(Color.red, GameScene.Find<Image>("AutoPlayButton").color);
                Assert.True(GameScene.Until(() => GameScene.IsActive("BattleHUD"), 10f));
                Assert.True(GameScene.InLobby(35f));
                // False here means no loading popup appeared during the whole 16 seconds, which
                // shows that auto-play stopped after the round it was already in.
                Assert.False(GameScene.Until(() => GameScene.IsActive("Popup"), 16f));
            }
        }
    }
}
