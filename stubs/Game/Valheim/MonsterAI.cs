// Stand-in for Valheim's MonsterAI: a creature AI that may sleep until alerted and picks the
// nearest living enemy as its target (or keeps a static target such as the altar when it has
// no creature target).
using UnityEngine;

public class MonsterAI : BaseAI
{
    public bool m_sleeping;
    public Character m_targetCreature;
    public StaticTarget m_targetStatic;

    protected override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        if (m_sleeping)
        {
            if (!m_alerted) return true;
            Wakeup();
        }
        UpdateTarget(dt);
        return true;
    }

    private void Wakeup() => m_sleeping = false;

    public void UpdateTarget(float dt)
    {
        if (m_targetCreature && m_targetCreature.IsDead()) m_targetCreature = null;
        // A hunting or alerted creature finds its enemies at any distance.
        float range = m_huntPlayer || m_alerted ? float.MaxValue : m_viewRange;
        Character best = null;
        float bestDistance = range;
        foreach (Character other in Character.GetAllCharacters())
        {
            if (other == m_character || other.IsDead() || !IsEnemy(m_character, other)) continue;
            float distance = Vector3.Distance(other.transform.position, transform.position);
            if (distance > bestDistance) continue;
            best = other;
            bestDistance = distance;
        }
        if (best) m_targetCreature = best;
        if (m_targetCreature) m_targetStatic = null;
    }
}
