// Stand-in for Valheim's Game: holds the local player's profile, spawns the local player,
// saves the profile (SavePlayerProfile -> PlayerProfile.Save), brings a dead player back at the
// world spawn once RequestRespawn asks and the area is ready, and shuts down saving everything.
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;

    public GameObject m_playerPrefab;
    public PlayerProfile m_playerProfile;

    private Vector3 m_spawnPoint;
    private bool m_requestRespawn;
    private bool m_respawnWait;
    private bool m_shuttingDown;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        if (!m_respawnWait) return;
        // While it waits, the game loads the spawn area itself, whatever point is kept loaded.
        Vector2s zone = ZoneSystem.GetZone(m_spawnPoint);
        for (int x = -1; x <= 1; x++)
            for (int y = -1; y <= 1; y++) ZoneSystem.instance.PokeLocalZone(new Vector2s(zone.x + x, zone.y + y));
        if (!ZNetScene.instance.IsAreaReady(m_spawnPoint)) return;
        m_respawnWait = false;
        m_requestRespawn = false;
        if (Player.m_localPlayer) Player.m_localPlayer.Respawn(m_spawnPoint);
        else SpawnPlayer(m_spawnPoint);
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    // Creates the local player at the world spawn with the profile's id, name and data.
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        m_spawnPoint = spawnPoint;
        Player player = Instantiate(m_playerPrefab, spawnPoint, Quaternion.identity).GetComponent<Player>();
        player.SetPlayerID(m_playerProfile.GetPlayerID(), m_playerProfile.GetName());
        m_playerProfile.LoadPlayerData(player);
        Player.m_localPlayer = player;
        return player;
    }

    public void SavePlayerProfile(bool setLogoutPoint, bool logout)
    {
        if (Player.m_localPlayer) m_playerProfile.SavePlayerData(Player.m_localPlayer);
        m_playerProfile.Save();
    }

    public void RequestRespawn(float delay, bool afterDeath)
    {
        m_requestRespawn = true;
        CancelInvoke("_RequestRespawn");
        Invoke("_RequestRespawn", delay);
    }

    private void _RequestRespawn()
    {
        m_respawnWait = true;
        ZNet.instance.SetReferencePosition(m_spawnPoint);
    }

    public bool WaitingForRespawn() => m_requestRespawn;

    public bool IsShuttingDown() => m_shuttingDown;

    // Quitting: saves the character and the world.
    public void Shutdown()
    {
        m_shuttingDown = true;
        SavePlayerProfile(true, true);
        ZNet.instance.SaveWorld();
    }
}
