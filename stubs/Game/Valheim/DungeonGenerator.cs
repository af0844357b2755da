// Stand-in for the game's DungeonGenerator: the rooms a dungeon can be built from, each a
// soft-referenced prefab; SetupAvailableRooms lists them without building anything.
using System;
using System.Collections.Generic;
using UnityEngine;

public class DungeonGenerator : MonoBehaviour
{
    [Serializable]
    public class RoomData
    {
        public SoftReference<GameObject> m_prefab;
    }

    public List<RoomData> m_rooms = new List<RoomData>();
    private List<RoomData> m_availableRooms = new List<RoomData>();

    private void SetupAvailableRooms() => m_availableRooms = new List<RoomData>(m_rooms);
}
