// Stand-in for the game server (not the real server): the rules — client events, world tick, combat, spheres, bot, levels.
using System;
using System.Collections.Generic;
using DRAVOLIN.Memory;
using DRAVOLIN.Networking;
using ELNOVIK.ExileSkies;
using UnityEngine;
using Ev = ELNOVIK.ExileSkies.EXILE_SKIES_EVENT;
using Reason = ELNOVIK.ExileSkies.EXILE_SKIES_DEATH_REASON;

namespace Server
{

    sealed partial class World
    {
        float ReadFloat()
        {
            float f = BitConverter.ToSingle(rd.Buffer, rd.Seek);
            rd.ForwardSeekBy(4);
            return f;
        }

        void ClientEvent(Pilot pl, Ev tag, int length)
        {
            ESShip ship = pl.Ship;
            if (tag == Ev.USER_INPUT)
            {
                float x = ReadFloat(), y = ReadFloat();
                Vector3 pos = rd.ReadVec3();
                ship.transform.localPosition = pos;
                ship.transform.rotation = Quaternion.Euler(rd.ReadVec3());
                pl.HasPos = true;
                if (now < pl.NextSample) return;
                pl.NextSample = now + SampleInterval;
                pl.Owner.AddPosition(pos);
                pl.Owner.AddGyroData(x, y);
                Say("<- position " + pos + " rotation " + ship.transform.rotation.eulerAngles + " gyro (" + x.ToString("0.00") + ", " + y.ToString("0.00") + ") from " + pl.Owner.Name);
                return;
            }
            Say("<- " + tag + " (" + length + " bytes) from " + pl.Owner.Name);
            if (tag != Ev.PENDING_COLLISIONS && tag != Ev.PENDING_LAND_COLLISIONS) rd.ReadUInt16();
            switch (tag)
            {
                case Ev.CLIENT_BOOST_STATE_CHANGE:
                    pl.Boost = rd.ReadByte() == 1 && !pl.Overheated;
                    Emit(bc, Ev.BOOST_STATUS_UPDATE, ship.ObjectId, B(pl.Boost));
                    break;
                case Ev.MANUAL_OVERHEAT_FIX:
                    int clicks = rd.ReadByte();
                    if (!pl.Overheated) break;
                    pl.Heat = Math.Max(0f, pl.Heat - clicks * FixPerClick * ship.ThermalMass);
                    Emit(bc, Ev.HEAT_UPDATE, ship.ObjectId, (ushort)pl.Heat);
                    Recover(pl);
                    break;
                case Ev.PENDING_COLLISIONS:
                    for (int i = rd.ReadByte(); i > 0; i--)
                    {
                        Pilot o = PilotByShip(rd.ReadUInt16());
                        rd.ReadByte();
                        if (o == null || o == pl) continue;
                        Damage(pl, ship.RammingDamage, Reason.SHIP_COLLISION, o);
                        Damage(o, o.Ship.RammingDamage, Reason.SHIP_COLLISION, pl);
                    }
                    break;
                case Ev.PENDING_LAND_COLLISIONS:
                    Damage(pl, rd.ReadByte() * ship.CollisionDamageWithLand, Reason.LAND_COLLISION, null);
                    break;
                case Ev.PLAYER_SHOOT_REQUEST:
                    Vector3 weaponPos = rd.ReadVec3();
                    byte weapon = rd.ReadByte();
                    ushort target = rd.ReadUInt16();
                    rd.ReadVec3();
                    byte hitzone = rd.ReadByte();
                    if (pl.CannonReloading)
                    {
                        Say("   ignored: the cannon is reloading");
                        break;
                    }
                    // A hit when the target (as the server knows it) is within the weapon's range of the reported muzzle.
                    Pilot t = PilotByShip(target);
                    float range = ship.GetComponent<ESWeaponsController>().GetRangeForWeapon(weapon);
                    bool hit = t != null && t != pl && Vector3.Distance(weaponPos, t.Ship.transform.localPosition) <= range;
                    pl.Owner.AddShot();
                    if (!hit) pl.Owner.AddMiss();
                    Emit(bc, Ev.SHOOT_RESULT, ship.ObjectId, weapon, target, hitzone, B(hit));
                    Reload(pl, false);
                    if (hit) Damage(t, ship.GetWeaponDamage(), Reason.CANNON_HIT, pl);
                    break;
                case Ev.PLAYER_MISSILE_REQUEST:
                    Pilot mt = PilotByShip(rd.ReadUInt16());
                    byte zone = rd.ReadByte();
                    if (pl.MissileReloading || mt == null || mt == pl) Say("   ignored: reloading or no such target");
                    else Launch(pl, mt, zone);
                    break;
                case Ev.TARGET_TAG:
                    pl.Target = rd.ReadUInt16();
                    break;
            }
        }

