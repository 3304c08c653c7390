/*
 * Keeps at most one running event per room, in a dictionary keyed by room id and locked on every
 * access, and writes events in the text form the client reads. setEvent starts or replaces a
 * room's event, getEvent and getEvents write it out, and removeEvent ends it.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Holo.Managers
{
    /// <summary>
    /// The room events going on, one a room, each in a category.
    /// </summary>
    public static class eventManager
    {
        /// <summary>
        /// One event; Started holds its start time as HH:mm text.
        /// </summary>
        private class roomEvent
        {
            internal int roomID, userID, categoryID;
            internal string userName, Name, Description, Started;
            public override string ToString()
            {
                char c = Convert.ToChar(2);
                // Every field ends in char 2 except the category. The category is a VL64 number
                // whose first character carries its own length, so Name can follow it directly.
                return userID.ToString() + c + userName + c + roomID + c + Encoding.encodeVL64(categoryID) + Name + c + Description + c + Started + c;
            }
        }
        private static Dictionary<int, roomEvent> _Events = new Dictionary<int, roomEvent>();

        public static bool containsEvent(int roomID)
        {
            lock (_Events) return _Events.ContainsKey(roomID);
        }

        /// <summary>
        /// The room's event as GOTOFLAT shows it (370); "-1" when there is none.
        /// </summary>
        public static string getEvent(int roomID)
        {
            // With no event the answer is "-1" and char 2, in place of the fields.
            lock (_Events)
                return _Events.ContainsKey(roomID) ? _Events[roomID].ToString() : "-1" + Convert.ToChar(2);
        }

        /// <summary>
        /// Starts the room's event, or changes it when one goes on.
        /// </summary>
        public static void setEvent(int roomID, int userID, string userName, int categoryID, string Name, string Description)
        {
            roomEvent Event = new roomEvent();
            Event.roomID = roomID;
            Event.userID = userID;
            Event.userName = userName;
            Event.categoryID = categoryID;
            Event.Name = Name;
            Event.Description = Description;
            lock (_Events)
            {
                // Replacing a running event keeps its start time, so changing its name or category
                // does not restart the clock.
                Event.Started = _Events.ContainsKey(roomID) ? _Events[roomID].Started : DateTime.Now.ToString("HH:mm");
                _Events[roomID] = Event;
            }
        }

        public static void removeEvent(int roomID)
        {
            lock (_Events) _Events.Remove(roomID);
        }

        /// <summary>
        /// The count, then each event of the category.
        /// </summary>
        public static string getEvents(int categoryID)
        {
            StringBuilder Events = new StringBuilder();
            int Count = 0;
            lock (_Events)
            {
                foreach (roomEvent Event in _Events.Values)
                {
                    if (Event.categoryID == categoryID)
                    {
                        Events.Append(Event.ToString());
                        Count++;
                    }
                }
            }
            // The count is only known after the loop, so it is put in front at the end. With no
            // matching event the result is just the VL64 of 0, which is "H".
            return Encoding.encodeVL64(Count) + Events;
        }
    }
}
