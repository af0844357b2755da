// Stand-in for Valheim's SpawnAbility: called up by its owner (Setup), it spawns each of
// m_spawnPrefab around itself, one every m_spawnDelay seconds, then disappears.
using System.Collections;
using UnityEngine;

public class SpawnAbility : MonoBehaviour
{
    public GameObject[] m_spawnPrefab = new GameObject[0];
    public float m_spawnRadius = 3f;
    public float m_spawnDelay = 0.5f;

    private Character m_owner;

    // Runs on creation (a Harmony target of the mod).
    private void Awake()
    {
    }

    public void Setup(Character owner)
    {
        m_owner = owner;
        StartCoroutine(Spawn());
    }

    private IEnumerator Spawn()
    {
        foreach (GameObject prefab in m_spawnPrefab)
        {
            yield return new WaitForSeconds(m_spawnDelay);
            Vector3 offset = new Vector3(Random.Range(-m_spawnRadius, m_spawnRadius), 0f, Random.Range(-m_spawnRadius, m_spawnRadius));
            Instantiate(prefab, transform.position + offset, Quaternion.identity);
        }
        ZNetScene.instance.Destroy(gameObject);
    }
}
