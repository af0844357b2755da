/*
 * Flattens the ground under an arena site and reports whether it is level. Ensure first prepares
 * the biome terrain around the origin. On the server it then finds every heightmap within 38
 * units, resolves each one's terrain compiler and claims it by writing the site id into the
 * compiler's ZDO. It then applies a smoothing pass on first claim and a levelling pass every time.
 * IsLevel samples floor heights over a disc, and CheckpointLevel checks that a ready site's
 * checkpoint sits just above the floor. A Harmony postfix keeps the native area-ready check false
 * near a pending client checkpoint until the arena is ready.
 */
using System;
using System.Linq;
using System.Reflection;
using DreadRifts.Core;
using HarmonyLib;
using UnityEngine;

namespace DreadRifts.Runtime
{
    internal static class NativeArenaGround
    {
        /// <summary>
        /// ZDO string key that holds the id of the site that claimed a terrain compiler; an empty
        /// value means unclaimed.
        /// </summary>
        private const string Marker = "dr_arena_ground";
        /// <summary>
        /// Both methods are resolved once by reflection: DoOperation takes a position, a zero
        /// vector and operation settings, and CreateObject spawns the instance for a ZDO.
        /// </summary>
        private static readonly MethodInfo operation = AccessTools.Method(typeof(TerrainComp), "DoOperation");
        private static readonly MethodInfo createObject = AccessTools.Method(typeof(ZNetScene), "CreateObject");

        public static bool Ensure(ArenaSite site)
        {
            var origin = RiftWire.Vec(site.Origin);
            // The 40-unit preparation radius covers the 38-unit heightmap search below; if
            // preparation fails the floor cannot be sampled yet, so the call reports not ready.
            if (!BiomeTerrain.Prepare(origin, 40f)) return false;
            var ready = IsLevel(origin) && CheckpointLevel(site);
            // Clients never edit terrain; they only report the readiness measured from the current
            // ground.
            if (!ZNet.instance.IsServer()) return ready;
            var maps = new System.Collections.Generic.List<Heightmap>();
            Heightmap.FindHeightmap(origin, 38f, maps);
            foreach (var map in maps)
            {
                var terrain = TerrainComp.FindTerrainCompiler(map.transform.position);
                if (!terrain)
                {
                    // Jotunn snapshots native terrain compilers when they load; server
                    // restart can leave the physical object indexed but temporarily absent
                    // from that cache. Resolve the exact native ZDO/instance and let the
                    // native component restore its own transient references.
                    var prefab = map.m_terrainCompilerPrefab.name.GetStableHashCode();
                    // The compiler ZDO is matched by prefab hash and a position within 1 unit of
                    // the heightmap's own position.
                    var zdo = RiftWire.NetworkObjects().FirstOrDefault(z =>
                        z.GetPrefab() == prefab && Vector3.Distance(z.GetPosition(), map.transform.position) < 1f);
                    if (zdo != null)
                    {
                        var instance = ZNetScene.instance.FindInstance(zdo);
                        // A ZDO with no live instance gets one spawned through the reflected
                        // CreateObject, so the component can be read from it.
                        var go = instance ? instance.gameObject : (GameObject)createObject.Invoke(ZNetScene.instance, new object[] { zdo });
                        terrain = go ? go.GetComponent<TerrainComp>() : null;
                    }
                    else terrain = map.GetAndCreateTerrainCompiler();
                }
                if (!terrain) return false;
                var view = terrain.GetComponent<ZNetView>();
                if (!view || !view.IsValid()) return false;
                var owner = view.GetZDO().GetString(Marker, "");
                // Already claimed by this site and already level: skipping avoids reapplying
                // terrain operations on every call.
                if (owner == site.Id && ready) continue;
                // A marker from a different site means another arena owns this ground, so the call
                // throws rather than flattening over it.
                if (owner.Length > 0 && owner != site.Id) throw new InvalidOperationException("Участок уже занят другой ареной.");
                view.ClaimOwnership();
                // Terrain edits need network ownership; if the claim has not taken effect, the
                // call returns false so a later call can retry.
                if (!view.IsOwner()) return false;
                // Smoothing with radius 38 runs only when this site has not yet claimed the
                // compiler; later calls only re-level.
                if (owner != site.Id)
                {
                    operation.Invoke(terrain, new object[] {
                        origin, Vector3.zero,
                        new TerrainOp.Settings { m_smooth = true, m_smoothRadius = 38f, m_smoothPower = 3f,
                            m_square = false, m_paintCleared = false }
                    });
                    map.Poke(0, false);
                }
                // The 32-unit levelling radius is larger than the 24-unit disc that IsLevel
                // samples, so every sample point falls on levelled ground.
                operation.Invoke(terrain, new object[] {
                    origin, Vector3.zero,
                    new TerrainOp.Settings { m_level = true, m_levelRadius = 32f, m_square = false,
                        m_paintCleared = false }
                });
                map.Poke(0, false);
                // The marker is written after both operations, which lets the ready check on later
                // calls skip this compiler.
                view.GetZDO().Set(Marker, site.Id);
            }

            // Physics.SyncTransforms pushes the changed colliders into the physics scene so the
            // floor probes in IsLevel measure the new ground.
            Physics.SyncTransforms();
            return IsLevel(origin) && CheckpointLevel(site);
        }

        private static bool CheckpointLevel(ArenaSite site)
        {
            // A site that is not ready, or that has no checkpoint, places no demand on the
            // checkpoint's height.
            if (!site.Ready || site.Checkpoint == null) return true;
            var point = RiftWire.Vec(site.Checkpoint);
            // The checkpoint is expected 1.2 units above the floor; with a floor at y 10 it passes
            // for a checkpoint y strictly between 10.2 and 12.2.
            return BiomeTerrain.TryFloor(point, out var actual, checkObstacles: false)
                && Mathf.Abs(actual.y + 1.2f - point.y) < 1f;
        }

        /// Native ZNetScene waits for Heightmap, which has a broader radius than the
        /// physical terrain collider. Hold the native teleport until our flat pad exists.
        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.IsAreaReady))]
        private static class HoldNativeTeleportUntilGroundLoads
        {
            /// <summary>
            /// __0 is the position being checked; the postfix can only turn a true result into
            /// false, and only within 80 units of the client's checkpoint.
            /// </summary>
            private static void Postfix(Vector3 __0, ref bool __result)
            {
                var client = Plugin.Instance?.Client;
                if (__result && client != null && client.InTrial && client.Run.HasCheckpoint
                    && !client.ArenaReady && Vector3.Distance(__0, RiftWire.Vec(client.Run.Checkpoint)) < 80f)
                    __result = false;
            }
        }

        public static bool IsLevel(Vector3 origin)
        {
            // Samples a 4-unit grid from -24 to 24, keeping points within radius 24 (576 is 24
            // squared): (16,16) gives 512 and is kept, while (20,16) gives 656 and is skipped. Any
            // missing floor, or any floor more than 0.35 from the origin's height, fails the
            // check.
            for (var x = -24; x <= 24; x += 4)
            for (var z = -24; z <= 24; z += 4)
            {
                if (x * x + z * z > 576) continue;
                if (!BiomeTerrain.TryFloor(origin + new Vector3(x, 0f, z), out var floor, checkObstacles: false)) return false;
                if (Math.Abs(floor.y - origin.y) > 0.35f) return false;
            }
            return true;
        }
    }
}
