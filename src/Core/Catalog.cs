using System;

namespace DreadRifts.Core
{
    /// <summary>
    /// One stage: its biome's creatures and materials, as the game's prefab names. BossPhases
    /// starts with BossPrefab; a boss with more phases respawns as the next one where it died.
    /// Materials[2] is the rarer reward (Encounters.MaterialRewardCount).
    /// </summary>
    [Serializable]
    public sealed class StageDefinition
    {
        public string NameRu = "";
        public string BossPrefab = "";
        public string[] BossPhases = new string[0];
        public string[] Enemies = new string[0];
        public string[] Elites = new string[0];
        public string[] Materials = new string[0];
    }

    public static class StageCatalog
    {
        /// <summary>
        /// In the biome order of BiomeTerrain, Meadows to DeepNorth.
        /// </summary>
        public static readonly StageDefinition[] Stages =
        {
            new StageDefinition
            {
                NameRu = "Луга", BossPrefab = "Eikthyr", BossPhases = new[] { "Eikthyr" },
                Enemies = new[] { "Greyling", "Neck", "Boar" },
                Elites = new[] { "Boar", "Neck" },
                Materials = new[] { "LeatherScraps", "DeerHide", "HardAntler" }
            },
            new StageDefinition
            {
                NameRu = "Чёрный лес", BossPrefab = "gd_king", BossPhases = new[] { "gd_king" },
                Enemies = new[] { "Greydwarf", "Greydwarf_Shaman", "Skeleton" },
                Elites = new[] { "Greydwarf_Elite", "Troll" },
                Materials = new[] { "CopperOre", "TinOre", "SurtlingCore" }
            },
            new StageDefinition
            {
                NameRu = "Болото", BossPrefab = "Bonemass", BossPhases = new[] { "Bonemass" },
                Enemies = new[] { "Draugr", "Draugr_Ranged", "Blob", "Skeleton_Poison" },
                Elites = new[] { "Draugr_Elite", "BlobElite", "Wraith" },
                Materials = new[] { "IronScrap", "Ooze", "Chain" }
            },
            new StageDefinition
            {
                NameRu = "Горы", BossPrefab = "Dragon", BossPhases = new[] { "Dragon" },
                Enemies = new[] { "Wolf", "Hatchling", "Ulv" },
                Elites = new[] { "Fenring", "Fenring_Cultist" },
                Materials = new[] { "SilverOre", "WolfPelt", "DragonTear" }
            },
            new StageDefinition
            {
                NameRu = "Равнины", BossPrefab = "GoblinKing", BossPhases = new[] { "GoblinKing" },
                Enemies = new[] { "Goblin", "GoblinArcher", "Deathsquito", "BlobTar" },
                Elites = new[] { "GoblinBrute", "GoblinShaman", "Lox" },
                Materials = new[] { "BlackMetalScrap", "LoxPelt", "YagluthDrop" }
            },
            new StageDefinition
            {
                NameRu = "Туманные земли", BossPrefab = "SeekerQueen", BossPhases = new[] { "SeekerQueen" },
                Enemies = new[] { "Seeker", "Tick", "SeekerBrood" },
                Elites = new[] { "SeekerBrute", "Gjall" },
                Materials = new[] { "Carapace", "Softtissue", "BlackCore" }
            },
            new StageDefinition
            {
                NameRu = "Пепельные земли", BossPrefab = "Fader", BossPhases = new[] { "Fader" },
                Enemies = new[] { "Charred_Melee", "Charred_Archer", "Asksvin", "Volture" },
                Elites = new[] { "Charred_Mage", "Morgen", "FallenValkyrie" },
                Materials = new[] { "FlametalOreNew", "AskHide", "MoltenCore" }
            },
            new StageDefinition
            {
                // The game has no creatures of its own up north, so the stage takes its frost
                // creatures and materials.
                NameRu = "Глубокий север", BossPrefab = "FrozenKing",
                BossPhases = new[] { "FrozenKing", "FrozenKing_p2", "FrozenKing_p3" },
                Enemies = new[] { "Wolf", "Ulv", "Hatchling" },
                Elites = new[] { "Fenring", "StoneGolem" },
                Materials = new[] { "FreezeGland", "Crystal", "Obsidian" }
            }
        };

