// Stand-in for Valheim's StaticTarget: a non-creature object monsters may attack; a primary one
// is preferred.
using UnityEngine;

public class StaticTarget : MonoBehaviour
{
    public bool m_primaryTarget;
}
