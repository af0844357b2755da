/*
 * Checks the encounter rules through the public Core calls: how a level's enemy budget becomes
 * per-wave spawn plans, where boss and elite enemies go, reward and altar scaling, the
 * spawn-ticket handshake that binds and kills actors, and the portal queue that lets enemies out
 * of arches. Some tests build a run by hand with the private Party helper, setting the roster
 * directly. Others go through the shared Runs helpers (InArena, Fight), which take the same route
 * the server does. Within one test the steps run in order, because each Core call changes the run
 * that the next assertion reads.
 */
using System.Linq;
using DreadRifts.Core;
using Xunit;
using static DreadRifts.Tests.Runs;

namespace DreadRifts.Tests
{
    public class EncounterTests
    {
        // A run whose battle roster was fixed with this many players, as Expedition.Begin does.
        private static RunState Party(int stage, int level, Difficulty difficulty, int players)
        {
            var run = Expedition.Create("gate", difficulty);
            run.Stage = stage;
            run.Level = level;
            for (var player = 1; player <= players; player++) run.BattleRoster.Add(player);
            return run;
        }

        /// <summary>
        /// Joins the plans of waves 1 through StageCatalog.Waves(level) in order, giving every
        /// enemy the level spawns.
        /// </summary>
        private static SpawnPlan[] Level(RunState run)
        {
            return Enumerable.Range(1, StageCatalog.Waves(run.Level)).SelectMany(wave => Encounters.Wave(run, wave)).ToArray();
        }

        [Fact]
        public void GrowingRoundsSplitTheLevelBudgetOverItsWaves()
        {
            // Stage 0, level 3, Infernal, two players: a run on the growing-rounds path.
            var run = Party(0, 3, Difficulty.Infernal, 2);
            Assert.True(Encounters.UsesGrowingRounds(run));
            Assert.Equal(17, StageCatalog.EnemyBudget(3, 2, Difficulty.Infernal));
            var first = Encounters.Wave(run, 1);
            // The budget of 17 is split as 9 in wave 1 and 8 in wave 2.
            Assert.Equal(new[] { 9, 8 }, new[] { first.Length, Encounters.Wave(run, 2).Length });
            var level = Level(run);
            // Ids never repeat within a level, so 17 plans give 17 distinct ids.
            Assert.Equal(17, level.Select(x => x.Id).Distinct().Count());
            // Of every ten enemies on level 3, two are raised to level 2.
            Assert.Equal(3, level.Count(x => x.Level == 2));
            // Asking for the same wave again on the same attempt gives the same prefabs, levels
            // and elite flags in the same order.
            Assert.Equal(first.Select(x => x.Prefab + x.Level + x.Elite), Encounters.Wave(run, 1).Select(x => x.Prefab + x.Level + x.Elite));
            run.Attempt++;
            // A new attempt issues fresh ids, so no id from the first attempt comes back.
            Assert.Empty(Encounters.Wave(run, 1).Select(x => x.Id).Intersect(first.Select(x => x.Id)));
            // Wave numbers are 1-based and bounded by the level's wave count, so 0 and 3 are
            // refused on a two-wave level.
            Refused(() => Encounters.Wave(run, 0));
            Refused(() => Encounters.Wave(run, 3));
            run.BattleRoster.Clear();
            // With an empty roster there is no party size, so planning is refused rather than
            // returning zero enemies.
            Refused(() => Encounters.Wave(run, 1));
            Refused(() => StageCatalog.EnemyBudget(3, 0, Difficulty.Easy));
        }

        [Fact]
        public void BossLevelBringsTheBossOnTopOfTheFirstWave()
        {
            // Stage 1, level 10 (the boss level), Easy, one player.
            var run = Party(1, 10, Difficulty.Easy, 1);
            var plans = Encounters.Wave(run, 1);
            Assert.Equal("gd_king", plans[0].Prefab);
            Assert.Single(plans, x => x.Boss);
            // The boss is extra to the budget: six escorts plus the boss.
            Assert.Equal(StageCatalog.EnemyBudget(10, 1, Difficulty.Easy) + 1, plans.Length);
            // Six escorts on level 10: five raised, three of them to level 3.
            Assert.Equal(new[] { 1, 2, 2, 3, 3, 3 }, plans.Skip(1).Select(x => x.Level).OrderBy(x => x));
            // A second wave is refused on the boss level.
            Refused(() => Encounters.Wave(run, 2));
        }