        void Step(float dt)
        {
            if (bot != null) FlyBot(dt);
            foreach (Pilot pl in pilots.ToArray())
            {
                if (pl.IsBot || pl.Dead) continue;
                Heat(pl);
                if (!pl.Dead && pl.HasPos) Collect(pl);
            }
            MoveMissiles(dt);
            SyncTargets();
            foreach (Sphere s in spheres.ToArray())
            {
                if (!s.Dropped || s.Until > now) continue;
                Emit(bc, Ev.ENERGY_SPHERE_DESPAWN, (ushort)1, s.Obj.ObjectId);
                DropSphere(s);
            }
            objects.TickActiveObjects();

            ushort changed = owners.ModifiedOwnersCount();
            if (changed > 0)
            {
                KKNetEvent stats = bc.GetVacant();
                stats.Add(changed);
                owners.TickAllModifiedOwners(stats);
                stats.TagAndSeal((byte)Ev.OWNERS_STATS_UPDATE);
                string line = "";
                foreach (Pilot pl in pilots) line += " " + pl.Owner.Name + ":exp " + pl.Owner.Experience + "/score " + pl.Owner.Score + "/kills " + pl.Owner.Kills;
                Say("-> OWNERS_STATS_UPDATE " + changed + " owner(s);" + line);
            }

            // SYNC lists every live id, plus ids retired in the last RetireGrace seconds so that
            // clients finish their explosions and level-up swaps before the desync check removes them.
            KKNetEvent sync = bc.GetVacant();
            objects.CompileObjectCheckEvent(sync);
            int extra = 0;
            foreach (KeyValuePair<ushort, float> r in new List<KeyValuePair<ushort, float>>(retired))
            {
                if (r.Value < now) retired.Remove(r.Key);
                else if (objects.GetObjectByIdPassively(r.Key) == null)
                {
                    sync.Add(r.Key);
                    extra++;
                }
            }
            MemoryWorker w = sync.Worker;
            int end = w.Seek;
            w.SetSeek(3);
            w.Write((ushort)(BitConverter.ToUInt16(w.Buffer, 3) + extra));
            w.SetSeek(end);
            sync.TagAndSeal((byte)Ev.SYNC);

            KKNetEvent dyn = bc.GetVacant();
            objects.PackDynamicObjects(dyn.Worker);
            dyn.TagAndSeal((byte)Ev.DYNAMIC_OBJECTS_UPDATE);
            Flush();
        }

        // One EVENTS package per joined player: its own events, then the broadcast ones.
        void Flush()
        {
            bw.ResetSeeks();
            int shared = bc.PackEvents(bw);
            foreach (Player p in players)
            {
                if (p.Stage != 2) continue;
                pw.ResetSeeks();
                pw.Write((byte)EXILE_SKIES_MESSAGE.EVENTS);
                int own = p.Events.PackEvents(pw);
                pw.CopyToMain(bw.Buffer, 2, bw.Seek - 2);
                int end = pw.Seek;
                pw.SetSeek(1);
                pw.Write((ushort)(own + shared));
                pw.SetSeek(end);
                p.Conn.Send(pw.CopyFromMainToNewArray(0, end));
            }
        }

        void Heat(Pilot pl)
        {
            float mass = pl.Ship.ThermalMass;
            ushort before = (ushort)pl.Heat;
            ushort id = pl.Ship.ObjectId;
            if (pl.Boost)
            {
                pl.Heat += BoostHeat * mass;
                if (pl.Heat >= mass)
                {
                    pl.Heat = mass;
                    pl.Boost = false;
                    pl.Overheated = true;
                    Emit(bc, Ev.HEAT_UPDATE, id, (ushort)pl.Heat);
                    Emit(bc, Ev.BOOST_STATUS_UPDATE, id, B(false));
                    Emit(bc, Ev.OVERHEAT_UPDATE, id, B(true));
                    Damage(pl, OverheatDamage, Reason.ENGINE_OVERHEAT_DAMAGE, null);
                    return;
                }
            }
            else
            {
                pl.Heat = Math.Max(0f, pl.Heat - (pl.Overheated ? OverheatCooling : Cooling) * mass);
                Recover(pl);
            }
            if ((ushort)pl.Heat != before) Emit(bc, Ev.HEAT_UPDATE, id, (ushort)pl.Heat);
        }

