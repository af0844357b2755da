/*
 * Stops attacks by arena guardians from damaging buildings or altering the ground. A guardian is
 * recognised from its attacker ZDO: the guardian prefab hash plus a non-empty dr_gate value.
 * Building damage from a guardian is skipped, and area effects it owns lose prop, terrain and lava
 * effects. Its projectiles are tagged so that, while their hit runs, a per-thread counter marks
 * every guardian check and every new area effect as guardian-caused.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace DreadRifts.Runtime {
    internal static class GuardianProtection {
        /// <summary>
        /// Nonzero only during OnHit of a tagged projectile; ThreadStatic keeps a separate count
        /// per thread.
        /// </summary>
        [ThreadStatic] static int guardianImpact;

        internal static bool IsGuardian(HitData hit) {
            if (guardianImpact > 0) return true;
            if (hit == null || ZDOMan.instance == null || hit.m_attacker.IsNone()) return false;
            ZDO zdo = ZDOMan.instance.GetZDO(hit.m_attacker);
            return zdo != null && zdo.GetPrefab() == RiftAssets.Guardian.GetStableHashCode() && zdo.GetString("dr_gate", "").Length > 0;
        }

        static void ProtectArea(Aoe area) {
            area.m_hitProps = false;
            area.m_hitTerrain = false;
            area.m_spawnOnHitTerrain = null;
            area.m_groundLavaValue = -1f;
        }

        [HarmonyPatch(typeof(WearNTear), "Damage")]
        static class BuildingHit {
            static bool Prefix(HitData hit) {
                return !IsGuardian(hit);
            }
        }

        [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
        static class BuildingOwnerHit {
            static bool Prefix(HitData hit) {
                return !IsGuardian(hit);
            }
        }

        [HarmonyPatch(typeof(Aoe), "Setup")]
        static class GuardianAreaDamage {
            static void Postfix(Aoe __instance, Character owner) {
                // An ownerless area effect is checked only during a guardian projectile's hit,
                // where the counter makes IsGuardian true.
                if (!owner && guardianImpact == 0) return;
                HitData hit = new HitData();
                hit.SetAttacker(owner);
                if (!IsGuardian(hit)) return;
                ProtectArea(__instance);
            }
        }

        sealed class GuardianProjectile : MonoBehaviour {
        }

        [HarmonyPatch(typeof(Projectile), "Setup")]
        static class MarkProjectile {
            static void Postfix(Projectile __instance, Character owner) {
                HitData hit = new HitData();
                hit.SetAttacker(owner);
                if (IsGuardian(hit) && !__instance.GetComponent<GuardianProjectile>()) {
                    __instance.gameObject.AddComponent<GuardianProjectile>();
                }
            }
        }

        [HarmonyPatch(typeof(Projectile), "OnHit")]
        static class ProjectileImpact {
            static void Prefix(Projectile __instance, out bool __state) {
                __state = __instance.GetComponent<GuardianProjectile>();
                if (__state) guardianImpact++;
            }

            /// <summary>
            /// Runs even when OnHit throws, so the counter returns to its previous value; the
            /// exception is passed on unchanged.
            /// </summary>
            static Exception Finalizer(Exception __exception, bool __state) {
                if (__state) guardianImpact--;
                return __exception;
            }
        }

        [HarmonyPatch(typeof(Aoe), "Awake")]
        static class ImpactArea {
            static void Postfix(Aoe __instance) {
                if (guardianImpact > 0) ProtectArea(__instance);
            }
        }
    }
}