        [Fact]
        public void ElitesComeFromTheElitePoolAndGrowWithTheLevel()
        {
            var stage = StageCatalog.Stages[1];
            // No elites on stage 1 level 2, even at the hardest difficulty with four players.
            Assert.DoesNotContain(Level(Party(1, 2, Difficulty.Infernal, 4)), x => x.Elite);
            var seventh = Party(1, 7, Difficulty.Veteran, 1);
            // On level 7 the first plan of each of the three waves is elite.
            Assert.All(Enumerable.Range(1, 3), wave => Assert.True(Encounters.Wave(seventh, wave)[0].Elite));
            // Elite prefabs are drawn from the stage's Elites list and all others from its Enemies
            // list.
            Assert.All(Level(seventh), x => Assert.Contains(x.Prefab, x.Elite ? stage.Elites : stage.Enemies));
            // From the third stage on: on levels 1 to 3 only the first enemy of the last wave is
            // elite, and elites come at level 2 (3 from level 7 on Infernal).
            var legacy = Party(2, 3, Difficulty.Veteran, 1);
            // Stage 2 does not use growing rounds, so the legacy split below applies.
            Assert.False(Encounters.UsesGrowingRounds(legacy));
            // Exactly one elite in wave 2 and not exactly one in wave 1; with the comment above,
            // wave 1 has none.
            Assert.Equal(new[] { false, true }, Enumerable.Range(1, 2).Select(wave => Encounters.Wave(legacy, wave).Count(x => x.Elite) == 1));
            Assert.True(Encounters.Wave(legacy, 2)[0].Elite);
            Assert.All(Level(legacy), x => Assert.Equal(x.Elite ? 2 : 1, x.Level));
            // Stage 3, level 8, Infernal: elites are level 3 and every other enemy stays at level
            // 1.
            Assert.All(Level(Party(3, 8, Difficulty.Infernal, 1)), x => Assert.Equal(x.Elite ? 3 : 1, x.Level));
        }

        [Fact]
        public void EnemyCountNeverFallsAsDifficultyRises()
        {
            // Stage 0 takes the growing-rounds path and stage 2 the legacy path, so both splits
            // are checked.
            foreach (var stage in new[] { 0, 2 })
            {
                var counts = new[] { Difficulty.Easy, Difficulty.Veteran, Difficulty.Infernal }
                    .Select(difficulty => Level(Party(stage, 5, difficulty, 1)).Length).ToArray();
                // The message lists the three counts so a failure shows where the order breaks.
                Assert.True(counts[0] <= counts[1] && counts[1] <= counts[2], "stage " + stage + ": " + string.Join(", ", counts));
            }
        }

        [Fact]
        public void RewardsAndAltarScaleWithDifficultyAndParty()
        {
            // Stage 2, level 10, Veteran, with three members; member 3 then disconnects.
            var run = InArena(2, 10, 1, 2, 3);
            Expedition.Disconnect(run, 3);
            Assert.Equal(2850, Encounters.AltarHealthForParty(run));
            run.Difficulty = Difficulty.Easy;
            // On Easy the three reward slots give 3, 3 and 2 materials.
            Assert.Equal(new[] { 3, 3, 2 }, new[] { 0, 1, 2 }.Select(x => Encounters.MaterialRewardCount(run, x)));
            run.Difficulty = Difficulty.Infernal;
            // On Infernal the same slots give 12, 12 and 6: four times the first two and three
            // times the last.
            Assert.Equal(new[] { 12, 12, 6 }, new[] { 0, 1, 2 }.Select(x => Encounters.MaterialRewardCount(run, x)));
            // Only reward indexes 0 to 2 exist.
            Refused(() => Encounters.MaterialRewardCount(run, 3));
        }

