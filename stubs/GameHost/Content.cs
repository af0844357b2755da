// Stand-in for the game's own content: the prefabs, the FaderLocation, the shaders and the music
// tracks the mod names, built as plain GameObjects kept under an inactive root.
using System.Collections.Generic;
using DreadRifts.Core;
using UnityEngine;

namespace GameHost
{
    internal static class Content
    {
        static GameObject root;
        static PieceTable hammer;
        static int pieceLayer, characterLayer, itemLayer, solidLayer;
        static readonly Dictionary<string, GameObject> items = new Dictionary<string, GameObject>();

        public static GameObject PlayerPrefab { get; private set; }

        public static void Create()
        {
            items.Clear();
            root = new GameObject("_GamePrefabs");
            root.SetActive(false);
            pieceLayer = LayerMask.NameToLayer("piece");
            characterLayer = LayerMask.NameToLayer("character");
            itemLayer = LayerMask.NameToLayer("item");
            solidLayer = LayerMask.NameToLayer("static_solid");
            Shaders();
            Music();
            Items();
            Pieces();
            Creatures();
            Effects();
            Location();

            // The terrain compiler keeps a zone's ground edits in its ZDO.
            GameObject compiler = Prefab("_TerrainCompiler", 0);
            Networked(compiler, true).m_type = ZDO.ObjectType.Terrain;
            compiler.AddComponent<TerrainComp>();

            GameObject tree = Prefab("Beech1", solidLayer);
            Networked(tree, true);
            Box(tree, "trunk", new Vector3(0, 4, 0), new Vector3(1, 8, 1), solidLayer);
            ZoneSystem.instance.m_vegetation.Add(tree);

            PlayerPrefab = Under("Player", characterLayer);
            Networked(PlayerPrefab, false);
            Player player = PlayerPrefab.AddComponent<Player>();
            player.m_name = "Viking";
            player.m_health = 100;
            player.m_attack.m_damage = 20;
            Body(PlayerPrefab);
        }

        // A prefab is made under the inactive root first, so none of its components wakes.
        static GameObject Under(string name, int layer)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(root.transform, false);
            go.layer = layer;
            return go;
        }

        static GameObject Prefab(string name, int layer)
        {
            GameObject go = Under(name, layer);
            ZNetScene.instance.AddPrefab(go);
            return go;
        }

        static ZNetView Networked(GameObject go, bool persistent)
        {
            ZNetView view = go.AddComponent<ZNetView>();
            view.m_persistent = persistent;
            return view;
        }

        // A visible, solid box: mesh, renderer and box collider.
        static GameObject Box(GameObject parent, string name, Vector3 position, Vector3 size, int layer)
        {
            GameObject box = GameObject.CreatePrimitive(PrimitiveType.Cube);
            box.name = name;
            box.layer = layer;
            box.transform.SetParent(parent.transform, false);
            box.transform.localPosition = position;
            box.transform.localScale = size;
            return box;
        }

        static GameObject Child(GameObject parent, string name, Vector3 position)
        {
            GameObject child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            child.transform.localPosition = position;
            return child;
        }

        static void Body(GameObject go)
        {
            CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
            capsule.center = new Vector3(0, 1, 0);
            capsule.radius = .5f;
            capsule.height = 2;
            go.AddComponent<Rigidbody>();
        }

        static void Shaders()
        {
            // Unity's Shader class has no Register method. There, Shader.Find only returns shaders
            // that ship with the build, so registering names and their property names here has no
            // counterpart in Unity.
            if (Shader.Find("Standard")) return;
            Shader.Register("Standard", "_Color", "_MainTex", "_BumpMap", "_EmissionColor", "_EmissionMap", "_MetallicGlossMap");
            Shader.Register("Unlit/Color", "_Color");
            Shader.Register("Sprites/Default", "_Color", "_MainTex");
            Shader.Register("GUI/Text Shader", "_Color", "_MainTex");
        }

        // The environment tracks are named after the biomes; the rest are the boss and combat
        // tracks the mod looks for.
        static void Music()
        {
            var names = new List<string> { "meadows", "blackforest", "swamp", "mountain", "plains", "mistlands", "ashlands", "deepnorth", "ocean",
                "boss_eikthyr", "boss_gdking", "boss_bonemass", "boss_moder", "boss_goblinking", "boss_seekerqueen", "boss_fader", "boss_frozenking", "combat" };
            foreach (string name in names) Track(name, name, name.StartsWith("boss") || name == "combat");
            Track("event_forest", "The Forest is moving", true);
        }

