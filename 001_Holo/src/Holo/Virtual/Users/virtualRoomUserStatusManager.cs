using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace Holo.Virtual.Users
{
    /// <summary>
    /// The statuses of a room unit (mv, sit, wave, sign, carryd...), each with a value.
    /// </summary>
    public class virtualRoomUserStatusManager
    {
        private virtualRoomUser roomUser;
        private Dictionary<string, string> _Statuses = new Dictionary<string, string>();

        public virtualRoomUserStatusManager(virtualRoomUser roomUser)
        {
            this.roomUser = roomUser;
        }

        public void addStatus(string Status, string Value)
        {
            lock (_Statuses)
                _Statuses[Status] = Value;
        }
        public void removeStatus(string Status)
        {
            lock (_Statuses)
                _Statuses.Remove(Status);
        }
        public bool containsStatus(string Status)
        {
            lock (_Statuses)
                return _Statuses.ContainsKey(Status);
        }

        /// <summary>
        /// Adds the status for Seconds seconds; then it is removed and the room told.
        /// </summary>
        public void handleStatus(string Status, string Value, int Seconds)
        {
            addStatus(Status, Value);
            new Thread(() =>
            {
                Thread.Sleep(Seconds * 1000);
                string current;
                lock (_Statuses)
                {
                    if (!_Statuses.TryGetValue(Status, out current) || current != Value)
                        return;
                    _Statuses.Remove(Status);
                }
                Refresh();
            }).Start();
        }

        /// <summary>
        /// Carries an item in the hand; a dance stops.
        /// </summary>
        public void carryItem(string Item)
        {
            removeStatus("dance");
            addStatus("carryd", Item);
            Refresh();
        }

        public void Refresh()
        {
            roomUser.Refresh();
        }

        public override string ToString()
        {
            StringBuilder Statuses = new StringBuilder();
            lock (_Statuses)
                foreach (KeyValuePair<string, string> Status in _Statuses)
                    Statuses.Append(Status.Key + (Status.Value != "" ? " " + Status.Value : "") + "/");
            return Statuses.ToString();
        }
    }
}
