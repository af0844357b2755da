// Stand-in for Valheim's Player: the local player's character. It keeps its id, name, custom
// data and inventory (saved into the profile through Save/Load), teleports once the target area
// is ready, places and removes hammer pieces, and shows messages through MessageHud.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public Dictionary<string, string> m_customData;

    private long m_playerID;
    private string m_playerName = "";
    private bool m_teleporting;
    private Vector3 m_teleportTargetPos;
    private Quaternion m_teleportTargetRot;

    protected override void Awake()
    {
        m_customData = new Dictionary<string, string>();
        m_faction = Faction.Players;
        base.Awake();
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    private void Update()
    {
        // The teleport lands once the target area has loaded.
        if (m_teleporting && ZNetScene.instance.IsAreaReady(m_teleportTargetPos))
        {
            transform.position = m_teleportTargetPos;
            transform.rotation = m_teleportTargetRot;
            m_teleporting = false;
        }
    }

    public static List<Player> GetAllPlayers() => s_players;

    public override bool IsPlayer() => true;

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name;
    }

    public long GetPlayerID() => m_playerID;

    public string GetPlayerName() => m_playerName;

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_teleporting) return false;
        m_teleporting = true;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        ZNet.instance.SetReferencePosition(pos);
        return true;
    }

    public bool IsTeleporting() => m_teleporting;

    public void Message(MessageHud.MessageType type, string msg) => MessageHud.instance.ShowMessage(type, msg);

    // The player's keys act only when no menu, console or chat has the input.
    private bool TakeInput() => !Menu.IsVisible() && !Console.IsVisible() && !(Chat.instance && Chat.instance.HasFocus());

    // The player's own death: only its effects; no drops and the body stays until the respawn.
    public override void OnDeath()
    {
        m_deathEffects.Create(transform.position, transform.rotation);
    }

    // Brings the dead player back with full health at the given point (Game's respawn).
    public void Respawn(Vector3 point)
    {
        SetHealth(GetMaxHealth());
        transform.position = point;
        m_teleporting = false;
    }

    // Places a hammer piece, paying its resources; refused without them or without the
    // piece's crafting station in range.
    public bool PlacePiece(Piece piece, Vector3 position, Quaternion rotation)
    {
        if (piece.m_craftingStation && !CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, position))
        {
            Message(MessageHud.MessageType.Center, "Requires " + piece.m_craftingStation.m_name);
            return false;
        }
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            if (CountItems(requirement.m_resItem) < requirement.m_amount)
            {
                Message(MessageHud.MessageType.Center, "Missing " + requirement.m_resItem.m_itemData.m_shared.m_name);
                return false;
            }
        }
        foreach (Piece.Requirement requirement in piece.m_resources)
            RemoveItems(requirement.m_resItem, requirement.m_amount);
        GameObject placed = Instantiate(piece.gameObject, position, rotation);
        placed.GetComponent<Piece>().SetCreator(m_playerID);
        return true;
    }

    // Removes a piece as the hammer does, giving back its recoverable resources.
    public bool RemovePiece(Piece piece)
    {
        if (!piece.m_canBeRemoved || !PrivateArea.CheckAccess(piece.transform.position)) return false;
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            if (!requirement.m_recover) continue;
            ItemDrop.ItemData item = requirement.m_resItem.m_itemData.Clone();
            item.m_stack = requirement.m_amount;
            item.m_dropPrefab = requirement.m_resItem.gameObject;
            m_inventory.AddItem(item);
        }
        ZNetScene.instance.Destroy(piece.gameObject);
        return true;
    }

    private int CountItems(ItemDrop resource)
        => m_inventory.GetAllItems().Where(x => x.m_shared.m_name == resource.m_itemData.m_shared.m_name).Sum(x => x.m_stack);

    private void RemoveItems(ItemDrop resource, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray())
        {
            if (amount <= 0 || item.m_shared.m_name != resource.m_itemData.m_shared.m_name) continue;
            int taken = Mathf.Min(amount, item.m_stack);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack <= 0) m_inventory.RemoveItem(item);
        }
    }

    // The player's part of the profile: inventory and custom data.
    public void Save(ZPackage pkg)
    {
        m_inventory.Save(pkg);
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> pair in m_customData)
        {
            pkg.Write(pair.Key);
            pkg.Write(pair.Value);
        }
    }

    public void Load(ZPackage pkg)
    {
        m_inventory.Load(pkg);
        m_customData.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
            m_customData[pkg.ReadString()] = pkg.ReadString();
    }
}