        static void Track(string name, string clip, bool loop)
        {
            // In Unity, AudioClip.length is read-only and comes from the audio data, so a clip
            // cannot be given a name and a 120 s length through an initializer as it is here.
            MusicMan.instance.m_music.Add(new MusicMan.NamedMusic
            {
                m_name = name,
                m_clips = new[] { new AudioClip { name = clip, length = 120 } },
                m_loop = loop,
                m_ambientMusic = !loop
            });
        }

        static GameObject Item(string name, string label, ItemDrop.ItemData.ItemType type, int maxStack)
        {
            GameObject go = Prefab(name, itemLayer);
            Networked(go, true);
            ItemDrop drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = label;
            drop.m_itemData.m_shared.m_itemType = type;
            drop.m_itemData.m_shared.m_maxStackSize = maxStack;
            go.AddComponent<BoxCollider>().size = Vector3.one * .4f;
            ObjectDB.instance.AddItem(go);
            return go;
        }

        static void Items()
        {
            foreach (string name in new[] { "Stone", "Wood", "BoneFragments", "SurtlingCore" })
                items[name] = Item(name, Label(name), ItemDrop.ItemData.ItemType.Material, 50);
            foreach (StageDefinition stage in StageCatalog.Stages)
                foreach (string name in stage.Materials)
                    if (!items.ContainsKey(name)) items[name] = Item(name, Label(name), ItemDrop.ItemData.ItemType.Material, 50);
            Item("DvergrKey", "Dvergr key", ItemDrop.ItemData.ItemType.Misc, 1);

            GameObject table = Prefab("_HammerPieceTable", 0);
            hammer = table.AddComponent<PieceTable>();
            ItemDrop tool = Item("Hammer", "Hammer", ItemDrop.ItemData.ItemType.Tool, 1).GetComponent<ItemDrop>();
            tool.m_itemData.m_shared.m_useDurability = true;
            tool.m_itemData.m_shared.m_buildPieces = hammer;
        }

        // "BoneFragments" reads "Bone fragments".
        static string Label(string name)
        {
            var text = new System.Text.StringBuilder();
            foreach (char c in name.Replace("_", " "))
            {
                if (char.IsUpper(c) && text.Length > 0 && text[text.Length - 1] != ' ') text.Append(' ').Append(char.ToLower(c));
                else text.Append(c);
            }
            return text.ToString();
        }

        static GameObject Piece(string name, string label, Vector3 size)
        {
            GameObject go = Prefab(name, pieceLayer);
            Networked(go, true);
            Piece piece = go.AddComponent<Piece>();
            piece.m_name = label;
            piece.m_category = "Misc";
            go.AddComponent<WearNTear>();
            Box(go, "model", new Vector3(0, size.y / 2, 0), size, pieceLayer);
            hammer.m_pieces.Add(go);
            return go;
        }

