/*
 * Broadcasts packets to connected users held in a shared table, or to subsets of them chosen by
 * per-user flags in the users database table. Every method walks a shallow copy of _Users, so
 * users joining or leaving during a loop cannot break the enumeration. The team methods query
 * in_game and one team column per user, looked up by escaped username, and send only when both are
 * 1. The kick variants also reset that user's game flags, refresh their appearance and broadcast a
 * follow-up packet to everyone through sendData. Failures are caught per user, so one bad
 * connection or query does not stop the rest.
 */
using Holo.Virtual.Users;
using Holo.Virtual.Rooms;
using System.Collections;
using MySql.Data.MySqlClient;

namespace Holo.Managers
{
    public static class gameManager
    {
        /// <summary>
        /// Registry of online users shared across the server. Only its values are read here, and
        /// each one is cast to virtualUser in every loop below.
        /// </summary>
        public static Hashtable _Users = new Hashtable();

        public static void sendData(string Data)
        {
            // Clone copies the table but not the user objects, so the sends still reach the live
            // users.
            Hashtable HAT = (Hashtable)_Users.Clone();

            try
            {
                foreach (virtualUser User in HAT.Values)
                {
                    try
                    {
                        User.sendData(Data);
                    }
                    catch
                    {
                        // A failed send is treated as the user having dropped. It is logged by
                        // name, and the loop carries on with the next user.
                        Out.WritePlain("User " + User._Username + " is offline");
                    }
                }
            }
            catch { }
        }

