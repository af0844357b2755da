// Stand-in for Valheim's Attack: a humanoid's weapon attack. A melee hit damages what it
// strikes and spawns m_spawnOnHit there, or spawns m_spawnOnHitTerrain when what it strikes
// takes no damage (the ground); a ranged attack fires m_attackProjectile at the target.
using System;
using UnityEngine;

[Serializable]
public class Attack
{
    public float m_damage = 10f;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 30f;
    public GameObject m_spawnOnHit;
    public GameObject m_spawnOnHitTerrain;

    private Character m_character;

    public void DoMeleeAttack(Character character, GameObject target, float damage)
    {
        m_character = character;
        Vector3 point = Center(target);
        IDestructible destructible = target.GetComponentInParent<IDestructible>();
        if (destructible == null)
        {
            SpawnOnHitTerrain(point, m_spawnOnHitTerrain, character);
            return;
        }
        HitData hit = new HitData();
        // The whole amount goes into the untyped m_damage. Valheim's Attack instead takes the
        // hit's typed damages from the wielded weapon.
        hit.m_damage.m_damage = damage;
        hit.m_point = point;
        hit.m_dir = (point - character.transform.position).normalized;
        hit.SetAttacker(character);
        destructible.Damage(hit);
        SpawnOnHit(point);
    }

    public Projectile DoProjectileAttack(Character character, GameObject target)
    {
        m_character = character;
        Vector3 origin = character.transform.position + Vector3.up * 1.5f;
        Vector3 dir = (Center(target) - origin).normalized;
        GameObject shot = UnityEngine.Object.Instantiate(m_attackProjectile, origin, Quaternion.LookRotation(dir));
        HitData hit = new HitData();
        hit.m_damage.m_damage = m_damage;
        Projectile projectile = shot.GetComponent<Projectile>();
        projectile.Setup(character, dir * m_projectileVel, hit);
        return projectile;
    }

    private void SpawnOnHit(Vector3 point)
    {
        if (!m_spawnOnHit) return;
        GameObject spawned = UnityEngine.Object.Instantiate(m_spawnOnHit, point, Quaternion.identity);
        Aoe aoe = spawned.GetComponent<Aoe>();
        if (aoe) aoe.Setup(m_character);
    }

    public static void SpawnOnHitTerrain(Vector3 hitPoint, GameObject prefab, Character character)
    {
        if (!prefab) return;
        GameObject spawned = UnityEngine.Object.Instantiate(prefab, hitPoint, Quaternion.identity);
        Aoe aoe = spawned.GetComponent<Aoe>();
        if (aoe) aoe.Setup(character);
    }

    private static Vector3 Center(GameObject target)
    {
        Collider collider = target.GetComponentInChildren<Collider>();
        return collider ? collider.bounds.center : target.transform.position;
    }
}
