// Stand-in for Jotunn's ZoneManager: finds one of the game's locations by its prefab name.
namespace Jotunn.Managers
{
    public class ZoneManager
    {
        public static ZoneManager Instance { get; } = new ZoneManager();

        public ZoneSystem.ZoneLocation GetZoneLocation(string name)
            => ZoneSystem.instance.m_locations.Find(location => location.m_prefabName == name);
    }
}
