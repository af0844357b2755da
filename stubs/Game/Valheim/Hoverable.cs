// Stand-in for Valheim's Hoverable: an object that shows a name and hover text when looked at.
public interface Hoverable
{
    string GetHoverText();

    string GetHoverName();
}
