using System.Collections.Generic;
using DRAVOLIN.Networking;
using ELNOVIK.ExileSkies;
using UnityEngine;

namespace Start
{
    /// <summary>
    /// The net-object templates (the prefabs the code allocates by asset id or effect name) and the land.
    /// The asset ids are shared with the server stand-in.
    /// </summary>
    public static partial class SceneBuilder
    {
        public const ushort ShipAssetId = 5000;         // level 1; level n is 5000 + n - 1
        public const int ShipLevels = 3;
        public const ushort ExperienceSphereAssetId = 200;
        public const ushort HealthSphereAssetId = 210;
        public const ushort CooldownSphereAssetId = 220;
        public const ushort MissileAssetId = 300;
        public const ushort BackdropAssetId = 17000;

        /// <summary>
        /// Registers every template in one collection. The effect names that ships, the projectile
        /// and the missile hold as strings ("Spawn", "Hit", "MissileRider" and so on) must each
        /// match a name registered here.
        /// </summary>
        static KKNetObjectCollection BuildTemplates(Transform prefabs)
        {
            KKNetObjectCollection collection = Add<KKNetObjectCollection>(Obj("Collection", prefabs));
            List<KKNetObjectCollectionEntry> entries = collection.ObjectsCollection;
            for (int level = 1; level <= ShipLevels; level++)
            {
                // Levels 1 to 3 give asset ids 5000, 5001 and 5002, with tags "Ship1" to "Ship3".
                Entry(entries, Ship(prefabs, (ushort)(ShipAssetId + level - 1), (byte)level));
            }
            Entry(entries, Sphere(prefabs, ExperienceSphereAssetId, ENERGY_SPHERE_TYPE.EXPERIENCE));
            Entry(entries, Sphere(prefabs, HealthSphereAssetId, ENERGY_SPHERE_TYPE.HEALTH));
            Entry(entries, Sphere(prefabs, CooldownSphereAssetId, ENERGY_SPHERE_TYPE.COOLDOWN));
            Entry(entries, Missile(prefabs));
            Entry(entries, Backdrop(prefabs));
            // Effect never makes a pool expandable, so these get a fixed 4 copies each and no
            // duration; the group below gets 8 copies each with a duration.
            foreach (string name in new[] { "MediumDamage", "HeavyDamage", "Boosting", "Overheating", "Overheated" })
            {
                Entry(entries, Effect<ESEffect>(prefabs, name, 4, false));
            }
            foreach (string name in new[] { "Spawn", "CannonShoot", "CannonReady", "LandCollision", "ShipCollision", "Hit", "MissileExplosion", "MissileRider" })
            {
                Entry(entries, Effect<ESEffect>(prefabs, name, 8, true));
            }
            ESProjectile projectile = Effect<ESProjectile>(prefabs, "Projectile", 8, true);
            Add<Rigidbody>(projectile.gameObject).isKinematic = true;
            Add<MeshRenderer>(Obj("Shell", projectile.transform));
            Set(projectile, "speed", 6f);
            // "Hit" is registered in the loop above.
            Set(projectile, "hitEffect", "Hit");
            Entry(entries, projectile);
            ESShipExplosionEffect explosion = Effect<ESShipExplosionEffect>(prefabs, "ShipExplosion", 4, true);
            Set(explosion, "bodies", new[] { Add<Rigidbody>(Obj("Wreck1", explosion.transform)), Add<Rigidbody>(Obj("Wreck2", explosion.transform)) });
            Set(explosion, "explosionDelay", 0.3f);
            // Set after Effect so it replaces the 1.5 s given there.
            Set(explosion, "maxDuration", 3f);
            Entry(entries, explosion);
            return collection;
        }

        static void Entry(List<KKNetObjectCollectionEntry> entries, KKNetObject template)
        {
            var entry = new KKNetObjectCollectionEntry();
            Set(entry, "netObject", template);
            entries.Add(entry);
        }

        static void NetObject(KKNetObject template, ushort assetId, NET_OBJECT_TYPE type, string tag, int copies, bool expandable)
        {
            Set(template, "assetId", assetId);
            Set(template, "objectType", type);
            Set(template, "objectTag", tag);
            Set(template, "isPoolable", true);
            Set(template, "initialCopiesCount", copies);
            Set(template, "isExpandable", expandable);
        }

        /// <summary>
        /// Both keys get zero tangents, so the curve eases in and out rather than running straight:
        /// Curve(0, 1) gives about 0.16 at 0.25 and 0.5 at 0.5.
        /// </summary>
        static AnimationCurve Curve(float from, float to)
        {
            return new AnimationCurve(new Keyframe(0f, from), new Keyframe(1f, to));
        }

