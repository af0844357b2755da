// Stand-in for Valheim's Fireplace: the fire's visual parts for each fuel level and the
// player-base marker (only its parts are needed here; it burns no fuel).
using UnityEngine;

public class Fireplace : MonoBehaviour
{
    public GameObject m_enabledObject;
    public GameObject m_enabledObjectLow;
    public GameObject m_enabledObjectHigh;
    public GameObject m_fullObject;
    public GameObject m_halfObject;
    public GameObject m_emptyObject;
    public GameObject m_playerBaseObject;
}