        [Fact]
        public void BindAuthorisesOneActorPerSpawnTicketAndPhase()
        {
            var run = InArena(1, 1, 1);
            Fight(run);
            // Planning wave 1 issues the spawn tickets that Bind checks against.
            PortalWaves.Plan(run, 1);
            var enemy = run.Enemies[0];
            // Bind refuses an unknown enemy id, a phase other than the enemy's current one, a
            // prefab other than the expected one and a blank network id.
            Refused(() => ActorLifecycle.Bind(run, "unknown", 0, enemy.Prefab, "n1"));
            Refused(() => ActorLifecycle.Bind(run, enemy.Id, 1, enemy.Prefab, "n1"));
            Refused(() => ActorLifecycle.Bind(run, enemy.Id, 0, "Troll", "n1"));
            Refused(() => ActorLifecycle.Bind(run, enemy.Id, 0, enemy.Prefab, " "));
            // The first valid Bind returns true and takes the enemy off the portal queue.
            Assert.True(ActorLifecycle.Bind(run, enemy.Id, 0, enemy.Prefab, "n1"));
            Assert.False(PortalWaves.Pending(enemy));
            // Binding again with the same network id returns false, while a different network id
            // is refused.
            Assert.False(ActorLifecycle.Bind(run, enemy.Id, 0, enemy.Prefab, "n1"));
            Refused(() => ActorLifecycle.Bind(run, enemy.Id, 0, enemy.Prefab, "n2"));
            // A death report counts only from the network id the ticket was bound to, and only
            // once.
            Assert.Equal(ActorDeathResult.Ignored, ActorLifecycle.Died(run, enemy.Id, 0, "n2"));
            Assert.Equal(ActorDeathResult.Defeated, ActorLifecycle.Died(run, enemy.Id, 0, "n1"));
            Assert.Equal(ActorDeathResult.Ignored, ActorLifecycle.Died(run, enemy.Id, 0, "n1"));
            // A defeated enemy cannot be bound again.
            Refused(() => ActorLifecycle.Bind(run, enemy.Id, 0, enemy.Prefab, "n1"));
            var other = run.Enemies[1];
            ActorLifecycle.Bind(run, other.Id, 0, other.Prefab, "n3");
            // Player 1, the whole roster, dies and fails the level, so an actor still alive is no
            // longer tracked: its death is ignored and it cannot be rebound.
            Expedition.RecordDeath(run, 1, 0);
            Assert.Equal(ActorDeathResult.Ignored, ActorLifecycle.Died(run, other.Id, 0, "n3"));
            Refused(() => ActorLifecycle.Bind(run, other.Id, 0, other.Prefab, "n3"));
        }

        [Fact]
        public void BossReturnsInItsNextPhaseUntilTheLastDeathDefeatsIt()
        {
            // Stage 7, level 10: a boss with three phases.
            var run = InArena(7, 10, 1);
            Fight(run);
            PortalWaves.Plan(run, 1);
            var boss = run.Enemies.Single(x => x.Boss);
            // Phase 0 expects the base prefab; later phases expect "_p2" and "_p3".
            Assert.Equal("FrozenKing", ActorLifecycle.ExpectedPrefab(run, boss));
            ActorLifecycle.Bind(run, boss.Id, 0, "FrozenKing", "n1");
            // Recording an enemy death directly does not kill the boss; only lifecycle deaths
            // advance it.
            Assert.False(Expedition.RecordEnemyDeath(run, boss.Id));
            // A phase death that is not the last returns AwaitingNextPhase and moves the enemy to
            // the next phase.
            Assert.Equal(ActorDeathResult.AwaitingNextPhase, ActorLifecycle.Died(run, boss.Id, 0, "n1"));
            Assert.Equal(ActorDeathResult.Ignored, ActorLifecycle.Died(run, boss.Id, 0, "n1"));
            // The old network id reported for the new phase is ignored; the next phase needs its
            // own Bind.
            Assert.Equal(ActorDeathResult.Ignored, ActorLifecycle.Died(run, boss.Id, 1, "n1"));
            Assert.False(Expedition.RecordEnemyDeath(run, boss.Id));
            Assert.Equal("FrozenKing_p2", ActorLifecycle.ExpectedPrefab(run, boss));
            Assert.True(ActorLifecycle.Bind(run, boss.Id, 1, "FrozenKing_p2", "n2"));
            Assert.Equal(ActorDeathResult.AwaitingNextPhase, ActorLifecycle.Died(run, boss.Id, 1, "n2"));
            ActorLifecycle.Bind(run, boss.Id, 2, "FrozenKing_p3", "n3");
            // The fight is paused with nobody connected; a death still counts.
            Expedition.Disconnect(run, 1);
            Assert.Equal(ActorDeathResult.Defeated, ActorLifecycle.Died(run, boss.Id, 2, "n3"));
            Assert.False(Expedition.RecordEnemyDeath(run, boss.Id));
            // The defeated boss adds one loot source, keyed by the encounter and the boss id.
            Assert.Equal(new[] { NextLevelCircle.Encounter(run) + "|" + boss.Id }, run.LootSources);
        }