        static ESShipClient Ship(Transform prefabs, ushort assetId, byte level)
        {
            GameObject go = Obj("Ship_L" + level, prefabs);
            go.layer = (int)LAYER.HITZONE;
            ESShipClient ship = Add<ESShipClient>(go);
            Add<Rigidbody>(go);
            ESWeaponsController weapons = Add<ESWeaponsController>(go);
            ESHitzoneController hitzones = Add<ESHitzoneController>(go);
            NetObject(ship, assetId, NET_OBJECT_TYPE.DYNAMIC, "Ship" + level, 2, true);
            GameObject body = Obj("Body", go.transform);
            Add<MeshRenderer>(body);
            GameObject farBody = Obj("FarBody", go.transform);
            Add<MeshRenderer>(farBody);
            Set(ship, "lodActive", true);
            // Each level shows up to its distance (nearest first), within the camera's view cone.
            Set(ship, "lodStructs", new[] { new KKLODStruct { gObject = body, distance = 150f }, new KKLODStruct { gObject = farBody, distance = 900f } });
            Set(ship, "horCulling", 0.8f);
            Set(ship, "verCulling", 0.6f);
            Set(ship, "engine", Add<MeshRenderer>(Obj("Engine", go.transform)));
            Set(ship, "propellerRenders", new[] { Add<MeshRenderer>(Obj("Propeller", go.transform)) });
            Set(ship, "engineGlowCurve", Curve(0f, 1f));
            Set(ship, "engineTintGlowCurve", Curve(0f, 1f));

            var weapon = new ESWeapon();
            Set(weapon, "name", "Cannon");
            // Range 175, 200 and 225 for levels 1 to 3.
            Set(weapon, "range", 150f + 25f * level);
            Set(weapon, "weaponRenderers", new[] { Add<MeshRenderer>(Obj("Cannon", go.transform)) });
            Set(weapons, "weapons", new List<ESWeapon> { weapon });
            Set(weapons, "hitChanceCurve", Curve(1f, 0.25f));
            Set(weapons, "cannonReloadTime", 1.5f);
            Set(weapons, "missileReloadTime", 4f);
            Set(weapons, "hasMissileLauncher", true);

            var hull = new ESHitzone();
            Set(hull, "name", "Hull");
            Set(hull, "center", Vector3.zero);
            Set(hull, "direction", 2);
            Set(hull, "radius", 2f);
            Set(hull, "height", 8f);
            Set(hitzones, "hitzones", new List<ESHitzone> { hull });

            Set(ship, "shipLevel", level);
            // 100, 200 and 300 HP for levels 1 to 3, well inside ushort.
            Set(ship, "maxHP", (ushort)(100 * level));
            Set(ship, "thermalMass", (ushort)100);
            Set(ship, "maxTargetingDistance", 300f);
            Set(ship, "lockOnTime", 1f);
            // 20, 25 and 30 for levels 1 to 3.
            Set(ship, "forwardSpeed", 15f + 5f * level);
            Set(ship, "yawSpeed", 30f);
            Set(ship, "boostSpeed", 15f);
            Set(ship, "maxTiltAngle", 30f);
            Set(ship, "cameraDisplacement", new Vector3(0f, 4f, -16f));
            Set(ship, "boostAccelerationCurve", Curve(0f, 1f));
            Set(ship, "boostDeaccelerationCurve", Curve(0f, 1f));
            // Centre (0, 0, 4) and size 6 make a box from −3 to 3 in x and y and from 1 to 7 in z.
            Set(ship, "collectorBounds", new Bounds(new Vector3(0f, 0f, 4f), new Vector3(6f, 6f, 6f)));
            Set(ship, "spawnEffect", "Spawn");
            Set(ship, "explosionEffect", "ShipExplosion");
            Set(ship, "mediumDamageEffect", "MediumDamage");
            Set(ship, "heavyDamageEffect", "HeavyDamage");
            Set(ship, "boostingEffect", "Boosting");
            Set(ship, "overheatingEffect", "Overheating");
            Set(ship, "overheatedEffect", "Overheated");
            Set(ship, "cannonProjectile", "Projectile");
            Set(ship, "cannonShootEffect", "CannonShoot");
            Set(ship, "cannonReadyEffect", "CannonReady");
            return ship;
        }

        static EnergySphereClient Sphere(Transform prefabs, ushort assetId, ENERGY_SPHERE_TYPE type)
        {
            GameObject go = Obj("Sphere_" + type, prefabs);
            go.layer = (int)LAYER.ENERGY_SPHERE;
            EnergySphereClient sphere = Add<EnergySphereClient>(go);
            Add<ParticleSystem>(go);
            // Tags are "Sphere200", "Sphere210" and "Sphere220"; the object's name uses the enum
            // name instead, as in "Sphere_HEALTH".
            NetObject(sphere, assetId, NET_OBJECT_TYPE.DYNAMIC, "Sphere" + assetId, 40, true);
            Set(sphere, "type", type);
            Set(sphere, "growCurve", Curve(0.1f, 1f));
            Set(sphere, "growTime", 1f);
            Set(sphere, "consumeTime", 0.5f);
            return sphere;
        }

