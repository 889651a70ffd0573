/*
 * Drives the lobby scene through its UI by object name. Each test starts a GameScene inside a
 * using block and feeds input through StandIn: typing, clicks, toggles, sliders, key presses and
 * simulated time. It then checks widget text, active panels, the game's log, PlayerPrefs and files
 * under the data directory. Calling game.Start() again inside a test restarts the scene with the
 * same stored preferences and files, which lets the tests show that names, the agreement and
 * settings persist.
 */
using System.IO;
using System.Linq;
using ELNOVIK.ExileSkies;
using Start;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    public class LobbyTests
    {
        /// <summary>
        /// After 4.5 simulated seconds the title and text have moved from the first entries of
        /// SceneBuilder's hint tables to the second. The FPS label must read digits, one decimal
        /// and the suffix, for example 59.8 FPS.
        /// </summary>
        [Fact]
        public void StartUpShowsVersionSoundAndChangingHints()
        {
            using (var game = new GameScene().Start())
            {
                Assert.Equal("v1.0.0", GameScene.TextOf("VersionLabel"));
                Assert.Equal(SceneBuilder.HintTitles[0], GameScene.TextOf("HintTitle"));
                // The intro music is seen only as a log line: the BGM source plays MusicStart with
                // its MusicControl selector set to Intro.
                Assert.Contains("CRI Play MusicStart on BGM [selector MusicControl=Intro]", game.Log);
                StandIn.RunSeconds(4.5f);
                Assert.Equal(SceneBuilder.HintTitles[1], GameScene.TextOf("HintTitle"));
                Assert.Equal(SceneBuilder.HintTexts[1], GameScene.TextOf("HintText"));
                Assert.Matches(@"^\d+\.\d FPS$", GameScene.TextOf("FPS"));
            }
        }

        [Fact]
        public void UsernameOverTwentyFourBytesIsReplacedAndTheNameIsStored()
        {
            using (var game = new GameScene().Start())
            {
                // Twenty-five ASCII letters are 25 UTF-8 bytes, one over the limit, so the field
                // is put back to the text Username.
                StandIn.Type("UsernameField", new string('a', 25));
                Assert.Equal("Username", GameScene.Find<InputField>("UsernameField").text);
                // Twelve Æ characters take 2 UTF-8 bytes each, 24 in all, exactly the limit, so
                // they are kept; the limit counts bytes, not characters.
                StandIn.Type("UsernameField", "ÆÆÆÆÆÆÆÆÆÆÆÆ");
                Assert.Equal("ÆÆÆÆÆÆÆÆÆÆÆÆ", GameScene.Find<InputField>("UsernameField").text);
                StandIn.Type("UsernameField", "Maverick");
                // Clicking Battle stores the typed name under plName, and the restart below shows
                // it back in the field.
                StandIn.Click("BattleButton");
                Assert.Equal("Maverick", PlayerPrefs.GetString("plName", null));
                game.Start();
                Assert.Equal("Maverick", GameScene.Find<InputField>("UsernameField").text);
            }
        }

        [Fact]
        public void EmptyUsernamePlaysAsAirPirateAndStoresNothing()
        {
            using (var game = new GameScene().Start())
            {
                StandIn.Click("BattleButton");
                // With nothing typed, the player's name becomes Air_Pirate_ followed by three
                // digits. The stored name reads back as an empty string rather than the null
                // default.
                Assert.Matches(@"^Air_Pirate_\d{3}$", game.Scene.Lobby.plUsername);
                Assert.Equal(string.Empty, PlayerPrefs.GetString("plName", null));
            }
        }

        [Fact]
        public void AgreementToggleEnablesAgreeWhichStoresTheAgreement()
        {
            using (var game = new GameScene().Start())
            {
                // Agree starts disabled, and clicking it then leaves the panel open. Only with the
                // toggle on does Agree close the panel and write AGS/es_agreement2.txt under the
                // data directory; after that the panel stays hidden on the next start.
                Assert.True(GameScene.IsActive("AgreementsPanel"));
                Assert.False(GameScene.Find<Button>("AgreeButton").interactable);
                StandIn.Click("AgreeButton");
                Assert.True(GameScene.IsActive("AgreementsPanel"));
                StandIn.Toggle("AgreementToggle", true);
                StandIn.Click("AgreeButton");
                Assert.False(GameScene.IsActive("AgreementsPanel"));
                Assert.True(File.Exists(Path.Combine(game.DataDir, "AGS", "es_agreement2.txt")));
                game.Start();
                Assert.False(GameScene.IsActive("AgreementsPanel"));
            }
        }

        [Fact]
        public void EscapeAndTheQuitButtonQuitAndLinksOpenAfterADelay()
        {
            using (var game = new GameScene().Start())
            {
                StandIn.KeyDown(KeyCode.Escape);
                // Escape is acted on only once StandIn.Frame() has run a frame after the key
                // press.
                StandIn.Frame();
                Assert.True(StandIn.QuitRequested);
                game.Start();
                StandIn.Click("QuitButton");
                Assert.True(StandIn.QuitRequested);
                game.Start();
                StandIn.Click("WebsiteLink");
                // The link has not opened 0.3 s after the click but has by 0.5 s, so the open is
                // delayed to somewhere between those times.
                StandIn.RunSeconds(0.3f);
                Assert.DoesNotContain("OpenURL", game.Log);
                StandIn.RunSeconds(0.2f);
                Assert.Contains("OpenURL http://localhost/website", game.Log);
            }
        }

        [Fact]
        public void SettingsApplyVolumesAtOnceAndSaveOnClose()
        {
            using (var game = new GameScene().Start())
            {
                StandIn.Click("SettingsButton");
                // The test waits half a second after each open or close before checking; the BGM
                // slider starts at 0.5.
                StandIn.RunSeconds(0.5f);
                Assert.Equal(0.5f, GameScene.Find<Slider>("BGMSlider").value);
                StandIn.Slide("BGMSlider", 0.8f);
                // A slider move changes the audio source's volume at once, but no volume key is
                // written to PlayerPrefs until Settings closes.
                Assert.Equal(0.8f, GameScene.Find<CriAtomSource>("BGM").volume);
                StandIn.Slide("SFXSlider", 0.2f);
                StandIn.Toggle("VibrationToggle", false);
                StandIn.Toggle("InvertYToggle", false);
                StandIn.Click("CreditsButton");
                // With credits open, the first close click only leaves the credits, so Settings is
                // still active and nothing has been saved. The second click hides Settings and
                // saves the volumes, vibration as 0 and the ApplicationController flags.
                StandIn.Click("CloseSettingsButton");
                StandIn.RunSeconds(0.5f);
                Assert.True(GameScene.IsActive("Settings"));
                Assert.False(PlayerPrefs.HasKey("_bgmSoundVolume"));
                StandIn.Click("CloseSettingsButton");
                StandIn.RunSeconds(0.5f);
                Assert.False(GameScene.IsActive("Settings"));
                Assert.Equal(0.8f, PlayerPrefs.GetFloat("_bgmSoundVolume", 0f));
                Assert.Equal(0, PlayerPrefs.GetInt("_vibrationSwitch", 1));
                Assert.False(ApplicationController.Vibration);
                // With the InvertY toggle off, YInvert reads 1.
                Assert.Equal(1f, ApplicationController.YInvert);

                game.Start();
                // After a restart the saved SFX volume is already on the SFX source before
                // Settings is opened, and reopening Settings shows the saved values.
                Assert.Equal(0.2f, GameScene.Find<CriAtomSource>("SFX").volume);
                StandIn.Click("SettingsButton");
                Assert.Equal(0.8f, GameScene.Find<Slider>("BGMSlider").value);
                Assert.False(GameScene.Find<Toggle>("InvertYToggle").isOn);
            }
        }
    }
}