        #region Team Method
        /// <summary>
        /// Sends Data to each online user whose users row has in_game = 1 and pink_team = 1. Both
        /// columns are read with separate queries for every user on every call, so the database,
        /// not any in-memory state, decides who is on the team.
        /// </summary>
        public static void sendToPinkTeam(int InGame, bool includeHigher, string Data)
        {
            foreach (virtualUser User in ((Hashtable)_Users.Clone()).Values)
            {

                // This walks a copy of the table. An exception from a send or a query is logged,
                // and the remaining users are still served.
                try
                {
                    // The username goes through MySqlHelper.EscapeString before it is placed
                    // inside the quoted literal, because the name is embedded directly in the SQL
                    // text.
                    using (Ion.Storage.DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                        InGame = dbClient.getInt("SELECT in_game FROM users WHERE name = '" + MySqlHelper.EscapeString(User._Username) + "'");
                    int Pink = 0;
                    using (Ion.Storage.DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                        Pink = dbClient.getInt("SELECT pink_team FROM users WHERE name = '" + MySqlHelper.EscapeString(User._Username) + "'");
                    // Both flags must equal exactly 1. Any other stored value, such as 0 or 2,
                    // excludes the user.
                    if (InGame == 1 && Pink == 1)
                    {
                        User.sendData(Data);
                    }
                }
                catch (System.Exception ex) { Out.WriteError(ex.ToString()); }
            }
        }

        /// <summary>
        /// Uses the same selection as the pink method but is keyed on red_team. A user with in_game
        /// 1 and red_team 1 receives Data, while one with in_game 0 gets nothing whatever their
        /// team.
        /// </summary>
        public static void sendToRedTeam(int InGame, bool includeHigher, string Data)
        {
            foreach (virtualUser User in ((Hashtable)_Users.Clone()).Values)
            {

                // Each user has a try block of its own, so a failed lookup for one name is logged
                // and the loop moves on to the next user.
                try
                {
                    using (Ion.Storage.DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                        InGame = dbClient.getInt("SELECT in_game FROM users WHERE name = '" + MySqlHelper.EscapeString(User._Username) + "'");
                    int Red = 0;
                    using (Ion.Storage.DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                        Red = dbClient.getInt("SELECT red_team FROM users WHERE name = '" + MySqlHelper.EscapeString(User._Username) + "'");
                    if (InGame == 1 && Red == 1)
                    {
                        User.sendData(Data);
                    }
                }
                catch (System.Exception ex) { Out.WriteError(ex.ToString()); }
            }
        }
        /// <summary>
        /// Blue-team broadcast, which tests the blue_team column alongside in_game.
        /// </summary>
        public static void sendToBlueTeam(int InGame, bool includeHigher, string Data)
        {
            foreach (virtualUser User in ((Hashtable)_Users.Clone()).Values)
            {

                try
                {
                    using (Ion.Storage.DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                        InGame = dbClient.getInt("SELECT in_game FROM users WHERE name = '" + MySqlHelper.EscapeString(User._Username) + "'");
                    int Blue = 0;
                    using (Ion.Storage.DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                        Blue = dbClient.getInt("SELECT blue_team FROM users WHERE name = '" + MySqlHelper.EscapeString(User._Username) + "'");
                    if (InGame == 1 && Blue == 1)
                    {
                        User.sendData(Data);
                    }
                }
                catch (System.Exception ex) { Out.WriteError(ex.ToString()); }
            }
        }
        /// <summary>
        /// Green-team broadcast, which tests the green_team column alongside in_game.
        /// </summary>
        public static void sendToGreenTeam(int InGame, bool includeHigher, string Data)
        {
            foreach (virtualUser User in ((Hashtable)_Users.Clone()).Values)
            {

                try
                {
                    using (Ion.Storage.DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                        InGame = dbClient.getInt("SELECT in_game FROM users WHERE name = '" + MySqlHelper.EscapeString(User._Username) + "'");
                    int Green = 0;
                    using (Ion.Storage.DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                        Green = dbClient.getInt("SELECT green_team FROM users WHERE name = '" + MySqlHelper.EscapeString(User._Username) + "'");
                    if (InGame == 1 && Green == 1)
                    {
                        User.sendData(Data);
                    }
                }
                catch (System.Exception ex) { Out.WriteError(ex.ToString()); }
            }
        }
        #endregion

        #region Team Kicking Method
        /// <summary>
        /// Kicks every in-game green team member. The user is sent Data first. Their row is then
        /// reset so that in_game and all four team flags are 0 and avoid is 1, and their appearance
        /// is refreshed.
        /// </summary>
        public static void KickGreenTeam(int InGame, bool includeHigher, string Data)
        {
            foreach (virtualUser User in ((Hashtable)_Users.Clone()).Values)
            {

                try
                {
                    using (Ion.Storage.DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                        InGame = dbClient.getInt("SELECT in_game FROM users WHERE name = '" + MySqlHelper.EscapeString(User._Username) + "'");
                    int Green = 0;
                    using (Ion.Storage.DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                        Green = dbClient.getInt("SELECT green_team FROM users WHERE name = '" + MySqlHelper.EscapeString(User._Username) + "'");
                    if (InGame == 1 && Green == 1)
                    {
                        // This extra client is used only for the update query. The send, refresh
                        // and broadcast inside the block do not touch it.
                        using (Ion.Storage.DatabaseClient client = Eucalypt.dbManager.GetClient())
                        {
                            User.sendData(Data);
                            // Every team column is cleared, not just green_team, so the user
                            // belongs to no team after the kick.
                            client.runQuery("UPDATE users SET in_game = '0', pink_team = '0', red_team = '0', blue_team = '0', green_team = '0', avoid = '1' WHERE name = '" + MySqlHelper.EscapeString(User._Username) + "'");
                            User.refreshAppearance(true, true, true);
                            // The follow-up packet goes to all online users, not just the team,
                            // and it is sent once per kicked member. Kicking three members
                            // broadcasts it three times.
                            gameManager.sendData("D^H" + Encoding.encodeVL64(21));
                        }
                    }
                }
                catch (System.Exception ex) { Out.WriteError(ex.ToString()); }
            }
        }
        /// <summary>
        /// Red-team counterpart of KickGreenTeam, selecting on red_team.
        /// </summary>
        public static void KickRedTeam(int InGame, bool includeHigher, string Data)
        {
            foreach (virtualUser User in ((Hashtable)_Users.Clone()).Values)
            {

                try
                {
                    using (Ion.Storage.DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                        InGame = dbClient.getInt("SELECT in_game FROM users WHERE name = '" + MySqlHelper.EscapeString(User._Username) + "'");
                    int Red = 0;
                    using (Ion.Storage.DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                        Red = dbClient.getInt("SELECT red_team FROM users WHERE name = '" + MySqlHelper.EscapeString(User._Username) + "'");
                    if (InGame == 1 && Red == 1)
                    {
                        using (Ion.Storage.DatabaseClient client = Eucalypt.dbManager.GetClient())
                        {
                            // Data is sent before the row is reset. If the update then throws, the
                            // user has already received Data but keeps their flags, and the
                            // exception is logged.
                            User.sendData(Data);
                            client.runQuery("UPDATE users SET in_game = '0', pink_team = '0', red_team = '0', blue_team = '0', green_team = '0', avoid = '1' WHERE name = '" + MySqlHelper.EscapeString(User._Username) + "'");
                            User.refreshAppearance(true, true, true);
                            gameManager.sendData("D^H" + Encoding.encodeVL64(21));
                        }
                    }
                }
                catch (System.Exception ex) { Out.WriteError(ex.ToString()); }
            }
        }
        /// <summary>
        /// Blue-team counterpart of KickGreenTeam, selecting on blue_team.
        /// </summary>
        public static void KickBlueTeam(int InGame, bool includeHigher, string Data)
        {
            foreach (virtualUser User in ((Hashtable)_Users.Clone()).Values)
            {

                try
                {
                    using (Ion.Storage.DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                        InGame = dbClient.getInt("SELECT in_game FROM users WHERE name = '" + MySqlHelper.EscapeString(User._Username) + "'");
                    int Blue = 0;
                    using (Ion.Storage.DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                        Blue = dbClient.getInt("SELECT blue_team FROM users WHERE name = '" + MySqlHelper.EscapeString(User._Username) + "'");
                    if (InGame == 1 && Blue == 1)
                    {
                        using (Ion.Storage.DatabaseClient client = Eucalypt.dbManager.GetClient())
                        {
                            User.sendData(Data);
                            client.runQuery("UPDATE users SET in_game = '0', pink_team = '0', red_team = '0', blue_team = '0', green_team = '0', avoid = '1' WHERE name = '" + MySqlHelper.EscapeString(User._Username) + "'");
                            User.refreshAppearance(true, true, true);
                            gameManager.sendData("D^H" + Encoding.encodeVL64(21));
                        }
                    }
                }
                catch (System.Exception ex) { Out.WriteError(ex.ToString()); }
            }
        }
        /// <summary>
        /// Pink-team counterpart of KickGreenTeam, selecting on pink_team.
        /// </summary>
        public static void KickPinkTeam(int InGame, bool includeHigher, string Data)
        {
            foreach (virtualUser User in ((Hashtable)_Users.Clone()).Values)
            {

                try
                {
                    using (Ion.Storage.DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                        InGame = dbClient.getInt("SELECT in_game FROM users WHERE name = '" + MySqlHelper.EscapeString(User._Username) + "'");
                    int Pink = 0;
                    using (Ion.Storage.DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                        Pink = dbClient.getInt("SELECT pink_team FROM users WHERE name = '" + MySqlHelper.EscapeString(User._Username) + "'");
                    if (InGame == 1 && Pink == 1)
                    {
                        using (Ion.Storage.DatabaseClient client = Eucalypt.dbManager.GetClient())
                        {
                            User.sendData(Data);
                            client.runQuery("UPDATE users SET in_game = '0', pink_team = '0', red_team = '0', blue_team = '0', green_team = '0', avoid = '1' WHERE name = '" + MySqlHelper.EscapeString(User._Username) + "'");
                            User.refreshAppearance(true, true, true);
                            gameManager.sendData("D^H" + Encoding.encodeVL64(21));
                        }
                    }
                }
                catch (System.Exception ex) { Out.WriteError(ex.ToString()); }
            }
        }
        #endregion
        /// <summary>
        /// Sends Data to users who are not in a game, and only when the given _Rank is above 5. The
        /// rank is the caller's argument, not each user's, so a call with _Rank 5 or less reaches
        /// nobody. A call with 6 reaches every user whose in_game is 0 or below.
        /// </summary>
        public static void sendToAdminScores(int _Rank, bool includeHigher, string Data)
        {
            foreach (virtualUser User in ((Hashtable)_Users.Clone()).Values)
            {

                try
                {
                    // One client serves the single lookup for this user and is disposed before the
                    // next user is handled.
                    using (Ion.Storage.DatabaseClient dbClient = Eucalypt.dbManager.GetClient())
                    {
                        int InGame = dbClient.getInt("SELECT in_game FROM users WHERE name = '" + MySqlHelper.EscapeString(User._Username) + "'");

                        if (_Rank > 5 && InGame < 1)
                        {
                            User.sendData(Data);
                        }
                    }
                }
                catch (System.Exception ex) { Out.WriteError(ex.ToString()); }
            }
        }


    }
}
