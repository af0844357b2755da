/*
 * Tests AtomicStore, which keeps a world state in a primary file and a .mirror copy, and
 * DataCodec, the text codec used for RunState. Each test instance gets its own temporary folder,
 * which Dispose removes. Saved builds a world with one run. Revision reads the 64-bit revision at
 * byte offset 4 of a stored file. Together they let the tests check that both copies carry the
 * same counter. They also check that a store loads the newer valid copy, reports recoveries in
 * RecoveryNotice, and refuses to load or save when neither copy can be read.
 */
using System;
using System.IO;
using DreadRifts.Core;
using Xunit;
using static DreadRifts.Tests.Runs;

namespace DreadRifts.Tests
{
    public class StoreTests : IDisposable
    {
        /// <summary>
        /// The GUID keeps each test's folder apart, because xUnit creates a new instance for every
        /// test.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "dreadrifts-store-" + Guid.NewGuid().ToString("N"));
        private string Primary => Path.Combine(folder, "world.dat");
        private string Mirror => Primary + ".mirror";

        public void Dispose()
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }

        private static WorldState Saved(string worldId)
        {
            var world = new WorldState { WorldId = worldId };
            world.Runs.Add(InArena(2, 4, 1));
            return world;
        }

        private static long Revision(string file)
        {
            // Eight bytes from offset 4 hold the revision.
            return BitConverter.ToInt64(File.ReadAllBytes(file), 4);
        }

        [Fact]
        public void StoreStartsEmptyAndKeepsCountingRevisionsAcrossRestarts()
        {
            var store = new AtomicStore<WorldState>(Primary);
            // With no files present, Load returns an empty world.
            Assert.Empty(store.Load().Runs);
            store.Save(Saved("a"));
            store.Save(Saved("b"));
            // A new store continues the count from the files, so the third save is revision 3 in
            // both copies.
            new AtomicStore<WorldState>(Primary).Save(Saved("c"));
            Assert.Equal(3, Revision(Primary));
            Assert.Equal(3, Revision(Mirror));
            var reopened = new AtomicStore<WorldState>(Primary);
            var world = reopened.Load();
            Assert.Equal("c", world.WorldId);
            Assert.Equal(4, world.Runs[0].Level);
            // The notice is empty when both copies agree.
            Assert.Equal("", reopened.RecoveryNotice);
        }

        [Theory]
        [InlineData("", "payload")]
        [InlineData(".mirror", "length")]
        public void DamagedCopyIsRecoveredFromTheOtherAndRepairedOnSave(string copy, string damage)
        {
            new AtomicStore<WorldState>(Primary).Save(Saved("a"));
            var bytes = File.ReadAllBytes(Primary + copy);
            // The two cases are a flipped payload byte in the primary and a mirror truncated by
            // one byte.
            if (damage == "payload") bytes[bytes.Length - 2] ^= 1;
            if (damage == "length") Array.Resize(ref bytes, bytes.Length - 1);
            File.WriteAllBytes(Primary + copy, bytes);
            var store = new AtomicStore<WorldState>(Primary);
            Assert.Equal("a", store.Load().WorldId);
            // The trailing space keeps the match from accepting revision 10 or more.
            Assert.Contains("revision 1 ", store.RecoveryNotice);
            store.Save(Saved("b"));
            var repaired = new AtomicStore<WorldState>(Primary);
            Assert.Equal("b", repaired.Load().WorldId);
            // After the save rewrote both copies, loading needs no recovery.
            Assert.Equal("", repaired.RecoveryNotice);
        }

        [Fact]
        public void NewerCopyWinsAfterAnInterruptedSave()
        {
            var store = new AtomicStore<WorldState>(Primary);
            store.Save(Saved("old"));
            var old = File.ReadAllBytes(Mirror);
            store.Save(Saved("new"));
            // This rolls the mirror back to revision 1 while the primary holds revision 2, as an
            // interrupted save would.
            File.WriteAllBytes(Mirror, old);
            Assert.Equal("new", new AtomicStore<WorldState>(Primary).Load().WorldId);
            File.Copy(Primary, Mirror, true);
            // Even with the roles swapped, the revision 2 copy wins and the notice names it.
            File.WriteAllBytes(Primary, old);
            var reopened = new AtomicStore<WorldState>(Primary);
            Assert.Equal("new", reopened.Load().WorldId);
            Assert.Contains("revision 2 ", reopened.RecoveryNotice);
        }

        [Fact]
        public void TwoUnreadableCopiesStopTheLoadInsteadOfStartingEmpty()
        {
            new AtomicStore<WorldState>(Primary).Save(Saved("a"));
            // The checksum covers the header too, so a changed revision makes a copy unreadable.
            var bytes = File.ReadAllBytes(Primary);
            bytes[4] = 7;
            File.WriteAllBytes(Primary, bytes);
            // An empty mirror is the second unreadable copy.
            File.WriteAllBytes(Mirror, new byte[0]);
            var store = new AtomicStore<WorldState>(Primary);
            Assert.Throws<InvalidDataException>(() => store.Load());
            // Save is refused as well, so neither copy is overwritten.
            Assert.Throws<InvalidDataException>(() => store.Save(Saved("b")));
            Assert.Equal(bytes, File.ReadAllBytes(Primary));
        }

        [Fact]
        public void CodecRoundTripsRunStateAndRefusesUnsafeOrBrokenText()
        {
            var run = InArena(1, 4, 1, 2);
            Fight(run);
            PortalWaves.Plan(run, 1);
            var text = DataCodec.Encode(run);
            var copy = DataCodec.Decode<RunState>(text);
            // Re-encoding the decoded run gives identical text, so the encoding is stable.
            Assert.Equal(text, DataCodec.Encode(copy));
            Assert.Equal(run.Enemies[2].Id, copy.Enemies[2].Id);
            // Empty text is refused as invalid data.
            Assert.Throws<InvalidDataException>(() => DataCodec.Decode<RunState>(""));
            // A document type declaration that defines an entity must be rejected.
            Assert.ThrowsAny<Exception>(() => DataCodec.Decode<RunState>("<!DOCTYPE RunState [<!ENTITY x \"3\">]><RunState><Level>&x;</Level></RunState>"));
            // A non-numeric Level must also fail to decode.
            Assert.ThrowsAny<Exception>(() => DataCodec.Decode<RunState>("<RunState><Level>x</Level></RunState>"));
        }
    }
}
