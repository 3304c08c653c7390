using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Ion.Storage;

namespace Holo.Managers
{
    /// <summary>
    /// The recycler: a reward a number of items buys (recycler_rewards), and one session a user
    /// while the items put in (roomid -2) wait out the reward's minutes.
    /// </summary>
    public static class recyclerManager
    {
        private class recyclerSession
        {
            internal int templateID, Minutes;
            internal DateTime Started;
        }
        private static Dictionary<int, recyclerSession> Sessions = new Dictionary<int, recyclerSession>();

        /// <summary>
        /// The count of rewards, then each: its item count, template and minutes (303).
        /// </summary>
        public static string setupString
        {
            get
            {
                StringBuilder Setup = new StringBuilder();
                using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                {
                    DataTable Rewards = dbClient.ReadDataTable("SELECT itemcount,tid,minutes FROM recycler_rewards ORDER BY itemcount");
                    Setup.Append(Encoding.encodeVL64(Rewards.Rows.Count));
                    foreach (DataRow row in Rewards.Rows)
                        Setup.Append(Encoding.encodeVL64(Convert.ToInt32(row["itemcount"])) + Encoding.encodeVL64(Convert.ToInt32(row["tid"])) + Encoding.encodeVL64(Convert.ToInt32(row["minutes"])));
                }
                return Setup.ToString();
            }
        }

        private static DataRow getReward(int itemCount)
        {
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("itemcount", itemCount);
                return dbClient.ReadDataRow("SELECT tid,minutes FROM recycler_rewards WHERE itemcount = @itemcount");
            }
        }
        public static bool rewardExists(int itemCount)
        {
            return getReward(itemCount) != null;
        }

        public static bool sessionExists(int userID)
        {
            lock (Sessions) return Sessions.ContainsKey(userID);
        }
        public static void createSession(int userID, int itemCount)
        {
            DataRow Reward = getReward(itemCount);
            recyclerSession Session = new recyclerSession();
            Session.templateID = Convert.ToInt32(Reward["tid"]);
            Session.Minutes = Convert.ToInt32(Reward["minutes"]);
            Session.Started = DateTime.Now;
            lock (Sessions) Sessions[userID] = Session;
        }
        private static int minutesLeft(int userID)
        {
            recyclerSession Session;
            lock (Sessions) Session = Sessions[userID];
            double Left = Session.Minutes - (DateTime.Now - Session.Started).TotalMinutes;
            return Left > 0 ? (int)Math.Ceiling(Left) : 0;
        }
        public static bool sessionReady(int userID)
        {
            return minutesLeft(userID) == 0;
        }

        /// <summary>
        /// 0 without a session; 1, the reward and the minutes left while recycling; 2 and the reward when ready (304).
        /// </summary>
        public static string sessionString(int userID)
        {
            if (!sessionExists(userID))
                return Encoding.encodeVL64(0);
            int Left = minutesLeft(userID);
            int templateID;
            lock (Sessions) templateID = Sessions[userID].templateID;
            return Left > 0 ? Encoding.encodeVL64(1) + Encoding.encodeVL64(templateID) + Encoding.encodeVL64(Left) : Encoding.encodeVL64(2) + Encoding.encodeVL64(templateID);
        }

        /// <summary>
        /// The items put in are gone, and the reward is a new item in the hand.
        /// </summary>
        public static void rewardSession(int userID)
        {
            int templateID;
            lock (Sessions) templateID = Sessions[userID].templateID;
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("userid", userID);
                dbClient.AddParamWithValue("tid", templateID);
                dbClient.ExecuteQuery("DELETE FROM furniture WHERE ownerid = @userid AND roomid = '-2'");
                dbClient.ExecuteQuery("INSERT INTO furniture(tid,ownerid) VALUES (@tid,@userid)");
            }
        }

        /// <summary>
        /// Ends the session: the items still put in are used up with dropItems, or go back to the hand.
        /// </summary>
        public static void dropSession(int userID, bool dropItems)
        {
            lock (Sessions) Sessions.Remove(userID);
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("userid", userID);
                if (dropItems)
                    dbClient.ExecuteQuery("DELETE FROM furniture WHERE ownerid = @userid AND roomid = '-2'");
                else
                    dbClient.ExecuteQuery("UPDATE furniture SET roomid = '0' WHERE ownerid = @userid AND roomid = '-2'");
            }
        }
    }
}
