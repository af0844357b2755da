// Stand-in for Valheim's EffectArea: a trigger volume marking heat, fire or a cosy spot,
// optionally giving a status effect, optionally to players only.
using UnityEngine;

public class EffectArea : MonoBehaviour
{
    [System.Flags]
    public enum Type
    {
        None = 0,
        Heat = 1,
        Fire = 2,
        WarmCozyArea = 4
    }

    public Type m_type = Type.None;
    public string m_statusEffect = "";
    public bool m_playerOnly;
}
