// Stand-in for Jotunn's configs: what a mod sets for its item, its piece and the piece's
// resource costs.
using UnityEngine;

namespace Jotunn.Configs
{
    public class ItemConfig
    {
        public string Name;
        public string Description;
        // Whether its crafting recipe is offered (the host has no crafting).
        public bool Enabled = true;
    }

    public class PieceConfig
    {
        public string Name;
        public string Description;
        public string PieceTable;
        public string Category;
        public Sprite Icon;
        public string CraftingStation;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
    }

    public class RequirementConfig
    {
        public string Item;
        public int Amount;
        public int AmountPerLevel;
        public bool Recover;

        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }
    }
}
