// Stand-in for Jotunn's custom entities: a mod's item, creature and piece prefabs with their
// configs, handed to ItemManager, CreatureManager and PieceManager. (fixReference, the repair of
// references to the game's assets, has nothing to do here.)
using Jotunn.Configs;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public GameObject ItemPrefab;
        public ItemDrop ItemDrop;
        public ItemConfig ItemConfig;

        public CustomItem(GameObject itemPrefab, bool fixReference, ItemConfig itemConfig)
        {
            ItemPrefab = itemPrefab;
            ItemDrop = itemPrefab.GetComponent<ItemDrop>();
            ItemConfig = itemConfig;
        }
    }

    public class CustomCreature
    {
        public GameObject Prefab;

        public CustomCreature(GameObject creaturePrefab, bool fixReference)
        {
            Prefab = creaturePrefab;
        }
    }

    public class CustomPiece
    {
        public GameObject PiecePrefab;
        public Piece Piece;
        public PieceConfig PieceConfig;

        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            Piece = piecePrefab.GetComponent<Piece>();
            PieceConfig = pieceConfig;
        }
    }
}