        static void Pieces()
        {
            Piece("piece_workbench", "Workbench", new Vector3(2, 1, 1)).AddComponent<CraftingStation>().m_name = "Workbench";
            Piece("forge", "Forge", new Vector3(2, 1.5f, 1.5f)).AddComponent<CraftingStation>().m_name = "Forge";
            Piece("guard_stone", "Ward", new Vector3(.6f, 1.8f, .6f)).AddComponent<PrivateArea>();
            Piece("piece_chest_wood", "Chest", new Vector3(1.2f, .8f, .8f));
            Piece("stone_wall_4x2", "Stone wall", new Vector3(4, 2, .5f));
            Piece("portal_wood", "Portal", new Vector3(3, 3.5f, .6f));

            // The fire's looks for every fuel level, a heat area and a fire area.
            GameObject fire = Piece("fire_pit", "Campfire", new Vector3(1.5f, .3f, 1.5f));
            Fireplace fireplace = fire.AddComponent<Fireplace>();
            fireplace.m_enabledObject = Flame(fire, "_enabled", 1);
            fireplace.m_enabledObjectLow = Flame(fire, "_enabled_low", .5f);
            fireplace.m_enabledObjectHigh = Flame(fire, "_enabled_high", 1.5f);
            fireplace.m_fullObject = Child(fire, "logs_full", Vector3.zero);
            fireplace.m_halfObject = Child(fire, "logs_half", Vector3.zero);
            fireplace.m_emptyObject = Child(fire, "logs_empty", Vector3.zero);
            fireplace.m_playerBaseObject = Child(fire, "PlayerBase", Vector3.zero);
            Area(fire, "heat", EffectArea.Type.Heat, 3);
            Area(fire, "fire", EffectArea.Type.Fire, .8f);

            // The gate the mod clones: two leaves that the controller's "Open" clip swings open.
            GameObject door = Prefab("dungeon_queen_door", pieceLayer);
            Networked(door, true);
            Door queen = door.AddComponent<Door>();
            queen.m_name = "Sealed door";
            queen.m_keyItem = ObjectDB.instance.GetItemPrefab("DvergrKey").GetComponent<ItemDrop>();
            queen.m_canNotBeClosed = true;
            GameObject left = Child(door, "LeftDoor", new Vector3(-1.1f, 0, 0));
            GameObject right = Child(door, "RightDoor", new Vector3(1.1f, 0, 0));
            Box(left, "leaf", new Vector3(.55f, 2, 0), new Vector3(1.1f, 4, .3f), pieceLayer);
            Box(right, "leaf", new Vector3(-.55f, 2, 0), new Vector3(1.1f, 4, .3f), pieceLayer);
            queen.m_openEnable = Child(door, "Doorway", Vector3.zero);
            queen.m_openEnable.SetActive(false);
            var open = new AnimationClip { name = "Open", length = 4 };
            // Unity's AnimationClip has no AddTurn. Rotations are keyed there through curves on
            // the clip.
            open.AddTurn("LeftDoor", Quaternion.identity, Quaternion.Euler(0, -100, 0));
            open.AddTurn("RightDoor", Quaternion.identity, Quaternion.Euler(0, 100, 0));
            // In Unity, RuntimeAnimatorController.animationClips is read-only, and the class has
            // no AddState. States and their transitions are authored in an animator controller
            // asset, not added by code with a predicate on a parameter.
            var controller = new RuntimeAnimatorController { name = "queen_door", animationClips = new[] { open } };
            controller.AddState("open", "Open", "state", state => state != 0);
            door.AddComponent<Animator>().runtimeAnimatorController = controller;
        }

        static GameObject Flame(GameObject parent, string name, float strength)
        {
            GameObject flame = Child(parent, name, new Vector3(0, .5f, 0));
            flame.AddComponent<Light>().intensity = strength;
            ParticleSystem particles = flame.AddComponent<ParticleSystem>();
            // In Unity, the rate lives on the emission module (emission.rateOverTime) and the
            // particle cap on the main module (main.maxParticles). ParticleSystem has no such
            // properties of its own.
            particles.rateOverTime = 20 * strength;
            particles.maxParticles = 100;
            return flame;
        }

        static void Area(GameObject parent, string name, EffectArea.Type type, float radius)
        {
            GameObject area = Child(parent, name, new Vector3(0, .5f, 0));
            SphereCollider trigger = area.AddComponent<SphereCollider>();
            trigger.radius = radius;
            trigger.isTrigger = true;
            area.AddComponent<EffectArea>().m_type = type;
        }

