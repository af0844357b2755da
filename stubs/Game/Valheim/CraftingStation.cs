// Stand-in for Valheim's CraftingStation: a station (workbench, forge) that allows building the
// pieces that need it within m_rangeBuild.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class CraftingStation : MonoBehaviour
{
    private static readonly List<CraftingStation> s_allStations = new List<CraftingStation>();

    public string m_name = "";
    public float m_rangeBuild = 20f;

    private void Awake() => s_allStations.Add(this);

    private void OnDestroy() => s_allStations.Remove(this);

    public static bool HaveBuildStationInRange(string name, Vector3 point)
        => s_allStations.Any(x => x.m_name == name && Vector3.Distance(x.transform.position, point) < x.m_rangeBuild);
}
