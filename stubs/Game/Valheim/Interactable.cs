// Stand-in for Valheim's Interactable: an object the player can use (E) or use an item on.
public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);

    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}
