/*
 * Exercises the library's building blocks one rule at a time: net event packing, object ids and
 * pools, owner lists, ranking and experience progress, input ranges and gyro steering, hitzone
 * damage, effect following and weapon arcs. Each test that builds GameObjects directly calls
 * StandIn.Reset() at its start and end, so objects and simulated time do not carry into the next
 * test. Fields are set by name through the statically imported Set, with Manager and Template
 * building object managers. The ranking and gyro tests instead run a whole GameScene and reach
 * controllers through Controller<T>.Instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DRAVOLIN.Memory;
using DRAVOLIN.Networking;
using ELNOVIK.ExileSkies;
using UnityEngine;
using Xunit;
using static Game.Tests.LibraryTests;
using static Start.SceneBuilder;

namespace Game.Tests
{
    /// <summary>
    /// The rules the library's jobs and the battle rest on: net events, ids and pools, owners, ranking, experience,
    /// steering ranges, hitzones and weapon arcs.
    /// </summary>
    public class RulesTests
    {
        [Fact]
        public void NetEventsWriteOnlyPermittedTypesAndMoveThroughReservedTaggedSealed()
        {
            var manager = new KKNetEventsManager(2, 256);
            KKNetEvent e = manager.GetVacant();
            var values = new object[] { (byte)1, (short)-1, (ushort)2, 3, 4u, 5f, "hé", new Vector3(1, 2, 3), 6L, 7.0, true };
            // Each permitted value adds its encoded size: 5 for "hé" (2-byte length + 3 UTF-8
            // bytes) and 12 for a Vector3, while long, double and bool add nothing.
            int[] sizes = { 1, 2, 2, 4, 4, 4, 5, 12, 0, 0, 0 };
            for (int i = 0; i < values.Length; i++)
            {
                int before = e.Worker.Seek;
                e.Add(values[i]);
                Assert.Equal(sizes[i], e.Worker.Seek - before);
            }
            e.TagAndSeal(42);
            Assert.Equal(NETEVENT_STATE.PENDING, e.State);
            // TagAndSeal puts the tag and the payload length in front of the payload: 34 =
            // 1+2+2+4+4+4+5+12, read as 34 0 in little-endian order. The byte 1 and the short -1
            // (FF FF) follow. The event becomes PENDING, and a second TagAndSeal leaves the tag
            // unchanged.
            Assert.Equal(new byte[] { 42, 34, 0, 1, 0xFF, 0xFF }, e.Worker.CopyFromMainToNewArray(0, 6));
            e.TagAndSeal(43);
            Assert.Equal(42, e.Worker.Buffer[0]);

            KKNetEvent tagged = manager.GetVacant();
            // The manager holds two events, so with both out GetVacant returns null, and an event
            // already out is not reserved again.
            Assert.Null(manager.GetVacant());
            Assert.False(tagged.TryToReserve(out KKNetEvent _));
            tagged.Add(7);
            tagged.Tag(44);
            Assert.Equal(NETEVENT_STATE.RESERVED, tagged.State);
            var w = new MemoryWorker();
            // Tag alone leaves the second event RESERVED, so only the sealed one is packed. That
            // takes 2 bytes for the count, then its 3-byte header and 34-byte payload, 39 in all,
            // after which that event is VACANT.
            Assert.Equal(1, manager.PackEvents(w));
            Assert.Equal(2 + 3 + 34, w.Seek);
            Assert.Equal(NETEVENT_STATE.VACANT, e.State);
            tagged.Seal();
            w.ResetSeeks();
            Assert.Equal(1, manager.PackEvents(w));
            // Once sealed, the second event packs as count 1, tag 44, length 4 and the int 7.
            Assert.Equal(new byte[] { 1, 0, 44, 4, 0, 7, 0, 0, 0 }, w.CopyFromMainToNewArray(0, w.Seek));
            Assert.Equal(3, tagged.Worker.Seek);
        }

        [Fact]
        public void ObjectIdsSkipTakenOnesAndWrapTo5000()
        {
            StandIn.Reset();
            KKNetObjectManager manager = Manager("S", Template(100, NET_OBJECT_TYPE.DYNAMIC));
            Transform root = new GameObject("root").transform;
            ushort Next() => manager.AllocateObject(root, 100, Vector3.zero, Quaternion.identity).ObjectId;
            manager.AllocateObjectWithData(root, 100, 5000, Vector3.zero, Quaternion.identity);
            manager.AllocateObjectWithData(root, 100, 5001, Vector3.zero, Quaternion.identity);
            manager.AllocateObjectWithData(root, 100, 5003, Vector3.zero, Quaternion.identity);
            // Ids already given explicitly are skipped: with 5000, 5001 and 5003 taken, the next
            // two ids are 5002 and 5004. An unknown asset id such as 999 gives null.
            Assert.Equal(new ushort[] { 5002, 5004 }, new[] { Next(), Next() });
            Assert.Null(manager.AllocateObject(root, 999, Vector3.zero, Quaternion.identity));

            // With the private counter moved to 65533, the first two ids are 65533 and 65534. The
            // ids that follow, at the top or after wrapping, never repeat a taken id, so all four
            // stay distinct and at least 5005.
            Set(manager, "assignableObjectId", (ushort)65533);
            ushort[] ids = { Next(), Next(), Next(), Next() };
            Assert.Equal(new ushort[] { 65533, 65534 }, ids.Take(2));
            Assert.All(ids, id => Assert.True(id >= 5005));
            Assert.Equal(4, ids.Distinct().Count());
            StandIn.Reset();
        }

        [Fact]
        public void ExpandablePoolsGrowAndOthersRefuseUntilAReleaseHasSettled()
        {
            StandIn.Reset();
            KKNetObjectManager manager = Manager("S", Template(100, NET_OBJECT_TYPE.DYNAMIC), Template(200, NET_OBJECT_TYPE.PASSIVE, false));
            Transform root = new GameObject("root").transform;
            KKNetObject Allocate(ushort asset) => manager.AllocateObject(root, asset, Vector3.one, Quaternion.identity);
            // Template 100 grows on demand, giving instances named t100_0 to t100_2. Template 200,
            // built with false, gives one instance and then null.
            Assert.Equal(new[] { "t100_0", "t100_1", "t100_2" }, new[] { Allocate(100), Allocate(100), Allocate(100) }.Select(o => o.name));

            KKNetObject sphere = Allocate(200);
            Assert.True(sphere.gameObject.activeSelf);
            Assert.Null(Allocate(200));
            ushort id = sphere.ObjectId;
            sphere.Remove();
            // After Remove and CleanUp the object is gone from the id lookup and inactive. It
            // still cannot be handed out until more time has passed; after 1.1 s the same instance
            // comes back at the newly requested local position.
            manager.CleanUp();
            Assert.Null(manager.GetObjectByIdPassively(id));
            Assert.False(sphere.gameObject.activeSelf);
            Assert.Null(Allocate(200));
            StandIn.RunSeconds(1.1f);
            Assert.Same(sphere, Allocate(200));
            Assert.Equal(Vector3.one, sphere.transform.localPosition);
            StandIn.Reset();
        }

        [Fact]
        public void OwnerIdsAreUniqueAndOwnersSortByScoreAscending()
        {
            var owners = new KKOwnerManager();
            foreach (var (id, name, score) in new[] { (1, "A", 50), (2, "B", 10), (3, "C", 30), (2, "Dup", 99) })
            {
                var owner = new KKOwner(owners, id, name);
                owner.AddScore(score);
                owners.AddOwnerToList(owner);
            }
            // Adding an owner whose id is already listed has no effect: "Dup" with id 2 leaves
            // three owners, and id 2 is still B.
            Assert.Equal(3, owners.GetOwnerCount());
            Assert.Equal("B", owners.GetOwnerById(2).Name);
            owners.SortOwnersByScore(out List<KeyValuePair<int, KKOwner>> sorted);
            // Sorting is ascending by score: B 10, C 30, A 50. RemoveOwner returns true once and
            // false for an owner that is no longer listed.
            Assert.Equal(new[] { 2, 3, 1 }, sorted.Select(p => p.Key));
            KKOwner c = owners.GetOwnerById(3);
            Assert.True(owners.RemoveOwner(c));
            Assert.False(owners.RemoveOwner(c));
            Assert.Null(owners.GetOwnerByIdPassive(3));
        }

        [Fact]
        public void RankingListsTopScoresWithTintsAndLevelProgressFollowsTheTable()
        {
            using (var game = GameScene.Battle(s => { s.Bot = false; s.ExpTable = new ushort[] { 0, 100, 300 }; }))
            {
                ESClientWorld world = Controller<UIController>.Instance.World;
                KKOwner player = world.Player;

                // With the table 0, 100, 300, progress is experience past the level's threshold
                // over the gap to the next one. Level 1 at 250 gives (250-100)/(300-100) = 0.75.
                // Progress is capped at 1 past the next threshold, and at the top level 2 it reads
                // 1.
                foreach (var (level, exp, progress) in new[] { (0, 0, 0f), (0, 50, 0.5f), (1, 100, 0f), (1, 250, 0.75f), (1, 400, 1f), (2, 500, 1f) })
                {
                    player.SetData((ushort)level, (uint)exp, 0, 0, 0);
                    Assert.Equal(progress, world.GetExpProgress(), 3);
                }

                // P1..P11 score 10..110, so the player at 5 points is 12th of 12 owners.
                for (int i = 1; i <= 11; i++)
                {
                    var owner = new KKOwner(world.OwnerManager, i, "P" + i);
                    owner.AddScore(i * 10);
                    world.OwnerManager.AddOwnerToList(owner);
                }
                var ranking = Controller<UIRankingController>.Instance;
                player.SetShortData(0, 5, 0);
                ranking.MakeRank();
                string[] names = GameScene.TextOf("RankNames").Split('\n');
                // Each line is rank, tab and name. Rank 1 is plain, while ranks 4 and 9 carry
                // different colour tags. Rows after the ninth give way to "...", then the player's
                // own line with its size and colour tags, then an empty line.
                Assert.Equal("1\tP11", names[0]);
                Assert.Equal("<color=#76F000FF>4\tP8</color>", names[3]);
                Assert.Equal("<color=#00D81CFF>9\tP3</color>", names[8]);
                Assert.Equal(new[] { "...", "<size=26><color=#00FFFFFF>12\tMaverick</color></size>", "" }, names.Skip(9));
                Assert.Equal((12, 12, 5u), (ranking.LastRank, ranking.MostPlayers, ranking.LastScore));

                // At 75 points the player sits between P8 (80) and P7 (70), in 5th place. That
                // puts the player among ten lines with no ellipsis, and the scores column marks
                // the player's line the same way.
                player.SetShortData(0, 75, 0);
                ranking.MakeRank();
                names = GameScene.TextOf("RankNames").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                Assert.Equal(10, names.Length);
                Assert.Equal("<size=26><color=#00FFFFFF>5\tMaverick</color></size>", names[4]);
                Assert.Equal("<color=#76F000FF>6\tP7</color>", names[5]);
                Assert.StartsWith("<size=26><color=#00FFFFFF>75<", GameScene.TextOf("RankScores").Split('\n')[4]);
            }
        }

        [Theory]
        [InlineData(0f, 0.5f, 0.2f, 0.25f, 0.4f, new[] { 0f, -0.05f, -0.1f, -0.3f, -0.5f, -0.9f, 0.05f, 0.1f, 0.175f, 0.25f, 2f },
            new[] { 0f, 0f, 0f, -0.5f, -1f, -1f, 0f, 0f, 0.5f, 1f, 1f })]
        [InlineData(0.3f, 1f, 5f, 1f, -1f, new[] { 0.3f, -0.2f, -0.7f, 0.8f, 1.3f }, new[] { 0f, 0f, -1f, 0.5f, 1f })]
        public void InputRangesAreZeroInTheDeadZoneAndRampToOneAtTheEdges(float center, float left, float leftDead, float right, float rightDead, float[] values, float[] expected)
        {
            var range = new ControlInputRange();
            range.Set(center, left, leftDead, right, rightDead);
            Assert.Equal(expected, values.Select(v => (float)Math.Round(range.GetValueRange(v), 4)));
        }

        [Fact]
        public void GyroSteeringIsCentredOnEnableWithDeadZonesRangesAndLocks()
        {
            using (var game = new GameScene().Start())
            {
                var gyro = Controller<GyroController>.Instance;
                StandIn.Gyro(new Vector3(0f, -0.98f, -0.2f));
                gyro.disableLeft = true;
                gyro.disableDown = true;
                // Enable takes the gravity read just before it as the centre, so a tilt close to
                // it reads (0, 0).
                gyro.Enable();
                (float x, float y) Tilt(float gx, float gz)
                {
                    // Setting gravity and then running a frame lets the controller update X and Y
                    // before they are read.
                    StandIn.Gyro(new Vector3(gx, -0.9f, gz));
                    StandIn.Frame();
                    return (gyro.X, gyro.Y);
                }
                Assert.Equal((0f, 0f), Tilt(0.01f, -0.21f));
                var (x, y) = Tilt(0.2625f, -0.45f);
                Assert.Equal(0.4737f, x, 3);
                Assert.Equal(0.5f, y, 3);
                Assert.Equal((1f, 1f), Tilt(0.6f, -0.8f));
                Assert.Equal((-1f, 0f), Tilt(-0.6f, 0.5f));
                StandIn.RunSeconds(0.2f);
                Assert.Equal((0f, 0f), Tilt(-0.6f, -0.8f));
                Assert.Equal(-1f, Tilt(0f, 0.5f).x);
            }
        }

        /// <summary>
        /// Records each damage value the hitzone forwards to the ship instead of applying it, so
        /// the test can compare the exact sequence.
        /// </summary>
        sealed class DamageLog : ESShip
        {
            public readonly List<int> Got = new List<int>();

            public override void ApplyDamage(ushort damage, ESShip aggressor)
            {
                Got.Add(damage);
            }
        }

        [Theory]
        [InlineData(true, 1f, 2f, 10, new[] { 4, 4, 4, 4 }, new[] { 4, 4, 8, 8 })]
        [InlineData(true, 0.5f, 3f, 10, new[] { 3, 7, 1 }, new[] { 1, 21, 3 })]
        [InlineData(true, 1f, 2f, 20, new[] { 10, 10, 10 }, new[] { 10, 20, 20 })]
        [InlineData(false, 1.5f, 0f, 10, new[] { 10, 10, 10 }, new[] { 15, 15, 15 })]
        public void HitzonesForwardDamageAtTheActiveMultiplierUntilDestroyedThenTheDisabledOne(bool destructible, float active, float disabled, int maxHP, int[] hits, int[] forwarded)
        {
            StandIn.Reset();
            var go = new GameObject("ship");
            go.SetActive(false);
            DamageLog ship = go.AddComponent<DamageLog>();
            var zone = new ESHitzone();
            Set(zone, "isDestructible", destructible);
            Set(zone, "activeDamageMultiplier", active);
            Set(zone, "disabledDamageMultiplier", disabled);
            Set(zone, "maxHP", (ushort)maxHP);
            zone.Init(ship, 3);
            foreach (int hit in hits) zone.ApplyDamage((ushort)hit, null);
            Assert.Equal(forwarded, ship.Got);
            Assert.Equal(3, zone.GetIndex());
            StandIn.Reset();
        }

        [Fact]
        public void EffectsFollowTheirObjectUntilItIsGoneAndThenStop()
        {
            StandIn.Reset();
            ESEffect effect = new GameObject("effect").AddComponent<ESEffect>();
            Transform followed = new GameObject("followed").transform;
            effect.AddFollowTransform(followed);
            followed.position = new Vector3(1f, 2f, 3f);
            // Each frame the effect copies the followed object's position. Two frames after that
            // object is destroyed, the effect has deactivated itself.
            StandIn.Frame();
            Assert.Equal(followed.position, effect.transform.position);
            UnityEngine.Object.Destroy(followed.gameObject);
            StandIn.Frame();
            StandIn.Frame();
            Assert.False(effect.gameObject.activeSelf);
            StandIn.Reset();
        }

        [Theory]
        [InlineData(0f, 0f, 50f, 0f, true)]
        [InlineData(0f, 0f, 101f, 0f, false)]
        [InlineData(0.55f, 0f, 50f, 90f, true)]
        [InlineData(0.65f, 0f, 50f, 0f, false)]
        [InlineData(-0.35f, 0f, 50f, 0f, true)]
        [InlineData(-0.45f, 0f, 50f, 0f, false)]
        [InlineData(0f, 0.45f, 50f, 0f, true)]
        [InlineData(0f, 0.55f, 50f, 0f, false)]
        [InlineData(0f, -0.25f, 50f, 0f, true)]
        [InlineData(0f, -0.35f, 50f, 0f, false)]
        [InlineData(3.1f, 0f, 50f, 0f, false)]
        public void WeaponsReachTargetsWithinRangeAndEachArc(float horizontal, float vertical, float distance, float yaw, bool inRange)
        {
            StandIn.Reset();
            var go = new GameObject("ship");
            go.SetActive(false);
            go.transform.localPosition = new Vector3(10f, 0f, 0f);
            go.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            var weapon = new ESWeapon();
            Set(weapon, "range", 100f);
            Set(weapon, "verticalUpArcLimit", 0.5f);
            Set(weapon, "verticalDownArcLimit", 0.3f);
            Set(weapon, "horizontalLeftArcLimit", 0.4f);
            Set(weapon, "horizontalRightArcLimit", 0.6f);
            var controller = go.AddComponent<ESWeaponsController>();
            var mount = new GameObject("mount").AddComponent<MeshRenderer>();
            mount.transform.SetParent(go.transform);
            Set(weapon, "weaponRenderers", new[] { mount });
            Set(controller, "weapons", new List<ESWeapon> { weapon });
            weapon.Init(controller);
            // Each component is the tangent of its angle over a forward z of 1, so the normalised
            // direction lies at exactly that angle. Past 1.6 rad z becomes -1, so the 3.1 case
            // points almost straight behind the ship.
            var direction = new Vector3((float)Math.Tan(horizontal), (float)Math.Tan(vertical), horizontal > 1.6f ? -1f : 1f).normalized;
            Vector3 target = go.transform.localPosition + go.transform.rotation * direction * distance;
            Assert.Equal(inRange, weapon.isTargetInRange(target, out float dist));
            // The reported distance is a fraction of range: 50 / 100 = 0.5.
            if (inRange) Assert.Equal(0.5f, dist, 4);

            // The mount turns about the ship's up axis to face the target.
            controller.RotateWeaponTowardsTarget(target, 0);
            // The expected facing drops the target's height and subtracts the ship's x of 10; z
            // needs no offset because the ship sits at z 0.
            Vector3 flat = new Vector3(target.x - 10f, 0f, target.z).normalized;
            Assert.True(Vector3.Distance(flat, mount.transform.forward) < 0.001f, mount.transform.forward + " does not face " + flat);
            StandIn.Reset();
        }
    }
}