        void Recover(Pilot pl)
        {
            if (!pl.Overheated || pl.Heat > RecoverBelow * pl.Ship.ThermalMass) return;
            pl.Overheated = false;
            Emit(bc, Ev.OVERHEAT_UPDATE, pl.Ship.ObjectId, B(false));
        }

        void Reload(Pilot pl, bool missile)
        {
            ESShip ship = pl.Ship;
            Ev type = missile ? Ev.MISSILE_RELOAD : Ev.CANNON_RELOAD;
            if (missile) pl.MissileReloading = true;
            else pl.CannonReloading = true;
            Emit(bc, type, ship.ObjectId, B(true));
            After(missile ? ship.MissileReloadTime : ship.CannonReloadTime, () =>
            {
                if (pl.Dead || pl.Ship != ship) return;
                if (missile) pl.MissileReloading = false;
                else pl.CannonReloading = false;
                Emit(bc, type, ship.ObjectId, B(false));
            });
        }

        void Launch(Pilot pl, Pilot target, byte hitzone)
        {
            Transform t = pl.Ship.transform;
            Vector3 pos = t.localPosition + t.rotation * new Vector3(0f, 0f, MissileOffset);
            var m = (ESMissile)objects.AllocateObject(dynRoot, S.MissileAsset, pos, t.rotation, null);
            missiles.Add(new Missile { Obj = m, Shooter = pl, Target = target, TargetShip = target.Ship, Until = now + S.MissileLifetime });
            Emit(bc, Ev.MISSILE_LAUNCH, pl.Ship.ObjectId, target.Ship.ObjectId, m.ObjectId, m.AssetId, hitzone, pos, t.rotation.eulerAngles);
            Reload(pl, true);
        }

        void MoveMissiles(float dt)
        {
            foreach (Missile m in missiles.ToArray())
            {
                ushort id = m.Obj.ObjectId;
                Transform t = m.Obj.transform;
                bool gone = m.Target.Dead || m.Target.Ship != m.TargetShip || !pilots.Contains(m.Target);
                if (gone || now > m.Until)
                {
                    Emit(bc, Ev.MISSILE_TIMEOUT, id);
                }
                else
                {
                    Vector3 to = m.TargetShip.transform.localPosition - t.localPosition;
                    t.rotation = Quaternion.LookRotation(to);
                    if (to.magnitude > MissileSpeed * dt + MissileHitDistance)
                    {
                        t.localPosition += to.normalized * MissileSpeed * dt;
                        continue;
                    }
                    Emit(bc, Ev.MISSILE_HIT, id, m.TargetShip.transform.localPosition, t.rotation.eulerAngles);
                    Damage(m.Target, MissileDamage, Reason.MISSILE_HIT, m.Shooter);
                }
                missiles.Remove(m);
                Retire(id);
                m.Obj.Remove(true);
            }
        }

        void Damage(Pilot victim, int amount, Reason reason, Pilot aggressor)
        {
            if (victim.Dead || amount <= 0) return;
            victim.Hp = Math.Max(0, victim.Hp - amount);
            Emit(bc, Ev.HP_UPDATE, victim.Ship.ObjectId, (ushort)victim.Hp);
            if (victim.Hp == 0) Kill(victim, reason, aggressor);
        }

