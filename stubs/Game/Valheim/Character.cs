// Stand-in for Valheim's Character: a creature or player whose health lives in its ZDO. A hit
// goes Damage -> RPC_Damage on the owner; at 0 health OnDeath runs once: death effects, drops
// from CharacterDrop, the world key of a defeated boss, and removal through ZNetScene.
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour, IDestructible
{
    public enum Faction
    {
        Players,
        ForestMonsters,
        Boss
    }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public string m_group = "";
    public bool m_boss;
    public float m_health = 10f;
    public string m_defeatSetGlobalKey = "";
    public string m_dreamCinematic = "";
    public string m_bossEvent = "";
    public string m_bossMusic = "";
    public bool m_tolerateFire;
    public bool m_tolerateSmoke;
    public EffectList m_deathEffects = new EffectList();

    protected ZNetView m_nview;

    // Virtual so Player can extend it; the mod patches this one, Character.Awake.
    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_characters.Add(this);
        // A new character starts at full health; one loaded from its ZDO keeps what it had.
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner() &&
            m_nview.GetZDO().GetFloat(ZDOVars.s_health, -1f) < 0f)
            SetHealth(GetMaxHealth());
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    public static List<Character> GetAllCharacters() => s_characters;

    public virtual bool IsPlayer() => false;

    public ZDOID GetZDOID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;

    public float GetHealth()
    {
        if (!m_nview || !m_nview.IsValid()) return GetMaxHealth();
        return m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth());
    }

    public void SetHealth(float health) => m_nview.GetZDO().Set(ZDOVars.s_health, health);

    public float GetMaxHealth()
    {
        if (!m_nview || !m_nview.IsValid()) return m_health;
        return m_nview.GetZDO().GetFloat("max_health", m_health);
    }

    public void SetMaxHealth(float health) => m_nview.GetZDO().Set("max_health", health);

    public bool IsDead() => GetHealth() <= 0f;

    public DestructibleType GetDestructibleType() => DestructibleType.Character;

    // Any peer may hit; the damage is applied where the character is owned.
    public void Damage(HitData hit)
    {
        if (m_nview && m_nview.IsValid()) RPC_Damage(ZNet.GetUID(), hit);
    }

    private void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || IsDead()) return;
        float health = Mathf.Max(0f, GetHealth() - hit.GetTotalDamage());
        SetHealth(health);
        if (health <= 0f) OnDeath();
    }

    public virtual void OnDeath()
    {
        m_deathEffects.Create(transform.position, transform.rotation);
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (drop) drop.OnDeath();
        if (m_defeatSetGlobalKey.Length > 0) ZoneSystem.instance.SetGlobalKey(m_defeatSetGlobalKey);
        ZNetScene.instance.Destroy(gameObject);
    }
}
