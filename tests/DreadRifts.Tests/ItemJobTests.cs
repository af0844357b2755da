/*
 * Runs an arena session through console-style commands and checks item handling from end to end.
 * It covers enemy loot that stays on the ground until the level is won and is then collected into
 * the run's warehouse, and the warehouse's quick deposit, paging, deposit and withdrawal. It also
 * covers per-player stage rewards after level 10, repair between levels with a character save, the
 * effects-intensity setting on lights, and an extra inventory registered through
 * InventoryCompatibility. Each test opens its own Session and reads results from its RunState or
 * from the text its commands return. The static backpack field is the only state shared across
 * tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DreadRifts.Core;
using DreadRifts.Runtime;
using UnityEngine;
using Xunit;

namespace DreadRifts.Tests
{
    public class ItemJobTests
    {
        /// <summary>
        /// Nothing here unregisters the Backpack callback, so this field alone decides whether an
        /// extra inventory is offered; it stays null except inside the compatibility test.
        /// </summary>
        private static Inventory backpack;

        // Another mod's extra inventory, there only while a test sets it.
        private static IEnumerable<Inventory> Backpack(Player player) => backpack == null ? null : new[] { backpack };

        /// <summary>
        /// ToArray takes a snapshot, so commands issued while looping over the result cannot
        /// invalidate the enumeration over run.Enemies.
        /// </summary>
        private static IEnumerable<EnemyRecord> Spawned(RunState run)
            => run.Enemies.Where(x => !x.Dead && Trial.Body(x)).ToArray();

        /// <summary>
        /// Unsorted, since the tests only count the objects or take the first match.
        /// </summary>
        private static T[] All<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None);

        [Fact]
        public void DropsOfRunEnemiesAreHeldUntilTheLevelIsWonAndThenCollectedIntoTheWarehouse()
        {
            using (var session = Session.InArena())
            {
                RunState run = session.Run;
                Trial.Start(session);
                string held = null;
                // The 40-second wall-clock cap ends the loop even if the run never leaves Combat;
                // the phase assertion after the loop then fails instead of hanging.
                DateTime end = DateTime.UtcNow.AddSeconds(40);
                while (run.Phase == RunPhase.Combat && DateTime.UtcNow < end)
                {
                    foreach (EnemyRecord enemy in Spawned(run)) session.Do("attack " + enemy.Prefab + " 100000");
                    // Once every enemy is dead, the next wave is pulled forward to now so the test
                    // skips the pause between waves; Math.Min leaves an earlier time unchanged.
                    if (run.Enemies.All(x => x.Dead)) run.NextWaveAtMs = Math.Min(run.NextWaveAtMs, RiftWire.Now);
                    // Picks the first loot drop whose networked object carries a non-empty
                    // dr_loot_payload, so empty drops are skipped.
                    ItemDrop drop = All<RiftLootDrop>().Select(x => x.GetComponent<ItemDrop>())
                        .FirstOrDefault(x => x.GetComponent<ZNetView>().GetZDO().GetString("dr_loot_payload").Length > 0);
                    // The pickup is tried only once, and held keeps that attempt's output for the
                    // assertion after the level ends.
                    if (held == null && drop)
                    {
                        Vector3 at = drop.transform.position;
                        // Invariant formatting keeps '.' as the decimal separator whatever the
                        // machine's culture.
                        held = session.Do(FormattableString.Invariant($"goto {at.x} {at.y} {at.z}"), "pickup");
                    }
                    session.Do("wait 0.2");
                }
                Assert.Equal(RunPhase.Intermission, run.Phase);
                // The pickup during combat must have been refused with the stays-on-the-ground
                // message.
                Assert.Contains("stays on the ground", held);
                int drops = All<RiftLootDrop>().Length;
                Assert.True(drops > 0);
                // Until collection, the drops remain in the world and nothing reaches the
                // warehouse.
                Assert.Empty(run.Warehouse);

                // Moving the collection time to now makes collection happen within the following
                // wait instead of after its delay.
                run.LootCollectAfterMs = RiftWire.Now;
                string text = session.Do("wait 0.5");
                // Each drop becomes exactly one warehouse entry, and the centre message reports
                // the sum of their quantities.
                Assert.Equal(drops, run.Warehouse.Count);
                Assert.Contains("[center] Добыча собрана на склад: +" + run.Warehouse.Sum(x => x.Item.Quantity), text);
                Assert.NotEmpty(All<RiftLootFlight>());
                // Every drop is replaced by a flight object and none remain on the ground.
                Assert.Empty(All<RiftLootDrop>());
            }
        }

        [Fact]
        public void TheWarehouseTakesChosenAndQuickDepositsPagesAndGivesAStackBack()
        {
            using (var session = Session.InArena())
            {
                // Key and 7 Wood on the hotbar row; 2 Wood, the equipped leather and 8 Stone below.
                session.Do("spawn Wood 450", "spawn LeatherScraps 10", "spawn Stone 400", "equip LeatherScraps", "use DreadRifts bank");
                session.Do("click Сложить добычу (10)");
                // The quick deposit runs over several updates, so the test waits up to 10 seconds
                // for the client to finish before counting.
                Assert.True(session.WaitFor(() => !Plugin.Instance.Client.QuickDepositActive, 10));
                // The count is 10 because Wood 450 makes 9 stacks: 7 go beside the key on the
                // hotbar row and 2 below, and Stone 400 makes 8 stacks of 50. Only the 2 lower
                // Wood stacks and the 8 Stone stacks are moved.
                Assert.Equal(10, session.Run.Warehouse.Count);
                string inventory = session.Do("inventory");
                Assert.Contains("(0,0) DreadRifts_Key", inventory);
                Assert.Equal(7, Regex.Matches(inventory, @"\(\d,0\) Wood").Count);
                Assert.Contains("LeatherScraps \"Leather scraps\" ×10 durability 100/100 equipped", inventory);
                Assert.DoesNotContain("Stone", inventory);

                Assert.Contains("1 / 2", session.Do("screen"));
                // Ten entries span two pages, and two Stone stacks land on the second page.
                string second = session.Do("click ›", "screen");
                Assert.Contains("2 / 2", second);
                Assert.Equal(2, Regex.Matches(second, "Stone ×50").Count);

                // The deposit takes the Wood at (1,0), which leaves that hotbar slot empty and
                // makes 11 entries.
                session.Do("click Положить предметы", "click Положить");
                Assert.Equal(11, session.Run.Warehouse.Count);
                Assert.DoesNotContain("(1,0)", session.Do("inventory"));
                // Withdrawing puts a 50 Wood stack back into (1,0).
                session.Do("click Вернуться к складу", "click Забрать");
                Assert.Equal(10, session.Run.Warehouse.Count);
                Assert.Contains("(1,0) Wood \"Wood\" ×50", session.Do("inventory"));
                // 12 committed transfers are the 10 from the quick deposit plus one deposit and
                // one withdrawal.
                Assert.Equal(12, session.Run.Transfers.Count(x => x.Phase == TransferPhase.Committed));
            }
        }

        [Fact]
        public void FinishingLevelTenGrantsEveryFighterTheStageMaterialsAndEachClaimsOnlyTheirOwn()
        {
            using (var session = Session.InArena())
            {
                RunState run = session.Run;
                long own = session.Own.PlayerId;
                // Player 42 joins and then disconnects, so the reward must also go to a fighter
                // who is no longer connected.
                Expedition.Join(run, 42, "Astrid", new Position());
                Expedition.Disconnect(run, 42);
                // The boss of level 10 has just died in the last wave, fought by both.
                run.Level = 10;
                run.Phase = RunPhase.Combat;
                run.BattleRoster = new List<long> { own, 42 };
                // Setting current and total waves both to 1 makes this the last wave, so the dead
                // boss ends the level.
                run.CurrentWave = run.TotalWaves = 1;
                run.Enemies.Add(new EnemyRecord { Id = "boss", Prefab = "Eikthyr", Boss = true, Dead = true });
                // A wave time of now lets the level's end be checked without waiting.
                run.NextWaveAtMs = RiftWire.Now;
                Assert.True(session.WaitFor(() => run.Phase == RunPhase.Intermission, 3));
                // Rewards follow the battle roster's order, one per fighter.
                Assert.Equal(new long[] { own, 42 }, run.Rewards.Select(x => x.PlayerId));

                // Easy halves the stage's 6, 6 and 3 (rounded).
                string text = session.Do("use DreadRifts reward", "screen");
                Assert.Contains("Личные награды", text);
                Assert.Contains("Leather scraps ×3", text);
                Assert.Contains("Deer hide ×3", text);
                Assert.Contains("Hard antler ×2", text);
                // Each of the three items has its own enabled claim button.
                Assert.Equal(3, Regex.Matches(text, @"\[on\] Забрать").Count);

                // The first claim button hands over the Leather scraps.
                Assert.Contains("LeatherScraps \"Leather scraps\" ×3", session.Do("click Забрать", "inventory"));
                // Only the claimant's own list shrinks, from 3 to 2; player 42 keeps all three
                // items.
                Assert.Equal(2, run.Rewards.Single(x => x.PlayerId == own).Items.Count);
                Assert.Equal(3, run.Rewards.Single(x => x.PlayerId == 42).Items.Count);
            }
        }

        [Fact]
        public void RepairBetweenLevelsRestoresDurabilityAndSavesTheCharacter()
        {
            using (var session = Session.InArena())
            {
                string profile = Path.Combine(session.Save, "characters", "Viking.fch");
                // wear 60 leaves the hammer below full durability, in the same way that wear 30
                // leaves 70 in ItemRuleTests.
                session.Do("spawn Hammer", "wear Hammer 60");
                // The profile's write time before the repair lets the test show that repairing
                // saved the character.
                DateTime before = File.GetLastWriteTimeUtc(profile);
                string text = session.Do("use DreadRifts repair", "press F8", "screen", "inventory");
                Assert.Contains("Hammer \"Hammer\" ×1 durability 100/100", text);
                // A save the game did not confirm would be named after the count.
                Assert.Contains("  Восстановлена прочность: 1.\n", text.Replace("\r", ""));
                Assert.True(File.GetLastWriteTimeUtc(profile) > before);
            }
        }

        [Fact]
        public void EffectsIntensityScalesTheModsLightsButNotTheArchesAndTheCircle()
        {
            using (var session = Session.InArena())
            {
                string half = session.Do("config Visuals \"Effects intensity\" 0.5", "wait 0.2", "inspect DreadRifts reward",
                    "inspect DreadRifts Enemy Entrances", "inspect DreadRifts circle glow");
                // The reward light is scaled by the 0.5 setting.
                Assert.Contains("Light intensity 0.55", half);
                // The twelve entrance lights keep 3.2 whatever the setting.
                Assert.Equal(12, Regex.Matches(half, "Light intensity 3.2").Count);
                // Reads the first Light intensity line after the circle glow heading.
                float glow = float.Parse(Regex.Match(half, @"circle glow[^\n]*\n\s*- Light intensity ([\d.]+)").Groups[1].Value);
                Assert.InRange(glow, .5f, .75f);

                string off = session.Do("config Visuals \"Effects intensity\" 0", "wait 0.2", "inspect DreadRifts reward", "inspect DreadRifts circle glow");
                // \b only stops a match that runs into more digits, so a value such as 0.6 would
                // also count toward the two lines.
                Assert.Equal(2, Regex.Matches(off, @"Light intensity 0\b").Count);
            }
        }

        [Fact]
        public void AnotherModsInventoryServesTheKeyDepositsQuickDepositAndRepair()
        {
            // Registered before the session opens; the callback yields nothing until backpack is
            // set below.
            InventoryCompatibility.Register(Backpack);
            using (var session = Session.InArena())
            {
                try
                {
                    // A 4 by 2 grid that receives every carried item.
                    backpack = new Inventory("Backpack", null, 4, 2);
                    session.Do("spawn Hammer", "wear Hammer 60", "spawn Wood 20");
                    Inventory own = Player.m_localPlayer.GetInventory();
                    // The items are copied with ToArray first, because the loop removes them from
                    // the collection it walks.
                    foreach (ItemDrop.ItemData item in own.GetAllItems().ToArray())
                    {
                        own.RemoveItem(item);
                        backpack.AddItem(item);
                    }

                    string text = session.Do("use DreadRifts repair", "use DreadRifts bank", "click Сложить добычу (1)", "wait 0.2",
                        "click Положить предметы", "screen");
                    // The worn hammer lies at (1,0) in the backpack, and the repair reached it
                    // there.
                    Assert.Equal(100f, backpack.GetItemAt(1, 0).m_durability);
                    // The quick deposit took only the Wood from the backpack.
                    Assert.Equal("Wood", session.Run.Warehouse.Single().Item.Prefab);
                    // The deposit page lists the hammer held in the backpack.
                    Assert.Contains("Hammer ×1", text);
                    session.Do("click Положить");
                    Assert.Equal("Hammer", session.Run.Warehouse.Last().Item.Prefab);
                    // After both deposits, only the gate key remains in the backpack.
                    Assert.True(RiftAssets.IsGateKey(backpack.GetAllItems().Single()));

                    session.Do("click Вернуться к складу", "click Экспедиция", "click Выход", "click Вернуться домой");
                    // Waits until the teleport home has finished within 10 m of the gate, for up
                    // to 10 seconds.
                    Assert.True(session.WaitFor(() => !Player.m_localPlayer.IsTeleporting()
                        && Vector3.Distance(Player.m_localPlayer.transform.position, session.GateObject.GetPosition()) < 10, 10));
                    // With the key held only in the backpack, using the gate gets as far as the
                    // message asserted here.
                    Assert.Contains("Дождитесь открытия створок", session.Do("use DreadRifts_Gate", "click Открыть врата"));
                }
                finally
                {
                    // Cleared in finally so the still-registered callback offers no inventory to
                    // later tests.
                    backpack = null;
                }
            }
        }
    }
}