        void Kill(Pilot victim, Reason reason, Pilot aggressor)
        {
            victim.Dead = true;
            victim.DeathReason = reason;
            ESShip ship = victim.Ship;
            Vector3 pos = ship.transform.localPosition;
            Retire(ship.ObjectId);
            if (aggressor != null && !aggressor.Dead)
            {
                aggressor.Owner.AddKill();
                aggressor.Owner.AddExperience(ship.ExpRewardForDestroy);
                aggressor.Owner.AddScore(KillScore);
            }
            if (victim.IsBot)
            {
                Emit(bc, Ev.BOT_LEAVE, victim.Owner.Id, (byte)reason);
                victim.Owner.Remove(true);
                pilots.Remove(victim);
                bot = null;
                Sphere drop = NewSphere(0, pos, true, true);
                Emit(bc, Ev.ENERGY_SPHERE_DROP, drop.Obj.ObjectId, drop.Obj.AssetId, pos);
                After(BotRespawn, () => SpawnBot(botStart));
            }
            else
            {
                Emit(bc, Ev.SHIP_EXPLOSION, ship.ObjectId, (byte)reason, aggressor == null ? 0 : aggressor.Owner.Id,
                    (uint)(aggressor == null ? 0 : aggressor.Ship.AssetId));
                ship.Remove(true);
            }
            if (aggressor != null && !aggressor.Dead) CheckLevel(aggressor);
        }

        Sphere NewSphere(int place, Vector3 pos, bool grown, bool dropped)
        {
            ushort asset = new[] { S.SphereAsset, S.HealthAsset, S.CooldownAsset }[SphereKinds[place]];
            var s = new Sphere
            {
                Obj = (EnergySphere)objects.AllocateObject(dynRoot, asset, pos, Quaternion.identity, null),
                Place = place,
                Grown = grown,
                Dropped = dropped,
                Until = now + DropLifetime,
            };
            spheres.Add(s);
            return s;
        }

        void DropSphere(Sphere s)
        {
            spheres.Remove(s);
            Retire(s.Obj.ObjectId);
            s.Obj.Remove(true);
        }

        void GrowSphere(int place)
        {
            Vector3 pos = Spawn + SpherePlaces[place] + new Vector3(rnd.Next(-3, 4), rnd.Next(-3, 4), rnd.Next(-3, 4));
            Sphere s = NewSphere(place, pos, false, false);
            Emit(bc, Ev.ENERGY_SPHERE_GROW_SPAWN, (ushort)1, s.Obj.ObjectId, s.Obj.AssetId, pos);
            After(s.Obj.GrowTime, () =>
            {
                if (!spheres.Contains(s)) return;
                s.Grown = true;
                Emit(bc, Ev.ENERGY_SPHERE_GROW_COMPLETE, (ushort)1, s.Obj.ObjectId);
            });
        }

        // The ship's collector (its CollectorBounds centre, on the reported pose) takes grown spheres within reach.
        void Collect(Pilot pl)
        {
            Transform t = pl.Ship.transform;
            Vector3 collector = t.localPosition + t.rotation * pl.Ship.CollectorBounds.center;
            var taken = new List<ushort>();
            foreach (Sphere s in spheres.ToArray())
            {
                if (!s.Grown || Vector3.Distance(collector, s.Obj.transform.localPosition) > CollectRadius) continue;
                taken.Add(s.Obj.ObjectId);
                Take(pl, s.Obj, !s.Dropped);
                DropSphere(s);
                if (!s.Dropped) After(SphereRespawn, () => GrowSphere(s.Place));
            }
            if (taken.Count == 0) return;
            KKNetEvent e = bc.GetVacant();
            e.Add((ushort)1);
            e.Add(pl.Ship.ObjectId);
            e.Add((ushort)taken.Count);
            foreach (ushort id in taken) e.Add(id);
            e.TagAndSeal((byte)Ev.ENERGY_SPHERE_CONSUME);
            Say("-> ENERGY_SPHERE_CONSUME ship " + pl.Ship.ObjectId + " took " + string.Join(",", taken));
            CheckLevel(pl);
        }

        // Experience spheres give experience, health spheres HP, cooldown spheres take heat away.
        void Take(Pilot pl, EnergySphere s, bool normal)
        {
            pl.Owner.AddPickUp((int)s.Type, normal);
            pl.Owner.AddScore(s.Score);
            if (s.Type == ENERGY_SPHERE_TYPE.EXPERIENCE)
            {
                pl.Owner.AddExperience(s.Amount);
            }
            else if (s.Type == ENERGY_SPHERE_TYPE.HEALTH)
            {
                pl.Hp = Math.Min(pl.Ship.MaxHP, pl.Hp + s.Amount);
                Emit(bc, Ev.HP_UPDATE, pl.Ship.ObjectId, (ushort)pl.Hp);
            }
            else
            {
                pl.Heat = Math.Max(0f, pl.Heat - s.Amount);
                Emit(bc, Ev.HEAT_UPDATE, pl.Ship.ObjectId, (ushort)pl.Heat);
                Recover(pl);
            }
        }

