/*
 * Plays the tutorial through the StandIn simulated input and reads the result back through
 * GameScene queries, in three xunit facts: a full run to the battle, a crash into the ground with
 * respawn, and leaving early. Launch takes the lobby to stage 1. Reach polls the objective text
 * until it equals SceneBuilder.TutorialTexts for a stage. Tilt and FlyIntoThreeSpheres steer by
 * feeding gyro gravity vectors, and both put back Level afterwards so the next step starts from
 * the neutral pose. Each fact disposes its scene through a using block.
 */
using System;
using System.Linq;
using ELNOVIK.ExileSkies;
using Start;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    public class TutorialTests
    {
        // The device held at 45 degrees: the centre the compass button takes.
        static readonly Vector3 Level = new Vector3(0f, -0.7f, -0.7f);

        [Fact]
        public void TheWholeTutorialRunsOfflineStoresCmpTutAndTheLobbyThenConnects()
        {
            // Only this fact calls Serve before Start, and only it later expects the gateway
            // report line in the log.
            using (var game = new GameScene())
            {
                game.Serve();
                game.Start();
                Launch();
                StandIn.Gyro(Level);
                StandIn.Click("TutCompassButton");
                Reach(2);
                // The panel shows the gravity components with two decimals: Roll shows x, so 0.5
                // reads "0.50", and Vert shows z, so -0.95 reads "-0.95".
                Tilt(3, new Vector3(0.5f, -0.7f, -0.7f), "GyroRoll", "Roll: 0.50 (1.00)");
                Tilt(4, new Vector3(-0.5f, -0.7f, -0.7f), "GyroRoll", "Roll: -0.50 (-1.00)");
                Tilt(5, new Vector3(0f, -0.45f, -0.95f), "GyroVert", "Vert: -0.95 (0.47)");
                Tilt(6, new Vector3(0f, -0.95f, -0.45f), "GyroVert", "Vert: -0.45 (-0.47)");
                // Boost is held for 2.5 seconds of simulated time before stage 7 is awaited.
                StandIn.Press("TutBoostButton");
                StandIn.RunSeconds(2.5f);
                StandIn.Release("TutBoostButton");
                Reach(7);
                FlyIntoThreeSpheres();
                Reach(8);
                // Look a quarter turn right, where the enemy flies; a last 1-pixel move stops the swipe's inertia.
                StandIn.Drag(640f, 360f);
                // The first Drag puts the pointer at the start point, so the 900-pixel move to x
                // 1540 happens while the pointer is pressed.
                StandIn.Press("SwipeArea");
                StandIn.Drag(1540f, 360f);
                StandIn.RunSeconds(0.5f);
                StandIn.Drag(1541f, 360f);
                StandIn.RunFrames(1);
                StandIn.Release("SwipeArea");
                Reach(9);
                StandIn.Click("TargetLabel(Clone)");
                Reach(10);
                Assert.Equal("ENEMY SHIP", GameScene.TextOf("TargetName"));
                Assert.Equal(1f, GameScene.Find<Image>("MainTarget").fillAmount);
                StandIn.Click("TutCannonButton");
                // The cannon shot must leave three HEALTH spheres and at least one destroyed ship.
                Assert.Equal(3, UnityEngine.Object.FindObjectsOfType<EnergySphereClient>().Count(s => s.Type == ENERGY_SPHERE_TYPE.HEALTH));
                Assert.Contains(UnityEngine.Object.FindObjectsOfType<ESShipClient>(), s => s.IsDestroyed);
                Reach(11);
                StandIn.Click("SwipeArea");
                StandIn.Click("SwipeArea");
                Reach(12);
                // Stage 15 gets 45 seconds, that is up to 180 polls of 0.25 s, instead of the
                // default 32.
                Reach(15, 45f);
                Assert.Equal(1, PlayerPrefs.GetInt("CmpTut", 0));
                // Until allows up to 6 s for the report; the next line checks that stage 15's step
                // time was recorded as the string "13".
                Assert.True(GameScene.Until(() => game.Log.Contains("gateway: esTData report: {"), 6f));
                Assert.Contains("\"STEP_TIME_15\":\"13\"", game.Log);
                StandIn.Paced = false;
                // Nine more seconds must end the tutorial: the objective hides and the lobby
                // button goes back to the BattleButton sprite, not the TutorialButton sprite seen
                // after an early leave.
                StandIn.RunSeconds(9f);
                Assert.False(GameScene.IsActive("ObjectiveText"));
                Assert.Equal("BattleButton", GameScene.Find<Image>("BattleButton").sprite.name);
                StandIn.Click("BattleButton");
                Assert.True(GameScene.Until(() => GameScene.IsActive("BattleHUD"), 10f));
            }
        }

        [Fact]
        public void FlyingIntoTheGroundDrainsTheHpBarAndRespawnsTheShip()
        {
            using (var game = new GameScene().Start())
            {
                Launch();
                StandIn.Gyro(Level);
                StandIn.Click("TutCompassButton");
                Tilt(3, new Vector3(0.5f, -0.7f, -0.7f));
                Tilt(4, new Vector3(-0.5f, -0.7f, -0.7f));
                // This is the stage 5 tilt, applied without waiting or levelling, so the ship
                // keeps heading down.
                StandIn.Gyro(new Vector3(0f, -0.45f, -0.95f));
                Image hp = GameScene.Find<Image>("TutorialHPBar");
                bool draining = false;
                // Runs at most 60 * 40 = 2400 frames and stops on the first frame the loading
                // label is active.
                for (int i = 0; i < 60 * 40 && !GameScene.IsActive("LoadingLabel"); i++)
                {
                    StandIn.RunFrames(1);
                    // Latches true if any frame shows a partly filled bar, so a bar that jumps
                    // straight from 1 to 0 fails the test.
                    draining |= hp.fillAmount > 0f && hp.fillAmount < 1f;
                }
                Assert.True(draining);
                Assert.Equal("Ship destroyed by collision with the ground!", GameScene.TextOf("LoadingLabel"));
                StandIn.Gyro(Level);
                StandIn.RunSeconds(1.5f);
                Assert.False(GameScene.IsActive("LoadingLabel"));
                Assert.Equal(1f, hp.fillAmount);
                Assert.True(CameraController.Instance.Ship.transform.position.y > 100f);
            }
        }

        [Fact]
        public void EscapeOrTheQuitButtonLeavesEarlyWithoutStoringCmpTut()
        {
            using (var game = new GameScene().Start())
            {
                // Both exits run against one scene, so the second Launch starts from the lobby the
                // first exit returned to.
                foreach (Action leave in new Action[] { () => StandIn.KeyDown(KeyCode.Escape), () => StandIn.Click("TutorialQuitButton") })
                {
                    Launch();
                    leave();
                    StandIn.RunSeconds(3f);
                    Assert.False(GameScene.IsActive("ObjectiveText"));
                    Assert.Equal("TutorialButton", GameScene.Find<Image>("BattleButton").sprite.name);
                    // HasKey is used, so storing any value for CmpTut, even 0, fails the check.
                    Assert.False(PlayerPrefs.HasKey("CmpTut"));
                }
            }
        }

        // From the lobby, with the agreement accepted the first time, to the first objective.
        static void Launch()
        {
            // The panel is handled only while it is active, so later launches skip it.
            if (GameScene.IsActive("AgreementsPanel"))
            {
                StandIn.Toggle("AgreementToggle", true);
                StandIn.Click("AgreeButton");
            }
            StandIn.Click("BattleButton");
            Reach(1, 10f);
        }

        static void Reach(int stage, float seconds = 8f)
        {
            // Gives null while the text is hidden, so a hidden objective never matches, and the
            // final assert reports the text actually shown.
            Func<string> objective = () => GameScene.IsActive("ObjectiveText") ? GameScene.TextOf("ObjectiveText") : null;
            // For example, the default 8 seconds allows at most 32 steps of 0.25 s.
            for (int i = 0; i < seconds * 4 && objective() != SceneBuilder.TutorialTexts[stage]; i++)
            {
                StandIn.RunSeconds(0.25f);
            }
            Assert.Equal(SceneBuilder.TutorialTexts[stage], objective());
        }

        // Holds the tilt, which the gyro values panel shows, until the next objective shows; then levels the device.
        static void Tilt(int next, Vector3 gravity, string label = null, string shows = null)
        {
            StandIn.Gyro(gravity);
            // One frame passes before the label is read, so the label reflects the new gravity.
            StandIn.RunFrames(1);
            if (label != null)
            {
                Assert.Equal(shows, GameScene.TextOf(label));
            }
            Reach(next);
            StandIn.Gyro(Level);
        }

        // Stage 7 as a player who sees the spheres: steer at the nearest one ahead until three are absorbed.
        static void FlyIntoThreeSpheres()
        {
            EnergySphereClient absorbed = null;
            // Capped at 3600 frames; the loop ends as soon as the spheres label hides.
            for (int i = 0; i < 60 * 60 && GameScene.IsActive("SpheresLabel"); i++)
            {
                Transform ship = CameraController.Instance.Ship.transform;
                // Skips spheres without a SphereCollider and keeps only those more than 5 units
                // ahead on the ship's local z.
                EnergySphereClient next = UnityEngine.Object.FindObjectsOfType<EnergySphereClient>()
                    .Where(s => s.GetComponent<SphereCollider>() != null && Local(ship, s.transform.position).z > 5f)
                    .OrderBy(s => (s.transform.position - ship.position).magnitude).FirstOrDefault();
                if (next != null)
                {
                    Vector3 to = Local(ship, next.transform.position), d = next.transform.position - ship.position;
                    // Height over horizontal distance: a sphere 10 up and 20 away gives climb 0.5.
                    float climb = d.y / (float)Math.Sqrt(d.x * d.x + d.z * d.z);
                    // For example, local x 2 and z 10 give roll 0.4, and climb 0.5 gives 0.35,
                    // clamped to 0.3, so z is -0.4.
                    StandIn.Gyro(new Vector3(Mathf.Clamp(2f * to.x / to.z, -0.5f, 0.5f), -0.7f, -0.7f + Mathf.Clamp(0.7f * climb, -0.3f, 0.3f)));
                }
                StandIn.RunFrames(1);
                // Only the first change away from 0/3 is checked, because absorbed is set just
                // once.
                if (absorbed == null && GameScene.IsActive("SpheresLabel") && GameScene.TextOf("SpheresLabel") != "0/3 spheres absorbed")
                {
                    Assert.Matches("^[12]/3 spheres absorbed$", GameScene.TextOf("SpheresLabel"));
                    // First throws if no sphere is shrinking at that moment.
                    absorbed = UnityEngine.Object.FindObjectsOfType<EnergySphereClient>().First(s => s.IsShrinking);
                    StandIn.RunSeconds(0.25f);
                    Assert.True(absorbed.transform.localScale.x < 1f || !absorbed.gameObject.activeSelf);
                }
            }
            // Fails if the label hid before any absorption was seen.
            Assert.NotNull(absorbed);
            StandIn.Gyro(Level);
        }

        static Vector3 Local(Transform ship, Vector3 point)
        {
            // Inverse rotation of the offset gives the point in the ship's axes, with no scaling
            // applied.
            return Quaternion.Inverse(ship.rotation) * (point - ship.position);
        }
    }
}
