// Stand-in for Valheim's Console, the in-game console window. The host's typed commands do not
// open it, so it never shows. (This type hides System.Console: write System.Console.Out.)
public class Console
{
    public static bool IsVisible() => false;
}
