/*
 * Checks the item rules beneath the warehouse. These are NativeItems encoding and decoding with
 * tamper detection, exact-slot insertion, repair, RiftEffects scaling, and server refusals for the
 * gate key and for withdrawals in combat or from a locked warehouse. They also include the life
 * cycle of prepared, committed and cancelled transfers. The helpers build payloads from game
 * prefabs and copy a payload with one field changed, so each Decode check alters exactly one
 * thing. Another helper sends a raw request and reads the server's refusal from the client's
 * notice. Tests that need a run use Session.InArena, and the others use a plain Session.
 */
using System;
using System.IO;
using System.Linq;
using DreadRifts.Core;
using DreadRifts.Runtime;
using UnityEngine;
using Xunit;

namespace DreadRifts.Tests
{
    public class ItemRuleTests
    {
        private static Inventory Carried => Player.m_localPlayer.GetInventory();

        /// <summary>
        /// Copies the fields into a new payload before applying change, so the original stays
        /// intact for the next check.
        /// </summary>
        private static ItemPayload With(ItemPayload payload, Action<ItemPayload> change)
        {
            var copy = new ItemPayload
            {
                Data = payload.Data, Fingerprint = payload.Fingerprint, Prefab = payload.Prefab,
                DisplayName = payload.DisplayName, Quantity = payload.Quantity
            };
            change(copy);
            return copy;
        }

        private static ItemPayload Stack(string prefab, int count)
        {
            // Works on a clone, so setting the stack leaves the prefab's own item data unchanged.
            ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = count;
            return NativeItems.Encode(item);
        }

        // Sends a request as the client would and returns the error the server answered with.
        private static string Refusal(RiftRequest request)
        {
            // The notice is cleared first so a stale message cannot pass. It is read straight
            // after Request returns, so the answer must be set by then to be seen.
            Plugin.Instance.Client.Notice = "";
            Plugin.Instance.Wire.Request(request);
            return Plugin.Instance.Client.Notice;
        }

        [Fact]
        public void AnEncodedStackComesBackWholeAndAlteredPayloadsAreRefused()
        {
            using (var session = new Session())
            {
                // wear 30 takes the hammer from 100 to 70 durability.
                session.Do("spawn Hammer", "wear Hammer 30", "equip Hammer");
                ItemDrop.ItemData hammer = Carried.GetAllItems().Single();
                hammer.m_customData["rune"] = "fire";
                ItemPayload payload = NativeItems.Encode(hammer);
                ItemDrop.ItemData copy = NativeItems.Decode(payload);
                // Durability and custom data survive the round trip, but the copy comes back
                // unequipped.
                Assert.Equal((70f, "fire", false), (copy.m_durability, copy.m_customData["rune"], copy.m_equipped));
                // Encoding leaves the source item equipped.
                Assert.True(hammer.m_equipped);

                byte[] bytes = Convert.FromBase64String(payload.Data);
                // Flipping one bit in the last data byte must make Decode refuse the payload.
                bytes[bytes.Length - 1] ^= 1;
                Assert.Throws<InvalidDataException>(() => NativeItems.Decode(With(payload, x => x.Data = Convert.ToBase64String(bytes))));
                // Quantity and Prefab must match the encoded data, or Decode throws
                // InvalidDataException.
                Assert.Throws<InvalidDataException>(() => NativeItems.Decode(With(payload, x => x.Quantity = 2)));
                Assert.Throws<InvalidDataException>(() => NativeItems.Decode(With(payload, x => x.Prefab = "Wood")));
                // An unknown prefab fails with InvalidOperationException instead, which is a
                // separate exception type.
                Assert.Throws<InvalidOperationException>(() => NativeItems.Decode(With(payload, x => x.Prefab = "Missing")));
                hammer.m_stack = 0;
                // A stack of zero cannot be encoded.
                Assert.Throws<InvalidOperationException>(() => NativeItems.Encode(hammer));
            }
        }

