/*
 * Runs on each gate on the local client. It polls for the player stepping into an entry box behind
 * the door, warns nearby players that the guardian is waking, and reports sightings of the gate.
 * Entry needs three things in turn: the gate's animator resting in an "open" tagged state, a key
 * bound to this gate, and ward access. Only then does it call Client.EnterInside. Harmony prefixes
 * on Door.Interact, GetHoverText and UseItem replace the vanilla behaviour only for doors that
 * carry this component. Each repeated action is throttled by timestamps in unscaled time.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace DreadRifts.Runtime;

internal sealed class RiftGate : MonoBehaviour
{
    private ZNetView view;
    /// <summary>
    /// Each field holds the Time.unscaledTime before which the matching action is skipped.
    /// </summary>
    private float nextCheck, nextEntryCheck, nextAttempt, nextKeyWarning;
    /// <summary>
    /// The last guardian wake time already announced, so each wake is announced only once.
    /// </summary>
    private long warnedAt;

    private void Awake() => view = GetComponent<ZNetView>();

    /// <summary>
    /// Matches gates by ZDO identity. When no such gate is loaded it counts as open. A gate still
    /// in an animator transition on layer 0 counts as closed.
    /// </summary>
    public static bool HasOpened(string gateId)
    {
        RiftGate gate = FindObjectsByType<RiftGate>(FindObjectsSortMode.None)
            .FirstOrDefault(x => x.view && x.view.IsValid() &&
                                 RiftWire.GateIdentity(x.view.GetZDO()) == gateId);
        if (!gate) return true;
        Animator animator = gate.GetComponentInChildren<Animator>();
        return animator && !animator.IsInTransition(0) &&
               animator.GetCurrentAnimatorStateInfo(0).IsTag("open");
    }

    private void Update()
    {
        // The entry check runs every 0.15 s, before the view and player guards below, because
        // CheckEntry makes its own checks. The rest of Update runs every 5 s.
        if (Time.unscaledTime >= nextEntryCheck)
        {
            nextEntryCheck = Time.unscaledTime + 0.15f;
            CheckEntry();
        }
        if (Time.unscaledTime < nextCheck || !view || !view.IsValid() || !Player.m_localPlayer) return;
        nextCheck = Time.unscaledTime + 5f;
        // Only nearby players are warned that the guardian is waking.
        if (Vector3.Distance(Player.m_localPlayer.transform.position, transform.position) < 25f)
        {
            long at = view.GetZDO().GetLong("dr_guardian_at", 0L);
            // A stored time later than RiftWire.Now means the guardian is still due to appear.
            if (at > RiftWire.Now && at != warnedAt)
            {
                warnedAt = at;
                Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                    "Врата пробуждаются. Приготовьтесь: выходит хранитель!");
            }
            // Sent every 5 s while the local player stays within 25 units of the gate.
            Plugin.Instance?.Wire.Request(new RiftRequest
                { Command = "gate_seen", GateId = RiftWire.GateIdentity(view.GetZDO()) });
        }
    }

    /// <summary>
    /// The box is in the gate's local space: x within ±2.15, y from -0.3 to 3.2, and z from -5.95
    /// to -4.75. For example, (0, 1, -5.2) is inside, while (0, 1, -4) is outside.
    /// </summary>
    internal static bool ContainsEntry(Vector3 local)
        => local.x is >= -2.15f and <= 2.15f && local.y is >= -0.3f and <= 3.2f &&
           local.z is <= -4.75f and >= -5.95f;

    private void CheckEntry()
    {
        Player player = Player.m_localPlayer;
        if (!view || !view.IsValid() || !player || player.IsDead() || player.IsTeleporting())
            return;
        // A player already in a trial is never sent in again.
        if (Plugin.Instance == null || Plugin.Instance.Client.InTrial ||
            !ContainsEntry(transform.InverseTransformPoint(player.transform.position))) return;
        string id = RiftWire.GateIdentity(view.GetZDO());
        if (!HasOpened(id)) return;
        if (!RiftAssets.HasKey(player, id))
        {
            if (Time.unscaledTime >= nextKeyWarning)
            {
                nextKeyWarning = Time.unscaledTime + 5f;
                player.Message(MessageHud.MessageType.Center,
                    "Для входа нужен ключ именно от этих врат.");
            }
            return;
        }
        // Respect ward access at the gate.
        if (Time.unscaledTime < nextAttempt || !PrivateArea.CheckAccess(transform.position)) return;
        nextAttempt = Time.unscaledTime + 3f;
        Plugin.Instance.Client.EnterInside(id);
    }

    public void OpenMenu()
    {
        if (!view || !view.IsValid() || !Player.m_localPlayer ||
            !PrivateArea.CheckAccess(transform.position)) return;
        Plugin.Instance.Client.OpenGate(RiftWire.GateIdentity(view.GetZDO()));
    }

    [HarmonyPatch(typeof(Door), nameof(Door.Interact))]
    private static class InteractPatch
    {
        /// <summary>
        /// Skips the original Door.Interact for gates. A tap opens the menu and reports the
        /// interaction as handled; a hold does nothing and returns false.
        /// </summary>
        private static bool Prefix(Door __instance, bool hold, ref bool __result)
        {
            var gate = __instance.GetComponent<RiftGate>();
            if (!gate) return true;
            if (!hold) gate.OpenMenu();
            __result = !hold;
            return false;
        }
    }

    [HarmonyPatch(typeof(Door), nameof(Door.GetHoverText))]
    private static class HoverPatch
    {
        private static bool Prefix(Door __instance, ref string __result)
        {
            if (!__instance.GetComponent<RiftGate>()) return true;
            // Localize replaces $KEY_Use with the player's bound use key.
            __result = Localization.instance.Localize("Врата DreadRifts\n[<color=yellow>$KEY_Use</color>] Испытания");
            return false;
        }
    }

    [HarmonyPatch(typeof(Door), nameof(Door.UseItem))]
    private static class UseItemPatch
    {
        private static bool Prefix(Door __instance, ref bool __result)
        {
            if (!__instance.GetComponent<RiftGate>()) return true;
            // Using any item on a gate is refused, and the vanilla key handling is skipped.
            __result = false;
            return false;
        }
    }
}
