// Stand-in for the game's TerrainOp: the settings of one terrain operation (level and smooth within
// a radius, round or square).
using System;

public class TerrainOp
{
    [Serializable]
    public class Settings
    {
        public bool m_level;
        public float m_levelRadius;
        public bool m_smooth;
        public float m_smoothRadius;
        public float m_smoothPower = 3f;
        public bool m_square;
        public bool m_paintCleared = true;
    }
}
