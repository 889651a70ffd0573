using System;
using System.Linq;
using DRAVOLIN.Networking;
using ELNOVIK.ExileSkies;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    /// <summary>
    /// In battle against the server stand-in: flight, level of detail, boost and overheat, spheres and levels,
    /// collisions and death.
    /// </summary>
    public class FlightTests
    {
        static ESShipClient Bot(GameScene game)
        {
            Func<ESShipClient[]> others = () => UnityEngine.Object.FindObjectsOfType<ESShipClient>().Where(s => s != game.Scene.UI.Ship).ToArray();
            // This waits until exactly one other ship exists; with none, or with more than one,
            // the assertion fails.
            Assert.True(GameScene.Until(() => others().Length == 1, 3f));
            return others()[0];
        }

        static Transform Camera => UnityEngine.Camera.main.transform;

        static float Delta(float from, float to)
        {
            // Gives the signed shortest turn from one angle to another, in -180 to 180. For
            // example, from 350 to 10: -340 % 360 = -340, plus 540 gives 200, % 360 stays 200,
            // minus 180 gives 20.
            return ((to - from) % 360f + 540f) % 360f - 180f;
        }

        static float Angle(Vector3 a, Vector3 b)
        {
            // The clamp keeps rounding from pushing the dot product outside -1 to 1, where acos
            // would return NaN.
            return (float)(Math.Acos(Mathf.Clamp(Vector3.Dot(a.normalized, b.normalized), -1f, 1f)) * 180.0 / Math.PI);
        }

        static float Speed(ESShipClient ship)
        {
            Vector3 from = ship.transform.position;
            StandIn.Frame();
            // Advances exactly one frame and divides the distance by that frame's deltaTime,
            // giving units per second.
            return Vector3.Distance(from, ship.transform.position) / Time.deltaTime;
        }

        [Fact]
        public void TiltSteersTheShipTheCameraFollowsAndTheServerGetsThePose()
        {
            using (var game = GameScene.Battle(s => s.BotFires = false))
            {
                ESShipClient ship = game.Scene.UI.Ship;
                float yaw = ship.transform.eulerAngles.y;
                StandIn.Gyro(new Vector3(0.45f, 0f, 0.45f));
                StandIn.RunSeconds(1.5f);
                Assert.InRange(Delta(yaw, ship.transform.eulerAngles.y), 5f, 90f);
                // Measuring from 0 turns an euler x of 350 into -10. In Unity's convention a
                // negative pitch means nose up.
                float pitch = Delta(0f, ship.transform.eulerAngles.x);
                Assert.InRange(pitch, -40.01f, -5f);
                Assert.True(Vector3.Distance(Camera.position, ship.transform.position) < 30f);
                Assert.True(GameScene.Until(() => game.Log.Contains("<- position (") && game.Log.Contains("gyro (-"), 3f));

                // A slow drag turns the camera around the ship; a quick double tap brings it back behind.
                StandIn.Gyro(Vector3.zero);
                Vector3 behind = ship.CameraDisplacement;
                StandIn.MousePosition = new Vector3(100f, 100f, 0f);
                StandIn.Press("SwipeArea");
                // Twenty drag steps of 15 pixels each move the touch 300 pixels to the right.
                for (int i = 1; i <= 20; i++)
                {
                    StandIn.Drag(100f + 15f * i, 100f);
                    StandIn.Frame();
                }
                StandIn.Release("SwipeArea");
                Assert.True(Angle(behind, Camera.localPosition) > 20f);
                // Two quick press-and-release pairs, a frame apart, make the double tap.
                for (int i = 0; i < 2; i++)
                {
                    StandIn.Press("SwipeArea");
                    StandIn.Frame();
                    StandIn.Release("SwipeArea");
                    StandIn.Frame();
                }
                StandIn.RunSeconds(2f);
                Assert.True(Angle(behind, Camera.localPosition) < 5f);

                StandIn.Click("CompassButton");
                StandIn.RunFrames(2);
                Assert.Equal("Gyroscope centered", GameScene.TextOf("Message"));

                // The bot eases towards the server's positions, a small step each frame.
                Transform bot = Bot(game).transform;
                Vector3 last = bot.position;
                float moved = 0f;
                for (int i = 0; i < 30; i++)
                {
                    StandIn.Frame();
                    // Each frame's step stays under 2 units, yet over 30 frames the bot must still
                    // cover more than 1 unit in total.
                    Assert.True(Vector3.Distance(last, bot.position) < 2f);
                    moved += Vector3.Distance(last, bot.position);
                    last = bot.position;
                }
                Assert.True(moved > 1f);
            }
        }

        [Fact]
        public void LevelOfDetailFollowsTheCameraForLandAndRemoteShips()
        {
            using (var game = GameScene.Battle(s => s.BotFires = false))
            {
                ESShipClient ship = game.Scene.UI.Ship;
                GameObject rock = GameScene.Find<Transform>("Rock1").gameObject;
                // Exactly one of LOD0, LOD1 and LOD2 must be active; Single throws otherwise.
                Func<int> level = () => Enumerable.Range(0, 3).Single(l => rock.transform.Find("LOD" + l).gameObject.activeSelf);
                Transform bot = Bot(game).transform;
                Func<string> shown = () => bot.Find("Body").gameObject.activeSelf ? "near" : bot.Find("FarBody").gameObject.activeSelf ? "far" : "none";

                // Own ship placed on the spot each frame, looking at the point, at a distance.
                Action<Transform, float> flyAt = (target, distance) =>
                {
                    for (int i = 0; i < 60; i++)
                    {
                        Vector3 from = target.position + new Vector3(0f, 0f, -distance);
                        ship.transform.position = from;
                        ship.transform.rotation = Quaternion.LookRotation(target.position - from);
                        StandIn.Frame();
                    }
                };
                flyAt(rock.transform, 60f);
                Assert.Equal(0, level());
                flyAt(rock.transform, 600f);
                Assert.Equal(2, level());

                flyAt(bot, 500f);
                Assert.Equal("far", shown());
                // Back within the scan but beyond the sound range, its engine loop starts at the far end.
                flyAt(bot, 250f);
                // The last engine-loop start for the bot must carry Distance=1 followed by a space
                // or "]", so a value such as 10 or 1.5 does not match.
                Assert.Matches(" Distance=1[ \\]]", game.Log.Split('\n').Last(l => l.Contains("CRI Play FlyLoopStart_Enemy")));
                flyAt(bot, 60f);
                Assert.Equal("near", shown());
                Assert.True(ship.transform.Find("Body").gameObject.activeSelf);
            }
        }

        [Fact]
        public void BoostHeatsTheEngineUntilOverheatAndRecoveryClicksRepairIt()
        {
            using (var game = GameScene.Battle(s => s.BotFires = false))
            {
                ESShipClient ship = game.Scene.UI.Ship;
                // Aside from the spheres on the spawn's line, so that no level-up replaces the ship meanwhile.
                ship.transform.position += new Vector3(60f, 0f, 0f);
                StandIn.Press("BoostButton");
                // Boost counts as working only when the measured speed exceeds the ship's forward
                // speed by more than 5.
                Assert.True(GameScene.Until(() => ship.IsBoostActive && Speed(ship) > ship.ForwardSpeed + 5f, 2f));
                Assert.Contains("<- CLIENT_BOOST_STATE_CHANGE", game.Log);
                Assert.Contains("-> BOOST_STATUS_UPDATE " + ship.ObjectId + " 1", game.Log);
                Assert.Contains(UnityEngine.Object.FindObjectsOfType<ESEffect>(), e => e.name.StartsWith("Boosting_"));
                Assert.True(GameScene.Until(() => ship.CurrentHeatValue >= 20, 2f));
                // Overheat is reached once the recovery button appears; boosting is then off even
                // though the button is still held.
                Assert.True(GameScene.Until(() => GameScene.IsActive("RecoveryButton"), 5f));
                Assert.Contains("-> OVERHEAT_UPDATE " + ship.ObjectId + " 1", game.Log);
                Assert.False(ship.IsBoostActive);
                StandIn.Release("BoostButton");

                StandIn.Press("BoostButton");
                StandIn.Frame();
                Assert.Equal("Repair your engine before boosting it.", GameScene.TextOf("Message"));
                StandIn.Release("BoostButton");

                Assert.True(GameScene.Until(() =>
                {
                    // The button is clicked every sixth frame until it hides, since one click does
                    // not finish the repair.
                    if (Time.frameCount % 6 == 0) StandIn.Click("RecoveryButton");
                    return !GameScene.IsActive("RecoveryButton");
                }, 6f));
                Assert.Contains("<- MANUAL_OVERHEAT_FIX", game.Log);
                Assert.Contains("-> OVERHEAT_UPDATE " + ship.ObjectId + " 0", game.Log);
                Assert.False(ship.IsBoostOverheated);

                // The boost effect stops when the ship explodes.
                StandIn.Press("BoostButton");
                ESEffect boosting = null;
                Assert.True(GameScene.Until(() => (boosting = UnityEngine.Object.FindObjectsOfType<ESEffect>().FirstOrDefault(e => e.name.StartsWith("Boosting_"))) != null, 2f));
                ship.MarkForExplosionOnNextHit(EXILE_SKIES_DEATH_REASON.LAND_COLLISION);
                // This is checked without running a frame, so the effect must start stopping
                // within the explosion mark itself.
                Assert.True(boosting.IsStopping);
            }
        }

        [Fact]
        public void SpheresGiveExperienceAndTheNextLevelSwapsTheShip()
        {
            using (var game = GameScene.Battle(s => s.BotFires = false))
            {
                ESShipClient first = game.Scene.UI.Ship;
                Image exp = GameScene.Find<Image>("EXPBar");
                // The ship collects a sphere on its spawn line without any input.
                Assert.True(GameScene.Until(() => game.Log.Contains("-> ENERGY_SPHERE_CONSUME"), 3f));
                Assert.True(GameScene.Until(() => exp.fillAmount > 0f, 2f));
                Assert.Contains("CRI Play DragonBallYellow", game.Log);
                // A level-up replaces the ship object, so the new one is found by comparing
                // against the first.
                Assert.True(GameScene.Until(() => game.Scene.UI.Ship != first, 6f));
                ESShipClient second = game.Scene.UI.Ship;
                Assert.Equal(2, second.ShipLevel);
                Assert.Contains("-> LEVEL_UP " + first.ObjectId + " " + second.ObjectId + " 5001", game.Log);
                StandIn.RunSeconds(1f);
                // The old ship must not stay active while still holding an id and an owner.
                Assert.False(first.gameObject.activeInHierarchy && first.ObjectId != 0 && first.Owner != null);
                Assert.True(Vector3.Distance(Camera.position, second.transform.position) < 30f);
                Assert.Equal(1f, GameScene.Find<Image>("HPBar").fillAmount);

                // Damage shown while a reset (as at this level-up) cuts the damage bar's fade short shows again after it.
                UIBattleController hud = game.Scene.UI.BattleUI;
                // Lowering HP by 10 shows the damage bar. Reset hides it, and the same update must
                // show it again.
                hud.ClientShipHPGotUpdated((ushort)(second.CurrentHPValue - 10));
                Assert.True(GameScene.IsActive("HPDamage"));
                hud.Reset();
                Assert.False(GameScene.IsActive("HPDamage"));
                hud.ClientShipHPGotUpdated((ushort)(second.CurrentHPValue - 10));
                Assert.True(GameScene.IsActive("HPDamage"));

                // Taken spheres grow again at their place.
                Assert.True(GameScene.Until(() => game.Log.Contains("-> ENERGY_SPHERE_GROW_COMPLETE"), 6f));
                Assert.Contains("-> ENERGY_SPHERE_GROW_SPAWN", game.Log);
            }
        }

        [Fact]
        public void CollisionsWithTheBotAndTheLandHurtUntilTheShipExplodes()
        {
            using (var game = GameScene.Battle(s => s.BotFires = false))
            {
                ESShipClient ship = game.Scene.UI.Ship;
                Transform bot = Bot(game).transform;
                Assert.True(GameScene.Until(() =>
                {
                    ship.transform.position = bot.position;
                    return game.Log.Contains("<- PENDING_COLLISIONS");
                }, 3f));
                Assert.Contains("CRI Play ShipCrash", game.Log);

                Image hp = GameScene.Find<Image>("HPBar");
                float before = hp.fillAmount;
                // The test expects this spot, at height 1, to be inside the land.
                ship.transform.position = new Vector3(0f, 1f, -600f);
                Assert.True(GameScene.Until(() => game.Log.Contains("<- PENDING_LAND_COLLISIONS"), 2f));
                Assert.Contains("CRI Play ShipScratchRock", game.Log);
                Assert.Contains(UnityEngine.Object.FindObjectsOfType<ESEffect>(), e => e.name.StartsWith("LandCollision_"));
                Assert.True(GameScene.Until(() => hp.fillAmount < before, 2f));
                // The damage bar lags behind the HP bar, so it is still fuller after the hit.
                Assert.True(GameScene.Find<Image>("HPDamage").fillAmount > hp.fillAmount);

                Assert.True(GameScene.Until(() => game.Log.Contains("-> SHIP_EXPLOSION " + ship.ObjectId + " " + (int)EXILE_SKIES_DEATH_REASON.LAND_COLLISION), 15f));
                Assert.True(GameScene.Until(() => ship.IsDestroyed, 1f));
                Assert.True(GameScene.Until(() => GameScene.IsActive("LoadingLabel"), 4f));
                Assert.Equal("Ship destroyed by collision with the ground!", GameScene.TextOf("LoadingLabel"));
                Assert.True(GameScene.InLobby());
                // Returning to the lobby after death must show a last score.
                Assert.NotEqual("", GameScene.TextOf("LastScore"));
                Assert.True(GameScene.Until(() => game.Log.Contains("esGData report: {"), 5f));
                Assert.Contains("\"GAME_REASON\":\"LAND_COLLISION\"", game.Log);
            }
        }
    }
}
