// Stand-in for Valheim's PrivateArea (the ward): inside the radius of a ward built by another
// player, the local player has no access.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> s_allAreas = new List<PrivateArea>();

    public float m_radius = 32f;

    private Piece m_piece;

    private void Awake()
    {
        m_piece = GetComponent<Piece>();
        s_allAreas.Add(this);
    }

    private void OnDestroy() => s_allAreas.Remove(this);

    public static bool CheckAccess(Vector3 point)
    {
        long player = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0L;
        return !s_allAreas.Any(x => Vector3.Distance(x.transform.position, point) < x.m_radius && x.m_piece.GetCreator() != player);
    }
}