        [Fact]
        public void InsertExactTakesOnlyAnEmptySlotInsideTheGridAndRepairNeverLowersDurability()
        {
            using (var session = new Session())
            {
                // Wood takes (0,0) and the hammers take (1,0) and (2,0); the worn hammer is the
                // one at (1,0), which ends at 100 after the repair.
                session.Do("spawn Wood 20", "spawn Hammer", "spawn Hammer", "wear Hammer 40");
                ItemDrop.ItemData wood = NativeItems.Decode(Stack("Wood", 10));
                // An occupied slot is refused even for matching Wood, and the stack there stays at
                // 20 because nothing is merged.
                Assert.False(NativeItems.InsertExact(Carried, wood, new Vector2i(0, 0)));
                Assert.Equal(20, Carried.GetItemAt(0, 0).m_stack);
                // Column 8 is outside the grid and row -1 is invalid, so both are refused.
                Assert.False(NativeItems.InsertExact(Carried, wood, new Vector2i(8, 0)));
                Assert.False(NativeItems.InsertExact(Carried, wood, new Vector2i(0, -1)));
                Assert.True(NativeItems.InsertExact(Carried, wood, new Vector2i(3, 2)));
                // The very same item instance is placed in the slot.
                Assert.Same(wood, Carried.GetItemAt(3, 2));

                // A hammer raised above its maximum stays there; the wood uses no durability.
                Carried.GetItemAt(2, 0).m_durability = 150;
                // Durability 5 on the Wood is not raised, since Wood uses no durability.
                Carried.GetItemAt(0, 0).m_durability = 5;
                // Only one item is repaired, so the call returns 1.
                Assert.Equal(1, NativeItems.RepairDurability(Player.m_localPlayer));
                Assert.Equal(new[] { 5f, 100f, 150f }, new[] { 0, 1, 2 }.Select(x => Carried.GetItemAt(x, 0).m_durability));
            }
        }

        [Fact]
        public void EffectsScaleFromTheirOwnValuesAndZeroStopsParticles()
        {
            using (var session = new Session())
            {
                var fire = new GameObject("DreadRifts fire");
                fire.AddComponent<Light>().intensity = 2;
                ParticleSystem particles = fire.AddComponent<ParticleSystem>();
                particles.rateOverTime = 20;
                particles.maxParticles = 200;
                // Added after the base values are set, which are the values it scales from.
                fire.AddComponent<RiftEffects>();
                (float, float, int) State() => (fire.GetComponent<Light>().intensity, particles.emission.rateOverTimeMultiplier, particles.main.maxParticles);

                session.Do("config Visuals \"Effects intensity\" 0.5", "wait 0.1");
                // At 0.5, the light goes from 2 to 1, the emission rate from 20 to 10 and the
                // particle limit from 200 to 100.
                Assert.Equal((1f, 10f, 100), State());
                session.Do("config Visuals \"Effects intensity\" 0", "wait 0.1");
                Assert.Equal((0f, 0f, 0), State());
                session.Do("config Visuals \"Effects intensity\" 1.5", "wait 0.1");
                // At 1.5 after 0, the result is 3, 30 and 300, which shows scaling from the stored
                // base values and not from the current zeros.
                Assert.Equal((3f, 30f, 300), State());
            }
        }

