/*
 * Holds the loaded rooms in one dictionary, locked on every access. addRoom replaces any room
 * already under that id, and removeRoom ignores an id it does not hold.
 */
using System;
using System.Collections.Generic;
using Holo.Virtual.Rooms;

namespace Holo.Managers
{
    /// <summary>
    /// The rooms held in memory, by room id.
    /// </summary>
    public static class roomManager
    {
        private static Dictionary<int, virtualRoom> _Rooms = new Dictionary<int, virtualRoom>();

        public static bool containsRoom(int roomID)
        {
            lock (_Rooms) return _Rooms.ContainsKey(roomID);
        }
        public static virtualRoom getRoom(int roomID)
        {
            // Throws KeyNotFoundException for an id not held; containsRoom can check first.
            lock (_Rooms) return _Rooms[roomID];
        }
        public static void addRoom(int roomID, virtualRoom Room)
        {
            lock (_Rooms) _Rooms[roomID] = Room;
        }
        public static void removeRoom(int roomID)
        {
            lock (_Rooms) _Rooms.Remove(roomID);
        }
    }
}