        static GameObject Creature(string name, string label, float health, GameObject drop)
        {
            GameObject go = Prefab(name, characterLayer);
            Networked(go, true);
            Humanoid character = go.AddComponent<Humanoid>();
            character.m_name = label;
            character.m_health = health;
            go.AddComponent<MonsterAI>();
            go.AddComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = drop, m_amountMin = 1, m_amountMax = 2 });
            Body(go);
            return go;
        }

        // Every creature StageCatalog names: enemies drop the stage's first material, elites the
        // second, bosses the third; a boss's death sets its world key.
        static void Creatures()
        {
            var made = new HashSet<string>();
            for (int s = 0; s < StageCatalog.Stages.Length; s++)
            {
                StageDefinition stage = StageCatalog.Stages[s];
                foreach (string name in stage.Enemies)
                    if (made.Add(name)) Creature(name, Label(name), 80, items[stage.Materials[0]]);
                foreach (string name in stage.Elites)
                    if (made.Add(name)) Creature(name, Label(name), 300, items[stage.Materials[1]]);
                foreach (string name in stage.BossPhases)
                {
                    if (!made.Add(name)) continue;
                    Character boss = Creature(name, Label(name), 1500, items[stage.Materials[2]]).GetComponent<Character>();
                    boss.m_boss = true;
                    boss.m_faction = Character.Faction.Boss;
                    if (name == stage.BossPhases[stage.BossPhases.Length - 1]) boss.m_defeatSetGlobalKey = StageCatalog.WorldDefeatKeys[s];
                }
            }

            // The creature the guardian is cloned from: a melee hit, a fireball that bursts into a
            // fire area, and skeletons it calls up (the host's `summon`).
            GameObject aoe = Prefab("Skeleton_Hildir_aoe", 0);
            Networked(aoe, false);
            Aoe burst = aoe.AddComponent<Aoe>();
            burst.m_radius = 3;
            burst.m_damage.m_fire = 25;
            GameObject fireball = Prefab("Skeleton_Hildir_fireball", 0);
            Networked(fireball, false);
            fireball.AddComponent<Projectile>().m_spawnOnHit = aoe;
            GameObject hildir = Creature("Skeleton_Hildir", "Brenna", 600, items["SurtlingCore"]);
            Humanoid brenna = hildir.GetComponent<Humanoid>();
            brenna.m_boss = true;
            brenna.m_defeatSetGlobalKey = "defeated_brenna";
            brenna.m_attack.m_damage = 40;
            brenna.m_attack.m_attackProjectile = fireball;
            brenna.m_attack.m_spawnOnHit = aoe;
            brenna.m_attack.m_spawnOnHitTerrain = aoe;
        }

        static void Effects()
        {
            // The wisp light's ball: a demister beside its particle force field, a light and particles.
            GameObject ball = Prefab("demister_ball", 0);
            Networked(ball, false);
            GameObject field = Child(ball, "effects", Vector3.zero);
            field.AddComponent<Demister>();
            field.AddComponent<ParticleSystemForceField>().endRange = 10;
            field.AddComponent<Light>().intensity = 1.2f;
            field.AddComponent<ParticleSystem>().rateOverTime = 15;
            ball.AddComponent<SphereCollider>().radius = .2f;
            ball.AddComponent<Rigidbody>();

            GameObject mist = Prefab("vfx_prespawn", 0);
            ParticleSystem particles = mist.AddComponent<ParticleSystem>();
            particles.rateOverTime = 30;
            particles.maxParticles = 300;
            Child(mist, "light", new Vector3(0, 1, 0)).AddComponent<Light>().intensity = 2;
        }

        // The Fader's arena: 28 wall meshes on a ring 33 m out, and ruins, a light and embers
        // inside 24 m.
        static void Location()
        {
            GameObject location = Under("FaderLocation", 0);
            for (int i = 0; i < 28; i++)
            {
                float angle = i * 360f / 28;
                GameObject wall = Box(location, "wall_" + i, Quaternion.Euler(0, angle, 0) * new Vector3(0, 4, 33), new Vector3(7.6f, 8, 1.5f), solidLayer);
                wall.transform.localRotation = Quaternion.Euler(0, angle, 0);
            }
            for (int i = 0; i < 4; i++)
                Box(location, "ruin_" + i, Quaternion.Euler(0, i * 90 + 45, 0) * new Vector3(0, 1.5f, 12), new Vector3(1.5f, 3, 1.5f), solidLayer);
            GameObject brazier = Child(location, "brazier", new Vector3(0, 2, 0));
            brazier.AddComponent<Light>();
            brazier.AddComponent<ParticleSystem>();
            GameObject relic = Child(location, "relic", new Vector3(6, 0, 6));
            Networked(relic, true);
            relic.AddComponent<RandomSpawn>();
            ZoneSystem.instance.m_locations.Add(new ZoneSystem.ZoneLocation
            {
                m_prefabName = "FaderLocation",
                m_prefab = new SoftReference<GameObject>(location),
                m_unique = true,
                m_exteriorRadius = 40
            });
        }
    }
}
