// Stand-in for Valheim's IDestructible and DestructibleType: anything a hit can damage.
public enum DestructibleType
{
    Default,
    Character
}

public interface IDestructible
{
    DestructibleType GetDestructibleType();

    void Damage(HitData hit);
}
