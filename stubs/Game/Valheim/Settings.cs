// Stand-in for Valheim's Settings: the continuous-music option (off: a track that ends is
// followed by a pause before the game chooses again).
public class Settings
{
    public static bool ContinousMusic = false;
}
