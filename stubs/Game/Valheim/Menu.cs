// Stand-in for Valheim's Menu, the game's pause menu. The host has none, so it never shows.
public class Menu
{
    public static bool IsVisible() => false;
}