        static ESClientMissile Missile(Transform prefabs)
        {
            GameObject go = Obj("Missile", prefabs);
            go.layer = (int)LAYER.MISSILE;
            ESClientMissile missile = Add<ESClientMissile>(go);
            Add<TrailRenderer>(go);
            // This method adds no Rigidbody before this line, so one must already be on the object
            // once ESClientMissile is added.
            go.GetComponent<Rigidbody>().useGravity = false;
            NetObject(missile, MissileAssetId, NET_OBJECT_TYPE.DYNAMIC, "Missile", 4, true);
            Set(missile, "lifetime", 10f);
            Set(missile, "freeFallTime", 5f);
            Set(missile, "speed", 3f);
            Set(missile, "rotationSpeed", 3f);
            Set(missile, "speedMultiplierCurve", Curve(1f, 1f));
            Set(missile, "rotationMultiplierCurve", Curve(1f, 1f));
            Set(missile, "onExplosion", "MissileExplosion");
            Set(missile, "rider", "MissileRider");
            return missile;
        }

        static KKNetObject Backdrop(Transform prefabs)
        {
            GameObject go = Obj("Backdrop", prefabs);
            KKNetObject backdrop = Add<KKNetObject>(go);
            // One static copy; its ground and borders are a second set beside the ones BuildLand
            // puts in the scene.
            NetObject(backdrop, BackdropAssetId, NET_OBJECT_TYPE.STATIC, "Backdrop", 1, true);
            Ground(go.transform);
            return backdrop;
        }

        static T Effect<T>(Transform prefabs, string name, int copies, bool hasDuration) where T : ESEffect
        {
            GameObject go = Obj(name, prefabs);
            T effect = Add<T>(go);
            Add<ParticleSystem>(go);
            NetObject(effect, 0, NET_OBJECT_TYPE.IGNORED, name, copies, false);
            Set(effect, "hasDuration", hasDuration);
            Set(effect, "maxDuration", 1.5f);
            Set(effect, "fadeOutDuration", 0.5f);
            return effect;
        }

        /// <summary>
        /// The ground (LAYER.LAND) and the flight border walls (LAYER.LAND_BORDER) around the play area.
        /// </summary>
        static void Ground(Transform parent)
        {
            GameObject ground = Obj("Ground", parent);
            ground.layer = (int)LAYER.LAND;
            // Ground and walls are deep, so a ship that flies into them stays in contact (the stand-in's bodies pass
            // through colliders).
            ground.transform.localPosition = new Vector3(0f, -100f, 0f);
            // Centre at y = −100 with height 200 puts the top face at y = 0; it spans −2000 to
            // 2000 in x and z.
            Add<BoxCollider>(ground).size = new Vector3(4000f, 200f, 4000f);
            for (int side = 0; side < 4; side++)
            {
                GameObject wall = Obj("Border" + side, parent);
                wall.layer = (int)LAYER.LAND_BORDER;
                // Side 0 points along +z, side 1 along +x, then −z and −x.
                Vector3 dir = Quaternion.Euler(0f, 90f * side, 0f) * Vector3.forward;
                // Centred 2100 out and 200 thick, each wall's inner face sits at 2000, flush with
                // the ground's edge; it stands from y = 0 to 1000.
                wall.transform.localPosition = dir * 2100f + Vector3.up * 500f;
                // Walls on even sides run along x, those on odd sides along z, so each is 4000
                // long and 200 thick.
                Add<BoxCollider>(wall).size = new Vector3(side % 2 == 0 ? 4000f : 200f, 1000f, side % 2 == 0 ? 200f : 4000f);
            }
        }

        /// <summary>
        /// The battle's land: the ground and borders, and rocks whose detail follows the camera's distance.
        /// </summary>
        static void BuildLand(Transform root)
        {
            GameObject land = Obj("Land", root);
            Ground(land.transform);
            KKLODObjectsGroup group = Add<KKLODObjectsGroup>(land);
            // Three ranges; each rock below gets three LOD children, LOD0 to LOD2.
            Set(group, "lodRanges", new[] { 150f, 400f, 900f });
            Set(group, "checkInterval", 0.5f);
            for (int i = 0; i < 4; i++)
            {
                GameObject rock = Obj("Rock" + i, land.transform);
                // Rocks at x = −300, −100, 100 and 300, all at y = 20 and z = 300.
                rock.transform.localPosition = new Vector3(-300f + 200f * i, 20f, 300f);
                KKLODObject lod = Add<KKLODObject>(rock);
                Set(lod, "mainRenderer", Add<MeshRenderer>(rock));
                var levels = new GameObject[3];
                for (int l = 0; l < levels.Length; l++)
                {
                    levels[l] = Obj("LOD" + l, rock.transform);
                    Add<MeshRenderer>(levels[l]);
                }
                Set(lod, "lodObjects", levels);
            }
        }
    }
}
