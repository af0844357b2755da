// Stand-in for Valheim's Hud: each frame its black loading screen covers the view while the local
// player is dead or teleporting.
using UnityEngine;

public class Hud : MonoBehaviour
{
    public static Hud instance;

    private CanvasGroup m_loadingScreen;

    private void Awake()
    {
        instance = this;
        GameObject screen = new GameObject("LoadingScreen");
        screen.transform.SetParent(transform, false);
        m_loadingScreen = screen.AddComponent<CanvasGroup>();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update() => UpdateBlackScreen(Player.m_localPlayer, Time.deltaTime);

    private void UpdateBlackScreen(Player player, float dt)
    {
        bool show = !player || player.IsDead() || player.IsTeleporting();
        m_loadingScreen.gameObject.SetActive(show);
        m_loadingScreen.alpha = show ? 1f : 0f;
    }
}
