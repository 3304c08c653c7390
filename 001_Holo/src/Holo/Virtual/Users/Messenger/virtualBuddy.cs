using System;
using System.Data;
using Holo.Managers;
using Ion.Storage;

namespace Holo.Virtual.Users.Messenger
{
    /// <summary>
    /// A friend in the friend list, with the online and in-a-room states last sent.
    /// </summary>
    public class virtualBuddy
    {
        public int userID;
        public bool Online, wasInRoom;
        private string Name, Mission, Figure, lastVisit;

        public virtualBuddy(int userID)
        {
            this.userID = userID;
            DataRow row;
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("userid", userID);
                row = dbClient.ReadDataRow("SELECT name,mission,figure,lastvisit FROM users WHERE id = @userid");
            }
            Name = row["name"].ToString();
            Mission = row["mission"].ToString();
            Figure = row["figure"].ToString();
            lastVisit = row["lastvisit"].ToString();
            Online = userManager.containsUser(userID);
            wasInRoom = inRoom;
        }

        public bool inRoom
        {
            get
            {
                virtualUser User = userManager.getUser(userID);
                return User != null && User.Room != null;
            }
        }

        /// <summary>
        /// id, (with full: name,) mission, online, in a room, figure while online, last visit.
        /// </summary>
        public string ToString(bool full)
        {
            char c = Convert.ToChar(2);
            return Encoding.encodeVL64(userID) + (full ? Name + c : "") + Mission + c + Encoding.encodeVL64(Online ? 1 : 0) + Encoding.encodeVL64(inRoom ? 1 : 0) + (Online ? Figure : "") + c + lastVisit + c;
        }
    }
}
