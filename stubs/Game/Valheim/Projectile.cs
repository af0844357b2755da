// Stand-in for Valheim's Projectile: flies with its velocity, tests its path against colliders,
// and on impact damages what it hit, spawns m_spawnOnHit (an area effect) and disappears.
using System.Linq;
using UnityEngine;

public class Projectile : MonoBehaviour
{
    public GameObject m_spawnOnHit;
    public float m_ttl = 10f;

    private Character m_owner;
    private Vector3 m_vel;
    private HitData m_originalHitData;
    private bool m_didHit;

    // Runs on creation (a Harmony target of the mod).
    private void Awake()
    {
    }

    public void Setup(Character owner, Vector3 velocity, HitData hitData)
    {
        m_owner = owner;
        m_vel = velocity;
        m_originalHitData = hitData;
    }

    private void Update()
    {
        if (m_didHit) return;
        Vector3 step = m_vel * Time.deltaTime;
        if (step.sqrMagnitude > 0f)
        {
            RaycastHit[] hits = Physics.RaycastAll(transform.position, step.normalized, step.magnitude, ~0, QueryTriggerInteraction.Ignore);
            foreach (RaycastHit hit in hits.OrderBy(h => h.distance))
            {
                // The shooter's own body is not hit.
                if (m_owner && hit.collider.GetComponentInParent<Character>() == m_owner) continue;
                OnHit(hit.collider, hit.point);
                return;
            }
            transform.position += step;
        }
        m_ttl -= Time.deltaTime;
        if (m_ttl <= 0f) Remove();
    }

    private void OnHit(Collider collider, Vector3 hitPoint)
    {
        m_didHit = true;
        IDestructible destructible = collider.GetComponentInParent<IDestructible>();
        if (destructible != null)
        {
            HitData hit = m_originalHitData.Clone();
            hit.m_point = hitPoint;
            hit.m_dir = m_vel.normalized;
            hit.SetAttacker(m_owner);
            destructible.Damage(hit);
        }
        SpawnOnHit(hitPoint);
        Remove();
    }

    private void SpawnOnHit(Vector3 hitPoint)
    {
        if (!m_spawnOnHit) return;
        GameObject spawned = Instantiate(m_spawnOnHit, hitPoint, Quaternion.identity);
        Aoe aoe = spawned.GetComponent<Aoe>();
        if (aoe) aoe.Setup(m_owner);
    }

    private void Remove()
    {
        ZNetScene.instance.Destroy(gameObject);
    }
}
