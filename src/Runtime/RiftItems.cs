/*
 * Builds the rift gate's visible shell from an embedded binary mesh resource. It creates one child
 * object per named object and one surface per sub-mesh, and assembles each surface's material at
 * runtime from a loaded shader that exposes the needed PBR properties. Materials and textures are
 * cached by name in static dictionaries, so each one is built at most once per process. The file
 * also holds serializable receipt records, a quick-loot filter that picks material and trophy
 * stacks from the player's inventories, and a component that scales child particle emission and
 * light brightness by the configured effects intensity.
 */
using BepInEx;
using BepInEx.Bootstrap;
using DreadRifts.Core;
using HarmonyLib;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Serialization;
using UnityEngine;

namespace DreadRifts.Runtime
{
    [Serializable]
    public sealed class ItemReceipt
    {
        public bool Completed;
        public string World = "";
        public string Run = "";
        public string Id = "";
    }

    [Serializable]
    public sealed class ReceiptBook
    {
        /// <summary>
        /// Starts as an empty list, so a fresh book can be appended to without a null check.
        /// </summary>
        public List<ItemReceipt> Items = new List<ItemReceipt>();
    }
    internal static class RiftGateModel
    {
        /// <summary>
        /// Keyed by the material name read from the mesh file; entries are never removed, so
        /// repeated Attach calls share the same Material instances.
        /// </summary>
        private static readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();
        /// <summary>
        /// Keyed by resource file name only, so the linear and normal flags of the first request
        /// for a name decide how that texture is built for every later caller.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Throws rather than returning null, so a missing embedded file stops loading at once
        /// instead of surfacing later as a null stream.
        /// </summary>
        private static Stream Resource(string name)
        {
            return typeof(RiftGateModel).Assembly.GetManifestResourceStream("DreadRifts.Gate." + name)
                ?? throw new InvalidDataException("Missing gate resource: " + name);
        }
        /// <summary>
        /// Reads a length-prefixed string: a 32-bit byte count followed by that many UTF-8 bytes.
        /// </summary>
        private static string ReadName(BinaryReader reader)
        {
            int count = reader.ReadInt32(); byte[] raw = reader.ReadBytes(count);
            return Encoding.UTF8.GetString(raw);
        }
        /// <summary>
        /// Reads three consecutive floats in x, y, z order.
        /// </summary>
        private static Vector3 Vector(BinaryReader reader) => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        /// <summary>
        /// Expects a header tag and version 1, then an object count. Each object has a name and a
        /// sub-mesh count, and each sub-mesh has a material name, vertex count, index count, vertex
        /// records and 32-bit indices. A vertex record holds eight floats (position, normal, uv),
        /// so a sub-mesh with 4 vertices and 6 indices takes 4*32 + 6*4 = 152 bytes after its
        /// counts.
        /// </summary>
        internal static void Attach(GameObject gate)
        {
            // Parenting with worldPositionStays false keeps the mesh coordinates local to the
            // gate.
            GameObject shell = new GameObject("DreadRifts_GateShell"); shell.transform.SetParent(gate.transform, false);
            // NameToLayer returns -1 when the layer does not exist, which is why surfaces fall
            // back to the gate's own layer.
            int layer = LayerMask.NameToLayer("piece");
            using (BinaryReader reader = new BinaryReader(Resource("gate.mesh")))
            {
                // The || short-circuits, so the version integer is only read when the tag matches.
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "DRGM" || reader.ReadInt32() != 1)
                    throw new InvalidDataException("Unsupported gate mesh.");
                int objects = reader.ReadInt32();
                for (int i = 0; i < objects; i++)
                {
                    string objectName = ReadName(reader); int meshCount = reader.ReadInt32();
                    GameObject obj = new GameObject(objectName); obj.transform.SetParent(shell.transform, false);
                    for (int j = 0; j < meshCount; j++)
                    {
                        string materialName = ReadName(reader);
                        int vertexCount = reader.ReadInt32(), indexCount = reader.ReadInt32();
                        Vector3[] vertices = new Vector3[vertexCount], normals = new Vector3[vertexCount];
                        Vector2[] uvs = new Vector2[vertexCount];
                        for (int vertex = 0; vertex < vertexCount; vertex++)
                        {
                            vertices[vertex] = Vector(reader); normals[vertex] = Vector(reader);
                            uvs[vertex] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                        }
                        int[] indices = new int[indexCount];
                        for (int index = 0; index < indexCount; index++) indices[index] = reader.ReadInt32();
                        // A 32-bit index format lets a sub-mesh exceed the 65535-vertex limit of
                        // the default 16-bit format.
                        Mesh mesh = new Mesh { name = objectName + "_" + j, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
                        // Vertices are assigned before triangles because Unity checks the indices
                        // against the current vertex count.
                        mesh.vertices = vertices; mesh.normals = normals; mesh.uv = uvs; mesh.triangles = indices;
                        // Tangents are computed from the normals and uvs already set, and
                        // normal-mapped shading needs them.
                        mesh.RecalculateBounds(); mesh.RecalculateTangents();
                        GameObject surface = new GameObject("Surface_" + j); surface.transform.SetParent(obj.transform, false);
                        surface.layer = layer >= 0 ? layer : gate.layer; surface.AddComponent<MeshFilter>().sharedMesh = mesh;
                        MeshRenderer renderer = surface.AddComponent<MeshRenderer>();
                        renderer.sharedMaterial = MaterialFor(materialName);
                        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                        // Only these named structural parts get colliders, which reuse the render
                        // mesh; every other object is visual only.
                        if (objectName == "DR_Shell_Stone" || objectName == "DR_RearWall" || objectName == "DR_InteriorStone" || objectName == "DR_BackClosure" || objectName == "DR_DoorPockets")
                            surface.AddComponent<MeshCollider>().sharedMesh = mesh;
                    }
                }
                // Leftover bytes after the declared objects mean the counts do not match the file,
                // so the file is rejected.
                if (reader.BaseStream.Position != reader.BaseStream.Length) throw new InvalidDataException("Trailing gate mesh data.");
            }
        }
        private static Texture2D Texture(string name, bool linear = false, bool normal = false)
        {
            if (textures.TryGetValue(name, out Texture2D result)) return result;
            byte[] bytes; using (Stream stream = Resource(name)) using (MemoryStream memory = new MemoryStream()) { stream.CopyTo(memory); bytes = memory.ToArray(); }
            // The 2x2 size is a placeholder that LoadImage replaces with the image's real size; a
            // mip chain is requested, and data maps pass linear to skip sRGB conversion.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) { name = name, wrapMode = TextureWrapMode.Repeat, anisoLevel = 4 };
            if (!AssetUtils.LoadImage(texture, bytes)) throw new InvalidDataException("Invalid gate texture: " + name);
            if (normal)
            {
                Color[] pixels = texture.GetPixels();
                // Repacks a normal map with X in alpha and Y in green and sets red and blue to 1.
                // This is the packed layout that Unity's normal decoding reads.
                for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color(1f, pixels[i].g, 1f, pixels[i].r);
                // Regenerates mipmaps from the repacked pixels while keeping the texture readable.
                texture.SetPixels(pixels); texture.Apply(true, false);
            }
            textures.Add(name, texture); return texture;
        }
        /// <summary>
        /// Returns null on a headless server, where there is nothing to render, so surfaces built
        /// there get no material.
        /// </summary>
        private static Material MaterialFor(string name)
        {
            if (GUIManager.IsHeadless()) return null;
            if (materials.TryGetValue(name, out Material existing)) return existing;
            // The return values are unused. These lookups run before the shader scan so that the
            // shaders used by those prefabs can be among the loaded ones.
            PrefabManager.Instance.GetPrefab("stone_wall_4x2"); PrefabManager.Instance.GetPrefab("portal_wood");
            Shader[] shaders = Resources.FindObjectsOfTypeAll<Shader>();
            // Keeps only supported shaders that have all four map properties. The stable OrderBy
            // prefers a shader named exactly Standard, then any name containing Standard, and
            // keeps scan order among ties.
            Shader shader = shaders.Where(x => x && x.isSupported && x.FindPropertyIndex("_MainTex") >= 0 && x.FindPropertyIndex("_BumpMap") >= 0 && x.FindPropertyIndex("_EmissionColor") >= 0 && x.FindPropertyIndex("_MetallicGlossMap") >= 0)
                .OrderBy(x => x.name == "Standard" ? 0 : x.name.Contains("Standard") ? 1 : 2).FirstOrDefault();
            if (!shader) throw new InvalidOperationException("No loaded native PBR shader supports the gate maps. Loaded: " + string.Join(",", shaders.Select(x => x.name)));
            Material material = new Material(shader) { name = name, color = Color.white };
            // Forces the opaque setup: mode 0, One/Zero blending, depth writes on, alpha keywords
            // off and the geometry render queue 2000.
            material.SetFloat("_Mode", 0f); material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One); material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
            // The shader choice is logged only for the first material created.
            material.SetInt("_ZWrite", 1); material.DisableKeyword("_ALPHATEST_ON"); material.DisableKeyword("_ALPHABLEND_ON"); material.DisableKeyword("_ALPHAPREMULTIPLY_ON"); material.renderQueue = 2000; if (materials.Count == 0) Plugin.Instance.LogInfo("Gate material uses " + shader.name);
            // Emission defaults to black; only the emissive branches below override it.
            if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.black);
            material.SetFloat("_Glossiness", .12f);
            if (name == "DR_Basalt_PBR" || name == "DR_Bronze_PBR")
            {
                // Bronze gets metallic 0.82 and basalt 0.
                string asset = name == "DR_Basalt_PBR" ? "Basalt" : "Bronze"; float metal = asset == "Bronze" ? .82f : 0f;
                material.mainTexture = Texture("DR_" + asset + "_BaseColor.png");
                material.SetTexture("_BumpMap", Texture("DR_" + asset + "_Normal.png", true, true)); material.EnableKeyword("_NORMALMAP"); material.SetFloat("_BumpScale", 1f);
                Texture2D rough = Texture("DR_" + asset + "_Roughness.png", true);
                // Builds a metallic-gloss map with RGB set to the constant metallic value and
                // alpha set to 1 minus roughness. For example, bronze with roughness red 0.3 gives
                // (0.82, 0.82, 0.82, 0.7).
                Color[] pixels = rough.GetPixels(); for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color(metal, metal, metal, 1f - pixels[i].r);
                Texture2D map = new Texture2D(rough.width, rough.height, TextureFormat.RGBA32, true, true) { name = "DR_" + asset + "_MetallicGloss" };
                // Apply(true, true) builds mipmaps and then drops the CPU copy, since the map is
                // never read back.
                map.SetPixels(pixels); map.Apply(true, true); material.SetTexture("_MetallicGlossMap", map); material.EnableKeyword("_METALLICGLOSSMAP");
                material.SetFloat("_GlossMapScale", 1f); material.SetFloat("_Metallic", metal);
            }
            else if (name == "DR_EmeraldInlay" || name == "DR_RiftViolet")
            {
                // Multiplying the color by 3.2 pushes emission past 1 for a bloom-range value; for
                // the emerald inlay, green becomes 0.62*3.2 = 1.984.
                Color color = name == "DR_EmeraldInlay" ? new Color(.08f, .62f, .2f) : new Color(.2f, .015f, .58f);
                material.color = color; material.SetColor("_EmissionColor", color * 3.2f); material.EnableKeyword("_EMISSION");
            }
            else if (name == "DR_Rift_PBR")
            {
                // The near-black base color leaves almost all of the visible color to the emission
                // map.
                material.color = new Color(.0002f, .0005f, .0003f); material.SetTexture("_EmissionMap", Texture("DR_Rift_Emission.png")); material.SetColor("_EmissionColor", Color.white * 1.25f); material.EnableKeyword("_EMISSION"); material.SetFloat("_Glossiness", 0f);
            }
            else if (name == "DR_InteriorBronze")
            {
                material.color = new Color(.085f, .042f, .014f); material.SetFloat("_Metallic", .78f); material.SetFloat("_Glossiness", .42f);
            }
            else material.color = name == "DR_BackClosureMortar" ? new Color(.017f, .023f, .024f) : new Color(.013f, .023f, .019f);
            materials.Add(name, material); return material;
        }
        /// <summary>
        /// A headless instance skips the embedded icon and renders the gate directly. Otherwise an
        /// embedded icon is used when present, and the fallback is a render at 8 degrees pitch and
        /// -22 degrees yaw.
        /// </summary>
        internal static Sprite Icon(GameObject gate)
        {
            if (GUIManager.IsHeadless()) return RenderManager.Instance.Render(gate);
            if (typeof(RiftGateModel).Assembly.GetManifestResourceInfo("DreadRifts.Gate.DreadRifts_GateIcon.png") != null)
            {
                // Clamp is set on the cached texture so sprite edges do not sample the opposite
                // border.
                Texture2D icon = Texture("DreadRifts_GateIcon.png"); icon.wrapMode = TextureWrapMode.Clamp;
                return Sprite.Create(icon, new Rect(0, 0, icon.width, icon.height), new Vector2(.5f, .5f), 100f);
            }
            return RenderManager.Instance.Render(gate, Quaternion.Euler(8, -22, 0));
        }
    }
    /// <summary>
    /// Candidates fills only Inventory and Item; Payload stays null there.
    /// </summary>
    internal sealed class LootStack { public Inventory Inventory; public ItemDrop.ItemData Item; public ItemPayload Payload; }
    internal static class QuickLoot
    {
        /// <summary>
        /// Rejects missing data, empty stacks, stacks without a drop prefab, equipped items, quest
        /// items and gate keys. It also rejects the top row (y == 0) of the player's own inventory,
        /// which Valheim uses as the hotbar. Of the rest, only materials and trophies qualify.
        /// </summary>
        public static bool Eligible(Player player, Inventory inventory, ItemDrop.ItemData item)
        {
            if (!player || inventory == null || item?.m_shared == null || !item.m_dropPrefab || item.m_stack <= 0 || item.m_equipped
                || item.m_shared.m_questItem || RiftAssets.IsGateKey(item)) return false;
            if (inventory == player.GetInventory() && item.m_gridPos.y == 0) return false;
            return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Material || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy;
        }
        public static LootStack[] Candidates(Player player)
        {
            if (!player) return new LootStack[0];
            // Because of the short-circuit &&, an item enters seen only once it passes Eligible.
            // An item reachable through two inventories is listed once, under the first inventory
            // that yields it.
            HashSet<ItemDrop.ItemData> seen = new HashSet<ItemDrop.ItemData>();
            return InventoryCompatibility.GetInventories(player).SelectMany(inventory => inventory.GetAllItems()
                .Where(item => Eligible(player, inventory, item) && seen.Add(item))
                .Select(item => new LootStack { Inventory = inventory, Item = item })).ToArray();
        }
    }
    internal sealed class RiftEffects : MonoBehaviour
    {
        /// <summary>
        /// Stores the original emission rates and particle cap so scaling always starts from the
        /// baseline instead of compounding on earlier changes.
        /// </summary>
        private sealed class Particle { public ParticleSystem System; public float TimeRate, DistanceRate; public int Maximum; }
        private Particle[] particles;
        private Light[] lights;
        private float[] brightness;
        private float previous = float.NaN;
        private void Start()
        {
            // Child systems under ArenaPortals are excluded, and inactive children are included so
            // they scale correctly once enabled.
            particles = GetComponentsInChildren<ParticleSystem>(true).Where(x => !x.GetComponentInParent<ArenaPortals>()).Select(x => new Particle
            {
                System = x, TimeRate = x.emission.rateOverTimeMultiplier,
                DistanceRate = x.emission.rateOverDistanceMultiplier, Maximum = x.main.maxParticles
            }).ToArray();
            lights = GetComponentsInChildren<Light>(true).Where(x => !x.GetComponentInParent<ArenaPortals>() && !x.GetComponentInParent<ArenaTransition>()).ToArray();
            brightness = lights.Select(x => x.intensity).ToArray();
            // Runs the first scaling immediately rather than waiting for the first frame.
            Update();
        }
        private void Update()
        {
            // particles is null until Start has run.
            if (particles == null || !Plugin.Instance) return;
            float level = Plugin.Instance.EffectsIntensity.Value;
            // previous starts as NaN, which never compares as approximately equal, so the first
            // call always applies. After that, work happens only when the setting changes.
            if (Mathf.Approximately(level, previous)) return;
            previous = level;
            foreach (Particle particle in particles) if (particle.System)
                {
                    var emission = particle.System.emission;
                    emission.rateOverTimeMultiplier = particle.TimeRate * level;
                    emission.rateOverDistanceMultiplier = particle.DistanceRate * level;
                    var main = particle.System.main;
                    // A cap of 1000 at level 0.5 becomes 500; emission rates scale the same way,
                    // so 40 per second becomes 20.
                    main.maxParticles = Mathf.RoundToInt(particle.Maximum * level);
                    // At zero the live particles are removed too, not just the new emission.
                    if (level == 0f) particle.System.Clear();
                }
            for (int i = 0; i < lights.Length; i++) if (lights[i]) lights[i].intensity = brightness[i] * level;
        }
    }
}
