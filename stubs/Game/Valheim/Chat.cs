// Stand-in for Valheim's Chat window. The host has no chat, so instance stays null.
using UnityEngine;

public class Chat : MonoBehaviour
{
    public static Chat instance;

    public bool HasFocus() => false;
}
