/*
 * Draws a brief golden arc as a LineRenderer from one point to just above another, then removes
 * itself after 1.15 s. Show builds the object with its own material, Update moves the ten trail
 * points along the arc, and OnDestroy frees the material.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace DreadRifts.Runtime;

/// Short golden trail from the collection chest to the player.
internal sealed class RiftLootFlight : MonoBehaviour
{
    private Vector3 from, to;
    private float born;
    private LineRenderer trail;
    private Material material;

    internal static void Show(Vector3 from, Vector3 to)
    {
        var go = new GameObject("DreadRifts collected loot");
        var flight = go.AddComponent<RiftLootFlight>();
        flight.from = from;
        flight.to = to + Vector3.up;
        flight.born = Time.time;
        Shader shader = Shader.Find("Sprites/Default");
        // Without the shader the object is destroyed at once, and no trail or material is created.
        if (!shader)
        {
            Destroy(flight.gameObject);
            return;
        }
        flight.material = new Material(shader);
        flight.trail = flight.gameObject.AddComponent<LineRenderer>();
        flight.trail.sharedMaterial = flight.material;
        flight.trail.useWorldSpace = true;
        flight.trail.positionCount = 10;
        flight.trail.startWidth = 0.11f;
        flight.trail.endWidth = 0.025f;
        flight.trail.startColor = new Color(1f, 0.77f, 0.3f);
        flight.trail.endColor = new Color(0.65f, 0.3f, 1f, 0f);
    }

    /// <summary>
    /// Moves in a straight line from the start point to the end point, raised by a sine bump that
    /// peaks 2.5 units high at t = 0.5.
    /// </summary>
    private Vector3 At(float t)
        => Vector3.Lerp(from, to, t) + Vector3.up * (Mathf.Sin(t * Mathf.PI) * 2.5f);

    private void Update()
    {
        float t = (Time.time - born) / 1.15f;
        if (t >= 1f) { Destroy(gameObject); return; }
        if (!trail) return;
        // Each point lags 0.016 behind the one before it. At t = 0.5, point 9 sits at 0.356. Early
        // on the clamp bunches the lagging points at the start.
        for (int i = 0; i < trail.positionCount; i++)
            trail.SetPosition(i, At(Mathf.Clamp01(t - i * 0.016f)));
    }

    private void OnDestroy()
    {
        if (material) Destroy(material);
    }
}
