using System;
using System.Collections.Generic;
using Holo.Virtual.Users;
using Ion.Storage;

namespace Holo.Managers
{
    /// <summary>
    /// The users that are logged in, by user id.
    /// </summary>
    public static class userManager
    {
        private static Dictionary<int, virtualUser> _Users = new Dictionary<int, virtualUser>();

        public static void addUser(int userID, virtualUser User)
        {
            lock (_Users)
                _Users[userID] = User;
        }
        /// <summary>
        /// Removes the user only while that id still points at this user object.
        /// </summary>
        public static void removeUser(virtualUser User)
        {
            lock (_Users)
                if (getUser(User.ID) == User)
                    _Users.Remove(User.ID);
        }
        public static bool containsUser(int userID)
        {
            lock (_Users)
                return _Users.ContainsKey(userID);
        }
        public static virtualUser getUser(int userID)
        {
            virtualUser User;
            lock (_Users)
                return _Users.TryGetValue(userID, out User) ? User : null;
        }
        public static virtualUser getUser(string userName)
        {
            lock (_Users)
                foreach (virtualUser User in _Users.Values)
                    if (User._Username == userName)
                        return User;
            return null;
        }
        /// <summary>
        /// The id of any user, online or not; 0 when the name is unknown.
        /// </summary>
        public static int getUserID(string userName)
        {
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("name", userName);
                return dbClient.ReadInt32("SELECT id FROM users WHERE name = @name");
            }
        }
        /// <summary>
        /// "" when the user isn't banned.
        /// </summary>
        public static string getBanReason(int userID)
        {
            using (DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
            {
                dbClient.AddParamWithValue("userid", userID);
                return dbClient.ReadString("SELECT reason FROM users_bans WHERE userid = @userid AND ban_expire > NOW()");
            }
        }
        private static List<virtualUser> Users
        {
            get { lock (_Users) return new List<virtualUser>(_Users.Values); }
        }
        /// <summary>
        /// Sends a ready packet to every user.
        /// </summary>
        public static void sendData(string Data)
        {
            foreach (virtualUser User in Users)
                User.sendData(Data);
        }
        /// <summary>
        /// Sends the message to every user whose rank has the right.
        /// </summary>
        public static void sendToRight(string fuseRight, FuseBuilder Message)
        {
            foreach (virtualUser User in Users)
                if (rankManager.containsRight(User._Rank, fuseRight))
                    User.Client.SendMessage(Message);
        }
    }
}
