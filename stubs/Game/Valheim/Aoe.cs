// Stand-in for Valheim's Aoe: an area effect that, on its first frame, hits every damageable
// thing within m_radius (pieces and props only with m_hitProps) and, when it touches the ground
// with m_hitTerrain, spawns m_spawnOnHitTerrain there; it lasts m_ttl seconds.
using System.Collections.Generic;
using UnityEngine;

public class Aoe : MonoBehaviour
{
    public float m_radius = 4f;
    public HitData.DamageTypes m_damage;
    public bool m_hitProps = true;
    public bool m_hitTerrain = true;
    public GameObject m_spawnOnHitTerrain;
    // Lava painted on the ground below, or -1 for none (kept for callers; no ground lava here).
    public float m_groundLavaValue = -1f;
    public float m_ttl = 1f;

    private Character m_owner;
    private bool m_hitDone;

    // Runs on creation (a Harmony target of the mod).
    private void Awake()
    {
    }

    public void Setup(Character owner)
    {
        m_owner = owner;
    }

    private void Update()
    {
        if (!m_hitDone)
        {
            m_hitDone = true;
            CheckHits();
        }
        m_ttl -= Time.deltaTime;
        if (m_ttl > 0f) return;
        ZNetScene.instance.Destroy(gameObject);
    }

    private void CheckHits()
    {
        Vector3 center = transform.position;
        int terrain = LayerMask.NameToLayer("terrain");
        HashSet<IDestructible> hitTargets = new HashSet<IDestructible>();
        bool hitGround = false;
        foreach (Collider collider in Physics.OverlapCapsule(center, center, m_radius, ~0, QueryTriggerInteraction.Ignore))
        {
            if (collider.gameObject.layer == terrain)
            {
                hitGround = true;
                continue;
            }
            IDestructible target = collider.GetComponentInParent<IDestructible>();
            if (target == null || (target is Character character && character == m_owner)) continue;
            if (!m_hitProps && !(target is Character)) continue;
            if (!hitTargets.Add(target)) continue;
            HitData hit = new HitData { m_damage = m_damage, m_point = collider.bounds.center };
            hit.m_dir = (hit.m_point - center).normalized;
            hit.SetAttacker(m_owner);
            target.Damage(hit);
        }
        if (hitGround && m_hitTerrain && m_spawnOnHitTerrain)
            Instantiate(m_spawnOnHitTerrain, center, Quaternion.identity);
    }
}
