// Stand-in for the game's RandomSpawn: a part of a location that is there only by chance. Prepare
// notes whether it was meant to be shown; Randomize then keeps it with m_chanceToSpawn percent.
using UnityEngine;

public class RandomSpawn : MonoBehaviour
{
    public float m_chanceToSpawn = 50f;
    private bool m_wanted;

    public void Prepare() => m_wanted = gameObject.activeSelf;

    public void Randomize(Vector3 spawnPos, ZoneSystem.LocationInstance location, DungeonGenerator dungeon)
        => gameObject.SetActive(m_wanted && Random.Range(0f, 100f) < m_chanceToSpawn);
}
