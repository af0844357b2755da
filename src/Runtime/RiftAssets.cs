/*
 * Registers three cloned prefabs through Jotunn: a reusable key item, a guardian creature and a
 * buildable gate piece. It also finds a key that is bound to a given gate. Register is guarded by
 * a static flag, so later calls do nothing once a run has finished. A key counts for a gate only
 * when its drop prefab is named Key and its custom data entry under GateKey equals that gate's id.
 * FindKey searches every inventory that InventoryCompatibility returns, and HasKey simply tests
 * whether FindKey found anything.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace DreadRifts.Runtime;

internal static class RiftAssets
{
    public const string Gate = "DreadRifts_Gate";
    public const string Key = "DreadRifts_Key";
    public const string Guardian = "DreadRifts_Guardian";
    public const string GateKey = "dreadrifts.gate";
    public const string GrantKey = "dreadrifts.grant";
    /// <summary>
    /// Set only at the very end of Register, after all three prefabs have been added.
    /// </summary>
    private static bool registered;

    public static void Register()
    {
        if (registered) return;
        PrefabManager prefabs = PrefabManager.Instance;

        GameObject key = prefabs.CreateClonedPrefab(Key, "DvergrKey");
        var keyDrop = key.GetComponent<ItemDrop>();
        // A stack size of one keeps each key a separate item, so each one carries its own gate id
        // in m_customData.
        keyDrop.m_itemData.m_shared.m_maxStackSize = 1;
        keyDrop.m_itemData.m_shared.m_teleportable = true;
        ItemManager.Instance.AddItem(new CustomItem(key, false, new ItemConfig
        {
            Name = "Ключ врат DreadRifts",
            Description = "Многоразовый ключ, связанный со своими вратами.",
            Enabled = false
        }));

        GameObject guardian = prefabs.CreateClonedPrefab(Guardian, "Skeleton_Hildir");
        var guardianCharacter = guardian.GetComponent<Character>();
        guardianCharacter.m_name = "Хранитель врат";
        guardianCharacter.m_defeatSetGlobalKey = "";
        guardianCharacter.m_dreamCinematic = "";
        guardianCharacter.m_health = 450f;
        guardianCharacter.m_boss = false;
        guardianCharacter.m_group = "DreadRifts";
        var drops = guardian.GetComponent<CharacterDrop>();
        // Replacing the list with an empty one means the guardian drops none of the template's
        // loot.
        if (drops) drops.m_drops = new List<CharacterDrop.Drop>();
        guardian.AddComponent<RiftActor>();
        CreatureManager.Instance.AddCreature(new CustomCreature(guardian, false));

        GameObject gate = prefabs.CreateClonedPrefab(Gate, "dungeon_queen_door");
        Door door = gate.GetComponent<Door>();
        door.m_name = "Врата DreadRifts";
        door.m_keyItem = null;   // multiple keys, validated against the claimed gate
        door.m_consumeKey = false;
        door.m_canNotBeClosed = false;
        door.m_checkGuardStone = true;
        // Reuses the cloned door's Piece if it has one, so the gate can be registered as a hammer
        // piece either way.
        Piece piece = gate.GetComponent<Piece>() ?? gate.AddComponent<Piece>();
        piece.m_canBeRemoved = true;
        RiftGateModel.Attach(gate);
        // Persistent, so the gate's ZDO and the data stored on it outlive the session.
        gate.GetComponent<ZNetView>().m_persistent = true;
        gate.AddComponent<RiftGate>();
        gate.AddComponent<RiftEffects>();

        // The final true in each RequirementConfig marks that material as recovered when the piece
        // is removed.
        PieceManager.Instance.AddPiece(new CustomPiece(gate, true,
            new PieceConfig
            {
                Name = "Врата DreadRifts",
                Description = "Победите хранителя, возьмите ключ и войдите внутрь открытых врат. Каждый участник входит со своим ключом.",
                PieceTable = "Hammer",
                Category = "DreadRifts",
                Icon = RiftGateModel.Icon(gate),
                CraftingStation = "piece_workbench",
                Requirements = new[]
                {
                    new RequirementConfig("Stone", 60, 0, true),
                    new RequirementConfig("Wood", 40, 0, true),
                    new RequirementConfig("BoneFragments", 10, 0, true),
                    new RequirementConfig("SurtlingCore", 2, 0, true)
                }
            }));
        registered = true;
    }

    public static bool IsGateKey(ItemDrop.ItemData item)
        => item != null && item.m_dropPrefab && item.m_dropPrefab.name == Key;

    /// <summary>
    /// Returns the first key with a positive stack whose GateKey id equals gateId, or null for a
    /// missing player. For example, a key tagged "A" is ignored at gate "B".
    /// </summary>
    public static ItemDrop.ItemData FindKey(Player player, string gateId)
        => player ? InventoryCompatibility.GetInventories(player)
            .SelectMany(x => x.GetAllItems())
            .FirstOrDefault(x => IsGateKey(x) && x.m_stack > 0 &&
                                 x.m_customData.TryGetValue(GateKey, out var id) && id == gateId)
          : null;

    public static bool HasKey(Player player, string gateId) => FindKey(player, gateId) != null;
}
