// Stand-in for Jotunn's ItemManager, CreatureManager and PieceManager: they put a mod's prefabs
// into the game. Items go into ObjectDB and ZNetScene, creatures into ZNetScene, pieces into
// ZNetScene and the named tool's PieceTable, with the name, category, icon, crafting station and
// costs of their PieceConfig.
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        public void AddItem(CustomItem customItem)
        {
            ItemDrop.ItemData.SharedData shared = customItem.ItemDrop.m_itemData.m_shared;
            shared.m_name = customItem.ItemConfig.Name ?? shared.m_name;
            shared.m_description = customItem.ItemConfig.Description ?? shared.m_description;
            ObjectDB.instance.AddItem(customItem.ItemPrefab);
            ZNetScene.instance.AddPrefab(customItem.ItemPrefab);
        }
    }

    public class CreatureManager
    {
        public static CreatureManager Instance { get; } = new CreatureManager();

        public void AddCreature(CustomCreature customCreature) => ZNetScene.instance.AddPrefab(customCreature.Prefab);
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        // The tool is the item named by PieceConfig.PieceTable (the Hammer); its SharedData holds
        // its PieceTable.
        public void AddPiece(CustomPiece customPiece)
        {
            Piece piece = customPiece.Piece;
            PieceConfig config = customPiece.PieceConfig;
            piece.m_name = config.Name;
            piece.m_description = config.Description;
            piece.m_category = config.Category;
            piece.m_icon = config.Icon;
            piece.m_craftingStation = string.IsNullOrEmpty(config.CraftingStation)
                ? null
                : PrefabManager.Instance.GetPrefab(config.CraftingStation).GetComponent<CraftingStation>();
            piece.m_resources = config.Requirements.Select(requirement => new Piece.Requirement
            {
                m_resItem = ObjectDB.instance.GetItemPrefab(requirement.Item).GetComponent<ItemDrop>(),
                m_amount = requirement.Amount,
                m_recover = requirement.Recover
            }).ToArray();
            ZNetScene.instance.AddPrefab(customPiece.PiecePrefab);
            ObjectDB.instance.GetItemPrefab(config.PieceTable).GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces
                .m_pieces.Add(customPiece.PiecePrefab);
        }
    }
}