        /// <summary>
        /// The world key the game sets when a stage's boss falls, one a stage in stage order.
        /// </summary>
        public static readonly string[] WorldDefeatKeys =
        {
            "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon",
            "defeated_goblinking", "defeated_queen", "defeated_fader", "defeated_frozenking"
        };

        /// <summary>
        /// Levels 1 to 3 have 2 waves, levels 4 to 9 have 3, and the boss level one wave, which
        /// brings the boss with its escort.
        /// </summary>
        public static int Waves(int level)
        {
            Expedition.Require(level >= 1 && level <= Expedition.LevelsPerStage, "Invalid level.");
            if (level == Expedition.LevelsPerStage) return 1;
            return level <= 3 ? 2 : 3;
        }

        /// <summary>
        /// Enemies of a whole level, bosses not counted. The base is 4 plus the level (8 on the boss
        /// level), as in Encounters' older budget; each further party member adds 60%, and the
        /// count follows the difficulty's health factor. For example level 3, two players,
        /// Infernal: 7 * 1.6 * 1.5 = 16.8, so 17. Never fewer than the level's waves, so no wave is
        /// empty.
        /// </summary>
        public static int EnemyBudget(int level, int party, Difficulty difficulty)
        {
            Expedition.Require(party > 0, "The encounter has no party.");
            double baseCount = level == Expedition.LevelsPerStage ? 8 : 4 + level;
            var total = (int)Math.Ceiling(baseCount * (1 + 0.6 * (party - 1)) * HealthFactor(difficulty));
            return Math.Max(Waves(level), total);
        }

        /// <summary>
        /// Creature levels (stars + 1) for the enemies of a level, at least total of them. Of
        /// every ten, level - 1 are above level 1 and level - 5 of those at level 3: level 1 has
        /// none, level 10 has 9 above 1 with 5 at 3. The seed shuffles them, the same way every
        /// time.
        /// </summary>
        public static int[] EnemyLevels(int level, int total, int seed)
        {
            Expedition.Require(total >= 0, "Invalid enemy count.");
            var raised = total * Math.Max(0, level - 1) / 10;
            var highest = total * Math.Max(0, level - 5) / 10;
            var levels = new int[total];
            for (var index = 0; index < total; index++)
                levels[index] = index < highest ? 3 : index < raised ? 2 : 1;
            // Xorshift32, as in Encounters; a zero state would stay zero.
            var state = (uint)seed;
            if (state == 0) state = 0x6D2B79F5;
            for (var index = total - 1; index > 0; index--)
            {
                state ^= state << 13;
                state ^= state >> 17;
                state ^= state << 5;
                var other = (int)(state % (uint)(index + 1));
                var swap = levels[index];
                levels[index] = levels[other];
                levels[other] = swap;
            }
            return levels;
        }

        /// <summary>
        /// Enemy health and damage are scaled by 0.75, 1 and 1.5; rewards by 0.5, 1 and 2, so
        /// Easy gives 3 of a common material and Infernal 12.
        /// </summary>
        public static float HealthFactor(Difficulty difficulty) { return Scale(difficulty, .75f, 1.5f); }

        public static float DamageFactor(Difficulty difficulty) { return Scale(difficulty, .75f, 1.5f); }

        public static float RewardFactor(Difficulty difficulty) { return Scale(difficulty, .5f, 2f); }

        private static float Scale(Difficulty difficulty, float easy, float infernal)
        {
            return difficulty == Difficulty.Easy ? easy : difficulty == Difficulty.Infernal ? infernal : 1f;
        }
    }
}
