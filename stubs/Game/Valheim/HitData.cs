// Stand-in for Valheim's HitData: one hit's damage by type, where it landed, its direction and
// the attacker's ZDO id.
using UnityEngine;

public class HitData
{
    /// <summary>
    /// This lacks the chop and pickaxe damages that Valheim's DamageTypes carries, so no field here
    /// holds a tool's damage to trees or rock.
    /// </summary>
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public float GetTotalDamage()
            => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
        }
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public ZDOID m_attacker = ZDOID.None;

    public HitData Clone() => (HitData)MemberwiseClone();

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);

    public void SetAttacker(Character attacker) => m_attacker = attacker ? attacker.GetZDOID() : ZDOID.None;

    // The attacker's live character, if its object is loaded.
    public Character GetAttacker()
    {
        if (m_attacker.IsNone()) return null;
        ZDO zdo = ZDOMan.instance.GetZDO(m_attacker);
        if (zdo == null) return null;
        var instance = ZNetScene.instance.FindInstance(zdo);
        return instance ? instance.GetComponent<Character>() : null;
    }
}
