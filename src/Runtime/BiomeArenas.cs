/*
 * Searches the world for flat, undisturbed ground in the biome tied to each stage and reserves the
 * chosen spots. BiomeArenaSearch samples random points in a stage-specific ring, time-sliced so
 * Step can be called repeatedly until it returns a point or runs out of attempts, and tallies why
 * candidates failed. Each candidate passes through BiomeTerrain's generator-based ground test and
 * BiomeArenaPlacement's check that no zone in its footprint is generated yet. Registered sites sit
 * in a static dictionary that a Harmony postfix reads on the server to mark their surroundings as
 * clear areas. BiomeTerrain also offers loaded-terrain helpers for preparing zones and finding
 * standable floor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using DreadRifts.Core;
using HarmonyLib;
using UnityEngine;

namespace DreadRifts.Runtime {
    internal sealed class BiomeArenaSearch {
        /// <summary>
        /// Limit on attempts over the whole life of a search, summed across all Step calls.
        /// </summary>
        public const int MaximumAttempts = 150000;
        readonly System.Random random;
        readonly int stage;
        public readonly Dictionary<string, int> Rejections = new Dictionary<string, int>();

        public int Attempts { get; private set; }
        /// <summary>
        /// Smallest height spread seen among candidates that reached the ground test; stays
        /// infinite if none did.
        /// </summary>
        public float BestHeightRange { get; private set; } = float.PositiveInfinity;
        public bool Exhausted => Attempts >= MaximumAttempts;
        public string Diagnostic => "attempts=" + Attempts + " best_height_range=" + BestHeightRange + " rejected=" + string.Join(",", Rejections.Select(x => x.Key + ":" + x.Value));

        public BiomeArenaSearch(int seed, int stage) {
            this.stage = stage;
            // Seed and stage fix the random sequence, so the same seed and stage try the same
            // candidates in the same order.
            random = new System.Random(seed + stage * 7919);
        }

        void Reject(string reason) {
            Rejections[reason] = Rejections.TryGetValue(reason, out int count) ? count + 1 : 1;
        }

        /// <summary>
        /// Runs attempts until one passes, the millisecond budget elapses or MaximumAttempts is
        /// reached, returning null in the last two cases. State persists between calls, so one
        /// search spreads over many calls and Exhausted tells failure apart from an unfinished
        /// slice.
        /// </summary>
        public Vector3? Step(IEnumerable<ArenaSite> reserved, int budgetMs = 10) {
            Stopwatch watch = Stopwatch.StartNew();
            while (!Exhausted && watch.ElapsedMilliseconds < budgetMs) {
                Attempts++;
                // Ring bounds by stage: inner 500, 800, 2000, 1000, 3200, then 6200; outer 4300,
                // 6000, 7200, then 9650 for stage 3, 7900 for stage 4 and 9650 from stage 5.
                float inner = stage == 0 ? 500 : stage == 1 ? 800 : stage == 2 ? 2000 : stage == 3 ? 1000 : stage == 4 ? 3200 : 6200;
                float outer = stage == 0 ? 4300 : stage == 1 ? 6000 : stage == 2 ? 7200 : stage == 4 ? 7900 : 9650;
                // Interpolating the squared radii and taking the root spreads points evenly over
                // the ring's area. Stage 0 with a draw of 0.5 gives sqrt((250000 + 18490000) / 2)
                // ≈ 3061.
                float distance = Mathf.Sqrt(Mathf.Lerp(inner * inner, outer * outer, (float)random.NextDouble()));
                float angle = (float)random.NextDouble() * Mathf.PI * 2f;
                Vector3 point = new Vector3(Mathf.Sin(angle) * distance, 0f, Mathf.Cos(angle) * distance);
                // Stage 6 only accepts points with z at or below -6500, and stage 7 only z at or
                // above 6500.
                if (stage == 6 && point.z > -6500f || stage == 7 && point.z < 6500f) {
                    Reject("latitude");
                } else if (WorldGenerator.instance.GetBiome(point) != BiomeTerrain.StageBiome(stage)) {
                    Reject("biome");
                } else if (!reserved.Any(x => HorizontalDistance(RiftWire.Vec(x.Origin), point) < 160f)) {
                    // Keeps clear of every placed location by the larger of a fixed gap (180 m for
                    // always-shown or unique locations, 55 m otherwise) and the location's
                    // exterior radius plus 45 m.
                    if (ZoneSystem.instance.m_locationInstances.Values.Any(x => HorizontalDistance(x.m_position, point) < Math.Max(x.m_location.m_iconAlways || x.m_location.m_unique ? 180f : 55f, x.m_location.m_exteriorRadius + 45f))) {
                        Reject("location");
                    } else {
                        bool suitable = BiomeTerrain.SuitableGeneratedGround(point, stage, out float height, out string reason, out float range);
                        // Updated even when the test fails; failures before the range is computed
                        // leave it infinite, so they do not lower the best.
                        BestHeightRange = Math.Min(BestHeightRange, range);
                        if (!suitable) {
                            Reject(reason);
                        } else {
                            point.y = height;
                            if (!BiomeArenaPlacement.IsFreshFootprint(point)) {
                                Reject("generated");
                            } else if (!RiftWire.NetworkObjects().Any(x => x.GetLong("creator", 0L) != 0L && HorizontalDistance(x.GetPosition(), point) < 140f)) {
                                return point;
                            }
                        }
                    }
                }
            }
            return null;
        }

        static float HorizontalDistance(Vector3 a, Vector3 b) {
            return new Vector2(a.x - b.x, a.z - b.z).magnitude;
        }
    }

    internal static class BiomeArenaPlacement {
        static readonly MethodInfo generated = AccessTools.Method(typeof(ZoneSystem), "IsZoneGenerated");
        /// <summary>
        /// Reserved sites keyed by Id; Register overwrites an entry with the same Id and Reset
        /// empties the whole set. Being static, they outlive any single search.
        /// </summary>
        static readonly Dictionary<string, ArenaSite> reservations = new Dictionary<string, ArenaSite>();

        public static void Register(ArenaSite site) {
            reservations[site.Id] = site;
        }

        public static void Reset() {
            reservations.Clear();
        }

        /// <summary>
        /// True only if none of the zones touching the 76 m square around the origin has been
        /// generated, as reported by IsZoneGenerated called through reflection for each zone.
        /// </summary>
        public static bool IsFreshFootprint(Vector3 origin) {
            Vector2s min = ZoneSystem.GetZone(origin - new Vector3(38f, 0f, 38f));
            Vector2s max = ZoneSystem.GetZone(origin + new Vector3(38f, 0f, 38f));
            for (int x = min.x; x <= max.x; x++) {
                for (int y = min.y; y <= max.y; y++) {
                    if ((bool)generated.Invoke(ZoneSystem.instance, new object[] { new Vector2s(x, y) })) return false;
                }
            }
            return true;
        }

        [HarmonyPatch(typeof(ZoneSystem), "InsideClearArea")]
        static class ClearNewFootprints {
            /// <summary>
            /// Acts only on the server and only when the original result was false; a point whose
            /// squared horizontal distance to any reserved origin is within 1444 (38 m squared) is
            /// then reported as inside a clear area.
            /// </summary>
            static void Postfix(Vector3 point, ref bool __result) {
                if (__result || !ZNet.instance || !ZNet.instance.IsServer()) return;
                foreach (ArenaSite site in reservations.Values) {
                    float dx = point.x - site.Origin.X;
                    float dz = point.z - site.Origin.Z;
                    if (dx * dx + dz * dz <= 1444f) {
                        __result = true;
                        return;
                    }
                }
            }
        }
    }

    internal static class BiomeTerrain {
        static readonly MethodInfo poke = AccessTools.Method(typeof(ZoneSystem), "PokeLocalZone");
        static readonly Heightmap.Biome[] biomes = {
            Heightmap.Biome.Meadows,
            Heightmap.Biome.BlackForest,
            Heightmap.Biome.Swamp,
            Heightmap.Biome.Mountain,
            Heightmap.Biome.Plains,
            Heightmap.Biome.Mistlands,
            Heightmap.Biome.AshLands,
            Heightmap.Biome.DeepNorth
        };

        public static Heightmap.Biome StageBiome(int stage) {
            // Stages 0 to 7 map in order onto the eight biomes above; any other stage throws.
            if (stage < 0 || stage >= biomes.Length) throw new ArgumentOutOfRangeException(nameof(stage));
            return biomes[stage];
        }

        public static bool Finite(Vector3 point) {
            return !float.IsNaN(point.x) && !float.IsNaN(point.y) && !float.IsNaN(point.z) && !float.IsInfinity(point.x) && !float.IsInfinity(point.y) && !float.IsInfinity(point.z);
        }

        /// <summary>
        /// Pokes every zone touching the square of the given radius and returns true only once all
        /// are loaded and no heightmap rebuild is queued there, so it can be polled until ready.
        /// Returns false at once if the zone system or heightmap builder is absent.
        /// </summary>
        public static bool Prepare(Vector3 origin, float radius = 40f) {
            if (!ZoneSystem.instance || HeightmapBuilder.instance == null) return false;
            Vector2s min = ZoneSystem.GetZone(origin - new Vector3(radius, 0f, radius));
            Vector2s max = ZoneSystem.GetZone(origin + new Vector3(radius, 0f, radius));
            bool loaded = true;
            for (int x = min.x; x <= max.x; x++) {
                for (int y = min.y; y <= max.y; y++) {
                    Vector2s zone = new Vector2s(x, y);
                    poke.Invoke(ZoneSystem.instance, new object[] { zone });
                    loaded &= ZoneSystem.instance.IsZoneLoaded(zone);
                }
            }
            return loaded && !Heightmap.HaveQueuedRebuild(origin, radius);
        }

        /// <summary>
        /// The ray starts 3 m above the heightmap height and reaches 6 m down on the terrain layer.
        /// The hit needs a normal Y of at least 0.88 (about 28 degrees from flat), must lie more
        /// than 0.5 m above water level and must not be on lava.
        /// </summary>
        public static bool TryFloor(Vector3 point, out Vector3 floor, bool checkObstacles = true) {
            floor = Vector3.zero;
            Heightmap heightmap = Heightmap.FindHeightmap(point);
            if (!heightmap || !ZoneSystem.instance.IsZoneLoaded(point) || !heightmap.GetWorldHeight(point, out float height)) return false;
            if (!Physics.Raycast(new Vector3(point.x, height + 3f, point.z), Vector3.down, out RaycastHit hit, 6f, LayerMask.GetMask("terrain"), QueryTriggerInteraction.Ignore) || hit.normal.y < 0.88f) return false;
            if (hit.point.y <= ZoneSystem.instance.m_waterLevel + 0.5f || heightmap.IsLava(hit.point, 0.6f)) return false;
            if (checkObstacles) {
                // Any collider in a 0.4 m capsule from 0.5 to 2.1 m above the floor blocks the
                // spot, unless it belongs to a character or an item drop.
                Collider[] colliders = Physics.OverlapCapsule(hit.point + Vector3.up * 0.5f, hit.point + Vector3.up * 2.1f, 0.4f, -1, QueryTriggerInteraction.Ignore);
                if (colliders.Any(collider => collider && !collider.GetComponentInParent<Character>() && !collider.GetComponentInParent<ItemDrop>())) return false;
            }
            floor = hit.point;
            return true;
        }

        /// <summary>
        /// Points that fail TryFloor are dropped, so the list may be short or empty.
        /// </summary>
        public static List<Vector3> FloorSamples(Vector3 origin, float radius, float spacing) {
            List<Vector3> samples = new List<Vector3>();
            for (float x = -radius; x <= radius; x += spacing) {
                for (float z = -radius; z <= radius; z += spacing) {
                    if (x * x + z * z <= radius * radius && TryFloor(origin + new Vector3(x, 0f, z), out Vector3 floor, true)) samples.Add(floor);
                }
            }
            return samples;
        }

        /// <summary>
        /// Works from world-generator data alone, so untouched zones can be judged. Samples a 4 m
        /// grid within 36 m of the origin (1296 = 36 squared). A sample outside the stage biome,
        /// one on stage 6 with lava mask alpha above 0.45, or one at or below the water limit fails
        /// the test at once.
        /// </summary>
        public static bool SuitableGeneratedGround(Vector3 origin, int stage, out float averageHeight, out string reason, out float range) {
            averageHeight = 0f;
            reason = "";
            range = float.PositiveInfinity;
            Heightmap.Biome biome = StageBiome(stage);
            float lowest = float.MaxValue;
            float highest = float.MinValue;
            for (float x = -36f; x <= 36f; x += 4f) {
                for (float z = -36f; z <= 36f; z += 4f) {
                    if (x * x + z * z > 1296f) continue;
                    Vector3 sample = origin + new Vector3(x, 0f, z);
                    if (WorldGenerator.instance.GetBiome(sample) != biome) {
                        reason = "biome_edge";
                        return false;
                    }
                    float height = WorldGenerator.instance.GetHeight(sample.x, sample.z, out Color mask);
                    if (stage == 6 && mask.a > 0.45f) {
                        reason = "lava";
                        return false;
                    }
                    // For stage 2 the limit is 5 m below water level; for every other stage it is
                    // 1 m above it.
                    if (float.IsNaN(height) || float.IsInfinity(height) || height <= ZoneSystem.instance.m_waterLevel - (stage == 2 ? 5f : -1f)) {
                        reason = "water";
                        return false;
                    }
                    lowest = Mathf.Min(lowest, height);
                    highest = Mathf.Max(highest, height);
                }
            }
            range = highest - lowest;
            // The height is the midpoint, raised to at least 1.5 m above water. With water at 20,
            // lowest 30 and highest 44, the average is 37 and the largest deviation of 7 passes;
            // with highest 46 the average is 38, the deviation of 8 exceeds 7.5 and the reason is
            // slope.
            averageHeight = Math.Max(ZoneSystem.instance.m_waterLevel + 1.5f, (highest + lowest) * 0.5f);
            if (Math.Max(highest - averageHeight, averageHeight - lowest) > 7.5f) {
                reason = "slope";
                return false;
            }
            return true;
        }
    }
}
