// Stand-in for Valheim's BaseAI: the owner runs UpdateAI every frame while the character lives.
// It knows whether to hunt players and whether it was alerted.
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 30f;

    protected Character m_character;
    protected ZNetView m_nview;
    protected bool m_huntPlayer;
    protected bool m_alerted;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
    }

    protected void Update()
    {
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) UpdateAI(Time.deltaTime);
    }

    // Returns false when this AI does nothing this update.
    protected virtual bool UpdateAI(float dt) => m_character && !m_character.IsDead();

    public void SetHuntPlayer(bool hunt) => m_huntPlayer = hunt;

    public void Alert() => m_alerted = true;

    // Players are enemies of every other faction; characters of one group never fight.
    public static bool IsEnemy(Character a, Character b)
    {
        if (a.m_group.Length > 0 && a.m_group == b.m_group) return false;
        return (a.m_faction == Character.Faction.Players) != (b.m_faction == Character.Faction.Players);
    }
}
