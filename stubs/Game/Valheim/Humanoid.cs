// Stand-in for Valheim's Humanoid: a character with an inventory and an attack (its weapon).
public class Humanoid : Character
{
    public Attack m_attack = new Attack();

    protected Inventory m_inventory;

    protected override void Awake()
    {
        m_inventory = new Inventory("Inventory", null, 8, 4);
        base.Awake();
    }

    public Inventory GetInventory() => m_inventory;
}
