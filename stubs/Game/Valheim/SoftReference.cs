// Stand-in for the game's SoftReference: an asset loaded on demand; Asset is there while at least one
// Load is not yet released.
using System;

[Serializable]
public class SoftReference<T> where T : UnityEngine.Object
{
    private T m_asset;
    private int m_loads;

    public SoftReference(T asset)
    {
        m_asset = asset;
    }

    public T Asset => m_loads > 0 ? m_asset : null;
    public void Load() => m_loads++;

    public void Release()
    {
        if (m_loads > 0) m_loads--;
    }
}
