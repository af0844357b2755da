/*
 * Draws and drives the ring that players gather in to start or advance a rift run inside an arena.
 * Create attaches the component under the arena geometry at the altar and, unless the game runs
 * headless, builds a hidden set of line-renderer strokes, a caption and a light that share one
 * material. Each frame, Update shows the ring only while the local client's run and arena match
 * and PartyCircle reports a circle action. It then moves the ring to the circle centre, recolours
 * and animates it, and ten times a second tells the client whether the local player stands inside.
 */
using System;
using System.Linq;
using System.Reflection;
using DreadRifts.Core;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace DreadRifts.Runtime {
    internal sealed class ArenaTransition : MonoBehaviour {
        static readonly Color Violet = new Color(0.65f, 0.3f, 1f, 0.95f);
        static readonly Color Gold = new Color(1f, 0.76f, 0.35f, 0.95f);
        /// <summary>
        /// Resolved once by name through reflection; if the lookup fails the field is null, the
        /// call below yields null and the presence check never reports the player inside.
        /// </summary>
        static readonly MethodInfo takeInput = AccessTools.Method(typeof(Player), "TakeInput");

        public string RunId;
        public string ArenaId;
        GameObject visual;
        Material material;
        Light glow;
        Transform rotating;
        ArenaRuntime arena;
        TextMesh caption;
        CircleAction lastMode;
        /// <summary>
        /// Unscaled-time moment before which the presence check is skipped, keeping it to one run
        /// per 0.1 s.
        /// </summary>
        float nextCheck;

        public bool Visible => visual && visual.activeSelf;
        public Vector3 Center => transform.position;

        /// <summary>
        /// Parenting under the arena geometry ties the circle's lifetime to it; the 0.12 m lift
        /// puts the flat strokes just over the altar.
        /// </summary>
        public static ArenaTransition Create(ArenaRuntime arena) {
            GameObject root = new GameObject("DreadRifts Next Level Circle");
            root.transform.SetParent(arena.Geometry.Root.transform, false);
            root.transform.position = arena.AltarPosition + Vector3.up * 0.12f;
            ArenaTransition transition = root.AddComponent<ArenaTransition>();
            transition.arena = arena;
            transition.RunId = arena.RunId;
            transition.ArenaId = arena.Id;
            // Headless hosts get only the component, with visual, caption and glow left null, so
            // Visible stays false.
            if (!GUIManager.IsHeadless()) transition.CreateVisual();
            return transition;
        }

        void CreateVisual() {
            visual = new GameObject("DreadRifts transition light");
            visual.transform.SetParent(transform, false);
            visual.SetActive(false);
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            // Without a shader the method stops here: visual still exists and is toggled, but
            // holds no strokes, caption or light, which is why Update null-checks each of them.
            if (!shader) return;
            material = new Material(shader);
            Ring(visual.transform, 3f, 0.48f, new Color(Violet.r, Violet.g, Violet.b, 0.16f), 0f, 360f);
            Ring(visual.transform, 3f, 0.075f, Violet, 0f, 360f);
            Ring(visual.transform, 2.55f, 0.055f, Gold, 0f, 360f);
            GameObject runes = new GameObject("DreadRifts rotating runes");
            runes.transform.SetParent(visual.transform, false);
            rotating = runes.transform;
            // Twelve 10-degree arcs 30 degrees apart, starting at 5, 35, 65 and so on; indices 0,
            // 3, 6 and 9 are gold. They sit under the transform that Update spins.
            for (int i = 0; i < 12; i++) {
                Ring(rotating, 2.77f, 0.12f, i % 3 == 0 ? Gold : Violet, i * 30 + 5, 10f);
            }
            // Three gold chevrons stacked 0.55 m apart, the lowest with tips at -0.6 and apex at
            // -0.3 in local Y, which the stroke's tilt lays on the ground.
            for (int i = 0; i < 3; i++) {
                LineRenderer chevron = Line(visual.transform, 0.085f, Gold);
                chevron.positionCount = 3;
                chevron.SetPositions(new[] {
                    new Vector3(-0.45f, -0.6f + i * 0.55f, 0f),
                    new Vector3(0f, -0.3f + i * 0.55f, 0f),
                    new Vector3(0.45f, -0.6f + i * 0.55f, 0f)
                });
            }
            GameObject readiness = new GameObject("DreadRifts circle readiness");
            readiness.transform.SetParent(visual.transform, false);
            readiness.transform.localPosition = Vector3.up * 1.7f;
            caption = readiness.AddComponent<TextMesh>();
            caption.fontSize = 48;
            caption.characterSize = 0.1f;
            caption.anchor = TextAnchor.MiddleCenter;
            caption.alignment = TextAlignment.Center;
            caption.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            if (caption.font) caption.GetComponent<MeshRenderer>().sharedMaterial = caption.font.material;
            GameObject light = new GameObject("DreadRifts circle glow");
            light.transform.SetParent(visual.transform, false);
            light.transform.localPosition = Vector3.up * 1.1f;
            glow = light.AddComponent<Light>();
            glow.color = Violet;
            glow.range = 8f;
            glow.shadows = LightShadows.None;
        }

        /// <summary>
        /// Rotating 90 degrees about X maps points given in the local X-Y plane onto the horizontal
        /// plane, and TransformZ alignment makes the ribbon face along that tilted axis so it lies
        /// flat.
        /// </summary>
        LineRenderer Line(Transform parent, float width, Color color) {
            LineRenderer line = new GameObject("DreadRifts circle stroke").AddComponent<LineRenderer>();
            line.transform.SetParent(parent, false);
            line.useWorldSpace = false;
            line.sharedMaterial = material;
            line.startWidth = line.endWidth = width;
            line.startColor = line.endColor = color;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.alignment = LineAlignment.TransformZ;
            line.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            return line;
        }

        /// <summary>
        /// Points are spaced about 3 degrees apart, with never fewer than three segments. A full
        /// ring gives 120 segments, 120 points and a closed loop; a 10-degree arc gives ceil(3.33)
        /// = 4 segments and 5 points so both ends are drawn. Angle 0 lies on local +Y and grows
        /// towards +X.
        /// </summary>
        void Ring(Transform parent, float radius, float width, Color color, float from, float degrees) {
            LineRenderer line = Line(parent, width, color);
            int segments = Math.Max(3, Mathf.CeilToInt(degrees / 3f));
            line.loop = degrees >= 360f;
            line.positionCount = line.loop ? segments : segments + 1;
            for (int i = 0; i < line.positionCount; i++) {
                float angle = (from + degrees * i / segments) * Mathf.Deg2Rad;
                line.SetPosition(i, new Vector3(Mathf.Sin(angle) * radius, Mathf.Cos(angle) * radius, 0f));
            }
        }

        void Update() {
            // Headless clients skip everything, including the presence report at the end.
            if (!Plugin.Instance || GUIManager.IsHeadless()) return;
            RiftClient client = Plugin.Instance.Client;
            RunState run = client.Run;
            CircleAction action = PartyCircle.Action(run);
            bool active = client.InTrial && run.Id == RunId && run.ArenaId == ArenaId && action != CircleAction.None;
            if (visual && visual.activeSelf != active) {
                // On a visibility change the arena refreshes its objective first, but only if the
                // run still belongs to this circle.
                if (run?.Id == RunId && run.ArenaId == ArenaId) arena.UpdateObjective(run);
                visual.SetActive(active);
            }
            if (active) {
                Position center = PartyCircle.Center(run);
                if (center != null) transform.position = RiftWire.Vec(center) + Vector3.up * 0.12f;
                // Green for the Start action, violet for any other action.
                Color color = action == CircleAction.Start ? new Color(0.25f, 1f, 0.58f, 1f) : Violet;
                // Strokes are recoloured only on a mode change. Each keeps its own alpha so the
                // halo stays translucent; the gold strokes keep their gold.
                if (action != lastMode && visual) {
                    foreach (LineRenderer line in visual.GetComponentsInChildren<LineRenderer>()) {
                        Color stroke = color;
                        stroke.a = line.startColor.a;
                        if (line.startColor != Gold) line.startColor = line.endColor = stroke;
                    }
                }
                lastMode = action;
                float intensity = Plugin.Instance.EffectsIntensity.Value;
                // Spins the rune arcs 7 degrees per second about the vertical axis; each stroke's
                // own tilt keeps them flat while turning.
                if (rotating) rotating.localRotation = Quaternion.Euler(0f, Time.time * 7f, 0f);
                if (glow) {
                    glow.color = color;
                    // Pulses between 1.0 and 1.5 times the configured effects intensity, with a
                    // period of about 3.14 s.
                    glow.intensity = (1.25f + 0.25f * Mathf.Sin(Time.time * 2f)) * intensity;
                }
                if (caption) {
                    // A dead member lowers the ready count but still counts towards the present
                    // total.
                    int present = run.Members.Count(m => m.Present && m.Connected);
                    int ready = run.Members.Count(m => m.Present && m.Connected && m.Ready && !m.Dead);
                    caption.text = (action == CircleAction.Start ? "Начать раунд" : "Следующий раунд") + "\nГотовы: " + ready + "/" + present;
                    // A circle message takes precedence over the countdown. The countdown rounds
                    // remaining milliseconds up and clamps at 0: 2300 ms left shows 3, and a
                    // passed deadline shows 0.
                    if (run.CircleMessage.Length > 0) caption.text += "\n" + run.CircleMessage;
                    else if (run.CircleEndsAtMs > 0L) caption.text += "\n" + Math.Max(0, (int)Math.Ceiling((run.CircleEndsAtMs - client.ServerNow) / 1000d));
                    caption.color = color;
                    if (Camera.main) caption.transform.rotation = Camera.main.transform.rotation;
                }
            }
            // Unscaled time keeps the 0.1 s throttle running while the game is paused.
            if (Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + 0.1f;
            Player player = Player.m_localPlayer;
            bool inside = false;
            if (active && player && PartyCircle.Contains(run, RiftWire.Pos(player.transform.position)) && !player.IsDead() && !player.IsTeleporting() && !client.Own.Dead && !client.MenuOpen && !Menu.IsVisible()) {
                object input = takeInput?.Invoke(player, null);
                // TakeInput must return a boolean true and time must not be frozen; a null or
                // non-boolean result leaves inside false.
                inside = input is bool takes && takes && Time.timeScale > 0f;
            }
            // While active, presence is sent at every check, both true and false; nothing is sent
            // while the circle is hidden.
            if (active) client.CirclePresence(inside);
        }

        void OnDestroy() {
            // The material was made with new Material in CreateVisual, so it is destroyed with the
            // component; on headless hosts it is null and nothing happens.
            if (material) Destroy(material);
        }
    }
}
