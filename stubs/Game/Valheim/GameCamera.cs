// Stand-in for Valheim's GameCamera: each frame UpdateCamera places the camera behind and above
// the local player, looking at them.
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private void Awake() => instance = this;

    private void LateUpdate() => UpdateCamera();

    private void UpdateCamera()
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        Vector3 focus = player.transform.position + Vector3.up * 1.7f;
        transform.position = focus - player.transform.forward * 4f + Vector3.up;
        transform.rotation = Quaternion.LookRotation(focus - transform.position, Vector3.up);
    }
}