        // At each threshold of the experience table the owner levels up and gets the next ship.
        void CheckLevel(Pilot pl)
        {
            KKOwner o = pl.Owner;
            while (!pl.Dead && o.Level + 1 < S.ExpTable.Length && o.Level + 1 < S.ShipAssets.Length && o.Experience >= S.ExpTable[o.Level + 1])
            {
                ESShip old = pl.Ship;
                Vector3 pos = old.transform.localPosition;
                Quaternion rot = old.transform.rotation;
                o.LevelUp();
                ESShip ship = NewShip(S.ShipAssets[o.Level], pos, rot, o);
                Retire(old.ObjectId);
                pl.Ship = ship;
                pl.Hp = ship.MaxHP;
                pl.Heat = 0f;
                pl.Boost = pl.Overheated = pl.CannonReloading = pl.MissileReloading = false;
                Emit(bc, Ev.LEVEL_UP, old.ObjectId, ship.ObjectId, ship.AssetId, pos, rot.eulerAngles, ship.MaxHP, ship.ThermalMass);
            }
        }

        // The bot starts at start flying forward (+z) and circles to the left from there.
        void SpawnBot(Vector3 start)
        {
            if (bot != null || !pilots.Exists(x => !x.IsBot)) return;
            int id = server.NewSessionId();
            var owner = new KKOwner(owners, id, "Bot_" + (++bots));
            owner.SetAsAiOwner();
            owners.AddOwnerToList(owner);
            botAngle = 0f;
            botStart = start;
            botCenter = start - new Vector3(BotRadius, 0f, 0f);
            Vector3 pos = start;
            Quaternion rot = Quaternion.LookRotation(Vector3.forward);
            ESShip ship = NewShip(S.ShipAssets[0], pos, rot, owner);
            bot = new Pilot { Owner = owner, Ship = ship, Hp = S.BotHp > 0 ? S.BotHp : ship.MaxHP, NextShot = now + BotFireInterval };
            pilots.Add(bot);
            Emit(bc, Ev.BOT_JOIN, id, owner.Name, ship.AssetId, ship.ObjectId, pos, rot.eulerAngles);
        }

        // Every step, who targets whom (the aggressor sync): each live ship with its live target, or 0.
        void SyncTargets()
        {
            var pairs = new List<object>();
            foreach (Pilot pl in pilots)
            {
                if (pl.Dead) continue;
                pairs.Add(pl.Ship.ObjectId);
                pairs.Add(PilotByShip(pl.Target) == null ? (ushort)0 : pl.Target);
            }
            if (pairs.Count > 0) Emit(bc, Ev.TARGET_TAG, pairs.ToArray());
        }

        // The bot flies a circle, targets the nearest live player ship and fires when in range.
        void FlyBot(float dt)
        {
            botAngle += BotTurnRate * dt;
            Transform t = bot.Ship.transform;
            t.localPosition = botCenter + new Vector3(Mathf.Cos(botAngle), 0f, Mathf.Sin(botAngle)) * BotRadius;
            t.rotation = Quaternion.LookRotation(new Vector3(-Mathf.Sin(botAngle), 0f, Mathf.Cos(botAngle)));
            Pilot target = null;
            float best = float.MaxValue;
            foreach (Pilot pl in pilots)
            {
                if (pl.IsBot || pl.Dead || !pl.HasPos) continue;
                float d = Vector3.Distance(t.localPosition, pl.Ship.transform.localPosition);
                if (d < best)
                {
                    best = d;
                    target = pl;
                }
            }
            ushort targetId = target == null ? (ushort)0 : target.Ship.ObjectId;
            if (targetId != bot.Target)
            {
                bot.Target = targetId;
                Say("   " + bot.Owner.Name + " (" + bot.Ship.ObjectId + ") targets " + targetId);
            }
            if (!S.BotFires || target == null || best > BotRange || now < bot.NextShot) return;
            bot.NextShot = now + BotFireInterval;
            Emit(bc, Ev.SHOOT_RESULT, bot.Ship.ObjectId, (byte)0, targetId, (byte)0, B(true));
            Reload(bot, false);
            Damage(target, BotDamage, Reason.CANNON_HIT, bot);
        }
    }
}
