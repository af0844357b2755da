// Stand-in for Valheim's Demister (the wisp light): clears mist through the particle force field
// beside it; m_disableForcefieldDelay is how long the field lingers after it is switched off.
using UnityEngine;

public class Demister : MonoBehaviour
{
    public float m_disableForcefieldDelay = 10f;
}
