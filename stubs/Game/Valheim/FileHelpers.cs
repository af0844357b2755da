// Stand-in for Valheim's FileHelpers: where a save file lives (only local files here).
public static class FileHelpers
{
    public enum FileSource
    {
        Local
    }
}
