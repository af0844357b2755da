using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DreadRifts.Core
{
    /// <summary>
    /// One native item stack as NativeItems.Encode writes it: Data is the base64 of its one-stack
    /// package and Fingerprint the package's SHA-256 in 64 lowercase hex characters.
    /// </summary>
    [Serializable]
    public sealed class ItemPayload
    {
        public string Data = "";
        public string Fingerprint = "";
        public string Prefab = "";
        public string DisplayName = "";
        public int Quantity;

        /// <summary>
        /// Checks the fields' shape only; the bytes are compared with the fingerprint by the
        /// decoder.
        /// </summary>
        public void Validate()
        {
            if (string.IsNullOrEmpty(Data) || string.IsNullOrEmpty(Prefab) || string.IsNullOrEmpty(DisplayName))
                throw new InvalidDataException("Item transfer is missing a field.");
            if (Fingerprint == null || Fingerprint.Length != 64 || !Fingerprint.All(c => c >= '0' && c <= '9' || c >= 'a' && c <= 'f'))
                throw new InvalidDataException("Item transfer fingerprint is malformed.");
            if (Quantity < 1) throw new InvalidDataException("Item transfer quantity is malformed.");
            try { Convert.FromBase64String(Data); }
            catch (FormatException) { throw new InvalidDataException("Item transfer data is malformed."); }
        }
    }

    /// <summary>
    /// A stack in the shared store or in a personal reward. ReservedBy holds the id of the
    /// withdrawal that reserved it, and is empty while the entry is free.
    /// </summary>
    [Serializable]
    public sealed class BankEntry
    {
        public string Id = "";
        public ItemPayload Item = new ItemPayload();
        public string ReservedBy = "";
    }

    /// <summary>
    /// Id is Expedition.RewardId, so each player gets one reward per stage and attempt.
    /// </summary>
    [Serializable]
    public sealed class PersonalReward
    {
        public string Id = "";
        public long PlayerId;
        public List<BankEntry> Items = new List<BankEntry>();
    }

    /// <summary>
    /// One two-phase item move. A withdrawal finds its entry by EntryId, in the shared store when
    /// RewardId is empty and otherwise in that personal reward.
    /// </summary>
    [Serializable]
    public sealed class Transfer
    {
        public string Id = "";
        public long PlayerId;
        public TransferKind Kind;
        public TransferPhase Phase;
        public ItemPayload Item = new ItemPayload();
        public string EntryId = "";
        public string RewardId = "";
        public long PreparedAtMs;
    }

    /// <summary>
    /// A drop of a run enemy, captured in the arena and moved into the shared store after the
    /// level.
    /// </summary>
    [Serializable]
    public sealed class ArenaLootEntry
    {
        public string Id = "";
        public string Round = "";
        public Position Origin = new Position();
        public ItemPayload Item = new ItemPayload();
        public bool Stored;
    }
}
