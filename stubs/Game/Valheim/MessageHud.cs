// Stand-in for Valheim's MessageHud: shows a player message, printed as "[center] …" or
// "[topleft] …".
public class MessageHud
{
    public enum MessageType
    {
        TopLeft,
        Center
    }

    public static MessageHud instance { get; } = new MessageHud();

    public void ShowMessage(MessageType type, string text)
        => System.Console.Out.WriteLine((type == MessageType.Center ? "[center] " : "[topleft] ") + text);
}
