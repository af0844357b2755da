/*
 * Drives a live arena session through the combat loop: the ready-circle countdown, waves from lit
 * arches, adopted summons, pausing on disconnect, multi-phase bosses, altar defence, player death
 * and party wipe, level and stage progression, and the server's checks on actor_dead and altar_hit
 * requests. Each test opens its own session with Session.InArena and edits the shared RunState
 * directly to jump to a level, stage or phase. It then polls with WaitFor, because the run
 * advances on its own ticks. Several tests set NextWaveAtMs or RespawnAtMs to RiftWire.Now to skip
 * a timer once its length has been checked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DreadRifts.Core;
using DreadRifts.Runtime;
using UnityEngine;
using Xunit;

namespace DreadRifts.Tests
{
    public class CombatJobTests
    {
        [Fact]
        public void PartyInTheGreenCircleStartsCombatThreeSecondsLaterOnceTheStageBossFell()
        {
            using (var session = Session.InArena())
            {
                RunState run = session.Run;
                ((HashSet<string>)Session.Field(ZoneSystem.instance, "m_globalKeys")).Remove("defeated_eikthyr");
                Trial.Walk(session, ArenaSites.Current(run).ReadyCircle);
                Assert.Contains("Готовы: 1/1\nСначала победите босса этого этапа в обычном мире", session.Do("wait 1", "inspect DreadRifts circle readiness"));
                // Zero means no countdown was started while the boss key was missing.
                Assert.Equal(0, run.CircleEndsAtMs);

                session.Do("setkey defeated_eikthyr");
                Assert.True(session.WaitFor(() => run.CircleEndsAtMs > 0, 1));
                long endsAt = run.CircleEndsAtMs;
                // The countdown is three seconds from when the key is seen. Up to one second of
                // polling may already have passed, so anything from 2.7 s to 3 s left is accepted.
                Assert.InRange(endsAt - RiftWire.Now, 2700, 3000);
                Assert.Contains("Вы готовы · 1/1 участников", Trial.Screen(session));
                // The readiness text ends with the seconds still to go, one to three, followed by
                // a seconds mark.
                Assert.Matches("Готовы: 1/1\n[1-3]\"", session.Do("inspect DreadRifts circle readiness"));
                Assert.True(session.WaitFor(() => run.Phase == RunPhase.Combat, 5));
                // Combat must not begin before the countdown's end time.
                Assert.True(run.StartedAtMs >= endsAt);
                Assert.True(session.WaitFor(() => run.CurrentWave == 1 && run.Enemies.Count > 0, 2));
            }
        }

        [Fact]
        public void WaveEnemiesComeOutOfOneLitArchAtATimeScaledAndTheNextWaveFollowsFiveSecondsAfterTheLastKill()
        {
            using (var session = Session.InArena())
            {
                RunState run = session.Run;
                // Level 9 is used for its scaling: every enemy below is expected to reach 60 max
                // health.
                run.Level = 9;
                Trial.Start(session);
                ArenaPortals arches = UnityEngine.Object.FindObjectOfType<ArenaPortals>();
                Vector3 origin = RiftWire.Vec(ArenaSites.Current(run).Origin);
                EnemyRecord[] wave = run.Enemies.ToArray();
                // The first wave's four enemies are split over exactly two arch indices.
                Assert.Equal(2, wave.Select(x => x.PortalIndex).Distinct().Count());
                Assert.Contains("Волна 1/3 · Противников: 4", Trial.Screen(session));
                foreach (EnemyRecord enemy in wave)
                {
                    Character body = Trial.Out(session, enemy);
                    session.Do("wait 0.1");
                    // Each enemy's arch is the lit one while that enemy comes out, so only one
                    // arch is active at a time.
                    Assert.Equal(enemy.PortalIndex, arches.ActivePortal);
                    Vector3 offset = body.transform.position - origin;
                    // The flattened direction from the arena origin to the body must lie within
                    // 0.15 of the arch's direction, which shows the body appeared at its own arch.
                    Assert.True(Vector3.Distance(new Vector3(offset.x, 0, offset.z).normalized, ArenaPortals.Direction(enemy.PortalIndex)) < .15f);
                    Assert.True(session.WaitFor(() => body.GetMaxHealth() == 60, 2));
                    bool elite = body.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_level, 1) > 1;
                    // An enemy counts as elite exactly when its ZDO level is above 1, and only
                    // then does it carry a Light and the elite name prefix.
                    Assert.Equal(elite, body.GetComponent<Light>() && body.m_name.StartsWith("Элита · "));
                }
                Assert.Contains(wave, x => Trial.Body(x).GetComponent<Light>());
                // A hit of 20 on a full 100-health player leaves 85, so 15 of the 20 reaches the
                // player.
                Assert.Contains("you: health 85/100", session.Do("hit " + wave[0].Prefab + " me 20"));

                // Passes 2 and 3 bring the second and third of the three waves. Pass 4 clears the
                // last wave, so the loop ends in Intermission rather than a fourth wave.
                for (int next = 2; next <= 4; next++)
                {
                    Trial.KillAll(session);
                    // The next wave is due five seconds after the last kill. Time spent inside
                    // KillAll may already have used up to 1.5 s of that.
                    Assert.InRange(run.NextWaveAtMs - RiftWire.Now, 3500, 5000);
                    session.Do("wait 1");
                    // After one more second the delay still holds, so the wave number has not
                    // moved.
                    Assert.Equal(next - 1, run.CurrentWave);
                    // Skips the rest of the delay so the next wave starts on the next tick.
                    run.NextWaveAtMs = RiftWire.Now;
                    Assert.True(session.WaitFor(() => run.CurrentWave == next || run.Phase == RunPhase.Intermission, 2));
                }
                Assert.Equal(RunPhase.Intermission, run.Phase);
            }
        }

        [Fact]
        public void CreatureSummonedByARunEnemyIsAdoptedAndHoldsTheNextWaveUntilKilled()
        {
            using (var session = Session.InArena())
            {
                RunState run = session.Run;
                Trial.Start(session);
                EnemyRecord caller = run.Enemies[0];
                Trial.Out(session, caller);
                session.Do("summon " + caller.Prefab + " Wolf");
                Assert.True(session.WaitFor(() => run.Enemies.Any(x => x.Prefab == "Wolf"), 3));
                EnemyRecord summon = run.Enemies.Single(x => x.Prefab == "Wolf");
                // An adopted summon gets its id from its network id with a summon prefix, not from
                // the wave list.
                Assert.Equal("summon:" + summon.NetworkId, summon.Id);
                // The summon is scaled to the same 60 max health as the wave enemies.
                Assert.True(session.WaitFor(() => Trial.Body(summon).GetComponent<Character>().GetMaxHealth() == 60, 2));

                // Kills every enemy but the summon.
                Trial.KillAll(session, "", x => x != summon);
                run.NextWaveAtMs = RiftWire.Now;
                session.Do("wait 1.2");
                // With the delay skipped and a second of ticks run, the wave stays at 1 because
                // the living summon holds it.
                Assert.Equal(1, run.CurrentWave);
                session.Do("attack Wolf 100000");
                Assert.True(session.WaitFor(() => summon.Dead, 5));
                run.NextWaveAtMs = RiftWire.Now;
                Assert.True(session.WaitFor(() => run.CurrentWave == 2, 2));
            }
        }

        [Fact]
        public void EnemiesAndTheirArchFreezeWhileTheRunIsPausedAndGoOnWhenThePlayerReturns()
        {
            using (var session = Session.InArena())
            {
                RunState run = session.Run;
                Trial.Start(session);
                Rigidbody body = Trial.Out(session, run.Enemies[0]).GetComponent<Rigidbody>();
                // The only member drops out just after a hello, so the next comes 3 s later.
                Assert.True(session.WaitFor(() => (float)Session.Field(Trial.Client, "nextHello") - Time.unscaledTime > 2.5f, 4));
                Expedition.Disconnect(run, session.Own.PlayerId);
                long clock = run.PortalClockMs;
                session.Do("wait 1.5");
                Assert.Equal(RunPhase.Paused, run.Phase);
                // Pausing makes enemy rigidbodies kinematic and stops the portal clock.
                Assert.True(body.isKinematic);
                Assert.Equal(clock, run.PortalClockMs);

                // The client's next hello reconnects the member, and the run returns to combat by
                // itself.
                Assert.True(session.WaitFor(() => run.Phase == RunPhase.Combat, 3));
                Assert.True(session.WaitFor(() => !body.isKinematic && run.PortalClockMs > clock, 1));
            }
        }

        [Fact]
        public void BossLevelBringsTheStageBossWhosePhasesEachAppearWhereTheLastDied()
        {
            using (var session = Session.InArena())
            {
                RunState run = session.Run;
                session.Do("setkey defeated_frozenking");
                run.Stage = 7;
                run.Level = 10;
                // Clearing HasCheckpoint makes the arena rebuild for stage 7. The generous 60 s
                // wait covers building the new site.
                run.HasCheckpoint = false;
                Assert.True(session.WaitFor(() => run.HasCheckpoint && session.AtCheckpoint, 60));
                Trial.Start(session);
                EnemyRecord boss = run.Enemies.Single(x => x.Boss);
                // The boss level plays a boss track named for the stage boss.
                Assert.Contains("music: dreadrifts_boss_frozenking", session.Do("wait 0.1", "screen"));
                Vector3 died = Vector3.zero;
                foreach (string phase in new[] { "FrozenKing", "FrozenKing_p2", "FrozenKing_p3" })
                {
                    Character body = Trial.Out(session, boss);
                    Assert.Equal(phase + "(Clone)", body.name);
                    // Every phase after the first must appear within 0.1 horizontally of where the
                    // previous phase died.
                    if (phase != "FrozenKing") Assert.True(Vector3.Distance(new Vector3(died.x, 0, died.z), new Vector3(body.transform.position.x, 0, body.transform.position.z)) < .1f);
                    died = body.transform.position;
                    session.Do("attack " + phase + " 100000");
                    // The loop moves on once the run expects the next phase prefab, or once the
                    // boss record is dead after the last phase.
                    Assert.True(session.WaitFor(() => boss.Dead || ActorLifecycle.ExpectedPrefab(run, boss) != phase, 5));
                }
                Assert.True(boss.Dead);
            }
        }

        [Fact]
        public void EnemiesOfADefendLevelTargetTheAltarWhoseFallFailsTheLevel()
        {
            using (var session = Session.InArena())
            {
                RunState run = session.Run;
                // Level 4 is a defend level, with an altar that enemies attack.
                run.Level = 4;
                Trial.Start(session);
                EnemyRecord raider = run.Enemies[0];
                Trial.Out(session, raider);
                // The nearby listing must show the raider targeting the guard stone, which stands
                // in for the altar.
                Assert.Contains(raider.Prefab + " ", session.Do("wait 0.2", "nearby 40").Split('\n').Single(x => x.Contains("target guard_stone")));
                session.Do("hit " + raider.Prefab + " altar 100");
                // The altar starts at 900 health, and a hit of 100 through the hit command removes
                // 75, leaving 825.
                Assert.Equal(825f, run.AltarHealth);
                // The client's copy of the run must receive the new altar health within two
                // seconds.
                Assert.True(session.WaitFor(() => Trial.Client.Run.AltarHealth == 825f, 2));
                Assert.Contains("Алтарь: 825 / 900", Trial.Screen(session));

                session.Do("hit " + raider.Prefab + " altar 99999");
                Assert.Equal(0f, run.AltarHealth);
                Assert.Equal(RunPhase.Failed, run.Phase);
                // A fallen altar fails the run back to level 1 and locks the warehouse until level
                // 4 is reached again. It also clears the enemy list and removes the bodies.
                Assert.Equal(1, run.Level);
                Assert.True(run.WarehouseLocked && run.LockLevel == 4);
                Assert.Empty(run.Enemies);
                Assert.True(session.WaitFor(() => !Trial.Body(raider), 1));
            }
        }

        [Fact]
        public void DeadPlayerWatchesATeammateAndRespawnsAtTheCheckpointOnceTheWaveIsCleared()
        {
            using (var session = Session.InArena())
            {
                RunState run = session.Run;
                Trial.Start(session);
                // A second player with id 777 is added to the members and the battle roster, so
                // one death does not wipe the party.
                Player mate = UnityEngine.Object.Instantiate(Game.instance.m_playerPrefab, Player.m_localPlayer.transform.position + Vector3.right * 2, Quaternion.identity).GetComponent<Player>();
                mate.SetPlayerID(777, "Ragnar");
                run.Members.Add(new Member { PlayerId = 777, Name = "Ragnar", Present = true, Connected = true });
                run.BattleRoster.Add(777);

                session.Do("die");
                Assert.True(session.Own.Dead);
                // The respawn timer is about 60 s, and the run stays in combat while a teammate
                // lives.
                Assert.InRange(session.Own.RespawnAtMs - RiftWire.Now, 58000, 60000);
                Assert.Equal(RunPhase.Combat, run.Phase);
                string hud = Trial.Screen(session);
                Assert.Contains("Возрождение через 00:59", hud);
                // The dead player spectates the living teammate.
                Assert.Contains("Наблюдение: Ragnar", hud);

                Trial.KillAll(session, "Player");
                // Clearing the wave brings the dead player back at the checkpoint long before the
                // 60 s timer ends.
                Assert.True(session.WaitFor(() => !session.Own.Dead && session.AtCheckpoint, 15));
                Assert.DoesNotContain("Наблюдение", Trial.Screen(session));
            }
        }

        [Fact]
        public void DeathOfTheWholePartyFailsBackToLevelOneWithTheWarehouseLockedUntilThatLevel()
        {
            using (var session = Session.InArena())
            {
                RunState run = session.Run;
                run.Level = 3;
                Trial.Start(session);
                session.Do("die");
                // With the only member dead, the whole party is down. The run fails back to level
                // 1 and locks the warehouse until level 3, the level that failed.
                Assert.Equal(RunPhase.Failed, run.Phase);
                Assert.Equal(1, run.Level);
                Assert.True(run.WarehouseLocked && run.LockLevel == 3);
                Assert.Empty(run.Enemies);
                // With no teammate alive, the spectator view falls back to the arena overview.
                Assert.Contains("Наблюдение: Обзор арены", Trial.Screen(session));

                // Skips the respawn timer.
                session.Own.RespawnAtMs = RiftWire.Now;
                Assert.True(session.WaitFor(() => !session.Own.Dead && session.AtCheckpoint, 15));
                Assert.Contains("Повтор этапа · склад откроется на уровне 3", Trial.Screen(session));

                run.Level = 2;
                run.Phase = RunPhase.Intermission;
                Trial.Walk(session, ArenaSites.Current(run).Altar);
                Trial.EndCountdown(session);
                // Advancing from level 2 to level 3 reaches the lock level, so the warehouse lock
                // is lifted.
                Assert.True(session.WaitFor(() => run.Level == 3 && run.HasCheckpoint, 3));
                Assert.False(run.WarehouseLocked);
            }
        }

        [Fact]
        public void PartyInTheVioletCircleGoesToTheNextLevelThenStageAndTheLastStageCompletesTheRun()
        {
            using (var session = Session.InArena())
            {
                RunState run = session.Run;
                run.Phase = RunPhase.Intermission;
                Assert.True(session.WaitFor(() => Trial.Client.Run.Phase == RunPhase.Intermission, 2));
                Assert.Contains("Уровень пройден · круг в центре — дальше", Trial.Screen(session));
                // The altar site serves as the central circle that moves the party on during
                // intermission.
                Trial.Walk(session, ArenaSites.Current(run).Altar);
                Assert.Contains("Следующий раунд\nГотовы: 1/1", session.Do("wait 0.2", "inspect DreadRifts circle readiness"));
                Assert.True(session.WaitFor(() => run.Level == 2, 5));
                Assert.Equal(RunPhase.Ready, run.Phase);
                // A new level rebuilds the arena, so the test waits for the checkpoint before
                // going on.
                Assert.True(session.WaitFor(() => run.HasCheckpoint && session.AtCheckpoint, 10));

                run.Level = 10;
                run.Phase = RunPhase.Intermission;
                Trial.Walk(session, ArenaSites.Current(run).Altar);
                // Leaving level 10 needs the stage boss beaten in the normal world, so the run
                // stays on level 10 until the key is set.
                Assert.Contains("Сначала победите босса этого этапа в обычном мире", session.Do("wait 1", "inspect DreadRifts circle readiness"));
                Assert.Equal(10, run.Level);
                session.Do("setkey defeated_gdking");
                Trial.EndCountdown(session);
                // Clearing level 10 moves to the next stage and resets the level to 1.
                Assert.True(session.WaitFor(() => run.Stage == 1, 2));
                Assert.Equal(1, run.Level);
                // While the next stage's site is being chosen, built or loaded, the HUD shows one
                // of the three loading lines.
                Assert.Matches("Чёрный лес · 1/10\n\\s*(Подбираем площадку|Подготавливаем арену|Загружаем площадку)", Trial.Screen(session));
                Assert.True(session.WaitFor(() => run.HasCheckpoint && session.AtCheckpoint, 60));
                // The new arena stands in the Black Forest biome.
                Assert.Contains("BlackForest", session.Do("pos"));

                run.Stage = 7;
                run.Level = 10;
                run.Phase = RunPhase.Intermission;
                // At level 10 of stage 7, the last stage, intermission completes the run within
                // two seconds.
                Assert.True(session.WaitFor(() => run.Phase == RunPhase.Complete, 2));
            }
        }

        [Fact]
        public void ServerApprovesOnlyTheOwnersReportOfTheCurrentPhasesDeath()
        {
            using (var session = Session.InArena())
            {
                RunState run = session.Run;
                Trial.Start(session);
                EnemyRecord enemy = run.Enemies[0], other = run.Enemies[1];
                Trial.Out(session, enemy);
                Trial.Out(session, other);
                // Sends an actor_dead report, which the server checks in this order: the actor
                // belongs to the level, the network id matches, and the actor is really dead.
                Func<string, int, string, string> report = (actor, phase, network) => Trial.Request(new RiftRequest { Command = "actor_dead", RunId = run.Id, ActorId = actor, NetworkId = network, Number = phase });
                Assert.Equal("Противник не принадлежит этому уровню.", report("stranger", 0, enemy.NetworkId));
                Assert.Equal("Неверное сообщение противника.", report(enemy.Id, 0, other.NetworkId));
                // The matching report is rejected while the enemy still lives.
                Assert.Equal("Противник ещё жив.", report(enemy.Id, 0, enemy.NetworkId));
                // A report for another phase is stale: acknowledged and ignored.
                Assert.Equal("", report(enemy.Id, 1, enemy.NetworkId));
                Assert.False(enemy.Dead);

                // Kills only this enemy, so the wave continues and the next-wave time is not due
                // yet.
                Trial.KillAll(session, "", x => x == enemy);
                long next = run.NextWaveAtMs;
                session.Do("wait 0.1");
                Assert.Equal("", report(enemy.Id, 0, enemy.NetworkId));
                // A repeated report for an enemy already dead is acknowledged but does not
                // reschedule the next wave.
                Assert.Equal(next, run.NextWaveAtMs);
            }
        }

        [Fact]
        public void AltarHitCountsOnlyOnADefendLevelInCombatOnceAndWithinRange()
        {
            using (var session = Session.InArena())
            {
                RunState run = session.Run;
                // Outside a defend level there is no altar, so a hit on it is refused.
                Assert.Contains("no altar here", session.Do("spawn Boar", "hit Boar altar 100"));
                run.Level = 4;
                Trial.Start(session);
                EnemyRecord raider = run.Enemies[0];
                Trial.Out(session, raider);
                Func<float, string, string> hit = (amount, id) => Trial.Request(new RiftRequest { Command = "altar_hit", Id = id, RunId = run.Id, ActorId = raider.Id, NetworkId = raider.NetworkId, Amount = amount });
                // Zero, negative, oversized and NaN damage are all rejected before anything else
                // is checked.
                foreach (float amount in new[] { 0f, -5f, 100000f, float.NaN })
                    Assert.Equal("Некорректный урон.", hit(amount, "bad"));
                Assert.Equal("", hit(50, "once"));
                // A repeated request id is acknowledged but applied only once: 900 minus a single
                // 50 leaves 850.
                Assert.Equal("", hit(50, "once"));
                Assert.Equal(850f, run.AltarHealth);

                Expedition.Disconnect(run, session.Own.PlayerId);
                // While the run is paused the altar is not a target, so the hit is refused and the
                // health stays at 850.
                Assert.Equal("Алтарь сейчас не является целью.", hit(50, "paused"));
                Assert.Equal(850f, run.AltarHealth);
            }
        }
    }
}
