/*
 * Keeps one user's friends in memory, keyed by friend id, and builds the messenger lists sent to
 * that user. The constructor loads the friend ids once from the friendship rows in both
 * directions. It adds them through addBuddy without Update, so nothing is sent while loading. The
 * friend lists and getUpdates read a locked snapshot, so encoding runs outside the lock. Requests
 * are not cached; friendRequests and hasFriendRequests query the rows on every call. getUpdates
 * changes each friend's remembered Online and wasInRoom flags, so each call reports only what
 * changed since the previous call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Holo.Managers;
using Ion.Storage;

namespace Holo.Virtual.Users.Messenger
{
    /// <summary>
    /// A user's friends (friendships in either direction) and the requests sent to the user.
    /// </summary>
    public class virtualMessenger
    {
        /// <summary>
        /// The owner's id, used as the query parameter and to find the owner's connection in
        /// userManager before anything is sent.
        /// </summary>
        private int userID;
        /// <summary>
        /// Keyed by friend id, so one friend appears at most once. Every read and write locks on
        /// this dictionary itself.
        /// </summary>
        private Dictionary<int, virtualBuddy> Buddies = new Dictionary<int, virtualBuddy>();

        public virtualMessenger(int userID)
        {
            this.userID = userID;
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("userid", userID);
                // The UNION finds friends whether the owner is stored as userid or as friendid,
                // and it drops duplicate ids. For example, rows (5,9) and (9,5) give user 5 the
                // single friend 9.
                foreach (DataRow row in dbClient.ReadDataTable("SELECT friendid FROM messenger_friendships WHERE userid = @userid UNION SELECT userid FROM messenger_friendships WHERE friendid = @userid").Rows)
                    addBuddy(new virtualBuddy(Convert.ToInt32(row[0])), false);
            }
        }

        private List<virtualBuddy> buddyList
        {
            // Copies the values under the lock, so callers can loop over the list while other
            // threads add or remove friends.
            get { lock (Buddies) return new List<virtualBuddy>(Buddies.Values); }
        }

        /// <summary>
        /// The count, then each friend in full (12).
        /// </summary>
        public string friendList()
        {
            StringBuilder List = new StringBuilder();
            List<virtualBuddy> Friends = buddyList;
            // The count comes from the same snapshot that is looped over, so it always matches the
            // number of entries appended.
            List.Append(Encoding.encodeVL64(Friends.Count));
            foreach (virtualBuddy Buddy in Friends)
                List.Append(Buddy.ToString(true));
            return List.ToString();
        }

        /// <summary>
        /// The count, then each request: its id, the sender's name and id (314).
        /// </summary>
        public string friendRequests()
        {
            StringBuilder List = new StringBuilder();
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("userid", userID);
                // The join with users supplies the sender's name. ORDER BY requestid puts the
                // requests in ascending id order.
                DataTable Requests = dbClient.ReadDataTable("SELECT requestid,userid_from,name FROM messenger_friendrequests,users WHERE userid_to = @userid AND users.id = userid_from ORDER BY requestid");
                List.Append(Encoding.encodeVL64(Requests.Rows.Count));
                foreach (DataRow row in Requests.Rows)
                    List.Append(Encoding.encodeVL64(Convert.ToInt32(row["requestid"])) + row["name"] + Convert.ToChar(2) + row["userid_from"] + Convert.ToChar(2));
            }
            return List.ToString();
        }

        public bool hasFriendship(int buddyID)
        {
            // Checks only the in-memory set and does not touch the database.
            lock (Buddies) return Buddies.ContainsKey(buddyID);
        }
        /// <summary>
        /// A request between the two users, sent by either.
        /// </summary>
        public bool hasFriendRequests(int buddyID)
        {
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("userid", userID);
                dbClient.AddParamWithValue("buddyid", buddyID);
                // Both directions are checked, so a request the owner sent to buddyID counts as
                // well.
                return dbClient.Exists("SELECT requestid FROM messenger_friendrequests WHERE (userid_to = @userid AND userid_from = @buddyid) OR (userid_to = @buddyid AND userid_from = @userid)");
            }
        }
        public bool containsOnlineBuddy(int buddyID)
        {
            // True only when the id is a friend and that user is also connected.
            return hasFriendship(buddyID) && userManager.containsUser(buddyID);
        }

        /// <summary>
        /// With Update the user is sent the new friend (13) at once.
        /// </summary>
        public void addBuddy(virtualBuddy Buddy, bool Update)
        {
            // The indexer overwrites an entry with the same id instead of throwing, so adding a
            // friend twice keeps one entry.
            lock (Buddies)
                Buddies[Buddy.userID] = Buddy;
            // Only a connected owner is sent the message; the in-memory add happens either way.
            if (Update && userManager.containsUser(userID))
            {
                FuseBuilder Message = new FuseBuilder(13);
                Message.AppendWired(0);
                Message.AppendWired(1);
                Message.AppendWired(1);
                Message.Append(Buddy.ToString(true));
                userManager.getUser(userID).Client.SendMessage(Message);
            }
        }

        /// <summary>
        /// The user is told (138) that the friend is gone.
        /// </summary>
        public void removeBuddy(int buddyID)
        {
            lock (Buddies)
                Buddies.Remove(buddyID);
            if (userManager.containsUser(userID))
            {
                FuseBuilder Message = new FuseBuilder(138);
                Message.AppendWired(1);
                Message.AppendWired(buddyID);
                userManager.getUser(userID).Client.SendMessage(Message);
            }
        }

        /// <summary>
        /// The friends whose online or in-a-room state changed since the last call: 0, the count, then each.
        /// </summary>
        public string getUpdates()
        {
            StringBuilder Updates = new StringBuilder();
            int Count = 0;
            foreach (virtualBuddy Buddy in buddyList)
            {
                // inRoom is read from the friend once, so the same value is compared and then
                // stored.
                bool Online = userManager.containsUser(Buddy.userID), inRoom = Buddy.inRoom;
                // For example, a friend who was stored as offline and is now in userManager gets
                // Online set to true and is appended once. The next call skips that friend unless
                // the state changes again.
                if (Buddy.Online != Online || Buddy.wasInRoom != inRoom)
                {
                    Buddy.Online = Online;
                    Buddy.wasInRoom = inRoom;
                    Updates.Append(Buddy.ToString(false));
                    Count++;
                }
            }
            // A VL64 0 comes first, then the number of changed friends, then their entries.
            return Encoding.encodeVL64(0) + Encoding.encodeVL64(Count) + Updates;
        }
    }
}