        [Fact]
        public void TheServerRefusesTheGateKeyAndWithdrawalsInCombatOrFromALockedWarehouse()
        {
            using (var session = Session.InArena())
            {
                RunState run = session.Run;
                // In a fresh arena the only carried item is the gate key.
                ItemDrop.ItemData key = Carried.GetAllItems().Single();
                Assert.Equal("Ключ врат остаётся при вас для повторного входа.",
                    Refusal(new RiftRequest { Command = "deposit", RunId = run.Id, Item = NativeItems.Encode(key) }));
                run.Warehouse.Add(new BankEntry { Id = "stone", Item = Stack("Stone", 5) });
                var withdraw = new RiftRequest { Command = "withdraw", RunId = run.Id, EntryId = "stone" };
                run.Phase = RunPhase.Combat;
                // A withdrawal during Combat is refused even for an existing entry.
                Assert.Equal("The warehouse is available between levels.", Refusal(withdraw));
                run.Phase = RunPhase.Ready;
                run.WarehouseLocked = true;
                run.LockLevel = 3;
                // Outside combat, a lock with LockLevel 3 still refuses the withdrawal.
                Assert.Equal("The warehouse is locked until the recorded checkpoint is reached again.", Refusal(withdraw));
                // Refused requests record no transfer.
                Assert.Empty(run.Transfers);

                string text = session.Do("spawn Wood 5", "use DreadRifts bank", "screen");
                Assert.Contains("[off] Забрать", text);
                // The screen shows the lock at level 3, and its withdraw button is disabled while
                // deposits stay possible.
                Assert.Contains("Выдача закрыта до этапа 1, уровня 3. Складывать добычу можно.", text);
                session.Do("click Положить предметы", "click Положить");
                Assert.Equal("Wood", run.Warehouse.Last().Item.Prefab);
                // Depositing Wood works and leaves the key in the inventory.
                Assert.True(RiftAssets.IsGateKey(Carried.GetAllItems().Single()));
            }
        }

        [Fact]
        public void AMoveCommitsOnlyAfterAConfirmedCharacterSaveAndResumesAfterARestart()
        {
            using (var session = Session.InArena())
            {
                string profile = Path.Combine(session.Save, "characters", "Viking.fch");
                session.Do("spawn Stone 20");
                // The character file can't be written.
                File.Delete(profile);
                // A directory at the profile path makes the character save fail.
                Directory.CreateDirectory(profile);
                string text = session.Do("use DreadRifts bank", "click Положить предметы", "click Положить", "screen", "inventory");
                // Without a confirmed save, the deposit stays Prepared. The Stone is in neither
                // the warehouse nor the inventory.
                Assert.Equal(TransferPhase.Prepared, session.Run.Transfers.Single().Phase);
                Assert.Empty(session.Run.Warehouse);
                Assert.Contains("Ожидаем сохранение персонажа", text);
                // Only the output after the inventory command is searched.
                Assert.DoesNotContain("Stone", text.Substring(text.IndexOf("> inventory")));

                Directory.Delete(profile);
                // Once the path is writable again, a restart resumes the Prepared transfer until
                // it is Committed.
                session.Restart();
                Assert.True(session.WaitFor(() => session.Run.Transfers.Single().Phase == TransferPhase.Committed, 10));
                // All 20 Stone arrive as one entry.
                Assert.Equal(20, session.Run.Warehouse.Single().Item.Quantity);
                Assert.DoesNotContain("Stone", session.Do("inventory"));
            }
        }

        [Fact]
        public void MovesTheCharacterCannotTakeAreCancelledAndFreeTheirEntry()
        {
            using (var session = Session.InArena())
            {
                RunState run = session.Run;
                run.Warehouse.Add(new BankEntry { Id = "stone", Item = Stack("Stone", 5) });
                // 1600 Wood makes 32 stacks of 50, which leaves no empty slot for the withdrawn
                // Stone.
                string text = session.Do("spawn Wood 1600", "use DreadRifts bank", "click Забрать", "screen");
                // With no empty slot the withdrawal is cancelled; the stone stays and is free again.
                Assert.Contains("Перенос отменён. Предмет не изменён.", text);
                Assert.Equal(TransferPhase.Cancelled, run.Transfers.Single().Phase);
                // An empty ReservedBy means the entry is free to be taken again.
                Assert.Equal("", run.Warehouse.Single().ReservedBy);

                // The server prepared a withdrawal whose reply never reached the character.
                Warehouse.PrepareWithdrawal(run, session.Own.PlayerId, "lost", "stone", RiftWire.Now, "");
                // Zeroes the client's nextHello so its next hello is due at once; the lost
                // withdrawal must be cancelled within 3 seconds.
                Trial.Set(Plugin.Instance.Client, "nextHello", 0f);
                Assert.True(session.WaitFor(() => run.Transfers.Last().Phase == TransferPhase.Cancelled, 3));
                Assert.Equal("", run.Warehouse.Single().ReservedBy);
            }
        }
    }
}