        [Fact]
        public void WaveGroupsOfThreeComeOutOfOneLitArchAtATime()
        {
            var run = InArena(0, 3, 1);
            // The next wave's arches start at index 11.
            run.NextPortal = 11;
            Fight(run);
            // Wave 2 cannot be planned before wave 1.
            Refused(() => PortalWaves.Plan(run, 2));
            PortalWaves.Plan(run, 1);
            var enemies = run.Enemies.ToArray();
            // The first three enemies share arch 11 and the fourth goes to arch 0.
            Assert.Equal(new[] { 11, 11, 11, 0 }, enemies.Select(x => x.PortalIndex));
            // Each group of three has its own arch, and the arch for the fourth enemy opens 5000
            // ms after the first.
            Assert.Equal(new long[] { 0, 0, 0, 5000 }, enemies.Select(x => x.PortalOpensAtMs));
            PortalWaves.Advance(run, 1999);
            // 1999 ms in, the lit arch has not let anyone out yet.
            Assert.Null(PortalWaves.Due(run));
            PortalWaves.Advance(run, 2001);
            // Slot 1 is due too, but waits until slot 0 has come out.
            Assert.Same(enemies[0], PortalWaves.Due(run));
            ActorLifecycle.Bind(run, enemies[0].Id, 0, enemies[0].Prefab, "n0");
            // Binding slot 0 lets slot 1 come out next.
            Assert.Same(enemies[1], PortalWaves.Due(run));
            ActorLifecycle.Bind(run, enemies[1].Id, 0, enemies[1].Prefab, "n1");
            ActorLifecycle.Bind(run, enemies[2].Id, 0, enemies[2].Prefab, "n2");
            // With the whole group bound, nothing else is due until arch 0 opens.
            Assert.Null(PortalWaves.Due(run));
            // ActiveGroup picks the group whose opening time is the latest not after the given
            // time; after the last group, by 10000 ms, there is none.
            Assert.Equal(11, PortalWaves.ActiveGroup(run, 4999).PortalIndex);
            Assert.Equal(0, PortalWaves.ActiveGroup(run, 5000).PortalIndex);
            Assert.Null(PortalWaves.ActiveGroup(run, 10000));
            PortalWaves.Plan(run, 2);
            // Wave 2 continues from arch 1, with its group opening at 10000 ms.
            Assert.All(run.Enemies.Skip(4), x => Assert.Equal((1, 10000L), (x.PortalIndex, x.PortalOpensAtMs)));
        }

        [Fact]
        public void EnemyLostAfterLeavingItsArchQueuesAgainAloneOnTheNextArch()
        {
            var run = InArena(0, 1, 1);
            Fight(run);
            PortalWaves.Plan(run, 1);
            var enemy = run.Enemies[1];
            // An enemy still waiting in its arch and never bound cannot be requeued.
            Refused(() => PortalWaves.RequeueMissing(run, enemy));
            // Network ids are built from the portal slot, so each enemy gets a different one.
            foreach (var record in run.Enemies) ActorLifecycle.Bind(run, record.Id, 0, record.Prefab, "n" + record.PortalSlot);
            PortalWaves.Advance(run, 6000);
            PortalWaves.RequeueMissing(run, enemy);
            // The lost enemy moves to arch 1, slot 0, opening at the current 6000 ms, and loses
            // its old network id.
            Assert.Equal((1, 0, 6000L, ""), (enemy.PortalIndex, enemy.PortalSlot, enemy.PortalOpensAtMs, enemy.NetworkId));
            PortalWaves.Advance(run, 2000);
            // 2000 ms after its arch opens it is due again, and a new network id can bind it.
            Assert.Same(enemy, PortalWaves.Due(run));
            Assert.True(ActorLifecycle.Bind(run, enemy.Id, 0, enemy.Prefab, "n9"));
            ActorLifecycle.Died(run, enemy.Id, 0, "n9");
            // A dead enemy is never requeued.
            Refused(() => PortalWaves.RequeueMissing(run, enemy));
        }
    }
}
